/*
 * Wraps ADO.NET access behind a provider switch: the DbType set at construction routes parameter,
 * connection, command and adapter requests to the SQL Server helper, and every other value, Oracle
 * included, to the OLE DB helper. Execute methods take their connection from NewConnection, open
 * it if closed, build commands through NewCommand and close it afterwards unless ManualConnection
 * is set. In manual mode NewConnection creates one connection and returns it on later calls, so a
 * caller can Open it, run several operations in one session and Close it. DataTableToSqlTmpTable
 * combines these to copy a DataTable into a new table.
 */
using System;
using System.Collections;
using RgtSecurity = Dorvitec.Security;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data;
using System.Configuration;

using System.Collections.Generic;
using System.Text;

namespace Dorvitec.DB
{
    public class DataAccess
    {
        #region Field
        /// <summary>
        /// Passed as is to the provider helpers; the parameterless constructor may already have
        /// appended an Application Name entry to it.
        /// </summary>
        private string connectionString;
        private DatabaseType dbType;
        /// <summary>
        /// Cached connection, filled and reused by NewConnection only while manualConnection is
        /// true; the Connection setter lets a caller supply one directly.
        /// </summary>
        private IDbConnection connection = null;
        /// <summary>
        /// When true, the execute methods leave the connection open and NewConnection reuses the
        /// cached one; Open and Close act only in this mode.
        /// </summary>
        private bool manualConnection = false;
        #endregion

        #region Property
        public string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; }
        }

        public DatabaseType DbType
        {
            get { return dbType; }
            set { dbType = value; }
        }

        public IDbConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        public bool ManualConnection
        {
            get { return manualConnection; }
            set { manualConnection = value; }
        }
        #endregion

        #region Construtor
        public DataAccess(string connectionString, DatabaseType dbType)
        {
            this.ConnectionString = connectionString;
            this.DbType = dbType;
        }

        /// <summary>
        /// Matches the name case-sensitively; any name not listed, including null or a lower-case
        /// spelling, falls back to OleDb.
        /// </summary>
        public DataAccess(String connectionString, String dbTypeName)
        {
            this.ConnectionString = connectionString;

            switch (dbTypeName)
            {
                case "SQLServer":
                    this.DbType = DatabaseType.SQLServer;
                    break;
                case "Oracle":
                    this.DbType = DatabaseType.Oracle;
                    break;
                case "Xml":
                    this.DbType = DatabaseType.Xml;
                    break;
                case "OleDb":
                    this.DbType = DatabaseType.OleDb;
                    break;
                default:
                    this.DbType = DatabaseType.OleDb;
                    break;
            }
        }

        /// <summary>
        /// Reads the configuration entry named "Connection String" and passes its value through
        /// Decode before use; if the entry is missing, reading its ConnectionString property
        /// throws.
        /// </summary>
        public DataAccess()
        {
            this.ConnectionString = ConfigurationManager.ConnectionStrings["Connection String"].ConnectionString;
            this.ConnectionString = RgtSecurity.DorvitecDecEncryption.Decode(this.ConnectionString);

            switch (ConfigurationManager.ConnectionStrings["Connection String"].ProviderName)
            {
                case "SQLServer":
                    // Only the SQLServer branch tags the connection string with a caller name.
                    // This constructor shares CommonService's namespace, so its own frame is
                    // skipped and the code that created the DataAccess is the one named.
                    this.ConnectionString = AddStackTraceMethodInfo(this.ConnectionString);
                    this.DbType = DatabaseType.SQLServer;
                    break;
                case "Oracle":
                    this.DbType = DatabaseType.Oracle;
                    break;
                case "Xml":
                    this.DbType = DatabaseType.Xml;
                    break;
                case "OleDb":
                    this.DbType = DatabaseType.OleDb;
                    break;
                default:
                    this.DbType = DatabaseType.OleDb;
                    break;
            }
        }

        /// <summary>
        /// subDataBaseがtrueで、設定UsingSubDatabaseが"true"の場合は、SubConnectionStringがセットされる。
        /// それ以外は通常どおりという変わったコンストラクタ。
        /// </summary>
        /// <param name="subDataBase"></param>
        public DataAccess(Boolean subDataBase)
        {
            // The sub entry is used only when subDataBase is true and the app setting equals
            // exactly the lower-case text "true". The provider type below is read from the main
            // entry in both cases, and no Application Name is appended here.
            if (subDataBase && ConfigurationManager.AppSettings.Get("UsingSubDatabase") != null
                    && ConfigurationManager.AppSettings.Get("UsingSubDatabase") == "true")
                this.ConnectionString = ConfigurationManager.ConnectionStrings["SubConnectionString"].ConnectionString;
            else
                this.ConnectionString = ConfigurationManager.ConnectionStrings["Connection String"].ConnectionString;

            this.ConnectionString = RgtSecurity.DorvitecDecEncryption.Decode(this.ConnectionString);

            switch (ConfigurationManager.ConnectionStrings["Connection String"].ProviderName)
            {
                case "SQLServer":
                    this.DbType = DatabaseType.SQLServer;
                    break;
                case "Oracle":
                    this.DbType = DatabaseType.Oracle;
                    break;
                case "Xml":
                    this.DbType = DatabaseType.Xml;
                    break;
                case "OleDb":
                    this.DbType = DatabaseType.OleDb;
                    break;
                default:
                    this.DbType = DatabaseType.OleDb;
                    break;
            }
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Chooses the helper by DbType; Oracle has no branch of its own and takes the default OLE
        /// DB helper, as in every other switch in this class.
        /// </summary>
        public IDbDataParameter AddParameter(string name, DataType type)
        {
            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.AddParameter(name, type);
                case DatabaseType.Xml:
                    return OleDbDataAccess.AddParameter(name, type);
                case DatabaseType.OleDb:
                    return OleDbDataAccess.AddParameter(name, type);
                default:
                    return OleDbDataAccess.AddParameter(name, type);
            }
        }

        public IDbDataParameter AddParameter(string name, DataType type, int size)
        {
            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.AddParameter(name, type, size);
                case DatabaseType.Xml:
                    return OleDbDataAccess.AddParameter(name, type, size);
                case DatabaseType.OleDb:
                    return OleDbDataAccess.AddParameter(name, type, size);
                default:
                    return OleDbDataAccess.AddParameter(name, type, size);
            }
        }

        /// <summary>
        /// Same routing as the shorter overloads, also passing size and direction, for example for
        /// output or return-value parameters.
        /// </summary>
        public IDbDataParameter AddParameter(string name, DataType type, int size, ParameterDirection parameterDirection)
        {
            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.AddParameter(name, type, size, parameterDirection);
                case DatabaseType.Xml:
                    return OleDbDataAccess.AddParameter(name, type, size, parameterDirection);
                case DatabaseType.OleDb:
                    return OleDbDataAccess.AddParameter(name, type, size, parameterDirection);
                default:
                    return OleDbDataAccess.AddParameter(name, type, size, parameterDirection);
            }
        }

        /// <summary>
        /// 新建Connection,如果历史Connection存在，则返回当前Connection
        /// </summary>
        /// <returns></returns>
        public IDbConnection NewConnection()
        {
            // Outside manual mode every call asks the helper for a new connection, so two execute
            // calls never share a session. In manual mode the first call creates the connection
            // and later calls return that same object until Connection is set back to null.
            IDbConnection cnn = null;

            //如果已经设置，则返回已经设置的Connection
            if (manualConnection)
            {
                if (connection != null)
                    return connection;
            }

            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    cnn = SqlDataAccess.NewConnection(this.ConnectionString);
                    break;
                case DatabaseType.Xml:
                    cnn = OleDbDataAccess.NewConnection(this.ConnectionString);
                    break;
                case DatabaseType.OleDb:
                    cnn = OleDbDataAccess.NewConnection(this.ConnectionString);
                    break;
                default:
                    cnn = OleDbDataAccess.NewConnection(this.ConnectionString);
                    break;
            }

            //如果没有缓存conn
            if (manualConnection)
            {
                //加入到当前对象
                connection = cnn;
            }

            return cnn;
        }

        public IDbCommand NewCommand()
        {
            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.NewCommand();
                case DatabaseType.Xml:
                    return OleDbDataAccess.NewCommand();
                case DatabaseType.OleDb:
                    return OleDbDataAccess.NewCommand();
                default:
                    return OleDbDataAccess.NewCommand();
            }
        }

        /// <summary>
        /// Casts the connection to the provider's concrete type, so a connection of the other
        /// provider throws InvalidCastException; no CommandType is set here.
        /// </summary>
        public IDbCommand NewCommand(string commandText, IDbConnection connection)
        {
            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.NewCommand(commandText, (SqlConnection)connection);
                case DatabaseType.Xml:
                    return OleDbDataAccess.NewCommand(commandText, (OleDbConnection)connection);
                case DatabaseType.OleDb:
                    return OleDbDataAccess.NewCommand(commandText, (OleDbConnection)connection);
                default:
                    return OleDbDataAccess.NewCommand(commandText, (OleDbConnection)connection);
            }

        }

        /// <summary>
        /// Forces CommandType.Text and attaches the transaction only when one is given;
        /// ExecuteSqlTran relies on this to enlist each statement.
        /// </summary>
        public IDbCommand NewCommand(string commandText, IDbConnection connection, IDbTransaction transaction)
        {
            IDbCommand command = NewCommand(commandText, connection);
            command.CommandType = CommandType.Text;

            if (transaction != null)
            {
                command.Transaction = transaction;
            }

            return command;
        }

        /// <summary>
        /// Copies CommandType and each parameter object from the struct into the new command; a
        /// null Parameters array adds none.
        /// </summary>
        public IDbCommand NewCommand(CommandStruct commandStruct, IDbConnection connection, IDbTransaction transaction)
        {
            IDbCommand command = NewCommand(commandStruct.CommandText, connection);
            command.CommandType = commandStruct.CommandType;

            if (transaction != null)
            {
                command.Transaction = transaction;
            }

            if (commandStruct.Parameters != null)
            {
                foreach (IDataParameter parameter in commandStruct.Parameters)
                    command.Parameters.Add(parameter);
            }

            return command;
        }

        public IDataAdapter NewDataAdapater()
        {

            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.NewDataAdapater();
                case DatabaseType.Xml:
                    return OleDbDataAccess.NewDataAdapater();
                case DatabaseType.OleDb:
                    return OleDbDataAccess.NewDataAdapater();
                default:
                    return OleDbDataAccess.NewDataAdapater();
            }
        }

        /// <summary>
        /// The command is cast to the provider's concrete command type, so it must come from an
        /// instance with the same DbType.
        /// </summary>
        public IDataAdapter NewDataAdapater(IDbCommand command)
        {

            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.NewDataAdapater((SqlCommand)command);
                case DatabaseType.Xml:
                    return OleDbDataAccess.NewDataAdapater((OleDbCommand)command);
                case DatabaseType.OleDb:
                    return OleDbDataAccess.NewDataAdapater((OleDbCommand)command);
                default:
                    return OleDbDataAccess.NewDataAdapater((OleDbCommand)command);
            }
        }

        public IDataAdapter NewDataAdapater(string commandText, IDbConnection connection)
        {

            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.NewDataAdapater(commandText, (SqlConnection)connection);
                case DatabaseType.Xml:
                    return OleDbDataAccess.NewDataAdapater(commandText, (OleDbConnection)connection);
                case DatabaseType.OleDb:
                    return OleDbDataAccess.NewDataAdapater(commandText, (OleDbConnection)connection);
                default:
                    return OleDbDataAccess.NewDataAdapater(commandText, (OleDbConnection)connection);
            }
        }

        /// <summary>
        /// The helper receives only the connection string, not the cached connection, so this
        /// overload and the string-based query methods built on it do not use the manual-mode
        /// connection.
        /// </summary>
        public IDataAdapter NewDataAdapater(string commandText)
        {

            switch (this.DbType)
            {
                case DatabaseType.SQLServer:
                    return SqlDataAccess.NewDataAdapater(commandText, ConnectionString);
                case DatabaseType.Xml:
                    return OleDbDataAccess.NewDataAdapater(commandText, ConnectionString);
                case DatabaseType.OleDb:
                    return OleDbDataAccess.NewDataAdapater(commandText, ConnectionString);
                default:
                    return OleDbDataAccess.NewDataAdapater(commandText, ConnectionString);
            }
        }



        /// <summary>
        /// Runs each CommandStruct in list order inside one transaction on one connection. The
        /// first failure rolls back all earlier statements and rethrows, including an item that is
        /// not a CommandStruct and fails the cast. An empty list begins and commits an empty
        /// transaction. Example: with three structs where the second throws, the first is undone
        /// and the third never runs.
        /// </summary>
        public void ExecuteTran(ArrayList commandStructList)
        {
            IDbConnection cnn = NewConnection();
            try
            {
                if (cnn.State == ConnectionState.Closed)
                {
                    cnn.Open();
                }

                // BeginTransaction needs an open connection, hence the open step above; if opening
                // fails, no transaction exists and the outer catch just rethrows.
                IDbTransaction transaction = cnn.BeginTransaction();
                try
                {
                    for (int i = 0; i < commandStructList.Count; i++)
                    {
                        CommandStruct cStruct = (CommandStruct)commandStructList[i];
                        IDbCommand command = NewCommand(cStruct, cnn, transaction);

                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // In manual mode the connection stays open, even after a rollback, until the
                // caller's Close.
                if (!manualConnection)
                {
                    if (cnn.State != ConnectionState.Closed)
                    {
                        cnn.Close();
                    }
                }
            }

        }

        /// <summary>
        /// Same flow as ExecuteTran, but each item is plain SQL text run as CommandType.Text with
        /// no parameters. An item that is not a string fails the foreach cast inside the
        /// transaction and triggers the rollback.
        /// </summary>
        public void ExecuteSqlTran(ArrayList commandTextList)
        {
            IDbConnection cnn = NewConnection();
            try
            {
                if (cnn.State == ConnectionState.Closed)
                {
                    cnn.Open();
                }

                IDbTransaction transaction = cnn.BeginTransaction();
                try
                {
                    foreach (string commandText in commandTextList)
                    {
                        IDbCommand command = NewCommand(commandText, cnn, transaction);
                        command.ExecuteNonQuery();
                    }

                    transaction.Commit();
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manualConnection)
                {
                    if (cnn.State != ConnectionState.Closed)
                    {
                        cnn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Runs the text outside any transaction and returns the affected-row count reported by the
        /// provider; outside manual mode the finally block closes the connection again.
        /// </summary>
        public int ExecuteNonQuery(string sqlString)
        {
            IDbConnection cnn = NewConnection();
            try
            {
                if (cnn.State == ConnectionState.Closed)
                {
                    cnn.Open();
                }

                IDbCommand command = NewCommand(sqlString, cnn);
                return command.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manualConnection)
                {
                    if (cnn.State != ConnectionState.Closed)
                    {
                        cnn.Close();
                    }
                }
            }
        }

        public int ExecuteNonQuery(CommandStruct commandStruct)
        {
            IDbConnection cnn = NewConnection();
            try
            {
                if (cnn.State == ConnectionState.Closed)
                {
                    cnn.Open();
                }

                IDbCommand command = NewCommand(commandStruct, cnn, null);
                return command.ExecuteNonQuery();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manualConnection)
                {
                    if (cnn.State != ConnectionState.Closed)
                    {
                        cnn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when the query yields
        /// no rows; the value is read before the finally block closes the connection.
        /// </summary>
        public object ExecuteScalar(string sqlString)
        {
            IDbConnection cnn = NewConnection();
            try
            {
                if (cnn.State == ConnectionState.Closed)
                {
                    cnn.Open();
                }

                IDbCommand command = NewCommand(sqlString, cnn);
                return command.ExecuteScalar();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manualConnection)
                {
                    if (cnn.State != ConnectionState.Closed)
                    {
                        cnn.Close();
                    }
                }
            }
        }

        public object ExecuteScalar(CommandStruct commandStruct)
        {
            IDbConnection cnn = NewConnection();
            try
            {
                if (cnn.State == ConnectionState.Closed)
                {
                    cnn.Open();
                }

                IDbCommand command = NewCommand(commandStruct, cnn, null);
                return command.ExecuteScalar();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (!manualConnection)
                {
                    if (cnn.State != ConnectionState.Closed)
                    {
                        cnn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Fill opens and closes the adapter's connection itself, so no explicit open or close is
        /// needed. Each result set of the SQL batch becomes one table in the returned DataSet.
        /// </summary>
        public DataSet ExecuteQueryDataSet(string sqlString)
        {
            DataSet dataSet = new DataSet();
            IDataAdapter dataAdapter = NewDataAdapater(sqlString);
            dataAdapter.Fill(dataSet);

            return dataSet;
        }

        /// <summary>
        /// Returns only the first result set. Null means the SQL produced no result set at all,
        /// while a query with zero rows still returns an empty table.
        /// </summary>
        public DataTable ExecuteQueryDataTable(string sqlString)
        {
            DataSet dataSet = new DataSet();

            IDataAdapter dataAdapter = NewDataAdapater(sqlString);
            dataAdapter.Fill(dataSet);

            if (dataSet.Tables.Count >= 1)
            {
                return dataSet.Tables[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// tableIndex counts result sets from zero, and an index past the last one gives null.
        /// Example: for a batch of two SELECTs, tableIndex 1 returns the second table and 2 returns
        /// null.
        /// </summary>
        public DataTable ExecuteQueryDataTable(string sqlString, int tableIndex)
        {
            DataSet dataSet = new DataSet();

            IDataAdapter dataAdapter = NewDataAdapater(sqlString);
            dataAdapter.Fill(dataSet);

            if (dataSet.Tables.Count > tableIndex)
            {
                return dataSet.Tables[tableIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike the string overloads, this one goes through NewConnection, so in manual mode it
        /// runs on the cached connection. Fill opens a closed connection and closes it again, and
        /// leaves an already open one open.
        /// </summary>
        public DataSet ExecuteQueryDataSet(CommandStruct commandStruct)
        {
            DataSet dataSet = new DataSet();
            IDbConnection cnn = NewConnection();
            IDataAdapter dataAdapter = NewDataAdapater(NewCommand(commandStruct, cnn, null));
            dataAdapter.Fill(dataSet);
            return dataSet;
        }

        public DataTable ExecuteQueryDataTable(CommandStruct commandStruct)
        {
            DataSet dataSet = new DataSet();
            IDbConnection cnn = NewConnection();
            IDataAdapter dataAdapter = NewDataAdapater(NewCommand(commandStruct, cnn, null));
            dataAdapter.Fill(dataSet);

            if (dataSet.Tables.Count >= 1)
            {
                return dataSet.Tables[0];
            }
            else
            {
                return null;
            }
        }

        public DataTable ExecuteQueryDataTable(CommandStruct commandStruct, int tableIndex)
        {
            DataSet dataSet = new DataSet();
            IDbConnection cnn = NewConnection();
            IDataAdapter dataAdapter = NewDataAdapater(NewCommand(commandStruct, cnn, null));
            dataAdapter.Fill(dataSet);

            if (dataSet.Tables.Count > tableIndex)
            {
                return dataSet.Tables[tableIndex];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Does something only in manual mode, and only after NewConnection or the Connection
        /// setter has supplied a connection. The state is not checked, so call it only while the
        /// connection is closed, since opening an already open SqlConnection or OleDbConnection
        /// throws.
        /// </summary>
        public void Open()
        {
            //手動で接続している場合
            if (!manualConnection)
                return;

            //手動で接続したが、接続が存在しない場合
            if (connection == null)
                return;

            connection.Open();

        }

        /// <summary>
        /// Counterpart of Open with a state check, so calling it twice does nothing more. Outside
        /// manual mode the execute methods close their own connections and this returns at once.
        /// </summary>
        public void Close()
        {
            //手動で接続している場合
            if (!manualConnection)
                return;

            //手動で接続したが、接続が存在しない場合
            if (connection == null)
                return;

            if (connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Creates a table from the DataTable's columns with one CREATE TABLE, then sends one
        /// parameterised INSERT per row through ExecuteNonQuery, and returns the table name. The
        /// inserts are not wrapped in a transaction, so a failure midway leaves the rows inserted
        /// so far. The DataTable's own TableName is overwritten with the name used.
        /// </summary>
        public string DataTableToSqlTmpTable(string tmpTableName, DataTable dt)
        {
            DataSet tmp_ds = dt.DataSet;
            if (tmp_ds == null)
            {
                tmp_ds = new DataSet();
                tmp_ds.Tables.Add(dt);
            }

            StringBuilder sbCreateCmd = new StringBuilder();
            StringBuilder sbInsertCmd = new StringBuilder();

            int n = 1;
            foreach (DataColumn dc in dt.Columns)
            {
                // Each column adds a leading comma that is stripped later. Example: columns Id
                // (Int32) and Name (String) give ",[Id] INT,[Name] NVARCHAR(1000)" and ",@p1,@p2".
                sbCreateCmd.AppendFormat(",[{0}] {1}", dc.ColumnName, ConvertToSqlType(dc.DataType));
                sbInsertCmd.AppendFormat(",@p{0}", n);
                n++;
            }
            // Needs at least one column: on an empty builder Remove(0, 1) throws
            // ArgumentOutOfRangeException.
            sbInsertCmd.Remove(0, 1);

            string tableName = tmpTableName;
            // A null or empty name becomes "##" plus the GUID's 32 hex digits, a name SQL Server
            // treats as a global temporary table.
            if (string.IsNullOrEmpty(tableName)) tableName = "##" + Guid.NewGuid().ToString("N");
            dt.TableName = tableName;

            // With the example columns this runs CREATE TABLE [t] ([Id] INT,[Name]
            // NVARCHAR(1000)). Outside manual mode this statement and each insert run on separate
            // connections; manual mode keeps them all on one session.
            var cmdText = string.Format("CREATE TABLE [{0}] ({1})", tableName, sbCreateCmd.Remove(0, 1));
            this.ExecuteNonQuery(cmdText);

            //开始插入
            foreach (DataRow dr in dt.Rows)
            {
                CommandStruct cs = new CommandStruct();
                cs.CommandText = string.Format("INSERT INTO [{0}] VALUES({1})", tableName, sbInsertCmd);
                cs.CommandType = CommandType.Text;
                // A fresh parameter array is built for each row, so no parameter object is shared
                // between commands. Names run from @p1 to @pN in column order to match the VALUES
                // list.
                cs.Parameters = new IDataParameter[dt.Columns.Count];


                n = 1;
                foreach (DataColumn dc in dt.Columns)
                {
                    cs.Parameters[n - 1] = AddParameter(string.Format("@p{0}", n), ConvertDataType(dc.DataType));
                    // String columns get DbType.String after creation, replacing whatever the
                    // helper set for the Varchar mapping.
                    if (dc.DataType == typeof(string)) cs.Parameters[n - 1].DbType = System.Data.DbType.String;
                    n++;
                }

                n = 1;
                foreach (DataColumn dc in dt.Columns)
                {
                    // Values come straight from the row, so DBNull cells are sent as database
                    // NULL.
                    cs.Parameters[n - 1].Value = dr[dc];
                    n++;
                }

                this.ExecuteNonQuery(cs);
            }
            return tableName;
        }

        /// <summary>
        /// Maps a CLR type to the CREATE TABLE column type by its lower-cased full name. Decimal,
        /// double and single all become FLOAT, and every unlisted type, including String, Int16 and
        /// byte arrays, becomes NVARCHAR(1000).
        /// </summary>
        public static string ConvertToSqlType(Type type)
        {
            switch (type.FullName.ToLower())
            {
                case "system.int32":
                    return "INT";
                case "system.int64":
                    return "BIGINT";
                case "system.boolean":
                    return "BIT";
                case "system.datetime":
                    return "DATETIME";
                case "system.decimal":
                case "system.double":
                case "system.single":
                    return "FLOAT";
                case "system.guid":
                    return "UniqueIdentifier";
                default:
                    return "NVARCHAR(1000)";
            }
        }

        /// <summary>
        /// Maps a CLR type to the DataType used for the insert parameters. Int16 and Boolean go to
        /// Integer and Int64 to Decimal; Text and Image are never produced, and unlisted types fall
        /// back to Varchar.
        /// </summary>
        public static DataType ConvertDataType(Type type)
        {
            switch (type.FullName.ToLower())
            {
                case "system.int16":
                case "system.int32":
                case "system.boolean": //为了支持bit列插入数据库时采用 convert(tinyint,@Parametername)语句报错的问题
                    return DataType.Integer;
                case "system.datetime":
                    return DataType.DateTime;
                case "system.int64":
                case "system.decimal":
                case "system.double":
                case "system.single":
                    return DataType.Decimal;
                case "system.guid":
                    return DataType.Guid;
                default:
                    return DataType.Varchar;
            }
        }
        #endregion

        #region Enum
        /// <summary>
        /// Parameter type handed to the provider helpers by the AddParameter overloads.
        /// </summary>
        public enum DataType
        {
            Varchar,
            Integer,
            Decimal,
            DateTime,
            Text,
            Image,
            Guid
        }

        /// <summary>
        /// Oracle can be selected, but every switch in this class routes it to the OLE DB helper.
        /// </summary>
        public enum DatabaseType
        {
            SQLServer,
            Oracle,
            Xml,
            OleDb
        }
        #endregion

        #region Structure
        /// <summary>
        /// Bundles the text, command type and optional parameters that NewCommand consumes. Being a
        /// struct, it is copied on assignment and boxed when stored in the ArrayList given to
        /// ExecuteTran.
        /// </summary>
        public struct CommandStruct
        {
            public CommandType CommandType;
            public string CommandText;
            public IDataParameter[] Parameters;
        }
        #endregion


        #region 解析数据源加上TraceMethodInfo 静态方法
        /// <summary>
        /// 在连接字符串中加入调用方的类名与方法名作为 Application Name
        /// </summary>
        /// <param name="strConnection"></param>
        /// <returns></returns>
        public static string AddStackTraceMethodInfo(string strConnection)
        {
            // Both steps swallow every exception, so this never throws: a failed stack walk leaves
            // the name empty, and a failed join returns the string unchanged. Example: called from
            // Save on type OrderService in namespace Shop, "Server=s;Database=d;" becomes
            // "Server=s;Database=d;Application Name=MR Shop.OrderService.Save;".
            string MethodName = string.Empty;
            try
            {
                MethodName = CommonService.GetNameByClassAndMethodExcludeCore(); //返回第一个外部方法
            }
            catch (Exception)
            {
            }
            try
            {
                strConnection = JoinConnectionString(strConnection, "Application Name", "MR " + MethodName);
            }
            catch (Exception)
            {
            }
            return strConnection;
        }

        /// <summary>
        /// 这些字段包含=和;不会对审计有价值 ，过长时间用利于查看是否存在潜在死锁
        /// </summary>
        private static string JoinConnectionString(string strConnection, string key, string value)
        {
            // Blank input is returned as is. Otherwise the key is appended only when its text
            // appears nowhere in the string, compared case-insensitively, so a key already
            // present, or the same text inside another value, leaves the string unchanged.
            // Trailing semicolons are trimmed before a single separator is added.
            if (!string.IsNullOrWhiteSpace(strConnection))
            {
                //修改聯線的時候不在加入HOST_NAME、Application Name 注意不區分查詢時的大小寫
                if (strConnection.IndexOf(key, StringComparison.OrdinalIgnoreCase) == -1)
                {
                    strConnection = strConnection.TrimEnd(';') + ";" + key + "=" + value + ";";
                }
            }
            return strConnection;
        }


        #endregion


    }
}
