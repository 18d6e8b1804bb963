IF EXISTS ({1})
    UPDATE md_pated_leaflet SET item = @item WHERE pated_leaflet_id = ({1})
ELSE
    INSERT INTO md_pated_leaflet (category_id, leaflet_name, item)
    SELECT ({0}), @lealfetName, @item
