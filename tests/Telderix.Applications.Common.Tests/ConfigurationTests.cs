/*
 * Checks the shared configuration types. DefaultConfiguration's values are read from the test
 * run's app config and then handed to TraceIt. BaseConfig and BaseConfigSection record change
 * history and raise PropertyChanged, tested through two small subclasses. IniFileProcessor's typed
 * reads, writes and refusals are run on files the test creates. IntervalTimer's wording and
 * Notifier's subscriptions are checked last. The TraceIt part runs inside Isolated.Run and passes
 * its values back through Isolated.SetResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Telderix.Applications.Common;
using Xunit;

namespace Telderix.Applications.Common.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel, which matters because they share
    /// singletons such as Notifier, TraceIt and EmailSender.
    /// </summary>
    [Collection("Library")]
    public class ConfigurationTests
    {
        [Fact]
        public void DefaultConfigurationReadsTheAppConfigAndInitialisesTraceIt()
        {
            var configuration = new DefaultConfiguration();
            // These expectations come from the test project's app config and must change with it.
            Assert.Equal("127.0.0.1", configuration.SMTP);
            Assert.Equal("support@example.test", DefaultConfiguration.SupportEmail);
            Assert.False(configuration.LogToFile);
            Assert.True(configuration.LogToEventLog);
            Assert.Equal("ConfiguredLogs", configuration.LogFolder);
            Assert.Equal(SourceLevels.Warning, configuration.LogLevel);
            // A backslash is appended only when the path lacks one; a path that already ends with
            // one comes back unchanged.
            Assert.Equal(@"C:\logs\", DefaultConfiguration.AddTrailingSlash(@"C:\logs"));
            Assert.Equal(@"C:\logs\", DefaultConfiguration.AddTrailingSlash(@"C:\logs\"));

            // The result comes back as an object array in the order directory, file flag,
            // event-log flag, level.
            object[] traceIt = (object[])Isolated.Run(() =>
            {
                new DefaultConfiguration().InitialiseTraceIt();
                TraceIt.Singleton.Shutdown();
                Isolated.SetResult(new object[] { TraceIt.DestinationDirectory, TraceIt.TraceToFile, TraceIt.TraceToEventLog, TraceIt.Singleton.Level });
            });
            // The expected values match the ones read from DefaultConfiguration above, so
            // InitialiseTraceIt must carry the folder, both flags and the level over to TraceIt.
            Assert.Equal(new object[] { "ConfiguredLogs", false, true, SourceLevels.Warning }, traceIt);
        }

        /// <summary>
        /// A minimal BaseConfig whose one property reports each change before storing the new
        /// value.
        /// </summary>
        private class Settings : BaseConfig
        {
            private string server = "alpha";

            public string Server
            {
                get { return server; }
                // The old value has to be passed before the field is overwritten, because the
                // history lines checked below quote both values.
                set { NotifyPropertyChanged("Server", server, value); server = value; }
            }

            public override bool IsValid() { return !string.IsNullOrEmpty(server); }
        }

        /// <summary>
        /// Change exposes NotifyPropertyChanged so the test can record a change with any name and
        /// values, including null.
        /// </summary>
        private class Section : BaseConfigSection
        {
            public void Change(string name, object from, object to) { NotifyPropertyChanged(name, from, to); }

            public override bool IsValid() { return true; }

            public override Sdd ToSdd(string topic) { return new Sdd(Commands.PUBLISH, topic); }
        }

        [Fact]
        public void BaseConfigSectionRecordsEachChangeAndRaisesPropertyChanged()
        {
            var section = new Section();
            var changed = new List<string>();
            section.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            // An int old value is written bare as 80, and a null new value as the word null.
            section.Change("Port", 80, null);
            Assert.True(section.Modified);
            Assert.Equal(new[] { "Port" }, changed);
            Assert.EndsWith("changed Port from 80 to null", section.History[0]);
        }

        [Fact]
        public void BaseConfigRecordsEachChangeAndRaisesPropertyChanged()
        {
            var settings = new Settings();
            var changed = new List<string>();
            PropertyChangedEventHandler handler = (sender, e) => changed.Add(e.PropertyName);
            settings.PropertyChanged += handler;
            // A fresh object starts unmodified and with an empty history, since two changes later
            // History holds exactly two lines.
            Assert.False(settings.Modified);

            settings.Server = "beta";
            // Setting null still counts as a change: it is raised and recorded, and written as
            // 'null'.
            settings.Server = null;
            Assert.True(settings.Modified);
            Assert.Equal(new[] { "Server", "Server" }, changed);
            Assert.Equal(2, settings.History.Count);
            // Each line ends with the current user name followed by the change; EndsWith skips
            // whatever prefix comes first.
            Assert.EndsWith(Environment.UserName + " changed Server from 'alpha' to 'beta'", settings.History[0]);
            Assert.EndsWith("changed Server from 'beta' to 'null'", settings.History[1]);

            // With the handler removed, the change is still recorded (History reaches 3) but no
            // longer raised, so changed keeps its two entries.
            settings.PropertyChanged -= handler;
            settings.Server = "gamma";
            Assert.Equal(2, changed.Count);
            Assert.Equal(3, settings.History.Count);
        }

        [Fact]
        public void IniFileReadsTypedValuesAndSectionsAndWritesBack()
        {
            string file = Path.Combine(LibraryFixture.NewFolder(), "settings.ini");
            // The lines cover a padded key and value, 70000 (above the short maximum 32767), Yes
            // and n as booleans, an unreadable boolean, a blank line, and a value containing '='.
            File.WriteAllLines(file, new[] { "[Server]", " Name = alpha ", "Port=8080", "Small=70000", "Enabled=Yes", "Off=n", "Odd=maybe", "", "[Paths]", "Root=C:\\data=1" });
            var ini = new IniFileProcessor(file);

            // Section and key names match in any case, and the spaces around " Name = alpha " are
            // trimmed.
            Assert.Equal("alpha", ini.GetPrivateProfileString("server", "NAME"));
            Assert.Null(ini.GetPrivateProfileString("Server", "Missing"));
            Assert.Null(ini.GetPrivateProfileString("Nowhere", "Name"));
            Assert.Equal(8080, ini.GetPrivateProfileInt("Server", "Port"));
            // A value that does not parse as the requested type gives null instead of throwing;
            // 70000 fails for short the same way.
            Assert.Null(ini.GetPrivateProfileInt("Server", "Name"));
            Assert.Null(ini.GetPrivateProfileShort("Server", "Small"));
            Assert.Equal((short)8080, ini.GetPrivateProfileShort("Server", "Port"));
            Assert.True(ini.GetPrivateProfileBool("Server", "Enabled"));
            Assert.False(ini.GetPrivateProfileBool("Server", "Off"));
            Assert.Null(ini.GetPrivateProfileBool("Server", "Odd"));
            // Only the first '=' splits the key from the value, so "C:\data=1" stays whole.
            Assert.Equal("C:\\data=1", ini.GetPrivateProfileSection("PATHS")["Root"]);
            Assert.Null(ini.GetPrivateProfileSection("Nowhere"));
            // Section names come back in file order and in the case they were written.
            Assert.Equal(new[] { "Server", "Paths" }, ini.GetPrivateProfileSectionNames());

            // Each write reaches the file at once: a new processor on the same path reads the new
            // values.
            ini.WritePrivateProfileString("Server", "Port", "9090");
            ini.WritePrivateProfileSection("Extra", new Dictionary<string, string> { { "Key", "Value" } });
            var reread = new IniFileProcessor(file);
            Assert.Equal(9090, reread.GetPrivateProfileInt("Server", "Port"));
            Assert.Equal("Value", reread.GetPrivateProfileString("Extra", "Key"));

            // Writes find the section and key in any case, add a new section, and keep the file's
            // code page, so text outside ASCII survives.
            File.WriteAllBytes(file, new byte[] { (byte)'[', (byte)'A', (byte)']', 13, 10, (byte)'k', (byte)'=', (byte)'n', 0x82, 13, 10 });
            ini = new IniFileProcessor(file);
            ini.WritePrivateProfileString("a", "K", "2");
            ini.WritePrivateProfileString("New", "x", "y");
            reread = new IniFileProcessor(file);
            // Writing with "a" and "K" updated the existing entry and kept its original case; the
            // section that did not exist was appended after it.
            Assert.Equal(new[] { "A", "New" }, reread.GetPrivateProfileSectionNames());
            Assert.Equal(new[] { "k" }, reread.GetPrivateProfileSection("A").Keys);
            Assert.Equal("2", reread.GetPrivateProfileString("A", "k"));
            Assert.Equal("y", reread.GetPrivateProfileString("new", "X"));
            // The value is read back and rewritten with é appended, and byte 0x82 must still be in
            // the file afterwards.
            ini.WritePrivateProfileString("A", "k", ini.GetPrivateProfileString("A", "k") + "\u00e9");
            Assert.Contains((byte)0x82, File.ReadAllBytes(file));

            // Refused: another extension, a missing file, a duplicate key, a key before any section.
            Assert.Throws<Exception>(() => new IniFileProcessor(Path.ChangeExtension(file, ".txt")));
            Assert.Throws<Exception>(() => new IniFileProcessor(file + ".missing.ini"));
            // Keys that differ only in case count as duplicates.
            File.WriteAllLines(file, new[] { "[A]", "k=1", "K=2", "k=3" });
            Assert.Throws<Exception>(() => new IniFileProcessor(file));
            File.WriteAllLines(file, new[] { "k=1", "[A]" });
            Assert.Throws<Exception>(() => new IniFileProcessor(file));
        }

        [Fact]
        public void IntervalTimerMeasuresAndSpellsOutTheInterval()
        {
            var timer = new IntervalTimer();
            System.Threading.Thread.Sleep(20);
            // The wide range allows for Sleep overshooting on a slow machine; Stop returns the
            // measured TimeSpan.
            Assert.InRange(timer.Stop().TotalMilliseconds, 15, 5000);
            // Under a second, only milliseconds are spelled out.
            Assert.Matches(@"^\d+ milliseconds$", timer.ToString());

#pragma warning disable 618
            // The constructor that takes a start time is marked obsolete, so warning 618 is
            // silenced around this call only.
            var since = new IntervalTimer(DateTime.Now.AddDays(-1).AddHours(-2).AddMinutes(-1).AddSeconds(-3).AddMilliseconds(-500));
#pragma warning restore 618
            since.Stop();
            // One unit is singular and more are plural (1 day, 2 hours); milliseconds vary with
            // timing, so only the start is compared.
            Assert.StartsWith("1 day, 2 hours, 1 minute, 3 seconds, ", since.ToString());
            // A timer that was never stopped prints as empty text.
            Assert.Equal("", new IntervalTimer().ToString());
        }

        [Fact]
        public void NotifierPassesEachNotificationToItsSubscribers()
        {
            var received = new List<string>();
            Notifier.notifierDelegate handler = (command, text) => received.Add(command + ":" + text);
            // Sent before anyone subscribes, so this notification must not reach the list.
            Notifier.Singleton.SendNotification(Notifier.START, "nobody listens");
            Notifier.Singleton.NotificationReceived += handler;
            Notifier.Singleton.SendNotification(Notifier.DELETE_FILE, "a.txt");
            Notifier.Singleton.NotificationReceived -= handler;
            Notifier.Singleton.SendNotification(Notifier.STOP, "gone");
            // Only the notification sent while subscribed arrives, as command, colon, text.
            Assert.Equal(new[] { "DELETE_FILE:a.txt" }, received);
        }
    }
}
