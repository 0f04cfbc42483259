/*
 * Exercises MultiAccount against the AccountInfo and UseLog tables of the shared SqlServer
 * collection, seeding rows with a DataAccess on the account-control connection string. AuthAccount
 * fills Property only when the password matches and resets it to empty defaults when it does not.
 * The constructors load an account by number, with or without a password. UseLog writes one row
 * dated at write time, and it returns false and adds nothing when the user number is null.
 */
using System;
using System.Configuration;
using System.Data;
using Xunit;

namespace Dorvitec.DB.Tests
{
    [Collection("SqlServer")]
    public class MultiAccountTests
    {
        private readonly DataAccess db = new DataAccess(ConfigurationManager.ConnectionStrings["DorvitecAccountControlConnectionString"].ConnectionString, DataAccess.DatabaseType.SQLServer);

        private void AddAccount(string no, string endDate)
        {
            // All thirteen AccountInfo columns are filled by position, and endDate is spliced in
            // as written, so callers pass either a quoted literal or NULL.
            db.ExecuteNonQuery("INSERT INTO AccountInfo VALUES ('" + no + "', 'pw', 'Name " + no + "', 7, 'srv', 'db', 'usr', 'dbpw', 'cn', 'SQLServer', 'note', '2024-01-02 03:04:05.000', " + endDate + ")");
        }

        [Fact]
        public void AuthAccountLoadsTheAccountOnlyWithItsPassword()
        {
            AddAccount("A1", "'2030-12-31 00:00:00.000'");
            var account = new MultiAccount();
            Assert.True(account.AuthAccount("A1", "pw"));
            var p = account.Property;
            // Each column lands in the matching Property member, and the datetime literals come
            // back as DateTime values.
            Assert.Equal(new object[] { "A1", "pw", "Name A1", 7, "srv", "db", "usr", "dbpw", "cn", "SQLServer", "note", new DateTime(2024, 1, 2, 3, 4, 5), new DateTime(2030, 12, 31) },
                new object[] { p.AccountNo, p.AccountPwd, p.AccountName, p.CustomerCount, p.DBServer, p.DBName, p.DBUser, p.DBPwd, p.CNString, p.ProviderName, p.Remark, p.BeginDate, p.EndDate });
            Assert.Equal("Name A1", new MultiAccount("A1", "pw").Property.AccountName);

            // After a wrong password, AuthAccount returns false and Property is cleared to empty
            // strings, with the dates set to 1900-01-01.
            Assert.False(account.AuthAccount("A1", "wrong"));
            Assert.Equal("", account.Property.AccountNo);
            Assert.Equal(new DateTime(1900, 1, 1), account.Property.BeginDate);
        }

        [Fact]
        public void AccountLoadsByNumberAndAQuoteDoesNoHarm()
        {
            AddAccount("A2", "NULL");
            var account = new MultiAccount("A2");
            Assert.Equal("Name A2", account.Property.AccountName);
            // A NULL EndDate loads as the same 1900-01-01 default.
            Assert.Equal(new DateTime(1900, 1, 1), account.Property.EndDate);
            // The quote and the OR clause count as part of the account number, so no row matches
            // and AccountNo stays empty.
            Assert.Equal("", new MultiAccount("A2' OR '1'='1").Property.AccountNo);
        }

        [Fact]
        public void UseLogWritesARowWithTheServerDate()
        {
            var account = new MultiAccount();
            Assert.True(account.UseLog("A3", "127.0.0.1", "U1", "User", "C1", "Ab"));
            DataTable log = db.ExecuteQueryDataTable("SELECT * FROM UseLog WHERE AccountNo = 'A3'");
            Assert.Equal("U1", log.Rows[0]["UserNo"]);
            // UseLog takes no date argument, so a UseDate within the last minute shows the row was
            // stamped when it was written.
            Assert.InRange((DateTime)log.Rows[0]["UseDate"], DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.False(account.UseLog("A3", "127.0.0.1", null, "User", "C1", "Ab"));
            // The count is still 1, so the call with a null user number wrote no row.
            Assert.Equal(1, db.ExecuteScalar("SELECT count(*) FROM UseLog WHERE AccountNo = 'A3'"));
        }
    }
}
