-- Data core: settings and users.

CREATE TABLE settings (
    scope TEXT NOT NULL,
    key   TEXT NOT NULL,
    value TEXT,
    PRIMARY KEY (scope, key)
);

CREATE TABLE users (
    id                   INTEGER PRIMARY KEY AUTOINCREMENT,
    user_name            TEXT NOT NULL UNIQUE COLLATE NOCASE,
    display_name         TEXT NOT NULL,
    role                 INTEGER NOT NULL DEFAULT 1,
    level                INTEGER NOT NULL DEFAULT 1,
    operator_no          INTEGER,
    unp_code             TEXT,
    is_active            INTEGER NOT NULL DEFAULT 1,
    hide_on_login        INTEGER NOT NULL DEFAULT 0,
    password_hash        BLOB,
    password_salt        BLOB,
    must_change_password INTEGER NOT NULL DEFAULT 0,
    pin_hash             BLOB,
    pin_salt             BLOB,
    pin_blocked          INTEGER NOT NULL DEFAULT 0,
    pin_cleared_by       INTEGER
);
