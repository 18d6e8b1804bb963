using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;

namespace Evmelix.Update
{
    /// <summary>
    /// Zip archives of the embedded package and of the installed documents, through DotNetZip.
    /// </summary>
    internal static class Zipping
    {
        /// <summary>
        /// The names of the files in an embedded archive, folders left out.
        /// </summary>
        public static string[] ListMem(string resource)
        {
            List<string> names = new List<string>();
            using (ZipFile zip = OpenMem(resource))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsDirectory)
                        names.Add(entry.FileName);
                }
            }
            return names.ToArray();
        }

        public static ZipFile OpenMem(string resource)
        {
            return ZipFile.Read(EmbeddedData.ResourceOpen(resource, true));
        }

        public static ZipFile Open(string path)
        {
            return ZipFile.Read(path);
        }

        /// <summary>
        /// The entry's content from the start, or null when the archive has no such entry.
        /// </summary>
        public static MemoryStream ExtractMem(ZipFile zip, string entry, string password)
        {
            if (!zip.ContainsEntry(entry))
                return null;

            MemoryStream stream = new MemoryStream();
            if (string.IsNullOrEmpty(password))
                zip[entry].Extract(stream);
            else
                zip[entry].ExtractWithPassword(stream, password);
            stream.Position = 0;
            return stream;
        }

        public static void Delete(ZipFile zip, string entry)
        {
            if (zip.ContainsEntry(entry))
                zip.RemoveEntry(entry);
        }

        /// <summary>
        /// Adds or replaces the entry, encrypted with the password unless it is empty; the stream
        /// is read when the archive is saved.
        /// </summary>
        public static void Update(ZipFile zip, string entry, Stream content, string password)
        {
            ZipEntry updated = zip.UpdateEntry(entry, content);
            if (!string.IsNullOrEmpty(password))
                updated.Password = password;
        }
    }
}
