using System;
using System.IO;
using Xunit;

// The log managers are process-wide registries: tests that share them run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evmelix.Tests
{
    /// <summary>
    /// Points PUBLIC at a folder of the test run's own, and writes logger configuration files.
    /// </summary>
    static class LogFolders
    {
        public static readonly string Public = Path.Combine(Path.GetTempPath(), "evmelix-tests-" + Guid.NewGuid().ToString("N"));

        static LogFolders()
        {
            Directory.CreateDirectory(Public);
            Environment.SetEnvironmentVariable("PUBLIC", Public);
        }

        /// <summary>The base folder of the logs with that relative path.</summary>
        public static string LogFolder(string relativePath)
        {
            return Path.Combine(Public, "Documents", "EVMELIX", relativePath);
        }

        /// <summary>
        /// A config file whose loggers section holds one add element for each attribute list
        /// given, e.g. Write("id='…' name='A' …").
        /// </summary>
        public static string WriteConfig(params string[] loggers)
        {
            string file = Path.Combine(Public, Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(file,
                "<configuration><configSections><section name='loggers' type='Evmelix.Logging.ConfigurationSections.LoggerSection, Evmelix.Logging'/></configSections>" +
                "<loggers><logger>" + string.Concat(Array.ConvertAll(loggers, l => "<add " + l + "/>")) + "</logger></loggers></configuration>");
            return file;
        }

        /// <summary>
        /// The attributes of one logger with a fresh id, for the given writer type; each override
        /// ("level='Warning'") replaces the attribute of its name or adds it.
        /// </summary>
        public static string Logger(string name, string relativePath, string logType, params string[] overrides)
        {
            var attributes = new System.Collections.Generic.Dictionary<string, string>
            {
                { "id", "'" + Guid.NewGuid() + "'" }, { "name", "'" + name + "'" }, { "relativepath", "'" + relativePath + "'" },
                { "daysold", "'7'" }, { "level", "'All'" }, { "rollsize", "'2'" }, { "maxfilesize", "'1048576'" },
                { "logassembly", logType.StartsWith("Evmelix.Logging.Log4Net.") ? "'Evmelix.Logging.Log4Net'" : "'Evmelix.Logging'" },
                { "logtype", "'" + logType + "'" },
                { "viewassembly", "'Evmelix.Logging.Log4Net'" }, { "viewtype", "'Evmelix.Logging.Log4Net.TextFileViewer'" }
            };
            foreach (string attribute in overrides)
                attributes[attribute.Substring(0, attribute.IndexOf('='))] = attribute.Substring(attribute.IndexOf('=') + 1);
            return string.Join(" ", System.Linq.Enumerable.Select(attributes, a => a.Key + "=" + a.Value));
        }
    }
}
