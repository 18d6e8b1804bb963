-- Drops what stands in the way of a column's new collation in {0}: the foreign keys and check
-- constraints, then every primary key, unique constraint and index that holds a character column.
-- Collate_Y creates the same objects again; neither choice depends on the collation.
INSERT INTO #CollationScripts (title, sql)
SELECT N'Dropping constraint ' + o.name,
       N'ALTER TABLE ' + QUOTENAME(SCHEMA_NAME(o.schema_id)) + N'.' + QUOTENAME(OBJECT_NAME(o.parent_object_id)) + N' DROP CONSTRAINT ' + QUOTENAME(o.name)
FROM sys.objects o
WHERE o.type IN ('F', 'C') AND o.is_ms_shipped = 0
ORDER BY o.type DESC;

INSERT INTO #CollationScripts (title, sql)
SELECT N'Dropping index ' + i.name,
       CASE WHEN i.is_primary_key = 1 OR i.is_unique_constraint = 1
            THEN N'ALTER TABLE ' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N'.' + QUOTENAME(t.name) + N' DROP CONSTRAINT ' + QUOTENAME(i.name)
            ELSE N'DROP INDEX ' + QUOTENAME(i.name) + N' ON ' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N'.' + QUOTENAME(t.name) END
FROM sys.indexes i
INNER JOIN sys.tables t ON t.object_id = i.object_id
WHERE t.is_ms_shipped = 0 AND i.type IN (1, 2) AND i.is_hypothetical = 0
  AND EXISTS (SELECT 1 FROM sys.index_columns ic
              INNER JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
              WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id
                AND TYPE_NAME(c.system_type_id) IN ('char', 'varchar', 'nchar', 'nvarchar'))
ORDER BY i.type DESC;
