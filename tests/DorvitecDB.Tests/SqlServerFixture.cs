using System;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using Dorvitec.Security;
using SqlServerStandIn;
using Xunit;

namespace Dorvitec.DB.Tests
{
    // Starts the SQL Server stand-in in-process on the port that App.config names, on a fresh SQLite file.
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        private readonly TdsServer server;

        public SqlServerFixture()
        {
            var dataSource = new SqlConnectionStringBuilder(DorvitecDecEncryption.Decode(ConfigurationManager.ConnectionStrings["Connection String"].ConnectionString)).DataSource;
            server = new TdsServer(int.Parse(dataSource.Split(',')[1]), file);
            server.Start();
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
