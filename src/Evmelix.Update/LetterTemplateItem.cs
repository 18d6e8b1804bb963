/*
 * Holds the name, type, settings and file name of a letter template; all values are fixed at
 * construction and exposed read-only.
 */
using System;

namespace Evmelix.Update
{
    internal class LetterTemplateItem
    {
        private string m_name;
        private string m_type;
        /// <summary>
        /// Settings and file name stay empty when the two-argument constructor is used.
        /// </summary>
        private string m_settings = string.Empty;
        private string m_filename = string.Empty;

        public LetterTemplateItem(string name, string type)
        {
            m_name = name;
            // The type is stored upper-cased, so "docx" is read back as "DOCX"; a null type throws
            // here.
            m_type = type.ToUpper();
        }

        public LetterTemplateItem( string name, string type, string settings, string filename)
        {
            m_name = name;
            m_type = type.ToUpper();
            m_settings = settings;
            m_filename = filename;
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public string Type
        {
            get
            {
                return m_type;
            }
        }

        public string Settings
        {
            get
            {
                return m_settings;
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
