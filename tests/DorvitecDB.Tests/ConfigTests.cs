using System;
using System.Data;
using System.Data.SqlClient;
using Dorvitec.DB;
using Xunit;

namespace Dorvitec.DB.Tests
{
    public class ConfigTests
    {
        const string Main = "Data Source=127.0.0.1,14330;User ID=sa;Password=x";

        [Fact]
        public void DefaultConstructorDecodesAndNamesTheCaller()
        {
            var da = new DataAccess();
            // The default constructor's result is the main string plus ";Application Name=MR "
            // plus the calling type and method names and a closing semicolon, so renaming this
            // test method changes the expected value.
            Assert.Equal(Main + ";Application Name=MR Dorvitec.DB.Tests.ConfigTests.DefaultConstructorDecodesAndNamesTheCaller;", da.ConnectionString);
            Assert.Equal(DataAccess.DatabaseType.SQLServer, da.DbType);
            // A string that already names an application, written here in lower case, comes back
            // unchanged.
            Assert.Equal("Data Source=a;application name=X", DataAccess.AddStackTraceMethodInfo("Data Source=a;application name=X"));
        }

        [Fact]
        public void SubDatabaseConstructorPicksTheConnectionString()
        {
            // true picks the connection string with Initial Catalog=Sub and false picks the main
            // one, and both keep the SQL Server type.
            Assert.Equal("Data Source=127.0.0.1,14330;Initial Catalog=Sub;User ID=sa;Password=x", new DataAccess(true).ConnectionString);
            Assert.Equal(Main, new DataAccess(false).ConnectionString);
            Assert.Equal(DataAccess.DatabaseType.SQLServer, new DataAccess(true).DbType);
        }

        [Fact]
        public void ProviderNamesMapToDatabaseTypes()
        {
            Assert.Equal(DataAccess.DatabaseType.SQLServer, new DataAccess("x", "SQLServer").DbType);
            Assert.Equal(DataAccess.DatabaseType.Oracle, new DataAccess("x", "Oracle").DbType);
            Assert.Equal(DataAccess.DatabaseType.Xml, new DataAccess("x", "Xml").DbType);
            Assert.Equal(DataAccess.DatabaseType.OleDb, new DataAccess("x", "OleDb").DbType);
            // "Access" is accepted as a second name for the OleDb type.
            Assert.Equal(DataAccess.DatabaseType.OleDb, new DataAccess("x", "Access").DbType);
        }

        [Fact]
        public void TypesMapToSqlTypesAndDataTypes()
        {
            Assert.Equal("BIGINT", DataAccess.ConvertToSqlType(typeof(long)));
            Assert.Equal("BIT", DataAccess.ConvertToSqlType(typeof(bool)));
            Assert.Equal("DATETIME", DataAccess.ConvertToSqlType(typeof(DateTime)));
            // decimal maps to FLOAT rather than to an exact type, and every string gets a fixed
            // NVARCHAR(1000).
            Assert.Equal("FLOAT", DataAccess.ConvertToSqlType(typeof(decimal)));
            Assert.Equal("UniqueIdentifier", DataAccess.ConvertToSqlType(typeof(Guid)));
            Assert.Equal("NVARCHAR(1000)", DataAccess.ConvertToSqlType(typeof(string)));
            // bool becomes Integer, double becomes Decimal, and byte[] becomes Varchar.
            Assert.Equal(DataAccess.DataType.Integer, DataAccess.ConvertDataType(typeof(bool)));
            Assert.Equal(DataAccess.DataType.DateTime, DataAccess.ConvertDataType(typeof(DateTime)));
            Assert.Equal(DataAccess.DataType.Decimal, DataAccess.ConvertDataType(typeof(double)));
            Assert.Equal(DataAccess.DataType.Guid, DataAccess.ConvertDataType(typeof(Guid)));
            Assert.Equal(DataAccess.DataType.Varchar, DataAccess.ConvertDataType(typeof(byte[])));
        }

        [Fact]
        public void AddParameterGivesSqlParameters()
        {
            var da = new DataAccess();
            // On a SQL Server DataAccess, AddParameter returns SqlParameters, and the overloads
            // set the given size and direction on them.
            Assert.Equal(SqlDbType.UniqueIdentifier, Assert.IsType<SqlParameter>(da.AddParameter("@g", DataAccess.DataType.Guid)).SqlDbType);
            var p = Assert.IsType<SqlParameter>(da.AddParameter("@t", DataAccess.DataType.Text, 100));
            Assert.Equal(SqlDbType.Text, p.SqlDbType);
            Assert.Equal(100, p.Size);
            p = Assert.IsType<SqlParameter>(da.AddParameter("@d", DataAccess.DataType.DateTime, 8, ParameterDirection.Output));
            Assert.Equal(SqlDbType.DateTime, p.SqlDbType);
            Assert.Equal(ParameterDirection.Output, p.Direction);
        }

        [Fact]
        public void CommandTimeoutComesFromTheTimeOutSetting()
        {
            // 120 seconds is what the test configuration's TimeOut setting is expected to produce.
            Assert.Equal(120, new DataAccess().NewCommand().CommandTimeout);
        }
    }
}
