IF OBJECT_ID(N'dbo.usp_Support_TableRowCounts', N'P') IS NOT NULL
    DROP PROCEDURE dbo.usp_Support_TableRowCounts
GO
CREATE PROCEDURE dbo.usp_Support_TableRowCounts
AS
BEGIN
    DECLARE @line NVARCHAR(400)
    DECLARE tables CURSOR LOCAL FAST_FORWARD FOR
        SELECT SCHEMA_NAME(t.schema_id) + N'.' + t.name + N': ' + CONVERT(NVARCHAR(20), SUM(p.rows))
        FROM sys.tables t INNER JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1)
        WHERE t.is_ms_shipped = 0
        GROUP BY t.schema_id, t.name
        ORDER BY 1
    OPEN tables
    FETCH NEXT FROM tables INTO @line
    WHILE @@FETCH_STATUS = 0
    BEGIN
        PRINT @line
        FETCH NEXT FROM tables INTO @line
    END
    CLOSE tables
    DEALLOCATE tables
END
GO
