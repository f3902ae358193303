-- Back office: partners, stock documents, supplier invoices and payments, issued invoices, customer credit,
-- scale PLUs, reports and the audit log.

-- The item's key on the catalogue server (ItemImportWindow's loader rows).
ALTER TABLE items ADD COLUMN source_key TEXT;

CREATE TABLE partner_groups (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    name      TEXT NOT NULL,
    parent_id INTEGER,
    is_active INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE partners (
    id       INTEGER PRIMARY KEY AUTOINCREMENT,
    code     TEXT,
    name     TEXT NOT NULL,
    eik      TEXT,
    city     TEXT,
    phone    TEXT,
    email    TEXT,
    group_id INTEGER
);

CREATE TABLE audit_log (
    id      INTEGER PRIMARY KEY AUTOINCREMENT,
    utc     TEXT NOT NULL,
    user_id INTEGER NOT NULL,
    area    TEXT,
    action  TEXT,
    text    TEXT
);

-- kind: 0 delivery, 2 stock count. utc: the document's moment, from which its moves count in the stock;
-- entered_utc: when it was entered, only if back-dated.
CREATE TABLE stock_docs (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    kind         INTEGER NOT NULL,
    doc_no       TEXT NOT NULL,
    utc          TEXT NOT NULL,
    entered_utc  TEXT,
    partner_id   INTEGER,
    ext_doc      TEXT,
    note         TEXT,
    user_id      INTEGER NOT NULL,
    annulled     INTEGER NOT NULL DEFAULT 0,
    invoice_id   INTEGER
);
CREATE INDEX ix_stock_docs_kind ON stock_docs (kind, doc_no);

-- qty: signed change of the stock; a count keeps what was counted and the stock before it.
CREATE TABLE stock_moves (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    doc_id          INTEGER NOT NULL,
    item_id         INTEGER NOT NULL,
    qty             REAL NOT NULL,
    unit_cost_cents INTEGER NOT NULL DEFAULT 0,
    counted_qty     REAL,
    stock_before    REAL,
    is_correction   INTEGER NOT NULL DEFAULT 0,
    note            TEXT
);
CREATE INDEX ix_stock_moves_doc ON stock_moves (doc_id);
CREATE INDEX ix_stock_moves_item ON stock_moves (item_id);

-- Deliveries of the catalogue server already seen (doc_id: the delivery they became).
CREATE TABLE stock_import_keys (
    key    TEXT PRIMARY KEY,
    doc_id INTEGER
);

CREATE TABLE supplier_invoices (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    partner_id     INTEGER NOT NULL,
    doc_no         TEXT NOT NULL,
    doc_date       TEXT NOT NULL,
    declared_cents INTEGER NOT NULL,
    user_id        INTEGER NOT NULL,
    annulled       INTEGER NOT NULL DEFAULT 0,
    annul_reason   TEXT
);

-- A change makes a new row (replaces_id) and marks the old one replaced; an annulment adds a reversal row.
CREATE TABLE partner_payments (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    partner_id     INTEGER,
    utc            TEXT NOT NULL,
    method         INTEGER NOT NULL,
    paid_cents     INTEGER NOT NULL,
    receipt_no     TEXT,
    receipt_date   TEXT,
    note           TEXT,
    user_id        INTEGER NOT NULL,
    replaces_id    INTEGER,
    replaced       INTEGER NOT NULL DEFAULT 0,
    reversal_of_id INTEGER,
    cash_book_id   INTEGER
);

CREATE TABLE payment_allocations (
    payment_id INTEGER NOT NULL,
    doc_id     INTEGER NOT NULL,
    cents      INTEGER NOT NULL,
    PRIMARY KEY (payment_id, doc_id)
);

CREATE TABLE invoices (
    id             INTEGER PRIMARY KEY AUTOINCREMENT,
    doc_no         TEXT NOT NULL UNIQUE,
    doc_date       TEXT NOT NULL,
    partner_id     INTEGER,
    recipient_name TEXT,
    recipient_eik  TEXT,
    net_cents      INTEGER NOT NULL,
    vat_cents      INTEGER NOT NULL,
    total_cents    INTEGER NOT NULL,
    pay_method     INTEGER NOT NULL,
    description    TEXT,
    user_id        INTEGER NOT NULL,
    annulled       INTEGER NOT NULL DEFAULT 0,
    annul_reason   TEXT
);

CREATE TABLE invoice_sales (
    invoice_id INTEGER NOT NULL,
    sale_id    INTEGER NOT NULL,
    PRIMARY KEY (invoice_id, sale_id)
);

CREATE TABLE invoice_prints (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    invoice_id INTEGER NOT NULL,
    utc        TEXT NOT NULL,
    user_id    INTEGER NOT NULL,
    mode       TEXT,
    doc_no     INTEGER
);

CREATE TABLE bank_payments (
    sale_id   INTEGER PRIMARY KEY,
    paid_date TEXT NOT NULL,
    note      TEXT,
    user_id   INTEGER NOT NULL
);

CREATE TABLE credit_repayments (
    id           INTEGER PRIMARY KEY AUTOINCREMENT,
    sale_id      INTEGER NOT NULL,
    partner_id   INTEGER NOT NULL,
    utc          TEXT NOT NULL,
    amount_cents INTEGER NOT NULL,
    user_id      INTEGER NOT NULL,
    note         TEXT
);

-- What was last sent to the scale for an item: the PLU sends name and price.
CREATE TABLE scale_plus (
    item_id          INTEGER PRIMARY KEY,
    plu              INTEGER,
    sent_utc         TEXT,
    sent_name        TEXT,
    sent_price_cents INTEGER
);

-- tier: 0 always shown, 1 extended reports, 2 also the premium module.
CREATE TABLE reports (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    name        TEXT NOT NULL,
    category    TEXT,
    description TEXT,
    tier        INTEGER NOT NULL DEFAULT 0,
    sort_order  INTEGER NOT NULL DEFAULT 0,
    min_role    INTEGER NOT NULL DEFAULT 0,
    own_only    INTEGER NOT NULL DEFAULT 0
);
