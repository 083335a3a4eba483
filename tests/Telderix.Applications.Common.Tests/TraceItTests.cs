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
        public void WritesItsFileAndSubscribersAtOrAboveLevel()
        {
            string folder = LibraryFixture.NewFolder();
            string application = (string)Isolated.Run(() =>
            {
                TraceIt.DestinationDirectory = Isolated.Arg<string>(0);
                TraceIt.TraceToFile = true;
                List<TraceItMessage> seen = new List<TraceItMessage>();
                TraceIt.Singleton.TraceMessage += m => { lock (seen) { seen.Add(m); } };
                TraceIt.Singleton.Level = SourceLevels.Warning;
                TraceIt.Singleton.LogInfo("below the level");
                TraceIt.Singleton.LogWarn("kept {0}", 1);
                TraceIt.Singleton.LogError("last");
                Isolated.WaitFor(() => { lock (seen) { return seen.Count == 2; } });
                TraceIt.Singleton.Shutdown();

                Assert.Equal(new[] { "kept 1", "last" }, seen.Select(m => m.message));
                Assert.Equal(seen[0].sequenceNumber + 1, seen[1].sequenceNumber);
                Isolated.SetResult(TraceIt.Singleton.ApplicationName);
            }, folder);

            string file = Directory.GetFiles(folder).Single();
            string pattern = string.Format(@"^{0}_{1}_{2}_\d{{8}}_\d{{6}}_Seg1\.TraceIt$",
                Regex.Escape(Environment.MachineName), Regex.Escape(application), Process.GetCurrentProcess().Id);
            Assert.Matches(pattern, Path.GetFileName(file));
            string text = ReadShared(file);
            Assert.Contains("kept 1", text);
            Assert.DoesNotContain("below the level", text);
        }

        internal static string ReadShared(string file)
        {
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
