IF EXISTS ({1})
    UPDATE md_pated_category SET category_name = @categoryName WHERE pated_category_id = ({2})
ELSE
    INSERT INTO md_pated_category (category_id, category_name, parent_id)
    SELECT ISNULL(MAX(category_id), 0) + 1, @categoryName, ISNULL(({0}), 0) FROM md_pated_category
