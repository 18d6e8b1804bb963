/*
 * Builds a group of log viewers from the "loggers" configuration section, read from the
 * application's own configuration or from a named file. Each public entry point reads the section
 * and passes it to LoadViewerItems. That method turns every logger element into a LoggerInfo,
 * loads the viewer type named in the element by reflection, and creates it with that LoggerInfo.
 * Nothing is cached, so each call reads the configuration again and creates new viewer instances.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace Evmelix.Logging
{
    public class LogViewerManager
    {
        #region Creational Methods

        public static ILogViewerGroup LoadViewers()
        {
            ConfigurationSections.LoggerSection section = (ConfigurationSections.LoggerSection)ConfigurationManager.GetSection("loggers");
            return LoadViewerItems(section);   
        }

        public static ILogViewerGroup LoadViewers(string configFile)
        {
            // The mapped file is opened at the None user level, so no per-user configuration is
            // layered over it.
            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = configFile;

            System.Configuration.Configuration config =
                    ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            ConfigurationSections.LoggerSection section = (ConfigurationSections.LoggerSection)config.GetSection("loggers");
            return LoadViewerItems(section);
        }

        public static ILogViewer LoadViewer(string logname)
        {
            ConfigurationSections.LoggerSection section = (ConfigurationSections.LoggerSection)ConfigurationManager.GetSection("loggers");
            // The whole section is loaded and every viewer created in order to pick one. The
            // indexer gives null when logname is not configured.
            ILogViewerGroup group = LoadViewerItems(section);
            return group[logname];    
        }

        #endregion

        #region Private Methods

        private static ILogViewerGroup LoadViewerItems(ConfigurationSections.LoggerSection section)
        {
            ILogViewerGroup group = new LogViewerGroup();

            // A missing section yields an empty group instead of an error.
            if (section != null)
            {
                foreach (ConfigurationSections.LoggerElement logger in section.LoggerItems)
                {
                    string name = logger.Name;
                    string viewerOnly = logger.ViewerOnly; 
                    string id = logger.Id;
                    string viewasm = logger.ViewAssembly;
                    string viewtype = logger.ViewType;
                    string defaultACL = logger.DefaultAccess;                    

                    string desc = logger.Description;
                    string relativePath = logger.RelativePath;
                    string daysOld = logger.DaysOld;
                    string archive = logger.Archive;
                    string delete = logger.Delete;
                    string level = logger.Level;
                    string roll = logger.Roll;
                    string rollSize = logger.RollSize;
                    string maxFileSize = logger.MaxFileSize;
                    string dateSpawn = logger.DateSpawn;

                    // Only the first element with a given name is used. Later duplicates are
                    // skipped before any parsing, so their values are never checked.
                    if (!group.Contains(name))
                    {
                        // Every value arrives as text and is parsed here, so a malformed entry
                        // throws. bool.Parse accepts only true or false in any letter case,
                        // int.Parse and long.Parse need plain numbers, and Enum.Parse matches
                        // member names case-sensitively.
                        LoggerInfo info = new LoggerInfo(new Guid(id), name);
                        info.ViewerOnly = bool.Parse(viewerOnly);
                        info.Description = desc;
                        info.RelativePath = relativePath;
                        info.DaysOld = int.Parse(daysOld);
                        info.Archive = bool.Parse(archive);
                        info.Delete = bool.Parse(delete);
                        info.Level = (LogLevelThreshold)Enum.Parse(typeof(LogLevelThreshold), level);
                        info.RollLogFile = bool.Parse(roll);
                        info.MaxRollSize = int.Parse(rollSize);
                        info.MaxFileSize = long.Parse(maxFileSize);
                        info.DefaultAccess = bool.Parse(defaultACL);
                        info.DateSpawn = (DateSpawnType)Enum.Parse(typeof(DateSpawnType), dateSpawn);

                        Type t = ReflectViewer(viewasm, viewtype);
                        // The viewer type needs a public constructor taking a LoggerInfo, since
                        // that is the constructor CreateInstance looks for.
                        ILogViewer viewer = (ILogViewer)Activator.CreateInstance(t, info);

                        group.Add(viewer);
                    }
                }
            }
            return group;
        }

        private static Type ReflectViewer(string asm, string type)
        {
            // asm goes to Assembly.Load, so it is an assembly name resolved by the runtime, not a
            // file path. GetType needs the namespace-qualified type name.
            Assembly assembly = Assembly.Load(asm);
            Type t = assembly.GetType(type);
            return t;
        }

        #endregion
    }
}
