// Stands in for System.Data.OleDb on this machine, where the real one works on Windows only. It holds only what
// OleDbDataAccess calls and hands the work to SQLite through Microsoft.Data.Sqlite: the connection opens the file
// that the OLE DB connection string's Data Source names and ignores its Provider. Parameters bind by name (@name).
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public enum OleDbType
    {
        VarChar,
        Integer,
        Decimal,
        Date,
        Binary,
        LongVarChar
    }

    public class OleDbParameter : SqliteParameter
    {
        public OleDbParameter(string name, OleDbType type)
            : base(name, ToSqliteType(type))
        {
            OleDbType = type;
        }

        public OleDbParameter(string name, OleDbType type, int size)
            : base(name, ToSqliteType(type), size)
        {
            OleDbType = type;
        }

        public OleDbType OleDbType { get; set; }

        // SQLite has input parameters only: the direction is kept as it is given
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        private static SqliteType ToSqliteType(OleDbType type)
        {
            return type == OleDbType.Integer ? SqliteType.Integer : type == OleDbType.Binary ? SqliteType.Blob : SqliteType.Text;
        }
    }

    public class OleDbConnection : SqliteConnection
    {
        public OleDbConnection(string connectionString)
            : base(new SqliteConnectionStringBuilder { DataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"] }.ToString())
        {
        }
    }

    public class OleDbCommand : SqliteCommand
    {
        public OleDbCommand()
        {
        }

        public OleDbCommand(string commandText, OleDbConnection connection)
            : base(commandText, connection)
        {
        }
    }

    public class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter()
        {
        }

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
            : this(new OleDbCommand(selectCommandText, selectConnection))
        {
        }

        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
            : this(selectCommandText, new OleDbConnection(selectConnectionString))
        {
        }
    }
}
