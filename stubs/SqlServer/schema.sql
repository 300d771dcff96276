-- The sample database of the SQL Server stand-in, built afresh on each start.
CREATE TABLE tbl_customers (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, email TEXT, city TEXT, [group] TEXT);
CREATE TABLE tbl_secrets (id INTEGER PRIMARY KEY AUTOINCREMENT, secret TEXT);
CREATE TABLE [order] (customer_id INTEGER REFERENCES tbl_customers (id), id INTEGER PRIMARY KEY AUTOINCREMENT, item TEXT);
