-- Finish: back to the session's usual error handling.
INSERT INTO #CollationScripts (title, sql) VALUES (N'Finishing the collation change', N'SET XACT_ABORT OFF')
