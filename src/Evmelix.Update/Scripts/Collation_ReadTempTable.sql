SELECT title, sql FROM #CollationScripts ORDER BY id
