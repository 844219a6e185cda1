using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ListRunEndHandler.Utilities;
using Xunit;

namespace ListRunEndHandler.Utilities.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in (stubs/SqlServer) with the schema once for all database
    /// tests, which run one at a time because they share its database.
    /// </summary>
    public class StandIn
    {
        /// <summary>
        /// xUnit builds a collection fixture once for the whole collection, so Start runs once; a
        /// second call would try to bind port 1433 again.
        /// </summary>
        public StandIn()
        {
            SqlServer.Program.Start(Path.Combine(AppContext.BaseDirectory, "GCrawlerProduction.sql"));
        }
    }

    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<StandIn> { }

    /// <summary>
    /// Putting the class in the "database" collection makes xUnit run its tests one after another,
    /// all sharing the single StandIn.
    /// </summary>
    [Collection("database")]
    public class DatabaseTests
    {
        [Fact]
        public void RowsWrittenByExecuteSQLComeBackFromGetDataTable()
        {
            // The doubled quote in 'a''b' is SQL's escape for one quote, so the value is read back
            // as a'b.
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

        [Fact]
        public void ExecuteLogWritesToConsoleAndEventlog()
        {
            TextWriter stdout = Console.Out;
            StringWriter console = new StringWriter();
            // Console output is captured so the test can see what ExecuteLog prints; the finally
            // block restores it even if ExecuteLog throws.
            Console.SetOut(console);
            try
            {
                StatUtil.ExecuteLog("list 'a' done");
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Contains("list 'a' done", console.ToString());
            // The quotes are doubled to match the logged text literally; count(*) comes back as a
            // long.
            Assert.Equal(1L, StatUtil.GetDataTable("select count(*) from eventlog where event = 'list ''a'' done'").Rows[0][0]);
        }

        [Fact]
        public void DoneListsAreThoseBehindTheirRound()
        {
            StatUtil.ExecuteSQL(@"delete from InfoSources;
                insert into InfoSources(Name, Round, ProcessedRound) values('http://a', 5, 3), ('http://b', 9, null), ('ftp://c', 5, 1), ('http://d', 5, 4)");

            // Trace of the expected result: d, processed one round behind its Round of 5, is left
            // out, while b (never processed), c and a come back in that order. The active query is
            // expected to keep a and b but not the ftp entry c; its result is sorted first, so its
            // row order is not tested.
            Assert.Equal(new[] { "http://b", "ftp://c", "http://a" }, Names(StatUtil.GetDataTable(StatUtil.sqlDoneLists)));
            Assert.Equal(new[] { "http://a", "http://b" }, Names(StatUtil.GetDataTable(StatUtil.sqlDoneActiveLists)).OrderBy(n => n));
        }

        [Fact]
        public void AddJobsForMissingCopiesBestJobsWhoseUrlIsMissingFromTheRound()
        {
            StatUtil.ExecuteSQL(@"delete from Jobs; delete from Entities;
                insert into Entities(ID, BestURLID) values(1, 1), (2, 2);
                insert into Jobs(ID, ForEntityID, URL, State, InfoSourceID, JobTypeID, Round) values(1, 1, 'u1', 2, 1, 1, 2), (2, 2, 'u2', 2, 1, 1, 2), (3, 2, 'u2', 0, 1, 1, 3)");

            // Entity 1's best job, u1, exists only in round 2, while u2 already has job 3 in round
            // 3. Only u1 should therefore be copied, as one new job with State 1 and JobTypeID 6.
            StatUtil.ExecuteSQL(string.Format(StatUtil.sqlAddJobsForMissing, 3, 1));

            DataTable added = StatUtil.GetDataTable("select ForEntityID, URL, State, JobTypeID from Jobs where ID > 3");
            Assert.Equal(new object[] { 1L, "u1", 1L, 6L }, Assert.Single(added.Rows.Cast<DataRow>()).ItemArray);
        }

        [Fact]
        public void EnqueuForExecutionQueuesOnlyNewUrls()
        {
            StatUtil.ExecuteSQL(@"delete from Jobs;
                insert into Jobs(ID, URL, State, InfoSourceID, JobTypeID, Round) values(1, 'old', 2, 1, 1, 2), (2, 'old', 0, 1, 1, 3), (3, 'new', 0, 1, 1, 3)");

            // 'old' already had job 1 in round 2, so job 2 is expected to stay at State 0 and
            // JobTypeID 1, while 'new' moves to State 1 and JobTypeID 8.
            StatUtil.ExecuteSQL(string.Format(StatUtil.sqlEnqueuForExecution, 3, 1));

            DataTable jobs = StatUtil.GetDataTable("select State, JobTypeID from Jobs where Round = 3 order by ID");
            Assert.Equal(new object[] { 0L, 1L }, jobs.Rows[0].ItemArray);
            Assert.Equal(new object[] { 1L, 8L }, jobs.Rows[1].ItemArray);
        }

        [Fact]
        public void EntityAttributesKeepJobsWithoutAttributesAndMarkTheBest()
        {
            StatUtil.ExecuteSQL(@"delete from Jobs; delete from Entities; delete from JobsAttributesValues; delete from AttributeTypes;
                insert into Entities(ID, BestURLID) values(1, 2);
                insert into AttributeTypes(ID, Name) values(1, 'price'), (3, 'other');
                insert into Jobs(ID, ForEntityID, URL) values(1, 1, 'u1'), (2, 1, 'u2');
                insert into JobsAttributesValues(JobID, AttributeTypeID, Value) values(2, 1, '100'), (2, 3, 'x')");

            // Job 1 has no attributes yet still yields one row with IsBest 0 and a null
            // AttributeTypeID. Job 2 is the entity's BestURLID and yields IsBest 1 with price 100.
            // With only two rows returned, attribute type 3 is expected to be absent.
            DataTable rows = StatUtil.GetDataTable(string.Format(StatUtil.sqlEntityAttributes, 1));

            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(new object[] { 1L, 0L, DBNull.Value }, new[] { rows.Rows[0]["JobID"], rows.Rows[0]["IsBest"], rows.Rows[0]["AttributeTypeID"] });
            Assert.Equal(new object[] { 2L, 1L, "price", "100" }, new[] { rows.Rows[1]["JobID"], rows.Rows[1]["IsBest"], rows.Rows[1]["name"], rows.Rows[1]["value"] });
        }

        [Fact]
        public void DoneActiveListUrlsReturnMissingUrlsWhoseBestJobIsActive()
        {
            StatUtil.ExecuteSQL(@"delete from Jobs; delete from Entities; delete from ListingStatus;
                insert into ListingStatus(ListingStatus, Active) values('For Sale', 1), ('Sold', 0);
                insert into Entities(ID, BestURLID) values(1, 1), (2, 2);
                insert into Jobs(ID, ForEntityID, URL, InfoSourceID, Round, ListingStatus) values(1, 1, 'u1', 1, 2, 'For Sale'), (2, 2, 'u2', 1, 2, 'Sold')");

            // u1's best job is 'For Sale', whose Active is 1, and u2's is 'Sold', whose Active is
            // 0, so only u1 should come back.
            DataTable urls = StatUtil.GetDataTable(string.Format(StatUtil.sqlDoneActiveListUrls_o, 3, 1));

            Assert.Equal("u1", Assert.Single(urls.Rows.Cast<DataRow>())["URL"]);
        }

        private static string[] Names(DataTable lists)
        {
            // The cast to string would throw if any Name were DBNull.
            return lists.Rows.Cast<DataRow>().Select(row => (string)row["Name"]).ToArray();
        }
    }
}
