using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Evmelix.Update
{
    /// <summary>
    /// Reads the update package embedded in this program. With prefixed true a name is taken
    /// below the root namespace, so "Scripts.X.sql" reads "Evmelix.Update.Scripts.X.sql".
    /// </summary>
    internal static class EmbeddedData
    {
        private const string m_rootNamespace = "Evmelix.Update.";

        private static string FullName(string name, bool prefixed)
        {
            return prefixed ? m_rootNamespace + name : name;
        }

        /// <summary>
        /// Throws FileNotFoundException when the package holds no such resource.
        /// </summary>
        public static Stream ResourceOpen(string name, bool prefixed)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(FullName(name, prefixed));
            if (stream == null)
                throw new FileNotFoundException("The update package holds no resource \"" + FullName(name, prefixed) + "\".");
            return stream;
        }

        public static string ResourceRead(string name, bool prefixed)
        {
            using (StreamReader reader = new StreamReader(ResourceOpen(name, prefixed)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The full names of the resources that start with the prefix.
        /// </summary>
        public static List<string> ResourceListNamesPrefixed(string prefix, bool prefixed)
        {
            return new List<string>(Array.FindAll(Assembly.GetExecutingAssembly().GetManifestResourceNames(),
                name => name.StartsWith(FullName(prefix, prefixed), StringComparison.Ordinal)));
        }
    }
}
