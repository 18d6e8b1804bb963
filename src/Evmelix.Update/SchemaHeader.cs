using System;
using System.Xml;

namespace Evmelix.Update
{
    /// <summary>
    /// The versions the package's schema update brings, read from Schema.Schema.xml.
    /// </summary>
    class SchemaHeader
    {
        /// <summary>The schema version the package updates to.</summary>
        public int CompatSchemaVersion { get; private set; }
        /// <summary>The schema version the package's delta update starts from.</summary>
        public int DeltaUpgradeVersion { get; private set; }
        /// <summary>The suite version the package writes; empty when it writes none.</summary>
        public string CompatSuiteVersion { get; private set; }

        public SchemaHeader()
        {
            XmlDocument schema = new XmlDocument();
            schema.Load(EmbeddedData.ResourceOpen("Schema.Schema.xml", true));
            XmlNode settings = schema.SelectSingleNode("Schema/UpdateSchema");

            CompatSchemaVersion = Convert.ToInt32(settings.Attributes["to"].Value);
            DeltaUpgradeVersion = Convert.ToInt32(settings.Attributes["from"].Value);
            CompatSuiteVersion = settings.Attributes["updateSuiteTo"].Value;
        }
    }
}
