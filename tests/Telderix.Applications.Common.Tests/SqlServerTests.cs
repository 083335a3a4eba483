/*
 * Exercises the library's SQL Server code against a live server reached through the "StandIn"
 * connection string. The tests cover the external-files register through its add, check, update
 * and delete cycle, and column metadata through GetTableSchemaDetails. They also cover trace rows
 * written to a table from inside Isolated.Run and the Connect and Disconnect members that
 * ExternalQueue subclasses inherit. The last two tests feed a real SqlException into RetryManager
 * and Util.HandleSqlException, then check how back-off intervals grow and how attempt counts are
 * capped. Tables made here carry a random suffix so repeated runs do not meet earlier tables, and
 * the [Collection] attribute puts these classes in one xUnit collection so their tests run one at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    /// <summary>The SQL Server jobs, against the stand-in that tests/run starts with src/Sql/ExternalFiles.sql.</summary>
    [Collection("Library")]
    public class SqlServerTests
    {
        /// <summary>
        /// If the configuration has no "StandIn" entry, the indexer returns null and reading
        /// ConnectionString fails inside the type initializer, so every test in the class errors.
        /// </summary>
        private static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["StandIn"].ConnectionString;

        [Fact]
        public void ExternalFilesRegisterAddsChecksUpdatesAndDeletes()
        {
            var db = new ExternalFilesDb(ConnectionString);
            // A GUID in "N" format is 32 hex digits with no hyphens, so the path is new to the
            // register on each run; the first Exists check depends on that.
            string path = @"C:\watched\" + Guid.NewGuid().ToString("N") + ".txt";
            // The two tokens only need to differ; HasFileChanged is expected to compare the stored
            // token with the one passed.
            string token = HashIt.GetHashOfString("first");
            string newToken = HashIt.GetHashOfString("second");

            Assert.False(db.Exists(path));
            Assert.True(db.AddExternalFile(path, @"C:\watched", token));
            Assert.True(db.Exists(path));
            // The same token as stored reports no change, and a different one reports a change,
            // before any update is made.
            Assert.False(db.HasFileChanged(path, token));
            Assert.True(db.HasFileChanged(path, newToken));
            Assert.True(db.UpdateExternalFile(path, newToken));
            Assert.False(db.HasFileChanged(path, newToken));
            Assert.True(db.DeleteExternalFilesEntry(path));
            Assert.False(db.Exists(path));
            // A second delete of a row that is already gone returns false, so the result tells
            // whether a row was removed.
            Assert.False(db.DeleteExternalFilesEntry(path));
        }

        [Fact]
        public void GetColumnDetailsDescribesTheRegistersColumns()
        {
            using (var schema = new GetTableSchemaDetails(ConnectionString))
            {
                Dictionary<string, ColumnDetails> columns = schema.GetColumnDetails("ExternalFiles");
                // Comparing arrays makes the assertion depend on the keys coming back lower-cased
                // and in this order.
                Assert.Equal(new[] { "filenamepath", "monitoredlocation", "token" }, columns.Keys.ToArray());
                Assert.Equal(SqlDbType.VarChar, columns["filenamepath"].DataType);
                Assert.Equal(260, columns["monitoredlocation"].CharacterMaximumLength);
                Assert.Equal(SqlDbType.Char, columns["token"].DataType);
                // The token column is a fixed-width char of 32, and it is not nullable.
                Assert.Equal(32, columns["token"].CharacterMaximumLength);
                Assert.False(columns["token"].IsNullable);

                // numeric and sql_variant map to their types; a type with no mapping gives no
                // details rather than a part of them.
                string table = "Typed" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Eight hex digits of a GUID give the two new tables names that earlier runs have
                // not used.
                using (var connection = new SqlConnection(ConnectionString))
                using (var command = new SqlCommand("CREATE TABLE [" + table + "] (Amount numeric(10, 2) NOT NULL, Tag sql_variant NULL); " +
                    "CREATE TABLE [" + table + "Place] (Id int NOT NULL, Place geography NULL)", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }

                // The columns were created as Amount and Tag but are looked up as "amount" and
                // "tag", so the returned keys are lower-cased.
                columns = schema.GetColumnDetails(table);
                Assert.Equal(SqlDbType.Decimal, columns["amount"].DataType);
                Assert.Equal(SqlDbType.Variant, columns["tag"].DataType);
                // The Id column alone would map, but the geography column has no mapping, so the
                // whole call returns null.
                Assert.Null(schema.GetColumnDetails(table + "Place"));
            }

            // A server that cannot be reached gives no details either.
            using (var schema = new GetTableSchemaDetails("Data Source=127.0.0.1," + LibraryFixture.FreePort() + ";User ID=sa;Password=x;Connect Timeout=2"))
            {
                // FreePort supplies a port with nothing listening, and Connect Timeout=2 keeps the
                // failed connection short; the failure shows as null rather than an exception.
                Assert.Null(schema.GetColumnDetails("ExternalFiles"));
            }
        }

        [Fact]
        public void TraceToSqlCreatesTheTableAndWritesEachMessageAsARow()
        {
            string table = "Trace" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The body reads its connection string and table name through Isolated.Arg at indexes
            // 0 and 1, matching the two values passed after the lambda.
            Isolated.Run(() =>
            {
                // File output is off, so the only outputs are the SQL table and the TraceMessage
                // subscribers.
                TraceIt.TraceToFile = false;
                TraceIt.TraceToSql = true;
                TraceIt.SqlTraceDbConnectionString = Isolated.Arg<string>(0);
                TraceIt.SqlTraceTableName = Isolated.Arg<string>(1);
                int seen = 0;
                // The count is raised with Interlocked and polled by WaitFor, so Shutdown is
                // called only after both messages have reached subscribers.
                TraceIt.Singleton.TraceMessage += m => System.Threading.Interlocked.Increment(ref seen);
                TraceIt.Singleton.LogWarn("first row");
                TraceIt.Singleton.LogError("second row");
                Isolated.WaitFor(() => seen == 2);
                TraceIt.Singleton.Shutdown();
            }, ConnectionString, table);

            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("SELECT TraceLevel, Caller, Message, TimeStamp FROM [" + table + "] ORDER BY Id", connection))
            {
                connection.Open();
                var rows = new List<object[]>();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(new object[] { reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetDateTime(3) });
                    }
                }

                Assert.Equal(2, rows.Count);
                Assert.Equal(new object[] { "Warning", "Error" }, rows.Select(r => r[0]));
                Assert.Equal(new object[] { "first row", "second row" }, rows.Select(r => r[2]));
                // The Caller column holds text that includes the calling class's name.
                Assert.Contains("SqlServerTests", (string)rows[0][1]);
                // TimeStamp is compared with local time, and a row written in the last minute
                // falls inside the two-minute window.
                Assert.InRange((DateTime)rows[1][3], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        /// <summary>
        /// Every member except Connect and Disconnect is overridden with a fixed result, so the
        /// test reaches only the base class's connection handling.
        /// </summary>
        private class TestQueue : ExternalQueue<string>
        {
            public override bool InitialiseQueue() { return true; }
            public override bool AddItemToQueue(string item) { return true; }
            public override string GetItemFromQueue() { return null; }
            public override int Count { get { return 0; } }
            public override bool Clear() { return true; }
        }

        [Fact]
        public void ExternalQueueConnectsRefusesAnEmptyConnectionStringAndDisconnects()
        {
            var queue = new TestQueue();
            var connection = new SqlConnection();
            // An empty connection string is refused, and the same SqlConnection object is still
            // used for the next call.
            Assert.False(queue.Connect("", connection));
            Assert.True(queue.Connect(ConnectionString, connection));
            Assert.Equal(ConnectionState.Open, connection.State);
            // Connect on a connection that is already open still returns true.
            Assert.True(queue.Connect(ConnectionString, connection));
            Assert.True(queue.Disconnect(connection));
            Assert.Equal(ConnectionState.Closed, connection.State);
        }

        [Fact]
        public void AnUnknownProcedureRaises2812WhichIsLoggedOnceWithoutARetry()
        {
            SqlException error = null;
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand("NoSuchProcedure", connection) { CommandType = CommandType.StoredProcedure })
            {
                connection.Open();
                // Running a stored procedure that does not exist throws a SqlException, which is
                // kept for the checks below.
                error = Assert.Throws<SqlException>(() => command.ExecuteNonQuery());
            }

            Assert.Equal(2812, error.Number);
            // Error 2812 is not classed as a deadlock or timeout, so it is not a case for
            // retrying.
            Assert.False(new RetryManager().WasDeadlockedOrTimeout(error));

            var manager = new RetryManager();
            List<string> logged = LibraryFixture.Traced(() =>
            {
                // One attempt is used before the handler runs, as a caller would do before its
                // first try.
                manager.BeginAttempt();
                Util.HandleSqlException(manager, error);
                // This message carries the same text passed to Traced as its second argument, so
                // the capture has a known last line.
                TraceIt.Singleton.LogInfo("end of 2812");
            }, "end of 2812");
            // After the handler has dealt with 2812, the manager allows no further attempt.
            Assert.False(manager.ShouldAttempt());
            // Exactly one captured line mentions the error number, so it is logged once and not
            // once per attempt.
            Assert.Single(logged, m => m.Contains("Number: 2812"));
        }

        [Fact]
        public void RetryManagerBacksOffDoublingItsIntervalUntilItsAttemptsAreUsed()
        {
            var manager = new RetryManager();
            LibraryFixture.Traced(() =>
            {
                // Each attempt consumes one of the DEFAULT_RETRIES attempts, and the Traced marker
                // expects a message reporting three failed attempts.
                for (int attempt = 1; attempt <= RetryManager.DEFAULT_RETRIES; attempt++)
                {
                    Assert.True(manager.ShouldAttempt());
                    manager.BeginAttempt();
                    manager.Backoff();
                    // After k back-offs the interval is the minimum shifted left by k: with
                    // minimum m it is 2m, then 4m, then 8m.
                    Assert.Equal(RetryManager.MINIMUM_RETRY_INTERVAL << attempt, manager.RetryInterval);
                }

                Assert.False(manager.ShouldAttempt());
            }, "We attempted the operation 3 times without success.");

            // Without a back-off there is no second attempt.
            var once = new RetryManager();
            once.BeginAttempt();
            // Without a call to Backoff, one BeginAttempt is enough to stop further attempts.
            Assert.False(once.ShouldAttempt());

            // Attempts are cut so that the last back-off stays within 40 seconds, however many are
            // asked for; a long interval is cut instead.
            Assert.Equal(8, new RetryManager(10, 100).MaxAttempts);
            // A manager built from the attempt count alone is capped at the same eight attempts.
            Assert.Equal(8, new RetryManager(32).MaxAttempts);
            var slow = new RetryManager(3, RetryManager.MAXIMUM_RETRY_INTERVAL);
            Assert.Equal(3, slow.MaxAttempts);
            // The interval is cut to the maximum shifted right by three, so three doublings bring
            // it back to the maximum: (MAX >> 3) << 3.
            Assert.Equal(RetryManager.MAXIMUM_RETRY_INTERVAL >> 3, slow.RetryInterval);
        }
    }
}
