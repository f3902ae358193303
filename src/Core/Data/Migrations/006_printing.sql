-- Printing: printers, print tasks (document x printer x event) and the job log.

CREATE TABLE printers (
    id                INTEGER PRIMARY KEY AUTOINCREMENT,
    name              TEXT NOT NULL,
    kind              INTEGER NOT NULL DEFAULT 0,
    port              TEXT,
    baud              INTEGER NOT NULL DEFAULT 115200,
    host              TEXT,
    tcp_port          INTEGER NOT NULL DEFAULT 9100,
    win_name          TEXT,
    columns           INTEGER NOT NULL DEFAULT 42,
    code_page_cmd     INTEGER,
    charset           TEXT,
    cut               INTEGER NOT NULL DEFAULT 1,
    is_active         INTEGER NOT NULL DEFAULT 1,
    note              TEXT,
    backup_printer_id INTEGER
);

CREATE TABLE print_tasks (
    id         INTEGER PRIMARY KEY AUTOINCREMENT,
    name       TEXT NOT NULL,
    event      INTEGER NOT NULL DEFAULT 0,
    document   INTEGER NOT NULL DEFAULT 0,
    printer_id INTEGER NOT NULL,
    rows_json  TEXT,
    copies     INTEGER NOT NULL DEFAULT 1,
    is_active  INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE print_jobs (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    created_utc TEXT NOT NULL,
    task_id     INTEGER,
    printer_id  INTEGER,
    sale_id     INTEGER,
    title       TEXT,
    payload     TEXT NOT NULL,
    status      INTEGER NOT NULL DEFAULT 0,
    error       TEXT
);
