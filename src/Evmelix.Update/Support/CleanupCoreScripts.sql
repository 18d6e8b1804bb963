IF OBJECT_ID(N'dbo.usp_Support_TableRowCounts', N'P') IS NOT NULL
    DROP PROCEDURE dbo.usp_Support_TableRowCounts
