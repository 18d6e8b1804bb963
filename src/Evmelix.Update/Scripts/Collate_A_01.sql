-- Setup: a failing statement rolls the whole collation change back.
INSERT INTO #CollationScripts (title, sql) VALUES (N'Preparing the collation change', N'SET XACT_ABORT ON')
