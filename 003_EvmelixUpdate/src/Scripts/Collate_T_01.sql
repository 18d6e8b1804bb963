-- Gives every character column of the tables of {0} the collation {1}.
INSERT INTO #CollationScripts (title, sql)
SELECT N'Altering ' + t.name + N'.' + c.name,
       N'ALTER TABLE ' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N'.' + QUOTENAME(t.name) + N' ALTER COLUMN ' + QUOTENAME(c.name) + N' '
       + ty.name + N'(' + CASE WHEN c.max_length = -1 THEN N'MAX'
                              WHEN ty.name IN ('nchar', 'nvarchar') THEN CONVERT(NVARCHAR(10), c.max_length / 2)
                              ELSE CONVERT(NVARCHAR(10), c.max_length) END + N')'
       + N' COLLATE {1}' + CASE WHEN c.is_nullable = 1 THEN N' NULL' ELSE N' NOT NULL' END
FROM sys.columns c
INNER JOIN sys.tables t ON t.object_id = c.object_id
INNER JOIN sys.types ty ON ty.user_type_id = c.user_type_id
WHERE t.is_ms_shipped = 0 AND ty.name IN ('char', 'varchar', 'nchar', 'nvarchar') AND c.collation_name <> N'{1}'
