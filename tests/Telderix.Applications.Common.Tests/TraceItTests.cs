/*
 * Checks TraceIt's outputs and log-file housekeeping by running each body through Isolated.Run,
 * with a fresh folder as argument 0. The first test sets the level to Warning, then confirms that
 * the log file, the redirected console, the event log and the subscribers all hold the kept
 * messages and none of the filtered one, and that the file name follows the expected pattern. The
 * second test checks how MaximumLinesInFile normalises the values it is given, forces one rollover
 * into a second segment, and confirms that only old log files from this machine are deleted.
 * ReadShared lets the checks read log files while the writer may still hold them open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Collection("Library")]
    public class TraceItTests
    {
        [Fact]
        public void WritesItsFileConsoleEventLogAndSubscribersAtOrAboveLevel()
        {
            string folder = LibraryFixture.NewFolder();
            string[] outcome = (string[])Isolated.Run(() =>
            {
                var console = new StringWriter();
                // Console output goes to a StringWriter so its text can be handed back with
                // SetResult.
                Console.SetOut(console);
                TraceIt.DestinationDirectory = Isolated.Arg<string>(0);
                TraceIt.TraceToFile = true;
                TraceIt.TraceToConsole = true;
                TraceIt.TraceToEventLog = true;
                var seen = new List<TraceItMessage>();
                TraceIt.Singleton.TraceMessage += m => { lock (seen) { seen.Add(m); } };
                TraceIt.Singleton.Level = SourceLevels.Warning;
                TraceIt.Singleton.LogInfo("below the level");
                // A null message below the level is passed in to show that it produces no output
                // and does not throw.
                TraceIt.Singleton.LogInfo((string)null);
                TraceIt.Singleton.LogWarn("kept {0}", 1);
                TraceIt.Singleton.LogError("last");
                // The subscriber adds under the same lock, so the count is read only while no add
                // is in progress.
                Isolated.WaitFor(() => { lock (seen) { return seen.Count == 2; } });
                TraceIt.Singleton.Shutdown();

                Assert.Equal(new[] { "kept 1", "last" }, seen.Select(m => m.message));
                // The two kept messages carry consecutive sequence numbers.
                Assert.Equal(seen[0].sequenceNumber + 1, seen[1].sequenceNumber);
                string application = TraceIt.Singleton.ApplicationName;
                // The EventLog constructor takes a log name, here the application name, and the
                // entries' messages are joined into one text.
                string events = string.Join("\n", new EventLog(application).Entries.Cast<EventLogEntry>().Select(e => e.Message));
                // The three texts are returned in order, as application name, console output and
                // event text, and are cast back where Isolated.Run returns.
                Isolated.SetResult(new[] { application, console.ToString(), events });
            }, folder);

            // Single asserts that exactly one log file was written to the folder.
            string file = Directory.GetFiles(folder).Single();
            // The doubled braces survive string.Format as regex quantifiers, and the pattern
            // expects machine, application, process id, runs of eight and six digits, and Seg1.
            string pattern = string.Format(@"^{0}_{1}_{2}_\d{{8}}_\d{{6}}_Seg1\.TraceIt$",
                Regex.Escape(Environment.MachineName), Regex.Escape(outcome[0]), Process.GetCurrentProcess().Id);
            Assert.Matches(pattern, Path.GetFileName(file));
            foreach (string text in new[] { ReadShared(file), outcome[1], outcome[2] })
            {
                Assert.Contains("kept 1", text);
                Assert.Contains("TraceItTests", text);
                Assert.DoesNotContain("below the level", text);
            }
        }

        [Fact]
        public void RollsOverAtTheLineLimitAndDeletesOldLogFiles()
        {
            string folder = LibraryFixture.NewFolder();
            Isolated.Run(() =>
            {
                // 1 to 9,999 is raised to 10,000; 0 is the 200,000 default; a negative value stays.
                TraceIt.MaximumLinesInFile = 0;
                Assert.Equal(200000, TraceIt.MaximumLinesInFile);
                TraceIt.MaximumLinesInFile = -5;
                Assert.Equal(-5, TraceIt.MaximumLinesInFile);
                TraceIt.MaximumLinesInFile = 1;
                Assert.Equal(10000, TraceIt.MaximumLinesInFile);

                string destination = Isolated.Arg<string>(0);
                TraceIt.DestinationDirectory = destination;
                string application = TraceIt.Singleton.ApplicationName;
                // The seeded names differ only in process id, 1 or 2, or in a machine prefix that
                // is not this machine's.
                string old = Path.Combine(destination, Environment.MachineName + "_" + application + "_1_20200101_000000_Seg1.TraceIt");
                string recent = Path.Combine(destination, Environment.MachineName + "_" + application + "_2_20200101_000000_Seg1.TraceIt");
                string other = Path.Combine(destination, "Other_" + application + "_1_20200101_000000_Seg1.TraceIt");
                foreach (string f in new[] { old, recent, other })
                {
                    File.WriteAllText(f, "x");
                    // The recent file is given a last access one day back, and the other two are
                    // set ten days back.
                    File.SetLastAccessTime(f, DateTime.Now.AddDays(f == recent ? -1 : -10));
                }

                // With a seven-day limit, the ten-day-old file from this machine is deleted, while
                // the file from another prefix stays even though it is as old.
                TraceIt.DeleteLogFilesOverNDaysOld = 7;
                int written = 0;
                TraceIt.Singleton.TraceMessage += m => System.Threading.Interlocked.Increment(ref written);
                // Writing 10,001 lines is one more than the 10,000 limit set above, so exactly one
                // rollover occurs.
                for (int i = 1; i <= 10001; i++)
                {
                    TraceIt.Singleton.LogInfo("line {0}", i);
                }

                Isolated.WaitFor(() => written >= 10001);
                TraceIt.Singleton.Shutdown();
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
                Assert.True(File.Exists(other));
            }, folder);

            // The seeded files share a timestamp part in their names, so filtering on it leaves
            // only the segments written in this run.
            string[] segments = Directory.GetFiles(folder, "*_Seg?.TraceIt").Where(f => !f.Contains("_20200101_")).OrderBy(f => f).ToArray();
            Assert.Equal(2, segments.Length);
            // The 10,001st line lands in Seg2 and the 10,000th stays in Seg1.
            Assert.EndsWith("_Seg2.TraceIt", segments.First(f => ReadShared(f).Contains("line 10001")));
            Assert.Contains("line 10000", ReadShared(segments.Single(f => f.EndsWith("_Seg1.TraceIt"))));
        }

        internal static string ReadShared(string file)
        {
            // FileShare.ReadWrite lets the file open even while the logger still holds it for
            // writing.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
