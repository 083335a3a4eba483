/*
 * Gathers host, process and user details and renders them as a boxed log block, a plain-text block
 * or an HTML div fragment. Values that cannot change while the process runs are read once into
 * static readonly fields when the class is first used. The clock, working set, process id and
 * thread id are refreshed by UpdateDynamicValues at the start of each report method, so every
 * report shows them as of the moment it was produced.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// This class is just a wrapper for common operating system information, to reduce tediousness when writing information
    /// to a log.
    /// </summary>
    public static class ReportEnvironment
    {
        /// <summary>
        /// These are read once during type initialisation, so a value such as the user name
        /// reflects the moment the class was first touched, not the moment a report is written.
        /// </summary>
        private static readonly string executionDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string executableName = AppDomain.CurrentDomain.FriendlyName;
        private static readonly string machineName = Environment.MachineName;
        private static readonly string processors = Environment.ProcessorCount.ToString();
        private static readonly string systemDirectory = Environment.SystemDirectory;
        private static readonly string networkDomainName = Environment.UserDomainName;
        private static readonly string userName = Environment.UserName;
        /// <summary>
        /// The two helper results are joined with a single space.
        /// </summary>
        private static readonly string osVersion = string.Format("{0} {1}", Util.GetOsName(), Util.GetOsServicePack());
        private static readonly string osPlatform = Environment.OSVersion.Platform.ToString();
        private static readonly string crlf = Environment.NewLine;
        private static readonly string clrVersion = Environment.Version.ToString();

        // These values keep changing.
        [ThreadStatic] private static string workingSetSize;
        /// <summary>
        /// ThreadStatic gives each thread its own copy of these four fields, so when two threads
        /// report at once, one thread's UpdateDynamicValues cannot overwrite values another thread
        /// is still printing. On each thread they stay null until UpdateDynamicValues first runs
        /// there.
        /// </summary>
        [ThreadStatic] private static string now;
        [ThreadStatic] private static string processId;
        [ThreadStatic] private static string threadId;


        /// <summary>
        /// Writes one info line per item through the logger, framed by rows of asterisks. Unlike
        /// the string and HTML forms, it leaves out the common language runtime version.
        /// </summary>
        public static void ReportToLog()
        {
            // This must run before the lines below; otherwise this thread's dynamic fields would
            // still be null or hold the previous report's values.
            UpdateDynamicValues();

            TraceIt.Singleton.LogInfo("****************************************************************************************");
            TraceIt.Singleton.LogInfo("*   Now: {0}", now);
            TraceIt.Singleton.LogInfo("*   Executable: {0}", executableName);
            TraceIt.Singleton.LogInfo("*   Execution directory: {0}", executionDirectory);
            TraceIt.Singleton.LogInfo("*   Running on machine: {0}", machineName);
            TraceIt.Singleton.LogInfo("*   Machine processor(s): {0}", processors);
            TraceIt.Singleton.LogInfo("*   Machine operating system: {0}", osVersion);
            TraceIt.Singleton.LogInfo("*   Machine platform: {0}", osPlatform);
            TraceIt.Singleton.LogInfo("*   Operating system's home directory: {0}", systemDirectory);
            TraceIt.Singleton.LogInfo("*   User account used by service: {0}", userName);
            TraceIt.Singleton.LogInfo("*   Our network domain name: {0}", networkDomainName);
            TraceIt.Singleton.LogInfo("*   Memory working set size: {0} kb", workingSetSize);
            TraceIt.Singleton.LogInfo("*   Process Id: {0}", processId);
            TraceIt.Singleton.LogInfo("*   Managed thread Id: {0}", threadId);
            TraceIt.Singleton.LogInfo("****************************************************************************************");

        }

        /// <summary>
        /// Builds the same block as ReportToLog into one string, for callers that need the text
        /// rather than a log entry. The block is preceded by two blank lines, and each item ends
        /// with Environment.NewLine.
        /// </summary>
        public static string ReportToString()
        {
            StringBuilder sb = new StringBuilder();

            UpdateDynamicValues();

            sb.AppendFormat("{0}{0}****************************************************************************************{0}", crlf);
            sb.AppendFormat("*   Now: {0}{1}", now, crlf);
            sb.AppendFormat("*   Executable: {0}{1}", executableName, crlf);
            sb.AppendFormat("*   Execution directory: {0}{1}", executionDirectory, crlf);
            sb.AppendFormat("*   Running on machine: {0}{1}", machineName, crlf);
            sb.AppendFormat("*   Machine processor(s): {0}{1}", processors, crlf);
            sb.AppendFormat("*   Machine operating system: {0}{1}", osVersion, crlf);
            sb.AppendFormat("*   Machine platform: {0}{1}", osPlatform, crlf);
            sb.AppendFormat("*   Operating system's home directory: {0}{1}", systemDirectory, crlf);
            sb.AppendFormat("*   User account used by service: {0}{1}", userName, crlf);
            sb.AppendFormat("*   Our network domain name: {0}{1}", networkDomainName, crlf);
            sb.AppendFormat("*   Memory working set size: {0} kb{1}", workingSetSize, crlf);
            sb.AppendFormat("*   Common language runtime: {0}{1}", clrVersion, crlf);
            sb.AppendFormat("*   Process Id: {0}{1}", processId, crlf);
            sb.AppendFormat("*   Managed thread Id: {0}{1}", threadId, crlf);
            sb.AppendFormat("****************************************************************************************{0}", crlf);

            return sb.ToString();
        }


        /// <summary>
        /// Produces the fragment with a bare div tag.
        /// </summary>
        public static string ReportToXML()
        {
            return ReportToXML(null);
        }

        /// <summary>
        /// Emits a div holding one p element per item, each on its own line.
        /// </summary>
        public static string ReportToXML(string className)
        {
            StringBuilder sb = new StringBuilder();
            string div = "<div>";

            UpdateDynamicValues();

            // A null or empty class name leaves the plain div tag. Otherwise the name is inserted
            // as given, so a className of report yields <div class=report>.
            if (!string.IsNullOrEmpty(className))
            {
                div = string.Format("<div class={0}>", className);
            }

            sb.AppendFormat("{0}{1}", div, crlf);
            sb.AppendFormat("<p>Now: {0}</p>{1}", now, crlf);
            sb.AppendFormat("<p>Executable: {0}</p>{1}", executableName, crlf);
            sb.AppendFormat("<p>Execution directory: {0}</p>{1}", executionDirectory, crlf);
            sb.AppendFormat("<p>Running on machine: {0}</p>{1}", machineName, crlf);
            sb.AppendFormat("<p>Machine processor(s): {0}</p>{1}", processors, crlf);
            sb.AppendFormat("<p>Machine operating system: {0}</p>{1}", osVersion, crlf);
            sb.AppendFormat("<p>Machine platform: {0}</p>{1}", osPlatform, crlf);
            sb.AppendFormat("<p>Operating system's home directory: {0}</p>{1}", systemDirectory, crlf);
            sb.AppendFormat("<p>User account used by service: {0}</p>{1}", userName, crlf);
            sb.AppendFormat("<p>Our network domain name: {0}</p>{1}", networkDomainName, crlf);
            sb.AppendFormat("<p>Memory working set size: {0} kb</p>{1}", workingSetSize, crlf);
            sb.AppendFormat("<p>Common language runtime: {0}</p>{1}", clrVersion, crlf);
            sb.AppendFormat("<p>Process Id: {0}</p>{1}", processId, crlf);
            sb.AppendFormat("<p>Managed thread Id: {0}</p>{1}", threadId, crlf);

            sb.AppendFormat("</div>{0}", crlf);

            return sb.ToString();
        }
        /// <summary>
        /// Environment.WorkingSet is in bytes and is divided by 1024 with integer division, so
        /// 52,428,800 bytes is reported as 51200 kb. The time uses the current culture's default
        /// DateTime format.
        /// </summary>
        private static void UpdateDynamicValues()
        {
            workingSetSize = (Environment.WorkingSet / 1024).ToString();
            now = DateTime.Now.ToString();
            processId = Process.GetCurrentProcess().Id.ToString();
            threadId = Thread.CurrentThread.ManagedThreadId.ToString();
        }

    }
}
