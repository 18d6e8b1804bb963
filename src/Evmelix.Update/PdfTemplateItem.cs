/*
 * Holds a package id with the description and file name of its PDF template, set once at
 * construction.
 */
namespace Evmelix.Update
{
    internal class PdfTemplateItem
    {
        public int PackageId { get; private set; }
        public string Description { get; private set; }
        public string FileName { get; private set; }

        /// <summary>
        /// With only the id given, description and file name become empty text.
        /// </summary>
        public PdfTemplateItem(int packageId)
            : this(packageId, "", "")
        {
        }
        public PdfTemplateItem(int packageId, string description, string fileName)
        {
            PackageId = packageId;
            Description = description;
            FileName = fileName;
        }
    }
}
