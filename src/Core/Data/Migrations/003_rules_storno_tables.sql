-- Price rules, storno, unknown codes and sales, receipt book (кочан), restaurant tables, stock valuation.

CREATE TABLE price_rules (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    name         TEXT NOT NULL,
    priority     INTEGER NOT NULL DEFAULT 0,
    is_active    INTEGER NOT NULL DEFAULT 1,
    stop_further INTEGER NOT NULL DEFAULT 0,
    note         TEXT,
    action_kind  INTEGER NOT NULL DEFAULT 0,
    action_scope INTEGER NOT NULL DEFAULT 0,
    action_value INTEGER NOT NULL DEFAULT 0,
    action_text  TEXT,
    valid_from   TEXT,
    valid_to     TEXT,
    time_from    TEXT,
    time_to      TEXT,
    days_of_week INTEGER NOT NULL DEFAULT 127,
    changed_by   INTEGER,
    changed_utc  TEXT
);

CREATE TABLE price_rule_terms (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    rule_id      INTEGER NOT NULL,
    kind         INTEGER NOT NULL,
    target_id    INTEGER,
    is_exception INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX ix_price_rule_terms_rule ON price_rule_terms (rule_id);

-- Storno: when its stock was booked; how a sale of unknown outcome was resolved.
ALTER TABLE sales ADD COLUMN stock_committed_utc TEXT;
ALTER TABLE sales ADD COLUMN resolved_note TEXT;
ALTER TABLE sales ADD COLUMN resolved_by INTEGER;
ALTER TABLE sales ADD COLUMN resolved_utc TEXT;

CREATE TABLE unknown_codes (
    code       TEXT PRIMARY KEY,
    parametric INTEGER NOT NULL DEFAULT 0,
    count      INTEGER NOT NULL DEFAULT 1,
    user_id    INTEGER,
    context    TEXT,
    last_utc   TEXT NOT NULL
);

CREATE TABLE ignored_codes (
    code    TEXT PRIMARY KEY,
    user_id INTEGER,
    note    TEXT,
    utc     TEXT NOT NULL
);

CREATE TABLE kochan_sessions (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    started_utc     TEXT NOT NULL,
    reason          TEXT,
    manager_user_id INTEGER,
    ended_utc       TEXT,
    ended_by        INTEGER,
    end_note        TEXT
);

CREATE TABLE kochan_receipts (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    session_id        INTEGER NOT NULL,
    sale_id           INTEGER NOT NULL,
    receipt_no        TEXT,
    user_id           INTEGER NOT NULL,
    seller_id         INTEGER,
    total_cents       INTEGER NOT NULL,
    is_zero           INTEGER NOT NULL DEFAULT 0,
    utc               TEXT NOT NULL,
    fiscalized_utc    TEXT,
    fiscal_receipt_no INTEGER,
    fiscal_op_id      INTEGER
);

CREATE TABLE halls (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    name       TEXT NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    is_active  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE dining_tables (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    hall_id    INTEGER NOT NULL,
    name       TEXT NOT NULL,
    seats      INTEGER NOT NULL DEFAULT 4,
    sort_order INTEGER NOT NULL DEFAULT 0,
    is_active  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE table_orders (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    table_id   INTEGER NOT NULL,
    user_id    INTEGER NOT NULL,
    opened_utc TEXT NOT NULL,
    closed_utc TEXT,
    sale_id    INTEGER
);

CREATE TABLE table_order_lines (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    order_id         INTEGER NOT NULL,
    position         INTEGER NOT NULL DEFAULT 0,
    item_id          INTEGER NOT NULL,
    qty              REAL NOT NULL,
    unit_price_micro INTEGER NOT NULL,
    note             TEXT,
    seat_no          INTEGER,
    sent_utc         TEXT,
    cancelled_utc    TEXT,
    cancelled_by     INTEGER,
    cancel_reason    TEXT
);
CREATE INDEX ix_table_order_lines_order ON table_order_lines (order_id);

-- The cost of each active item on each day the valuation ran.
CREATE TABLE stock_valuations (
    day        TEXT NOT NULL,
    item_id    INTEGER NOT NULL,
    cost_cents INTEGER NOT NULL,
    PRIMARY KEY (day, item_id)
);
