-- Creates again the check constraints and foreign keys of {0} that the drop step removes.
INSERT INTO #CollationScripts (title, sql)
SELECT N'Creating constraint ' + cc.name,
       N'ALTER TABLE ' + QUOTENAME(SCHEMA_NAME(cc.schema_id)) + N'.' + QUOTENAME(OBJECT_NAME(cc.parent_object_id))
       + N' WITH NOCHECK ADD CONSTRAINT ' + QUOTENAME(cc.name) + N' CHECK ' + cc.definition
FROM sys.check_constraints cc
WHERE cc.is_ms_shipped = 0
UNION ALL
SELECT N'Creating constraint ' + fk.name,
       N'ALTER TABLE ' + QUOTENAME(SCHEMA_NAME(fk.schema_id)) + N'.' + QUOTENAME(OBJECT_NAME(fk.parent_object_id))
       + N' WITH NOCHECK ADD CONSTRAINT ' + QUOTENAME(fk.name) + N' FOREIGN KEY ('
       + STUFF((SELECT N', ' + QUOTENAME(COL_NAME(fkc.parent_object_id, fkc.parent_column_id)) FROM sys.foreign_key_columns fkc
                WHERE fkc.constraint_object_id = fk.object_id ORDER BY fkc.constraint_column_id FOR XML PATH('')), 1, 2, N'')
       + N') REFERENCES ' + QUOTENAME(OBJECT_SCHEMA_NAME(fk.referenced_object_id)) + N'.' + QUOTENAME(OBJECT_NAME(fk.referenced_object_id)) + N' ('
       + STUFF((SELECT N', ' + QUOTENAME(COL_NAME(fkc.referenced_object_id, fkc.referenced_column_id)) FROM sys.foreign_key_columns fkc
                WHERE fkc.constraint_object_id = fk.object_id ORDER BY fkc.constraint_column_id FOR XML PATH('')), 1, 2, N'')
       + N')'
FROM sys.foreign_keys fk
WHERE fk.is_ms_shipped = 0
