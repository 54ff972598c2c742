/*
 * Tests evtx.exe end to end by starting it under mono as a separate process and checking the text
 * it writes to standard output and standard error. Each test goes through Run or RunIn, which
 * quote every argument and capture both streams. Lines, Events and EventIds then cut that output
 * into lines, per-event line arrays and the event id of each event. Query arguments take the form
 * path;fromId;seconds;direction;count, with an optional sixth flag, and -1 as the id reads from
 * the first event in the chosen direction. Some tests read the events.xml sample next to the test
 * assembly; others write a temporary file of Event elements built by Event.
 */
namespace evtx.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// Runs evtx.exe under Mono in its own process, with the arguments a user types.
    /// </summary>
    public class EvtxTests
    {
        /// <summary>
        /// This is the directory of the test assembly, where evtx.exe and the events.xml sample are
        /// looked for.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        private static readonly string Sample = Path.Combine(Dir, "events.xml");

        [Fact]
        public void InitPrintsCountAndFirstAndLastIds()
        {
            var result = Run("init", Sample);

            // Each result row holds a number and an event id that EvtxHelper.GenerateEventGuid
            // builds from a machine name and a record id.
            var expected = new[]
            {
                "total = 5",
                "****START RESULT***",
                "0 " + EvtxHelper.GenerateEventGuid("HOST-A", 1003),
                "5 " + EvtxHelper.GenerateEventGuid("HOST-A", 1001),
            };
            Assert.Equal(expected, Lines(result.Output));
            Assert.Equal(string.Empty, result.Error);

            // The last event read has no machine name; its id must still lead a query to it.
            var file = Path.GetTempFileName();
            // Event 1 has its Computer element removed and is an hour older than event 2, so the
            // file has record ids 1 and 2 and only record 1 lacks a machine name.
            File.WriteAllText(file, "<Events>" + Event(1, DateTime.Now.AddHours(-1)).Replace("<Computer>TEST-HOST</Computer>", string.Empty) + Event(2, DateTime.Now) + "</Events>");
            // Index 3 is the last result row, and its second token is the id the query below must
            // resolve to event 1.
            var lastId = Lines(Run("init", file).Output)[3].Split(' ')[1];
            var output = Run("query", file + ";" + lastId + ";-1;desc;2").Output;

            // The file is deleted before the assertion, so a failing check still removes it.
            File.Delete(file);
            Assert.Equal(new[] { "1" }, EventIds(output));
        }

        [Fact]
        public void QueryFromStartGivesFirstPageInEitherDirection()
        {
            // The direction word is accepted as both desc and ASC, and the last field caps the
            // page at two or three events.
            Assert.Equal(new[] { "4634", "6005" }, EventIds(Run("query", Sample + ";-1;-1;desc;2").Output));
            Assert.Equal(new[] { "4624", "4625", "7036" }, EventIds(Run("query", Sample + ";-1;-1;ASC;3").Output));
        }

        [Fact]
        public void QueryFromInitIdStartsAtThatEventOrJustAfterIt()
        {
            var firstId = Lines(Run("init", Sample).Output)[2].Split(' ')[1];

            Assert.Equal(new[] { "4634", "6005" }, EventIds(Run("query", Sample + ";" + firstId + ";-1;desc;2").Output));
            // A sixth field of true skips the event the id names, so the page starts one event
            // later. An id that matches no event, such as 12345, falls back to the first page.
            Assert.Equal(new[] { "6005", "7036" }, EventIds(Run("query", Sample + ";" + firstId + ";-1;desc;2;true").Output));
            Assert.Equal(new[] { "4634", "6005" }, EventIds(Run("query", Sample + ";12345;-1;desc;2;true").Output));
        }

        [Fact]
        public void QueryPrintsMessageOrDataValuesAndAuditLevels()
        {
            var events = Events(Run("query", Sample + ";-1;-1;asc").Output);

            // Index 10 is the level display name and index 11 the user SID. From index 12 come the
            // message, or else each data value followed by [TALRITO_SEP], and then the empty
            // string left after the final line break.
            Assert.Equal(new[] { "Audit Success", "Audit Failure", string.Empty, string.Empty, "Audit Success" }, events.Select(e => e[10]));
            Assert.Equal(new[] { "An account failed to log on.", string.Empty }, events[1].Skip(12));
            Assert.Equal(new[] { "[TALRITO_SEP]", "Windows Update[TALRITO_SEP]", "running[TALRITO_SEP]", string.Empty }, events[2].Skip(12));
            Assert.Equal(new[] { string.Empty, string.Empty }, events[3].Skip(12));
            Assert.Equal("S-1-5-18", events[2][11]);
        }

        [Fact]
        public void QueryWithIdAndSecondsKeepsOnlyEventsInsideTheWindow()
        {
            // fromTime falls on the first of this month in UTC, so the window starts on the last
            // day of the month before; the old event is older than any such window. Run 14 hours
            // ahead of UTC, the event 20 hours before fromTime must still be inside it.
            var now = DateTime.UtcNow;
            var fromTime = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            // For example, at 12:00 UTC on the 10th, secondsAgo is 9.5 days, or 820800 seconds. A
            // month stays under 2.7 million seconds, so the cast to int cannot overflow.
            var secondsAgo = (int)(now - fromTime).TotalSeconds;
            var file = Path.GetTempFileName();
            // Record 1 is 40 days old, record 2 sits 20 hours before the first of the month, and
            // records 3 and 4 are recent. The query starts at record 2's id in ascending order.
            File.WriteAllText(file, "<Events>" + Event(1, now.AddDays(-40)) + Event(2, fromTime.AddHours(-20)) + Event(3, now.AddMinutes(-5)) + Event(4, now) + "</Events>");

            // Etc/GMT-14 is fourteen hours ahead of UTC, because the sign in Etc zone names is
            // inverted.
            var output = RunIn("Etc/GMT-14", "query", file + ";" + EvtxHelper.GenerateEventGuid("TEST-HOST", 2) + ";" + secondsAgo + ";asc").Output;

            File.Delete(file);
            Assert.Equal(new[] { "2", "3", "4" }, EventIds(output));
        }

        [Fact]
        public void MistakesAreReportedOnStandardErrorOnly()
        {
            var cases = new[]
            {
                new { Args = new string[0], Message = "EVTX Parser arguments missing" },
                new { Args = new[] { "count", Sample }, Message = "evtx Parser does not support method: count" },
                new { Args = new[] { "query", Sample + ";-1" }, Message = "EVTX Parser query method missing from and to id's to query" },
                new { Args = new[] { "init", Sample + ".missing" }, Message = "FileNotFoundException" },
                new { Args = new[] { "test", "x" }, Message = string.Empty },
            };

            foreach (var c in cases)
            {
                var result = Run(c.Args);
                Assert.Equal(string.Empty, result.Output);
                Assert.Contains(c.Message, result.Error);
                // Assert.Contains with an empty message always passes, so this line is what checks
                // that the test command writes nothing to standard error while every other case
                // writes something.
                Assert.Equal(c.Message == string.Empty, result.Error == string.Empty);
            }
        }

        private static (string Output, string Error) Run(params string[] args)
        {
            return RunIn(null, args);
        }

        /// <summary>
        /// Runs evtx.exe with TZ set to the given time zone, or as the machine has it when null.
        /// </summary>
        private static (string Output, string Error) RunIn(string timeZone, params string[] args)
        {
            // Each argument, the program path included, is wrapped in double quotes and joined
            // with spaces into the mono command line, so arguments holding spaces stay whole.
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Dir, "evtx.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            if (timeZone != null)
            {
                // TZ sets the local time zone that mono uses, and only for the child process.
                info.EnvironmentVariables["TZ"] = timeZone;
            }

            using (var process = Process.Start(info))
            {
                // Standard error is drained asynchronously while standard output is read to the
                // end, so neither pipe can fill up and block the child.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, error.Result);
            }
        }

        private static string[] Lines(string output)
        {
            // Empty entries are dropped, so blank lines do not shift the indexes callers use.
            return output.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Splits query output into events, each a list of its lines without the prefix.
        /// </summary>
        private static string[][] Events(string output)
        {
            // Each event part is split with None, which keeps blank lines so field positions stay
            // fixed, and a leading six-asterisk prefix is cut from any line.
            return output.Split(new[] { "******START Event******" + Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Select(l => l.StartsWith("******") ? l.Substring(6) : l).ToArray())
                .ToArray();
        }

        private static string[] EventIds(string output)
        {
            // Index 4 of an event's lines is its event id, and in files written by Event that
            // equals the record id.
            return Events(output).Select(e => e[4]).ToArray();
        }

        private static string Event(int recordId, DateTime created)
        {
            // EventID and EventRecordID both take recordId. The creation time is written in UTC in
            // round-trip format, so parsing it back keeps the exact instant.
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>" + recordId
                + "</EventID><TimeCreated SystemTime='" + created.ToUniversalTime().ToString("o")
                + "'/><EventRecordID>" + recordId + "</EventRecordID><Channel>Application</Channel><Computer>TEST-HOST</Computer></System></Event>";
        }
    }
}
