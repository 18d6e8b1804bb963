/*
 * Chooses and remembers a database connection configuration, held in static fields so every SQL
 * instance shares it. The Database-enum constructor resolves the server and database from the
 * registry MRU values or the current configuration. The InitialiseConfiguration override records
 * configurations for EVMELIX or EVMELIX_SAMPLES so a later Clinical request reuses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evmelix.Update
{
	public class SQL : SQLBase
	{
		public enum Database
		{
			Previous,			// Use the previously configured database
			Clinical,
			master,
			MRU,
			EVMELIX_CONTENT,
			EVMELIX,
			EVMELIX_SAMPLES,
			EVMELIX_MNGEZY,
			EVMELIX_SAMPLES_MNGEZY
		}

		private static string _connectionString;

		public static Configuration Configuration
		{
			get;
			private set;
		}

		public override Configuration SqlConfiguration
		{
			get { return Configuration; }
			protected set { Configuration = value; }
		}

		protected override string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}

		/// <summary>
		/// Set only when a config id is present and the database is EVMELIX or EVMELIX_SAMPLES.
		/// </summary>
		private static Configuration _lastClinicalConfiguration;

		public SQL(string configId, string logName) :
			base(configId, logName)
		{
		}

		public SQL(Database database, string logName)
		{
			switch (database)
			{
				// Previous keeps any existing configuration and initialises only when none exists
				// yet.
				case Database.Previous:
					if (Configuration == null)
					{
						InitialiseConfiguration(Registry.MRU, logName);
					}
					break;
				case Database.Clinical:
					if (_lastClinicalConfiguration == null)
					{
						InitialiseConfiguration(Registry.MRU, logName);
					}
					else
					{
						InitialiseConfiguration(_lastClinicalConfiguration.Id, _lastClinicalConfiguration.Server, _lastClinicalConfiguration.Database, logName);
					}
					break;
				default:
					if (Configuration == null)
					{
						// MRU takes its database name from the registry; other values use the enum
						// name itself, so Database.EVMELIX_CONTENT selects "EVMELIX_CONTENT".
						InitialiseConfiguration(Registry.MRU, Registry.MRUServer, database == Database.MRU ? Registry.MRUDatabase : database.ToString(), logName);
					}
					else
					{
						InitialiseConfiguration(Configuration.Id, Configuration.Server, database == Database.MRU ? Registry.MRUDatabase : database.ToString(), logName);
					}
					break;
			}
		}

		public SQL(string server, string database, string logName) :
			base(server, database, logName)
		{ }

		protected override void InitialiseConfiguration(string configId, string server, string database, string logName)
		{
			base.InitialiseConfiguration(configId, server, database, logName);

			// save this to the last used clinical configuration if it has an id and is clinical
			if (!string.IsNullOrEmpty(configId))
			{
				// Upper-casing makes the match case-insensitive, so "evmelix_samples" also
				// qualifies.
				if (new List<string>() { "EVMELIX", "EVMELIX_SAMPLES" }.Contains(database.ToUpper()))
				{
					_lastClinicalConfiguration = Configuration;
				}
			}
		}
	}
}
