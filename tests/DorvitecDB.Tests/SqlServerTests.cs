/*
 * Drives DataAccess end to end over SqlClient against the server that SqlServerFixture starts.
 * Every test in the SqlServer collection shares that server, so tables outlive the test that made
 * them and each test creates its own table names. The Command helper builds a text CommandStruct
 * from AddParameter results. The tests cover row counts, scalars, multiple result sets,
 * transactions, a connection held open by hand, and copying a DataTable into a temporary table.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace Dorvitec.DB.Tests
{
    [Collection("SqlServer")]
    public class SqlServerTests
    {
        private readonly DataAccess da = new DataAccess();

        /// <summary>
        /// Each tuple becomes one parameter of the given DataType with its value set, and with no
        /// tuples the command gets an empty parameter array.
        /// </summary>
        private DataAccess.CommandStruct Command(string text, params (string Name, DataAccess.DataType Type, object Value)[] parameters)
        {
            var cs = new DataAccess.CommandStruct { CommandText = text, CommandType = CommandType.Text, Parameters = new IDataParameter[parameters.Length] };
            for (int i = 0; i < parameters.Length; i++)
            {
                cs.Parameters[i] = da.AddParameter(parameters[i].Name, parameters[i].Type);
                cs.Parameters[i].Value = parameters[i].Value;
            }
            return cs;
        }

        [Fact]
        public void NonQueryCountsRowsAndScalarReads()
        {
            da.ExecuteNonQuery("CREATE TABLE Item (Id int, Name varchar(50), Price decimal(10,4), Made datetime, Code uniqueidentifier, Note text)");
            // The two statements in one batch add up their row counts: 1 + 1 = 2.
            Assert.Equal(2, da.ExecuteNonQuery("INSERT INTO Item (Id, Name) VALUES (1, 'a'); INSERT INTO Item (Id, Name) VALUES (2, 'b')"));
            var code = Guid.NewGuid();
            // Covers non-ASCII text, a four-place decimal, a datetime with seconds, a Guid and
            // DBNull in the text column.
            Assert.Equal(1, da.ExecuteNonQuery(Command("INSERT INTO Item VALUES (@id, @name, @price, @made, @code, @note)",
                ("@id", DataAccess.DataType.Integer, 3), ("@name", DataAccess.DataType.Varchar, "é€"), ("@price", DataAccess.DataType.Decimal, 12.3456m),
                ("@made", DataAccess.DataType.DateTime, new DateTime(2024, 5, 6, 7, 8, 9)), ("@code", DataAccess.DataType.Guid, code), ("@note", DataAccess.DataType.Text, DBNull.Value))));
            Assert.Equal(3, da.ExecuteNonQuery("UPDATE Item SET Price = 1"));
            // Over this path count(*) comes back as an int (3), unlike the long returned on the
            // OleDb path.
            Assert.Equal(3, da.ExecuteScalar("SELECT count(*) FROM Item"));
            // Matching on Code and Made shows that the Guid and the datetime round-trip exactly
            // and that Note stayed NULL.
            Assert.Equal("é€", da.ExecuteScalar(Command("SELECT Name FROM Item WHERE Code = @code AND Made = @made AND Note IS NULL",
                ("@code", DataAccess.DataType.Guid, code), ("@made", DataAccess.DataType.DateTime, new DateTime(2024, 5, 6, 7, 8, 9)))));
        }

        [Fact]
        public void QueriesFillEveryResultSetAndPickOne()
        {
            // The batch yields two result sets: one row with two columns, then two rows from the
            // UNION ALL.
            const string batch = "SELECT 1 AS One, 'x' AS Text; SELECT 2.5 AS Half UNION ALL SELECT 3.5";
            var ds = da.ExecuteQueryDataSet(batch);
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal("x", ds.Tables[0].Rows[0]["Text"]);
            // The index picks a result set by zero-based position, so 1 is the second set.
            var second = da.ExecuteQueryDataTable(batch, 1);
            Assert.Equal(new object[] { 2.5, 3.5 }, new[] { second.Rows[0][0], second.Rows[1][0] });
            // An index past the last result set, such as 2 here, gives null rather than throwing.
            Assert.Null(da.ExecuteQueryDataTable(batch, 2));
            Assert.Equal(1, da.ExecuteQueryDataTable(Command("SELECT @i AS I", ("@i", DataAccess.DataType.Integer, 1))).Rows[0]["I"]);
        }

        [Fact]
        public void TransactionsCommitTogetherOrRollBackTogether()
        {
            da.ExecuteNonQuery("CREATE TABLE Tran1 (Id int)");
            da.ExecuteTran(new ArrayList { Command("INSERT INTO Tran1 VALUES (@i)", ("@i", DataAccess.DataType.Integer, 1)), Command("INSERT INTO Tran1 VALUES (2)") });
            da.ExecuteSqlTran(new ArrayList { "INSERT INTO Tran1 VALUES (3)", "INSERT INTO Tran1 VALUES (4)" });
            // The missing table fails the second command, so the insert of 5 before it is undone;
            // the string batch below loses its 6 the same way.
            Assert.Throws<SqlException>(() => da.ExecuteTran(new ArrayList { Command("INSERT INTO Tran1 VALUES (5)"), Command("INSERT INTO Missing VALUES (1)") }));
            var e = Assert.Throws<SqlException>(() => da.ExecuteSqlTran(new ArrayList { "INSERT INTO Tran1 VALUES (6)", "INSERT INTO Missing VALUES (1)" }));
            // The SQLite error text reaches the caller inside the SqlException message.
            Assert.Contains("no such table: Missing", e.Message);
            // Only 1 + 2 + 3 + 4 = 10 remains, which shows neither failed batch left a row behind.
            Assert.Equal(10, da.ExecuteScalar("SELECT sum(Id) FROM Tran1"));
        }

        [Fact]
        public void ManualConnectionStaysOpenUntilClosed()
        {
            // With ManualConnection set, NewConnection returns the same connection on each call.
            // Open opens it, the commands and the transaction in between reuse it, and only Close
            // shuts it.
            da.ManualConnection = true;
            var connection = da.NewConnection();
            da.Open();
            da.ExecuteNonQuery("CREATE TABLE Manual (Id int)");
            da.ExecuteTran(new ArrayList { Command("INSERT INTO Manual VALUES (1)") });
            Assert.Equal(1, da.ExecuteScalar("SELECT count(*) FROM Manual"));
            Assert.Same(connection, da.NewConnection());
            Assert.Equal(ConnectionState.Open, connection.State);
            da.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void DataTableIsCopiedIntoATempTable()
        {
            var dt = new DataTable();
            dt.Columns.Add("I", typeof(int));
            dt.Columns.Add("S", typeof(string));
            dt.Columns.Add("D", typeof(DateTime));
            dt.Columns.Add("M", typeof(decimal));
            dt.Columns.Add("G", typeof(Guid));
            dt.Columns.Add("B", typeof(bool));
            dt.Columns.Add("L", typeof(long));
            dt.Columns.Add("F", typeof(float));
            var g = Guid.NewGuid();
            dt.Rows.Add(1, "one 日本", new DateTime(2020, 1, 2), 1.5m, g, true, 5000000000L, 0.5f);
            dt.Rows.Add(2, DBNull.Value, new DateTime(2021, 3, 4, 5, 6, 7), 2m, Guid.NewGuid(), false, 1L, 2f);

            // With a null name, DataTableToSqlTmpTable picks a global temporary name starting with
            // ## and returns it so the table can be queried.
            string name = da.DataTableToSqlTmpTable(null, dt);
            Assert.StartsWith("##", name);
            var back = da.ExecuteQueryDataTable("SELECT * FROM [" + name + "] ORDER BY I");
            // The decimal and float columns come back as double (1.5 and 0.5), while the long,
            // Guid, bool and Unicode text columns keep their types.
            Assert.Equal(new object[] { 1, "one 日本", new DateTime(2020, 1, 2), 1.5, g, true, 5000000000L, 0.5 }, back.Rows[0].ItemArray);
            Assert.Equal(DBNull.Value, back.Rows[1]["S"]);
            // When a name is given, it is used and returned unchanged.
            Assert.Equal("Copy", da.DataTableToSqlTmpTable("Copy", dt.Copy()));
        }
    }
}
