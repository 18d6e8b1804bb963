-- Keeps the definition of {2}.{3} ({1}) at schema {0} before the cleanup deletes it.
IF OBJECT_ID(N'dbo.evmelix_schema_cleanup', N'U') IS NULL
    CREATE TABLE dbo.evmelix_schema_cleanup (
        schema_version INT NOT NULL,
        object_type VARCHAR(30) NOT NULL,
        object_schema SYSNAME NOT NULL,
        object_name SYSNAME NOT NULL,
        definition NVARCHAR(MAX) NULL,
        saved DATETIME NOT NULL DEFAULT GETDATE());
INSERT INTO dbo.evmelix_schema_cleanup (schema_version, object_type, object_schema, object_name, definition)
VALUES ({0}, '{1}', N'{2}', N'{3}', OBJECT_DEFINITION(OBJECT_ID(QUOTENAME(N'{2}') + N'.' + QUOTENAME(N'{3}'))));
