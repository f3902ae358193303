-- Sales data: catalogue, sales and payments, fiscal operations and receipts, cash book.

CREATE TABLE vat_groups (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    letter       TEXT NOT NULL,
    rate_percent REAL NOT NULL DEFAULT 0
);

-- The VAT groups of the fiscal devices.
INSERT INTO vat_groups (letter, rate_percent) VALUES ('А', 0), ('Б', 20), ('В', 20), ('Г', 9);

CREATE TABLE item_groups (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    name      TEXT NOT NULL,
    parent_id INTEGER,
    is_active INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE items (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    code           TEXT NOT NULL,
    name           TEXT NOT NULL,
    print_name     TEXT,
    group_id       INTEGER NOT NULL DEFAULT 0,
    vat_group_id   INTEGER NOT NULL DEFAULT 0,
    price_micro    INTEGER NOT NULL DEFAULT 0,
    cost_cents     INTEGER NOT NULL DEFAULT 0,
    unit           TEXT,
    weigh_on_scale INTEGER NOT NULL DEFAULT 0,
    item_type      INTEGER NOT NULL DEFAULT 0,
    pricing_json   TEXT,
    is_active      INTEGER NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX ix_items_code ON items (code COLLATE NOCASE);

CREATE TABLE item_barcodes (
    id      INTEGER PRIMARY KEY AUTOINCREMENT,
    item_id INTEGER NOT NULL,
    barcode TEXT NOT NULL
);
CREATE INDEX ix_item_barcodes_barcode ON item_barcodes (barcode);

CREATE TABLE item_images (
    item_id     INTEGER PRIMARY KEY,
    image       BLOB NOT NULL,
    user_id     INTEGER,
    changed_utc TEXT NOT NULL
);

CREATE TABLE key_bindings (
    action  TEXT PRIMARY KEY,
    gesture TEXT NOT NULL
);

CREATE TABLE sales (
    id                    INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_no               INTEGER NOT NULL,
    kind                  INTEGER NOT NULL DEFAULT 0,
    status                INTEGER NOT NULL,
    operator_user_id      INTEGER NOT NULL,
    authorized_by_user_id INTEGER,
    partner_id            INTEGER,
    currency_id           INTEGER NOT NULL DEFAULT 1,
    opened_utc            TEXT NOT NULL,
    closed_utc            TEXT,
    total_cents           INTEGER NOT NULL DEFAULT 0,
    discount_cents        INTEGER NOT NULL DEFAULT 0,
    note                  TEXT,
    unp                   TEXT,
    receipt_no            INTEGER,
    device_serial         TEXT,
    storno_of_sale_id     INTEGER,
    storno_type           INTEGER,
    storno_reason         TEXT,
    storno_stock          INTEGER,
    orig_receipt_no       INTEGER,
    orig_doc_no           INTEGER,
    orig_device_time      TEXT,
    orig_fiscal_memory_no TEXT,
    orig_unp              TEXT
);

CREATE TABLE sale_lines (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id           INTEGER NOT NULL,
    item_id           INTEGER,
    item_code         TEXT,
    item_name         TEXT,
    fiscal_name       TEXT,
    vat_letter        TEXT,
    vat_rate_percent  REAL NOT NULL DEFAULT 0,
    unit_price_micro  INTEGER NOT NULL,
    qty               REAL NOT NULL,
    total_cents       INTEGER NOT NULL,
    discount_cents    INTEGER NOT NULL DEFAULT 0,
    price_rule_id     INTEGER,
    price_rule_name   TEXT,
    storno_of_line_id INTEGER
);
CREATE INDEX ix_sale_lines_sale ON sale_lines (sale_id);

-- state: PaymentState of a payment through the card terminal (0 = outcome still open); NULL without a terminal.
CREATE TABLE sale_payments (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id      INTEGER NOT NULL,
    kind         INTEGER NOT NULL,
    amount_cents INTEGER NOT NULL,
    state        INTEGER,
    terminal     TEXT,
    rrn          TEXT,
    auth_code    TEXT,
    masked_pan   TEXT,
    result_text  TEXT,
    resolved_utc TEXT
);
CREATE INDEX ix_sale_payments_sale ON sale_payments (sale_id);

CREATE TABLE card_reversals (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    payment_id   INTEGER NOT NULL,
    utc          TEXT NOT NULL,
    user_id      INTEGER NOT NULL,
    state        INTEGER NOT NULL,
    amount_cents INTEGER NOT NULL,
    rrn          TEXT,
    auth_code    TEXT,
    result_text  TEXT
);

CREATE TABLE fiscal_ops (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    utc           TEXT NOT NULL,
    kind          INTEGER NOT NULL,
    sale_id       INTEGER,
    status        INTEGER NOT NULL,
    receipt_no    INTEGER,
    device_serial TEXT,
    error_info    TEXT,
    detail_json   TEXT
);

CREATE TABLE fiscal_receipts (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id          INTEGER NOT NULL,
    fiscal_op_id     INTEGER NOT NULL,
    utc              TEXT NOT NULL,
    kind             INTEGER NOT NULL,
    device_model     TEXT,
    device_serial    TEXT,
    fiscal_memory_no TEXT,
    unp              TEXT,
    receipt_no       INTEGER NOT NULL,
    global_doc_no    INTEGER,
    device_time      TEXT,
    operator_no      INTEGER,
    till_no          INTEGER,
    total_cents      INTEGER NOT NULL,
    cash_cents       INTEGER NOT NULL DEFAULT 0,
    card_cents       INTEGER NOT NULL DEFAULT 0,
    voucher_cents    INTEGER NOT NULL DEFAULT 0,
    raw_open         TEXT,
    raw_close        TEXT
);
CREATE INDEX ix_fiscal_receipts_sale ON fiscal_receipts (sale_id);

CREATE TABLE cash_book (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    utc              TEXT NOT NULL,
    device_id        INTEGER NOT NULL DEFAULT 1,
    operator_user_id INTEGER NOT NULL,
    kind             INTEGER NOT NULL,
    amount_cents     INTEGER NOT NULL,
    sale_id          INTEGER,
    fiscal_op_id     INTEGER,
    note             TEXT
);
