using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telderix.Applications.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telderix.Applications.Common.Tests
{
    /// <summary>
    /// Every test class belongs to this one collection; when the run ends, the fixture shuts down
    /// the library's foreground worker threads so that the test host can exit.
    /// </summary>
    [CollectionDefinition("Library")]
    public class LibraryCollection : ICollectionFixture<LibraryFixture>
    {
    }

    public class LibraryFixture : IDisposable
    {
        public void Dispose()
        {
            EmailSender.Singleton.Shutdown();
            XmlLogger.Singleton.Shutdown();
            TraceIt.Singleton.Shutdown();
        }

        /// <summary>A loopback port that nothing listens on now.</summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Runs action and returns what TraceIt traced meanwhile, up to a message that contains until.</summary>
        public static List<string> Traced(Action action, string until)
        {
            var logged = new List<string>();
            TraceIt.TraceitDelegate handler = m => { lock (logged) { logged.Add(m.message); } };
            TraceIt.Singleton.TraceMessage += handler;
            try
            {
                action();
                Isolated.WaitFor(() => { lock (logged) { return logged.Any(m => m.Contains(until)); } });
            }
            finally
            {
                TraceIt.Singleton.TraceMessage -= handler;
            }

            return logged;
        }

        /// <summary>A new empty folder under the system's temporary folder.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tac-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}

namespace Telderix.Applications.Common.Tests
{
    /// <summary>
    /// Runs a test's body in a new AppDomain, so that TraceIt's singleton and static settings
    /// start afresh, as in a new process. Values go in and out with SetData/GetData.
    /// </summary>
    public static class Isolated
    {
        /// <summary>Runs body in a new domain, unloads it, and returns what body passed to SetResult.</summary>
        public static object Run(CrossAppDomainDelegate body, params object[] args)
        {
            return RunWithConfiguration(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, body, args);
        }

        /// <summary>As Run, with another configuration file for the new domain.</summary>
        public static object RunWithConfiguration(string configurationFile, CrossAppDomainDelegate body, params object[] args)
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ConfigurationFile = configurationFile;
            AppDomain domain = AppDomain.CreateDomain("Isolated" + Guid.NewGuid().ToString("N"), null, setup);
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    domain.SetData("arg" + i, args[i]);
                }

                domain.DoCallBack(body);
                return domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public static void SetResult(object value)
        {
            AppDomain.CurrentDomain.SetData("result", value);
        }

        public static T Arg<T>(int i)
        {
            return (T)AppDomain.CurrentDomain.GetData("arg" + i);
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    throw new TimeoutException("The condition was not met in time.");
                }

                System.Threading.Thread.Sleep(20);
            }
        }
    }
}
