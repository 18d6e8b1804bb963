/*
 * Maps the "loggers" configuration section onto objects: the section holds one collection, read
 * from a child element named "logger", whose entries become LoggerElement objects keyed by their
 * id. Every attribute is read and stored as a raw string with a textual default, so no format is
 * checked here. LogWriterManager converts the strings with bool.Parse, int.Parse, long.Parse,
 * Enum.Parse and new Guid when it builds writers, so a malformed value fails there rather than
 * when the file is read.
 */
using System.Configuration;

namespace Evmelix.Logging.ConfigurationSections
{
    internal class LoggerSection : System.Configuration.ConfigurationSection
    {
        /// <summary>
        /// Because this is not the default collection, entries sit inside a child element named
        /// "logger". With the base collection's default add/remove/clear handling, each entry is
        /// written as an "add" element within it.
        /// </summary>
        [ConfigurationProperty("logger", IsDefaultCollection=false)]
        public LoggerCollection LoggerItems 
        {
            get { return (LoggerCollection)this["logger"]; }
        }
    }

    [ConfigurationCollection(typeof(LoggerElement))]
    internal class LoggerCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new LoggerElement();
        }

        /// <summary>
        /// Entries are keyed by id alone, so two entries with the same id clash as one key even if
        /// their names differ; LogWriterManager, in turn, keys the writers it builds by name.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((LoggerElement)element).Id;
        }

        /// <summary>
        /// Returns the entry at a zero-based position in the order the collection holds them; there
        /// is no lookup by id or name, so callers that want a name iterate the collection.
        /// </summary>
        public LoggerElement this[int idx]
        {
            get { return (LoggerElement)BaseGet(idx); }
        }
    }

    internal class LoggerElement : ConfigurationElement
    {
        /// <summary>
        /// Required, and the collection key; LogWriterManager passes it to new Guid, so it must be
        /// in a format that constructor accepts.
        /// </summary>
        [ConfigurationProperty("id", DefaultValue="", IsKey=true, IsRequired=true)]
        public string Id
        {
            get { return (string)this["id"]; }
            set { this["id"] = value; }
        }

        [ConfigurationProperty("name", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string Name 
        {
            get { return (string)this["name"]; }
            set { this["name"] = value; }
        }

        [ConfigurationProperty("description", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string Description
        {
            get { return (string)this["description"]; }
            set { this["description"] = value; }
        }

        /// <summary>
        /// Parsed with bool.Parse, so only "true" or "false", in any letter case, is accepted; it
        /// decides whether LogWriterManager.WriteLog sends messages to this writer.
        /// </summary>
        [ConfigurationProperty("defaultaccess", DefaultValue = "true", IsKey = false, IsRequired = false)]
        public string DefaultAccess
        {
            get { return (string)this["defaultaccess"]; }
            set { this["defaultaccess"] = value; }
        }

        [ConfigurationProperty("relativepath", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string RelativePath
        {
            get { return (string)this["relativepath"]; }
            set { this["relativepath"] = value; }
        }

        /// <summary>
        /// Parsed with int.Parse into the writer's DaysOld, so the attribute must hold a whole
        /// number.
        /// </summary>
        [ConfigurationProperty("daysold", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string DaysOld
        {
            get { return (string)this["daysold"]; }
            set { this["daysold"] = value; }
        }

        [ConfigurationProperty("archive", DefaultValue = "false", IsKey = false, IsRequired = false)]
        public string Archive
        {
            get { return (string)this["archive"]; }
            set { this["archive"] = value; }
        }

        [ConfigurationProperty("delete", DefaultValue = "false", IsKey = false, IsRequired = false)]
        public string Delete
        {
            get { return (string)this["delete"]; }
            set { this["delete"] = value; }
        }

        /// <summary>
        /// Converted with Enum.Parse to LogLevelThreshold, which is case-sensitive by default, so
        /// it must match a member name exactly or be a number.
        /// </summary>
        [ConfigurationProperty("level", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string Level
        {
            get { return (string)this["level"]; }
            set { this["level"] = value; }
        }

        [ConfigurationProperty("roll", DefaultValue = "true", IsKey = false, IsRequired = false)]
        public string Roll
        {
            get { return (string)this["roll"]; }
            set { this["roll"] = value; }
        }

        /// <summary>
        /// Read as an int for the writer's MaxRollSize, while maxfilesize below is read as a long.
        /// </summary>
        [ConfigurationProperty("rollsize", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string RollSize
        {
            get { return (string)this["rollsize"]; }
            set { this["rollsize"] = value; }
        }

        [ConfigurationProperty("maxfilesize", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string MaxFileSize
        {
            get { return (string)this["maxfilesize"]; }
            set { this["maxfilesize"] = value; }
        }

        [ConfigurationProperty("logassembly", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string LogAssembly
        {
            get { return (string)this["logassembly"]; }
            set { this["logassembly"] = value; }
        }

        [ConfigurationProperty("logtype", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string LogType
        {
            get { return (string)this["logtype"]; }
            set { this["logtype"] = value; }
        }

        [ConfigurationProperty("viewassembly", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string ViewAssembly
        {
            get { return (string)this["viewassembly"]; }
            set { this["viewassembly"] = value; }
        }

        [ConfigurationProperty("viewtype", DefaultValue = "", IsKey = false, IsRequired = false)]
        public string ViewType
        {
            get { return (string)this["viewtype"]; }
            set { this["viewtype"] = value; }
        }

        /// <summary>
        /// When "true", both loaders skip the entry entirely, so it yields no writer and no group
        /// member.
        /// </summary>
        [ConfigurationProperty("vieweronly", DefaultValue = "false", IsKey = false, IsRequired = false)]
        public string ViewerOnly
        {
            get { return (string)this["vieweronly"]; }
            set { this["vieweronly"] = value; }
        }

        /// <summary>
        /// The default "0" is a number, not a name, so Enum.Parse turns it into the DateSpawnType
        /// value numbered 0.
        /// </summary>
        [ConfigurationProperty("datespawn", DefaultValue = "0", IsKey = false, IsRequired = false)]
        public string DateSpawn
        {
            get { return (string)this["datespawn"]; }
            set { this["datespawn"] = value; }
        }
    }
}
