/*
 * Runs DataAccess in its OleDb mode against a temporary file, and under the OleDb types used here
 * that file is opened through SQLite. As a result, errors surface as SqliteException and count(*)
 * comes back as a long. xUnit builds a new instance for each test, so each test gets a fresh file
 * named by a new Guid with its own Item table. Dispose clears the SQLite connection pools before
 * deleting the file.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Dorvitec.DB.Tests
{
    public class OleDbTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        private readonly DataAccess da;

        public OleDbTests()
        {
            da = new DataAccess("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + file, "OleDb");
            da.ExecuteNonQuery("CREATE TABLE Item (Id int, Name varchar(50), Made datetime)");
        }

        public void Dispose()
        {
            // Pooled connections can keep the file open, so the pools are cleared first or the
            // delete could fail.
            SqliteConnection.ClearAllPools();
            File.Delete(file);
        }

        /// <summary>
        /// Builds a three-parameter insert whose date is always 2024-05-06, so the rows differ only
        /// in id and name.
        /// </summary>
        private DataAccess.CommandStruct Insert(int id, string name)
        {
            var cs = new DataAccess.CommandStruct { CommandText = "INSERT INTO Item VALUES (@id, @name, @made)", CommandType = CommandType.Text };
            cs.Parameters = new IDataParameter[] { da.AddParameter("@id", DataAccess.DataType.Integer), da.AddParameter("@name", DataAccess.DataType.Varchar, 50), da.AddParameter("@made", DataAccess.DataType.DateTime) };
            cs.Parameters[0].Value = id;
            cs.Parameters[1].Value = name;
            cs.Parameters[2].Value = new DateTime(2024, 5, 6);
            return cs;
        }

        [Fact]
        public void CommandsAndQueriesRunInTheFile()
        {
            // The two-row VALUES list reports 2 affected rows.
            Assert.Equal(2, da.ExecuteNonQuery("INSERT INTO Item (Id, Name) VALUES (1, 'a'), (2, 'b')"));
            Assert.Equal(1, da.ExecuteNonQuery(Insert(3, "c")));
            // SQLite returns count(*) as a 64-bit integer, hence 3L.
            Assert.Equal(3L, da.ExecuteScalar("SELECT count(*) FROM Item"));
            // Reuses the insert's parameter array under a new text that refers only to @id; the
            // unused @name and @made parameters stay attached and the query still runs.
            var byId = Insert(3, null);
            byId.CommandText = "SELECT Name FROM Item WHERE Id = @id";
            Assert.Equal("c", da.ExecuteScalar(byId));
            Assert.Equal("c", da.ExecuteQueryDataTable(byId).Rows[0]["Name"]);
            Assert.Equal(3, da.ExecuteQueryDataTable("SELECT * FROM Item").Rows.Count);
        }

        [Fact]
        public void TransactionCommitsOrRollsBackAsAWhole()
        {
            // Both inserts commit together.
            da.ExecuteTran(new ArrayList { Insert(1, "a"), Insert(2, "b") });
            var broken = Insert(4, "d");
            broken.CommandText = "INSERT INTO Missing VALUES (@id)";
            // The second command fails, so the insert of id 3 before it is rolled back too; the
            // string batch below fails the same way and loses its row 5.
            Assert.Throws<SqliteException>(() => da.ExecuteTran(new ArrayList { Insert(3, "c"), broken }));
            Assert.Throws<SqliteException>(() => da.ExecuteSqlTran(new ArrayList { "INSERT INTO Item (Id) VALUES (5)", "INSERT INTO Missing VALUES (1)" }));
            // Only the two rows from the first transaction remain.
            Assert.Equal(2L, da.ExecuteScalar("SELECT count(*) FROM Item"));
        }

        [Fact]
        public void AddParameterGivesOleDbParameters()
        {
            // In OleDb mode, DateTime maps to OleDbType.Date and Text maps to LongVarChar, and the
            // size and direction given are kept.
            Assert.Equal(OleDbType.Date, Assert.IsType<OleDbParameter>(da.AddParameter("@d", DataAccess.DataType.DateTime)).OleDbType);
            var p = Assert.IsType<OleDbParameter>(da.AddParameter("@t", DataAccess.DataType.Text, 100, ParameterDirection.InputOutput));
            Assert.Equal(OleDbType.LongVarChar, p.OleDbType);
            Assert.Equal(100, p.Size);
            Assert.Equal(ParameterDirection.InputOutput, p.Direction);
            // A DataAccess of the Xml type also returns OleDbParameters, with Image mapped to
            // Binary.
            Assert.Equal(OleDbType.Binary, Assert.IsType<OleDbParameter>(new DataAccess("x", "Xml").AddParameter("@b", DataAccess.DataType.Image, 10)).OleDbType);
        }
    }
}
