/*
 * Carries one DBF-to-SQL column mapping as seven values. The constructor sets them all, and the
 * properties have private setters, so no other class can change them afterwards. Nothing is
 * checked on the way in: null names or type strings are stored exactly as given.
 */
using System.Data.Common;

using Evmelix.Logging;
using System.Data.SqlClient;

namespace Evmelix.Update
{
    internal class DbfToSqlColumnItem
    {
        public string DbfColumn { get; private set; }
        public string SqlColumn { get; private set; }
        public bool DbfColumnEncrypted { get; private set; }
        public bool SqlColumnEncrypt { get; private set; }
        public bool AllowNull { get; private set; }
        public string DotNetType { get; private set; }
        public bool SpecialProcessingRequired { get; private set; }

        public DbfToSqlColumnItem(string dbfColumn,
            bool dbfColumnEncrypted,
            string sqlColumn,
            bool sqlColumnEncrypt,
            bool allowNull,
            string dotNetType,
            bool specialProcessing)
        {
            DbfColumn = dbfColumn;
            SqlColumn = sqlColumn;
            DbfColumnEncrypted = dbfColumnEncrypted;
            SqlColumnEncrypt = sqlColumnEncrypt;
            AllowNull = allowNull;
            DotNetType = dotNetType;
            SpecialProcessingRequired = specialProcessing;
        }
    }
}
