/*
 * Describes one database configuration, either loaded from the registry entry named by a
 * configuration id or built from server and database names given by the caller. Both constructors
 * end by splitting each server string into a machine name and an instance name. Those four
 * properties are therefore always set, to empty text when the server is empty. ConnectedServer,
 * ConnectedDatabase and Description stay writable after construction.
 */
using System;

namespace Evmelix.Update
{
    public class Configuration
    {
        public string Id { get; private set; }
        public string Server { get; private set; }
        public string ServerMachineName { get; private set; }
        public string ServerInstanceName { get; private set; }
        public string Database { get; private set; }
        public string DmsServer { get; private set; }
        public string DmsServerMachineName { get; private set; }
        public string DmsServerInstanceName { get; private set; }
        public string DmsDatabase { get; private set; }
        public string DmsLibrary { get; private set; }
        public string EspServer { get; private set; }
        public string ConnectedServer { get; set; }
        public string ConnectedDatabase { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Lists and combo boxes show the Description, which stays null when the first constructor
        /// gets an empty id.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }

        public Configuration(string configNo)
        {
            Id = configNo;
            // An empty or null id skips the registry reads, leaving the server, database, library
            // and description settings null.
            if (!string.IsNullOrEmpty(configNo))
            {
                Server = Registry.GetServer(configNo);
                Database = Registry.GetDatabase(configNo);
                DmsServer = Registry.GetDmsServer(configNo);
                DmsDatabase = Registry.GetDmsDatabase(configNo);
                DmsLibrary = Registry.GetDmsLibrary(configNo);
                EspServer = Registry.GetEspServer(configNo);
                Description = Registry.GetConfigurationDescription(configNo);
            }
            SetMachineInstanceNames();
        }

        public Configuration(string configNo, string server, string database, string dmsDatabase)
        {
            Id = configNo;
            Server = server;
            Database = database;

            // The document database is taken to live on the same server as the clinical one.
            DmsServer = server;
            DmsDatabase = dmsDatabase;
            DmsLibrary = "";
            EspServer = "";
            Description = "";

            SetMachineInstanceNames();
        }

        private void SetMachineInstanceNames()
        {
            string[] parts;

            if (!string.IsNullOrEmpty(Server))
            {
                // Splits at the first backslash only: "PC1\SQLEXPRESS" gives machine "PC1" and
                // instance "SQLEXPRESS". "PC1" gives an empty instance, and "PC1\A\B" keeps "A\B"
                // as the instance.
                parts = Server.Split("\\".ToCharArray(), 2);
                ServerMachineName = parts[0].Trim();
                ServerInstanceName = parts.Length > 1 ? parts[1].Trim() : "";
            }
            else
            {
                ServerMachineName = "";
                ServerInstanceName = "";
            }

            if (!string.IsNullOrEmpty(DmsServer))
            {
                parts = DmsServer.Split("\\".ToCharArray(), 2);
                DmsServerMachineName = parts[0].Trim();
                DmsServerInstanceName = parts.Length > 1 ? parts[1].Trim() : "";
            }
            else
            {
                DmsServerMachineName = "";
                DmsServerInstanceName = "";
            }
        }
    }
}
