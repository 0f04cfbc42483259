/*
 * Brings up a TdsServer for the whole SqlServer test collection. Its port is the part after the
 * comma in the Data Source of the decoded main connection string, and its data goes into a new
 * temporary SQLite file. The account-control schema script copied beside the test binaries is run
 * once through it. Dispose clears the SqlClient pools before it stops the server and deletes the
 * file, so no pooled connection is left holding the file open.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using Dorvitec.Security;
using SqlServerStandIn;
using Xunit;

namespace Dorvitec.DB.Tests
{
    // Starts the SQL Server stand-in in-process on the port that App.config names, on a fresh SQLite file,
    // and applies the account-control schema that src ships.
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        private readonly TdsServer server;

        public SqlServerFixture()
        {
            var dataSource = new SqlConnectionStringBuilder(DorvitecDecEncryption.Decode(ConfigurationManager.ConnectionStrings["Connection String"].ConnectionString)).DataSource;
            server = new TdsServer(int.Parse(dataSource.Split(',')[1]), file);
            server.Start();
            new DataAccess(ConfigurationManager.ConnectionStrings["DorvitecAccountControlConnectionString"].ConnectionString, DataAccess.DatabaseType.SQLServer)
                .ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AccountControl.sql")));
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            server.Stop();
            File.Delete(file);
        }
    }

    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture> { }
}
