/*
 * Holds one update script with its name, progress message, zipped form, schema range and caller
 * data. Every constructor chains to the two-argument one, which sets the name and zeroes the
 * schema bounds. Longer overloads then overwrite those values.
 */
namespace Evmelix.Update
{
    using System;
    
    public class ScriptItem
    {
        /// <summary>
        /// These fields start as "", so their getters return empty text rather than null when a
        /// constructor does not set them.
        /// </summary>
        private string m_progressMessage = "";
        private string _script = "";
        private string m_scriptZip = "";
        private string _name = "";

        public int Id { get; set; }

        public object Tag { get; set; }

        public string PreEvent { get; set; }
        
        public string PostEvent { get; set; }

        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                // Replace removes every ".sql" in the name, not just a trailing one, so
                // "a.sql.sql" becomes "a". A null value throws.
                this._name = value.Replace(".sql", "");
            }
        }

        public string ProgressMessage
        {
            get { return this.m_progressMessage; }
        }

        public string Script
        {
            get
            {
                return this._script;
            }

            set
            {
                // Trimming happens only through this setter.
                this._script = value.Trim();
            }
        }

        public string ScriptZip
        {
            get { return this.m_scriptZip; }
        }

        public int SchemaMin { get; set; }

        public int SchemaMax { get; set; }

        public ScriptItem(string name, string script)
        {
            this.Name = name;
            // The field is assigned directly, so a script passed to a constructor keeps its
            // surrounding whitespace.
            this._script = script;
            // Both bounds start at zero. The overloads that take schemaMin and schemaMax replace
            // them after this constructor runs.
            this.SchemaMin = 0;
            this.SchemaMax = 0;
        }

        public ScriptItem(string name, string progressMessage, string script)
            : this(name, script)
        {
            this.m_progressMessage = progressMessage;
        }

        public ScriptItem(string name, string progressMessage, string script, string scriptZip, int schemaMin, int schemaMax)
            : this(name, script)
        {
            this.m_progressMessage = progressMessage;
            this.m_scriptZip = scriptZip;
            this.SchemaMin = schemaMin;
            this.SchemaMax = schemaMax;
        }

        public ScriptItem(string name, string script, string scriptZip, int schemaMin, int schemaMax)
            : this(name, script)
        {
            this.m_scriptZip = scriptZip;
            this.SchemaMin = schemaMin;
            this.SchemaMax = schemaMax;
        }

        /// <summary>
        /// Chains through the six-argument constructor, then sets Id and Tag, which no other
        /// overload assigns.
        /// </summary>
        public ScriptItem(int id, string name, string progressMessage, string script, string scriptZip, int schemaMin, int schemaMax, object tag)
            : this(name, progressMessage, script, scriptZip, schemaMin, schemaMax)
        {
            this.Id = id;
            this.Tag = tag;
        }
    }
}
