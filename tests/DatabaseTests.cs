using System;
using System.Data;
using System.Data.SqlClient;
using ListRunEndHandler.Utilities;
using Xunit;

namespace ListRunEndHandler.Utilities.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) once for all database tests, which run one
    /// at a time because they share its database.
    /// </summary>
    public class StandIn
    {
        public StandIn()
        {
            SqlServer.Program.Start(null);
        }
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<StandIn> { }

    [Collection("database")]
    public class DatabaseTests
    {
        [Fact]
        public void RowsWrittenByExecuteSQLComeBackFromGetDataTable()
        {
            StatUtil.ExecuteSQL("create table roundtrip(id int, name nvarchar(50), share float); insert into roundtrip values(1, 'a''b', 0.5), (2, null, 2)");

            DataTable dt = StatUtil.GetDataTable("select id, name, share from roundtrip order by id");

            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(new object[] { 1L, "a'b", 0.5 }, dt.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2L, DBNull.Value, 2.0 }, dt.Rows[1].ItemArray);
        }

        [Fact]
        public void StatementRejectedBySQLiteThrowsSqlException()
        {
            SqlException e = Assert.Throws<SqlException>(() => StatUtil.ExecuteSQL("select top 1 * from nosuchtable"));
            Assert.Contains("syntax error", e.Message);
        }
    }
}
