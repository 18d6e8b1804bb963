-- Gives the database {0} the collation {1} again.
INSERT INTO #CollationScripts (title, sql)
VALUES (N'Resetting the database collation', N'ALTER DATABASE ' + QUOTENAME(N'{0}') + N' COLLATE {1}')
