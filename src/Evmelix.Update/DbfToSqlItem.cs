/*
 * Holds one DBF-to-SQL mapping: the DBF file name, a select script, the target SQL table name, a
 * special-processing method name and an ordered list of column mappings. Columns can be given at
 * construction or appended later through AddColumn.
 */
using System.Data.OleDb;
using System.Collections.Generic;

namespace Evmelix.Update
{
	class DbfToSqlItem
	{
		public DbfToSqlItem(string name, string dbfFileName, string dbfSelectScript, string sqlTableName, string specialProcessingMethod, DbfToSqlColumnItem[] columns) :
			this(name, dbfFileName, dbfSelectScript, sqlTableName, specialProcessingMethod)
		{
			// Columns is set only after the chained constructor has filled the other properties.
			// Passing null here makes AddRange in the setter throw ArgumentNullException.
			Columns = columns;
		}

		public DbfToSqlItem(string name, string dbfFileName, string dbfSelectScript, string sqlTableName, string specialProcessingMethod)
		{
			Name = name;
			DbfFileName = dbfFileName;
			DbfSelectScript = dbfSelectScript;
			SqlTableName = sqlTableName;
			SpecialProcessingMethod = specialProcessingMethod;
		}

		public string Name { get; private set; }
		public string DbfFileName { get; private set; }
		public string DbfSelectScript { get; private set; }
		public string SqlTableName { get; private set; }
		public string SpecialProcessingMethod { get; private set; }
		public DbfToSqlColumnItem[] Columns 
		{
			get
			{
				// ToArray builds a new array on each read, so changes to the returned array do not
				// reach the internal list.
				return _columns.ToArray();
			}
			private set
			{
				// Clear runs before AddRange so the setter replaces the list instead of appending
				// to it.
				_columns.Clear();
				_columns.AddRange(value);
			}
		}

		public void AddColumn(DbfToSqlColumnItem column)
		{
			_columns.Add(column);
		}

        private List<DbfToSqlColumnItem> _columns = new List<DbfToSqlColumnItem>();
        
    }
}
