// Stores the words given on the command line, reads them back, then checks an account and logs its use.
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Dorvitec.DB;

// Probes a table by counting its rows: a SqlException, as when the table does not exist, is taken
// to mean absent, while any other exception still propagates.
static bool Exists(DataAccess da, string table)
{
    try
    {
        da.ExecuteScalar("SELECT count(*) FROM " + table);
        return true;
    }
    catch (SqlException)
    {
        return false;
    }
}

// The parameterless DataAccess takes its connection from configuration, and the Word table is
// created only when the probe finds it absent.
var da = new DataAccess();
if (!Exists(da, "Word"))
    da.ExecuteNonQuery("CREATE TABLE Word (Text nvarchar(100), Added datetime)");
foreach (string word in args)
{
    var insert = new DataAccess.CommandStruct { CommandText = "INSERT INTO Word VALUES (@text, @added)", CommandType = CommandType.Text };
    // A plain SqlParameter and one made by AddParameter share the same array.
    insert.Parameters = new IDataParameter[] { new SqlParameter("@text", SqlDbType.NVarChar, 100), da.AddParameter("@added", DataAccess.DataType.DateTime) };
    insert.Parameters[0].Value = word;
    insert.Parameters[1].Value = DateTime.Now;
    da.ExecuteNonQuery(insert);
}
foreach (DataRow row in da.ExecuteQueryDataTable("SELECT Text, Added FROM Word").Rows)
    Console.WriteLine($"{row["Text"]}\t{row["Added"]:yyyy-MM-dd HH:mm:ss}");

var accounts = new DataAccess(ConfigurationManager.ConnectionStrings["DorvitecAccountControlConnectionString"].ConnectionString, DataAccess.DatabaseType.SQLServer);
if (!Exists(accounts, "AccountInfo"))
    accounts.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AccountControl.sql")));
// Convert.ToInt32 turns whatever the scalar comes back as into an int, so the demo row is seeded
// only while none exists.
if (Convert.ToInt32(accounts.ExecuteScalar("SELECT count(*) FROM AccountInfo WHERE AccountNo = 'demo'")) == 0)
    accounts.ExecuteNonQuery("INSERT INTO AccountInfo (AccountNo, AccountPwd, AccountName, CustomerCount) VALUES ('demo', 'secret', 'Demo account', 1)");
var account = new MultiAccount();
// The interpolation is evaluated left to right, so AuthAccount runs and fills Property before
// AccountName is read.
Console.WriteLine($"AuthAccount: {account.AuthAccount("demo", "secret")} ({account.Property.AccountName})");
Console.WriteLine($"UseLog: {account.UseLog("demo", "127.0.0.1", "U1", "Example user", "C1", "EX")}");
