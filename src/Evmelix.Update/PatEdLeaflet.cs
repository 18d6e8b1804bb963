/*
 * Holds a leaflet's path, name and optional file name, fixed at construction and exposed
 * read-only.
 */
namespace Evmelix.Update
{
    internal class PatEdLeaflet
    {
        private string m_path;
        /// <summary>
        /// Both constructors replace this initial value with their name argument.
        /// </summary>
        private string m_name = string.Empty;
        /// <summary>
        /// Stays empty when the two-argument constructor is used.
        /// </summary>
        private string m_filename = string.Empty;

        public PatEdLeaflet(string path, string name)
        {
            m_path = path;
            m_name = name;
        }

        public PatEdLeaflet(string path, string name, string filename)
        {
            m_path = path;
            m_name = name;
            m_filename = filename;
        }

        public string Path
        {
            get
            {
                return m_path;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public string Filename
        {
            get
            {
                return m_filename;
            }
        }
    }
}
