-- Deletes {1}.{2}, an object of type {0}. EXEC takes a variable, not an expression: the statement
-- is built first.
DECLARE @statement NVARCHAR(MAX);
SET @statement = N'DROP ' + CASE '{0}' WHEN 'IsUserTable' THEN N'TABLE' WHEN 'IsView' THEN N'VIEW' WHEN 'IsProcedure' THEN N'PROCEDURE' ELSE N'FUNCTION' END
      + N' ' + QUOTENAME(N'{1}') + N'.' + QUOTENAME(N'{2}');
EXEC (@statement);
