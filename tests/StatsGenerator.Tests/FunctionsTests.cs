/*
 * Tests the Functions helpers one by one against the shared database: log writing, the query
 * helpers and their connection reuse, date reformatting, random digits, flag names and JSON
 * reading.
 */
using Models;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace lorbeLor.Tests
{
    [Collection("Servers")]
    public class FunctionsTests
    {
        public FunctionsTests(Servers servers)
        {
            servers.Reset();
        }

        [Fact]
        public void LogsGoToStatsGeneratorLogsThroughLogsConnection()
        {
            // 9000 characters checks that the log description is stored whole.
            string text = new string('x', 9000);
            Functions functions = new Functions();

            // More rows than LogsConnection's pool holds (Max Pool Size=20 in the tests' App.config).
            for (int i = 0; i < 21; i++)
            {
                Assert.True(functions.InsertLogs("LogsTest", text));
                Assert.True(functions.InsertErrorLogs("LogsErrorTest", new Exception("failed")));
            }

            var rows = Servers.Query("select FunctionName, ApplicationName, Description, Date from StatsGenerator_Logs where FunctionName in (@p0, @p1) order by id", "LogsTest", "LogsErrorTest");
            // Each iteration writes one log and one error log, 21 times each, giving 42 rows. If a
            // call kept its connection, the pool of 20 would run out before the loop ended.
            Assert.Equal(42, rows.Count);
            Assert.Equal(new object[] { "LogsTest", "StatsGenerator1", text }, rows[0].Take(3));
            Assert.Equal(new object[] { "LogsErrorTest", "StatsGenerator1", "failed" }, rows[1].Take(3));
            // The Date column is a 12-digit stamp, and the error row's Description is the
            // exception message.
            Assert.Matches("^[0-9]{12}$", (string)rows[0][3]);
        }

        /// <summary>
        /// Splitting a /proc/net/tcp line on spaces puts the remote address in field 2 and the
        /// connection state in field 3.
        /// </summary>
        private static int ConnectionsToStandIn()
        {
            // Established TCP connections (state 01) to 127.0.0.1:14331, as Linux lists them.
            return File.ReadLines("/proc/net/tcp").Select(line => line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Count(fields => fields[2] == "0100007F:37FB" && fields[3] == "01");
        }

        [Fact]
        public void ValidQueryKeepsNothingAndExecuteQueryKeepsItsChange()
        {
            Functions functions = new Functions();

            // ValidQuery runs the statement but keeps none of its effect, as the empty table
            // checked below shows.
            Assert.True(functions.ValidQuery("insert into Users_Ambassadors (AmbassadorUserID, Type, Status, cycle, Professional_MinimumAmount, Professional_MinimumUsers) values (1, 0, 'Active', 0, 0, 0)"));
            // A failed statement gives its connection back to the pool, so the next one reuses it.
            // The pool also takes back a connection that was dropped open once it is collected:
            // collecting first makes a collection during the loop unlikely.
            GC.Collect();
            int connections = ConnectionsToStandIn();
            for (int i = 0; i < 10; i++)
            {
                Assert.False(functions.ValidQuery("insert into NoSuchTable values (1)"));
            }
            // Ten failed statements may add at most one connection, so each failure gives its
            // connection back instead of opening a new one.
            Assert.InRange(ConnectionsToStandIn() - connections, 0, 1);
            Assert.Empty(Servers.Query("select id from Users_Ambassadors"));

            Assert.True(functions.ExecuteQuery("insert into Users_Ambassadors (AmbassadorUserID, Type, Status, cycle, Professional_MinimumAmount, Professional_MinimumUsers) values (1, 0, 'Active', 0, 0, 0)"));
            // ExecuteQuery keeps the insert but returns false on a failing statement, which leaves
            // exactly one row.
            Assert.False(functions.ExecuteQuery("update NoSuchTable set a = 1"));
            Assert.Single(Servers.Query("select id from Users_Ambassadors"));
        }

        /// <summary>
        /// Two- and four-digit years, with or without time and milliseconds, and day-first text all
        /// become dd-MM-yyyy. Surrounding spaces are trimmed, and the last two inputs come back
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("261214093012345", "14-12-2026")]
        [InlineData("20261214093012", "14-12-2026")]
        [InlineData("261214093012", "14-12-2026")]
        [InlineData("202612140930", "14-12-2026")]
        [InlineData("2612140930", "14-12-2026")]
        [InlineData("261214", "14-12-2026")]
        [InlineData(" 14122026 ", "14-12-2026")]
        [InlineData("20261214093012345", "14-12-2026")]
        [InlineData("2026-12-14", "2026-12-14")]
        [InlineData("26121409301", "26121409301")]
        public void FormatDatesReadsEachLength(string input, string expected)
        {
            Assert.Equal(expected, new Functions().FormatDates(input));
        }

        [Fact]
        public void GenerateRandomNumbersGivesThatManyDigits()
        {
            Assert.Matches("^[0-9]{6}$", new Functions().GenerateRandomNumbers(6));
        }

        /// <summary>
        /// Flags 1 and 6 share one name; a flag with no name gives an empty string.
        /// </summary>
        [Theory]
        [InlineData("1", "Page Pay")]
        [InlineData("6", "Page Pay")]
        [InlineData("99", "")]
        public void FlagtxtNamesTheFlag(string flag, string expected)
        {
            Assert.Equal(expected, new Functions().Flagtxt(flag));
        }

        [Fact]
        public void DeserializeJSONReadsThePayload()
        {
            PayLoadData payload = new Functions().deserializeJSON<PayLoadData>("{\"alert\":\"Hello\",\"ID\":\"7\"}");

            Assert.Equal(new[] { "Hello", "7" }, new[] { payload.alert, payload.ID });
        }
    }
}
