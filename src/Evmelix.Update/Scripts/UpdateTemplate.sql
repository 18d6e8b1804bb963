IF EXISTS (SELECT 1 FROM md_letter_template WHERE type_code = @typecode AND doc_name = @docname)
    UPDATE md_letter_template SET settings = @settings, item = @item WHERE type_code = @typecode AND doc_name = @docname
ELSE
    INSERT INTO md_letter_template (type_code, doc_name, settings, item) VALUES (@typecode, @docname, @settings, @item)
