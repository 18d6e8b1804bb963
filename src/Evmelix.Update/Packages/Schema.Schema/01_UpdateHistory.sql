PRINT 'Adding the schema update history'
IF OBJECT_ID(N'dbo.evmelix_schema_history', N'U') IS NULL
    CREATE TABLE dbo.evmelix_schema_history (
        schema_version INT NOT NULL,
        updated DATETIME NOT NULL DEFAULT GETDATE())
GO
PRINT 'Recording schema 413'
INSERT INTO dbo.evmelix_schema_history (schema_version) VALUES (413)
GO
