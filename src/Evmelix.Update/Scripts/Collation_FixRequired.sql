-- {0} database, {1} collation wanted: 1 when the database, or one of the columns that Collate_T
-- alters, has another.
SELECT CASE WHEN CONVERT(NVARCHAR(128), DATABASEPROPERTYEX(N'{0}', 'Collation')) <> N'{1}'
    OR EXISTS (SELECT 1 FROM sys.columns c INNER JOIN sys.tables t ON t.object_id = c.object_id
               WHERE t.is_ms_shipped = 0 AND c.is_computed = 0 AND TYPE_NAME(c.system_type_id) IN ('char', 'varchar', 'nchar', 'nvarchar')
                 AND c.collation_name <> N'{1}')
    THEN 1 ELSE 0 END
