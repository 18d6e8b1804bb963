-- Drops the foreign keys and check constraints of {0}, which stand in the way of a column's new collation.
INSERT INTO #CollationScripts (title, sql)
SELECT N'Dropping constraint ' + o.name,
       N'ALTER TABLE ' + QUOTENAME(SCHEMA_NAME(o.schema_id)) + N'.' + QUOTENAME(OBJECT_NAME(o.parent_object_id)) + N' DROP CONSTRAINT ' + QUOTENAME(o.name)
FROM sys.objects o
WHERE o.type IN ('F', 'C') AND o.is_ms_shipped = 0
ORDER BY o.type DESC
