PRINT 'Rows in each table'
EXEC dbo.usp_Support_TableRowCounts
