-- Gives every character column of the tables of {0} the collation {1}: char, varchar, nchar and
-- nvarchar by their system type, so an alias type's column is altered as its base type; computed
-- columns are left out, as in Collation_FixRequired.
INSERT INTO #CollationScripts (title, sql)
SELECT N'Altering ' + t.name + N'.' + c.name,
       N'ALTER TABLE ' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N'.' + QUOTENAME(t.name) + N' ALTER COLUMN ' + QUOTENAME(c.name) + N' '
       + TYPE_NAME(c.system_type_id) + N'(' + CASE WHEN c.max_length = -1 THEN N'MAX'
                                                   WHEN TYPE_NAME(c.system_type_id) IN ('nchar', 'nvarchar') THEN CONVERT(NVARCHAR(10), c.max_length / 2)
                                                   ELSE CONVERT(NVARCHAR(10), c.max_length) END + N')'
       + N' COLLATE {1}' + CASE WHEN c.is_nullable = 1 THEN N' NULL' ELSE N' NOT NULL' END
FROM sys.columns c
INNER JOIN sys.tables t ON t.object_id = c.object_id
WHERE t.is_ms_shipped = 0 AND c.is_computed = 0 AND TYPE_NAME(c.system_type_id) IN ('char', 'varchar', 'nchar', 'nvarchar')
  AND c.collation_name <> N'{1}'
