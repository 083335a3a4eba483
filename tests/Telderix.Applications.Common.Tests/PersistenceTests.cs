/*
 * Tests LockFile, Serializer<T> and XmlLogger with files in temporary folders. SoapSettings and
 * BinarySettings are serializable classes with default field values. In a round trip, one field is
 * changed and the other keeps its default, so each test can check both kinds of value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    [Serializable]
    public class SoapSettings
    {
        public string Server = "alpha";
        public int Port = 8080;
    }

    [Serializable]
    public class BinarySettings
    {
        public string Server = "beta";
        /// <summary>
        /// A fixed date lets the binary round trip be compared exactly.
        /// </summary>
        public DateTime Saved = new DateTime(2026, 12, 13, 10, 30, 0);
    }

    [Collection("Library")]
    public class PersistenceTests
    {
        [Fact]
        public void LockFileIsHeldUpdatedAndRefusedToASecondHolder()
        {
            string path = Path.Combine(LibraryFixture.NewFolder(), "service" + LockFile.LOCK_FILE_SUFFIX);
            using (var holder = new LockFile(path))
            {
                Assert.True(holder.GetLockFileLock());
                Assert.True(holder.GotTheLock);
                // The record names the holder: machine, process id and user.
                LockFileRecord first = LockFile.ReadLockFileRecord(path);
                Assert.Equal(Environment.MachineName, first.MachineName);
                Assert.Equal(Process.GetCurrentProcess().Id, first.ProcessId);
                Assert.Equal(Environment.UserName, first.UserId);

                using (var second = new LockFile(path))
                {
                    // While the first instance holds the lock, a second instance in the same
                    // process is refused.
                    Assert.False(second.GetLockFileLock());
                    Assert.False(second.GotTheLock);
                }

                // The holder's timer rewrites the record every second.
                Isolated.WaitFor(() => LockFile.ReadLockFileRecord(path).LastUpdated > first.LastUpdated);
                // The timer moves LastUpdated on but keeps Started.
                Assert.Equal(first.Started, LockFile.ReadLockFileRecord(path).Started);
            }

            // Disposing the holder releases the lock, so a new instance can take it.
            using (var next = new LockFile(path))
            {
                Assert.True(next.GetLockFileLock());
            }
        }

        [Fact]
        public void SettingsFilesRoundTripInBinaryAndSoap()
        {
            string folder = LibraryFixture.NewFolder();
            // The extensions come from the class's own constants; RestoreSettings picks the format
            // by extension, so ".txt" gives null.
            string binary = Path.Combine(folder, "settings" + Serializer<BinarySettings>.defaultBinaryExtension);
            string soap = Path.Combine(folder, "settings" + Serializer<SoapSettings>.defaultXmlExtension);

            Assert.True(Serializer<BinarySettings>.SaveBinarySettings(binary, new BinarySettings { Server = "gamma" }));
            BinarySettings restored = Serializer<BinarySettings>.RestoreSettings(binary);
            Assert.Equal("gamma", restored.Server);
            Assert.Equal(new DateTime(2026, 12, 13, 10, 30, 0), restored.Saved);

            Assert.True(Serializer<SoapSettings>.SaveSoapSettings(soap, new SoapSettings { Port = 9090 }));
            Assert.Contains("SOAP-ENV", File.ReadAllText(soap));
            Assert.Equal(9090, Serializer<SoapSettings>.RestoreSettings(soap).Port);

            // Saving over a longer file leaves no trailing bytes behind.
            Assert.True(Serializer<SoapSettings>.SaveSoapSettings(soap, new SoapSettings { Server = "a" }));
            Assert.Equal("a", Serializer<SoapSettings>.RestoreSoapSettings(soap).Server);

            // Nothing restored: another extension, a missing file, a file of another format.
            Assert.Null(Serializer<SoapSettings>.RestoreSettings(Path.Combine(folder, "settings.txt")));
            Assert.Null(Serializer<SoapSettings>.RestoreBinarySettings(Path.Combine(folder, "missing.tpconfigbin")));
            // Reading a SOAP file as binary gives null instead of an exception.
            Assert.Null(Serializer<SoapSettings>.RestoreBinarySettings(soap));
        }

        [Fact]
        public void XmlLoggerWritesQueuedBodiesOnceStarted()
        {
            string folder = LibraryFixture.NewFolder();
            // The path is given with a trailing backslash; it reads back below without one.
            XmlLogger.DestinationDirectory = folder + "\\";
            var written = new List<string>();
            XmlLogger.XmlLoggerDelegate handler = m => { lock (written) { written.Add(m.filename); } };
            XmlLogger.Singleton.LogMessage += handler;
            try
            {
                // This write comes before Start, so it is dropped and before.xml is never written.
                XmlLogger.Singleton.WriteXml("<dropped/>", "before.xml");
                XmlLogger.Singleton.Start(true);
                Assert.True(XmlLogger.Singleton.Active);
                XmlLogger.Singleton.WriteXml("<first/>", "one.xml");
                // The second write replaces the first file's content: one.xml ends up holding only
                // "<second/>".
                XmlLogger.Singleton.WriteXml("<second/>", "one.xml");
                XmlLogger.Singleton.WriteXml("<other/>", "two.xml");
                // LogMessage fires once for each file write, so three events means all three
                // started writes are done.
                Isolated.WaitFor(() => { lock (written) { return written.Count == 3; } });
            }
            finally
            {
                XmlLogger.Singleton.LogMessage -= handler;
                // Start(false) in the finally block stops the shared singleton, even if the wait
                // times out.
                XmlLogger.Singleton.Start(false);
            }

            Assert.Equal(folder, XmlLogger.DestinationDirectory);
            Assert.Equal("<second/>", File.ReadAllText(Path.Combine(folder, "one.xml")));
            Assert.Equal("<other/>", File.ReadAllText(Path.Combine(folder, "two.xml")));
            Assert.False(File.Exists(Path.Combine(folder, "before.xml")));
        }
    }
}
