SELECT CASE o.type WHEN 'TF' THEN 'IsTableFunction' WHEN 'IF' THEN 'IsInlineFunction' WHEN 'FN' THEN 'IsScalarFunction'
                   WHEN 'P' THEN 'IsProcedure' WHEN 'U' THEN 'IsUserTable' ELSE 'IsView' END AS objectType,
       SCHEMA_NAME(o.schema_id) AS [schema],
       o.name
FROM sys.objects o
WHERE o.type IN ('TF', 'IF', 'FN', 'P', 'U', 'V') AND o.is_ms_shipped = 0 AND o.name <> 'evmelix_schema_cleanup'
ORDER BY o.type, o.name
