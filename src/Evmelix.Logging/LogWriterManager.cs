/*
 * Builds log writers from configuration and keeps them in one static registry keyed by name, which
 * every public method reads or changes. The load paths take the "loggers" section from the
 * application config, from a given config file, or by a single name. Each loads the writer type by
 * reflection, calls its (Guid, string) constructor, copies parsed settings onto its Info,
 * activates it and registers it; an already registered name returns the existing writer unchanged.
 * GetLogger, WriteLog and the close methods work only on registered writers, so loading must come
 * first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using Evmelix.Logging.ConfigurationSections;

namespace Evmelix.Logging
{
    public class LogWriterManager
    {
        /// <summary>
        /// Keyed by logger name, not id, and shared by all methods, so writers persist across load
        /// calls until CloseLoggers or CloseLogger removes them.
        /// </summary>
        private static Dictionary<string, ILogWriter> m_loggers = new Dictionary<string, ILogWriter>();

        public static ILogWriterGroup LoadLoggers()
        {
            // The application config must declare a section named "loggers" of LoggerSection type;
            // when it is absent, GetSection yields null and the result is an empty group.
            LoggerSection section = (LoggerSection)ConfigurationManager.GetSection("loggers");
            return LoadLoggers(section);
        }

        /// <summary>
        /// Each name is resolved separately through CreateLogger, which rereads the application
        /// config. A name listed twice passes the same registered writer to group.Add twice, and an
        /// unknown name throws LoggerNotFoundException, losing the group built so far.
        /// </summary>
        public static ILogWriterGroup LoadLoggers(string[] loggernames)
        {
            ILogWriterGroup group = new LogWriterGroup();
            foreach (string name in loggernames)
                group.Add(CreateLogger(name));

            return group;
        }

        public static ILogWriterGroup LoadLoggers(string configFile)
        {
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFile;

            // ConfigurationUserLevel.None reads the mapped file without per-user settings; a file
            // lacking the section gives a null section and an empty group.
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            LoggerSection section = (LoggerSection)config.GetSection("loggers");
            
            return LoadLoggers(section);
        }

        /// <summary>
        /// Walks entries in file order, building or reusing one writer per non-viewer-only entry.
        /// Any parse or reflection error stops the walk and propagates: entries before it stay
        /// registered, but the group is lost. For example, if the third entry has daysold="abc",
        /// the first two writers remain in m_loggers, and a later call reuses them while building
        /// the third again.
        /// </summary>
        private static ILogWriterGroup LoadLoggers(LoggerSection section)
        {
            ILogWriterGroup group = new LogWriterGroup();
            if (section != null)
            {
                foreach (LoggerElement element in section.LoggerItems)
                {
                    string loggerName = element.Name;
                    // ViewerOnly is parsed before anything else, so a viewer-only entry needs no
                    // valid assembly, type or numbers; a value other than true or false throws
                    // here.
                    if (!bool.Parse(element.ViewerOnly))
                    {
                        string id = element.Id;
                        string logAssemblyName = element.LogAssembly;
                        string logTypeName = element.LogType;
                        string defaultAccess = element.DefaultAccess;
                        string description = element.Description;
                        string relativePath = element.RelativePath;
                        string daysOld = element.DaysOld;
                        string archive = element.Archive;
                        string delete = element.Delete;
                        string logLevel = element.Level;
                        string rollLogFile = element.Roll;
                        string rollSize = element.RollSize;
                        string maxFileSize = element.MaxFileSize;
                        string dateSpawn = element.DateSpawn;
                   
                        ILogWriter logger;

                        // The check is by name only: a second entry with an already registered
                        // name, even with a different id or type, gets the first writer, and its
                        // own settings are ignored.
                        if (!m_loggers.ContainsKey(loggerName))
                        {
                            // ReflectLogger gives null for an unknown type name, and
                            // GetConstructor gives null when no public (Guid, string) constructor
                            // exists, so each writer type must provide exactly that constructor.
                            Type logType = ReflectLogger(logAssemblyName, logTypeName);
                            ConstructorInfo info = logType.GetConstructor(new Type[] { typeof(Guid), typeof(string) });

                            logger = (ILogWriter)info.Invoke(new object[] { new Guid(id), loggerName});
                            logger.Info.Description = description;
                            logger.Info.RelativePath = relativePath;
                            logger.Info.DaysOld = int.Parse(daysOld);
                            logger.Info.Archive = bool.Parse(archive);
                            logger.Info.Delete = bool.Parse(delete);
                            logger.Info.Level = (LogLevelThreshold)Enum.Parse(typeof(LogLevelThreshold), logLevel);
                            logger.Info.RollLogFile = bool.Parse(rollLogFile);
                            // rollsize feeds MaxRollSize as an int and maxfilesize feeds
                            // MaxFileSize as a long; a non-numeric attribute throws
                            // FormatException before the writer is registered.
                            logger.Info.MaxRollSize = int.Parse(rollSize);
                            logger.Info.MaxFileSize = long.Parse(maxFileSize);
                            logger.Info.DefaultAccess = bool.Parse(defaultAccess);
                            logger.Info.DateSpawn = (DateSpawnType)Enum.Parse(typeof(DateSpawnType), dateSpawn);
                            
                            // Registered only once activated, so if ActivateLogger throws, a later
                            // load builds and activates the writer again.
                            logger.ActivateLogger();
                            m_loggers.Add(loggerName, logger);
                        }
                        else
                        {
                            // Otherwise retrieve the logger from the loggers list.
                            logger = m_loggers[loggerName];
                        }

                        group.Add(logger);
                    }
                }
            }

            return group;
        }

        /// <summary>
        /// Only reads the registry and never loads, so a name not yet loaded, or already closed,
        /// throws LoggerNotLoadedException.
        /// </summary>
        public static ILogWriter GetLogger(string loggername)
        {
            if (!m_loggers.ContainsKey(loggername))
                throw new LoggerNotLoadedException(loggername);

            return m_loggers[loggername];
        }

        /// <summary>
        /// Loads or reuses every configured writer, not just this one, then looks the name up in
        /// the resulting group.
        /// </summary>
        public static ILogWriter LoadLogger(string loggername)
        {
            ILogWriterGroup group = LoadLoggers();
            return group[loggername];
        }

        /// <summary>
        /// Sends to each registered writer whose Info.DefaultAccess is true; writers with
        /// defaultaccess false receive messages only through a direct reference. With nothing
        /// loaded, nothing is written.
        /// </summary>
        public static void WriteLog(LogLevel level, string msg, params object[] var)
        {
            foreach (KeyValuePair<string, ILogWriter> item in m_loggers)
            {
                if (item.Value.Info.DefaultAccess)
                    item.Value.Write(level, msg, var);
            }
        }

        public static void CloseLoggers()
        {
            // Disposes writers and drops them, so a later load builds fresh ones.
            Dictionary<string, ILogWriter>.Enumerator itr = m_loggers.GetEnumerator();
            // If a Dispose call throws, the remaining writers are not disposed and the Clear below
            // is not reached.
            while (itr.MoveNext())
                itr.Current.Value.Dispose();
            m_loggers.Clear();
        }

        public static void CloseLogger(string loggername, string message)
        {
            // GetLogger throws for an unregistered name; closing here leaves the writer in the
            // registry, so GetLogger still returns it afterwards.
            ILogWriter logger = GetLogger(loggername);
            if (logger != null)
                logger.CloseLogger(message);
        }

        public static void CloseLogger(string loggername)
        {
            // Only drops the registry entry; the writer is neither closed nor disposed here, and a
            // later load builds a new one under the same name.
            if (m_loggers.ContainsKey(loggername))
                m_loggers.Remove(loggername);
        }

        /// <summary>
        /// Reads a LogConfigDS from the XML in the stream, builds or reuses the writer for that
        /// name's product row, then writes the header, so a reused writer receives the header again
        /// on each call.
        /// </summary>
        private static ILogWriter CreateLogger(Stream stream, string loggername, string header)
        {
            LogConfigDS ds = new LogConfigDS();
            ds.ReadXml(stream);

            LogConfigDS.LogProductRow product = ds.GetLogProduct(loggername);
            ILogWriter logger = CreateLogWriter(product);
            logger.WriteHeader(header);
            return logger;
        }

        private static ILogWriter CreateLogger(string loggername)
        {
            LoggerSection section = (LoggerSection)ConfigurationManager.GetSection("loggers");
            if (section != null)
            {
                // The match uses ordinal, case-sensitive string.Equals on Name, and the first
                // non-viewer-only entry with that name wins. If none matches, or the section is
                // absent, the loop ends and LoggerNotFoundException is thrown.
                foreach (LoggerElement element in section.LoggerItems)
                {
                    string name = element.Name;
                    string viewerOnly = element.ViewerOnly;

                    if (name.Equals(loggername) && !bool.Parse(viewerOnly))
                    {
                        string id = element.Id;
                        string logAssemblyName = element.LogAssembly;
                        string logTypeName = element.LogType;
                        string description = element.Description;
                        string relativePath = element.RelativePath;
                        string daysOld = element.DaysOld;
                        string archive = element.Archive;
                        string delete = element.Delete;
                        string logLevel = element.Level;
                        string rollLogFile = element.Roll;
                        string rollSize = element.RollSize;
                        string maxFileSize = element.MaxFileSize;
                        string defaultAccess = element.DefaultAccess;
                        string dateSpawn = element.DateSpawn;

                        ILogWriter logger;

                        if (!m_loggers.ContainsKey(name))
                        {
                            Type logType = ReflectLogger(logAssemblyName, logTypeName);
                            ConstructorInfo info = logType.GetConstructor(new Type[] { typeof(Guid), typeof(string) });

                            logger = (ILogWriter)info.Invoke(new object[] { new Guid(id), name });
                            logger.Info.Description = description;
                            logger.Info.RelativePath = relativePath;
                            logger.Info.DaysOld = int.Parse(daysOld);
                            logger.Info.Archive = bool.Parse(archive);
                            logger.Info.Delete = bool.Parse(delete);
                            logger.Info.Level = (LogLevelThreshold)Enum.Parse(typeof(LogLevelThreshold), logLevel);
                            logger.Info.RollLogFile = bool.Parse(rollLogFile);
                            logger.Info.MaxRollSize = int.Parse(rollSize);
                            logger.Info.MaxFileSize = long.Parse(maxFileSize);
                            logger.Info.ViewerOnly = bool.Parse(viewerOnly);
                            logger.Info.DefaultAccess = bool.Parse(defaultAccess);
                            logger.Info.DateSpawn = (DateSpawnType)Enum.Parse(typeof(DateSpawnType), dateSpawn);
                            
                            logger.ActivateLogger();
                            m_loggers.Add(name, logger);
                        }
                        else
                        {
                            // Otherwise retrieve the logger from the loggers list.
                            logger = m_loggers[name];
                        }

                        return logger;
                    }
                }
            }

            throw new LoggerNotFoundException(loggername);
        }

        private static ILogWriter CreateLogWriter(LogConfigDS.LogProductRow config)
        {
            ILogWriter logger;

            // The row already holds typed values, so settings are cast or copied rather than
            // parsed, and the new writer is registered under config.Name.
            if (!m_loggers.ContainsKey(config.Name) &&
                config.ViewerOnly == false)
            {
                Type logType = ReflectLogger(config.LogAssembly, config.LogType);
                ConstructorInfo info = logType.GetConstructor(new Type[] { typeof(Guid), typeof(string) });

                logger = (ILogWriter)info.Invoke(new object[] { config.Id, config.Name });
                logger.Info.Description = config.Description;
                logger.Info.RelativePath = config.RelativePath;
                logger.Info.DaysOld = config.DaysOld;
                logger.Info.Archive = config.Archive;
                logger.Info.Delete = config.Delete;
                logger.Info.Level = (LogLevelThreshold)config.Level;
                logger.Info.RollLogFile = config.RollLogFile;
                logger.Info.MaxRollSize = config.MaxRollSize;
                logger.Info.MaxFileSize = config.MaxFileSize;
                logger.Info.ViewerOnly = config.ViewerOnly;
                logger.Info.DefaultAccess = config.DefaultAccess;
                logger.Info.DateSpawn = (DateSpawnType)config.DateSpawn;
                m_loggers.Add(config.Name, logger);
            }
            else
            {
                // Otherwise retrieve the logger from the loggers list.
                logger = m_loggers[config.Name];
            }
            
            return logger;
        }

        private static Type ReflectLogger(string asm, string type)
        {
            // Assembly.Load takes an assembly name resolved through the normal load rules, not a
            // file path. A missing assembly throws, while GetType returns null for a type name it
            // cannot find.
            Assembly assembly = Assembly.Load(asm);
            Type logType = assembly.GetType(type);

            return logType;
        }
    }
}
