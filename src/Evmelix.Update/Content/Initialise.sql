PRINT 'Refreshing the content statistics'
EXEC sp_updatestats
