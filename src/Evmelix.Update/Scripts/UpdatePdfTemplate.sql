IF EXISTS (SELECT 1 FROM md_pdf_templates WHERE packageid = @PackageId)
    UPDATE md_pdf_templates SET packagedescription = @PackageDescription, packagedata = @PackageData WHERE packageid = @PackageId
ELSE
    INSERT INTO md_pdf_templates (packageid, packagedescription, packagedata) VALUES (@PackageId, @PackageDescription, @PackageData)
