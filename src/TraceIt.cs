/*
 * Provides one process-wide tracer that callers feed through the Log methods. Each call captures
 * the time, thread id and calling method on the caller's own thread, then enqueues a
 * TraceItMessage under a lock. A worker thread started by the constructor waits on workToDoEvent
 * and drains the queue. For each message it filters by the TraceSource level, rolls the log file
 * over by weekday or message count, writes to the listeners chosen at construction and raises
 * TraceMessage for subscribers. Most static settings must be assigned before the first Singleton
 * access, and Shutdown must be called to let the worker end.
 */
namespace Telderix.Applications.Common
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Summary description for TraceIt.
    /// </summary>
    public class TraceIt
    {
        /// <summary>
        /// Default rollover size, and the value that a MaximumLinesInFile assignment of 0 is
        /// replaced with.
        /// </summary>
        private const int DEFAULT_MAX_LINES_IN_FILE = 200000;
        /// <summary>
        /// Smallest positive rollover size; smaller positive assignments are raised to it.
        /// </summary>
        private const int MIN_LINES_IN_FILE = 10000;
        private const string TRACEIT_CONSOLE_TRACE_LISTENER = "TraceItConsoleTraceListener";
        private const string TRACEIT_SQL_TRACE_LISTENER = "TraceItSqlTraceListener";
        /// <summary>
        /// Both characters are replaced with spaces when RemoveCrLf and TraceToFile are both on.
        /// </summary>
        private const char CarriageReturn = '\r';
        private const char LineFeed = '\n';

        private static readonly string MachineName = Environment.MachineName;
        /// <summary>
        /// Captured once per process and placed in each generated file name, so concurrent runs of
        /// the same program on one machine write to different files.
        /// </summary>
        private static readonly string ProcessId = Process.GetCurrentProcess().Id.ToString();
        /// <summary>
        /// Guards only the creation of the singleton; the message queue is locked on itself.
        /// </summary>
        private static readonly object TheLock = typeof(TraceIt);

        private static TraceIt theOneAndOnlyTraceIt = null;
        /// <summary>
        /// Shared counter stamped on each message the worker writes; it is incremented only on the
        /// worker thread.
        /// </summary>
        private static int sequenceNumber;

        private Thread worker;
        private EventLog eventLog;
        private readonly TraceSource ts;
        private FileStream fileStream;
        /// <summary>
        /// Messages written to the current file segment; reset for each new segment and compared
        /// with maximumLinesInFile. A message containing line breaks still counts as one.
        /// </summary>
        private int linesWritten;
        /// <summary>
        /// Appears as Seg1, Seg2 and so on in file names; it is incremented before each file is
        /// created, so the first file is Seg1.
        /// </summary>
        private int segmentsWritten;
        /// <summary>
        /// Weekday name recorded when the current file was opened, compared with the current
        /// weekday to decide on a daily rollover.
        /// </summary>
        private string today;

        /// <summary>
        /// Hand-off point between logging threads and the worker; each Enqueue and Dequeue locks on
        /// this queue.
        /// </summary>
        private Queue<TraceItMessage> TraceItMessageQueue = new Queue<TraceItMessage>();
        /// <summary>
        /// Signalled by each Log call and by Shutdown to wake the worker. It is auto-reset, so
        /// several Sets before the worker wakes collapse into one wake-up, which is why the worker
        /// empties the whole queue each time it wakes.
        /// </summary>
        private AutoResetEvent workToDoEvent = new AutoResetEvent(false);

        /// <summary>
        /// These flags are read by the constructor to choose which listeners to create, and by Log
        /// on every call to decide whether to enqueue at all.
        /// </summary>
        public static bool TraceToFile = true;
        public static bool TraceToEventLog = false;
        public static bool TraceToConsole = false;
        public static bool TraceToSql = false;
        public static string SqlTraceDbConnectionString;
        public static string SqlTraceTableName;
        public static bool RemoveCrLf = false;

        // Techniques for more thread-safe events http://blogs.msdn.com/b/csharpfaq/archive/2009/09/14/generating-events-safely.aspx
        public delegate void TraceitDelegate(TraceItMessage traceMessage);
        /// <summary>
        /// Backing field for TraceMessage, replaced atomically by the accessors below; the handlers
        /// it holds are invoked on the worker thread.
        /// </summary>
        private TraceitDelegate traceMessageHandlers;
        public event TraceitDelegate TraceMessage
        {
            add
            {
                TraceitDelegate orig = traceMessageHandlers;
                TraceitDelegate updated;

                // Reads the current list, builds a combined list, and publishes it only if no
                // other thread replaced the field in between; otherwise it retries with the fresh
                // value.
                do
                {
                    orig = traceMessageHandlers;
                    updated = (TraceitDelegate)Delegate.Combine(orig, value);
                }
                while (orig != System.Threading.Interlocked.CompareExchange<TraceitDelegate>(ref traceMessageHandlers, updated, orig));
            }
            remove
            {
                TraceitDelegate orig = traceMessageHandlers;
                TraceitDelegate updated;

                // Same compare-and-retry loop as add, removing the handler instead.
                do
                {
                    orig = traceMessageHandlers;
                    updated = (TraceitDelegate)Delegate.Remove(orig, value);
                }
                while (orig != System.Threading.Interlocked.CompareExchange<TraceitDelegate>(ref traceMessageHandlers, updated, orig));
            }
        }

        /// <summary>
        ///     Controls the level of tracing that occurs for this application.
        ///     Only messages logged at the specified level and above are displayed.
        /// </summary>
        public SourceLevels Level
        {
            get
            {
                // Checked on the worker when a message is dequeued, not when it is logged, so
                // filtered messages still pass through the queue. The constructor sets
                // Information, which drops LogVerbose output.
                return (ts.Switch.Level);
            }
            set
            {
                ts.Switch.Level = value;
            }
        }

        private static string traceFileName;
        public static string TraceFileName
        {
            get
            {
                return (traceFileName);
            }
            set
            {
                // Once set, for TraceItConsole, you cannot over-write it
                if (traceFileName == null)
                {
                    traceFileName = value;
                }
            }
        }

        // This cannot be changed after object construction due to issues with connecting other real time monitors etc.
        private string applicationName;
        /// <summary>
        /// Derived from the executable name in the constructor; it names the TraceSource, the event
        /// log source and the log files.
        /// </summary>
        public string ApplicationName
        {
            get
            {
                return (applicationName);
            }
        }

        // Call this at the end of processing to ensure no messages get lost in the queue waiting processor time
        // Client should not use TraceIt.Singleton thereafter to ensure GC
        private bool shutdown = false;
        /// <summary>
        /// Sets the flag and wakes the worker, which finishes draining the queue, leaves its loop,
        /// and deletes the current file if nothing was written to it.
        /// </summary>
        public void Shutdown()
        {
            shutdown = true;
            workToDoEvent.Set();
        }

        // In some cases you may need to have TraceIt clean up at the end of a run. TraceIt defaults to not doing this
        // at all so as not to delete critical traceit log files. It has no option for logfile maintenance or file
        // size management, but if you need it, here they are!
        public static int DeleteLogFilesOverNDaysOld { get; set; }

        /// <summary>
        /// Turns every destination flag off, so later Log calls enqueue nothing unless a
        /// TraceMessage handler is subscribed; listeners that already exist stay attached.
        /// </summary>
        public static void StopAllTracing()
        {
            TraceToFile = false;
            TraceToEventLog = false;
            TraceToConsole = false;
            TraceToSql = false;
        }

        private static int maximumLinesInFile = DEFAULT_MAX_LINES_IN_FILE;
        public static int MaximumLinesInFile
        {
            get
            {
                return maximumLinesInFile;
            }
            set
            {
                // Examples: 5,000 becomes 10,000, 0 becomes 200,000, and 10,000 or more is kept;
                // negative values are stored unchanged. The worker reads the limit for each
                // message, so a change applies to the current file.
                if (value > 0 && value < MIN_LINES_IN_FILE)
                {
                    value = MIN_LINES_IN_FILE;
                }
                else if (value == 0)
                {
                    value = DEFAULT_MAX_LINES_IN_FILE;
                }

                maximumLinesInFile = value;
            }
        }

        private bool startNewFileEveryDay = true;
        /// <summary>
        /// Read by the worker before each write; when true, the first message after the weekday
        /// changes starts a new file.
        /// </summary>
        public bool StartNewFileEveryDay
        {
            get
            {
                return (startNewFileEveryDay);
            }
            set
            {
                startNewFileEveryDay = value;
            }
        }

        /// <summary>
        /// Defaults to the application base directory with no trailing backslash, because
        /// BuildTraceFileName inserts one.
        /// </summary>
        private static string destinationDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        public static string DestinationDirectory
        {
            get
            {
                return (destinationDirectory);
            }
            set
            {
                // Null or empty values are ignored and the previous directory is kept; a missing
                // directory is created. Any failure is rethrown as a plain Exception naming the
                // path, with no inner exception attached. Set this before the first Singleton
                // access, because the constructor builds the first file name from it.
                try
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (!Directory.Exists(value))
                        {
                            Directory.CreateDirectory(value);
                        }

                        destinationDirectory = value;
                    }
                }
                catch
                {
                    throw new Exception(string.Format("TraceIt could not create its log file: {0}", value ?? "null"));
                }
            }
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TraceIt"/> class.
        /// </summary>
        private TraceIt()
        {
            // Takes the program path, keeps the part after the last slash or backslash, then the
            // part before the first dot: "C:\Apps\Tool.exe" gives "Tool", and "My.Tool.exe" gives
            // "My".
            string[] args = Environment.GetCommandLineArgs();
            args = args[0].Split('\\', '/');
            args = args[args.Length - 1].Split('.');
            // assume that we can't create more than 1 TraceIt object per exe
            this.applicationName = args[0];
            this.ts = new TraceSource(applicationName);
            // Removes the default listener, so output goes only to the listeners added below.
            this.ts.Listeners.Clear();
            this.ts.Switch.Level = SourceLevels.Information;
            Trace.AutoFlush = true;

            // Listeners are created only here, from the flags as they stand now; later flag
            // changes never add or remove a listener.
            if (TraceToFile)
            {
                CreateTextWriterTraceListener();
            }

            if (TraceToEventLog)
            {
                CreateEventLogTraceListener();
            }

            if (TraceToConsole)
            {
                CreateConsoleTraceListener();
            }

            if (TraceToSql)
            {
                CreateSqlTraceListener();
            }

            // Resets the setting, so a value assigned before the first Singleton access is lost.
            // It has to be assigned afterwards, and it is then applied when the worker starts and
            // at each file switch.
            DeleteLogFilesOverNDaysOld = 0;

            // Started last, so the worker sees every listener; the constructor runs inside the
            // Singleton lock.
            CreateMessageProcessingThread();
        }

        public static TraceIt Singleton
        {
            get
            {
                // Double-checked: the unlocked test avoids taking the lock once the instance
                // exists, and the second test inside the lock stops two first callers from each
                // building an instance.
                if (theOneAndOnlyTraceIt == null)
                {
                    lock (TheLock)
                    {
                        if (theOneAndOnlyTraceIt == null)
                        {
                            theOneAndOnlyTraceIt = new TraceIt();
                        }
                    }
                }

                return theOneAndOnlyTraceIt;
            }
        }

        private void FireMessageEvent(TraceItMessage message)
        {
            // Copies the delegate into a local, so a concurrent unsubscribe cannot turn it null
            // between the test and the call. An exception thrown by a handler is swallowed by the
            // catch in ProcessQueue.
            TraceitDelegate handlers = traceMessageHandlers;
            if (handlers != null)
            {
                handlers(message);
            }
        }

        private void CreateMessageProcessingThread()
        {
            // A new Thread is a foreground thread by default, so this worker keeps the process
            // alive until Shutdown lets ProcessQueue return.
            this.worker = new Thread(new ThreadStart(ProcessQueue));
            this.worker.Name = "TraceIt Worker";
            this.worker.Start();
        }

        /// <summary>
        /// Each level has a format overload that goes through string.Format and a plain overload
        /// that enqueues the text as given, so braces in a plain message are never parsed.
        /// </summary>
        public void LogVerbose(string format, params object[] args)
        {
            this.Log(TraceEventType.Verbose, format, args);
        }

        public void LogVerbose(string message)
        {
            this.Log(TraceEventType.Verbose, message);
        }

        public void LogInfo(string format, params object[] args)
        {
            this.Log(TraceEventType.Information, format, args);
        }

        public void LogInfo(string message)
        {
            this.Log(TraceEventType.Information, message);
        }

        public void LogWarn(string format, params object[] args)
        {
            this.Log(TraceEventType.Warning, format, args);
        }

        public void LogWarn(string message)
        {
            this.Log(TraceEventType.Warning, message);
        }

        public void LogError(string format, params object[] args)
        {
            this.Log(TraceEventType.Error, format, args);
        }

        public void LogError(string message)
        {
            this.Log(TraceEventType.Error, message);
        }

        public void LogCritical(string format, params object[] args)
        {
            this.Log(TraceEventType.Critical, format, args);
        }

        public void LogCritical(string message)
        {
            this.Log(TraceEventType.Critical, message);
        }

        /// <summary>
        /// Writes the configuration as ordinary Information messages through the queue, so they
        /// appear only when Level allows Information; the SQL connection string itself is never
        /// written.
        /// </summary>
        public void LogTraceItSettings()
        {
            this.LogInfo("* * * TraceIt setting * * *");
            this.LogInfo("There are {0} TraceListeners installed. There names are:", this.ts.Listeners.Count);

            foreach (TraceListener listener in this.ts.Listeners)
            {
                this.LogInfo("   {0}", listener.Name);
            }

            this.LogInfo("RemoveCrLf: {0}", RemoveCrLf);
            this.LogInfo("TraceToEventLog: {0}", TraceToEventLog);
            this.LogInfo("TraceToConsole: {0}", TraceToConsole);
            this.LogInfo("TraceToSql: {0}", TraceToSql);
            if (TraceToSql)
            {
                this.LogInfo("   SqlTraceDbConnectionString: {0}", string.IsNullOrEmpty(SqlTraceDbConnectionString) ? "(not set)" : "(set, hidden)");
                this.LogInfo("   SqlTraceTableName: {0}", SqlTraceTableName);
            }

            this.LogInfo("TraceToFile: {0}", TraceToFile);
            if (TraceToFile)
            {
                this.LogInfo("   TraceFileName: {0}", TraceFileName);
                this.LogInfo("   DeleteLogFilesOverNDaysOld: {0}", DeleteLogFilesOverNDaysOld);
                this.LogInfo("   MaximumLinesInFile: {0}", TraceIt.MaximumLinesInFile.ToString("#,##0"));
                this.LogInfo("   StartNewFileEveryDay: {0}", StartNewFileEveryDay);
                this.LogInfo("   DestinationDirectory: {0}", DestinationDirectory);
            }

            this.LogInfo("* * * End of TraceIt setting * * *");
        }

        /// <summary>
        ///     Log the string
        /// </summary>
        /// <param name="eventType">Type of trace event - there are 5 of them</param>
        /// <param name="format">The message string passed to <see cref="String.Format(string, object[])"/></param>
        /// <param name="args">The parameters for the message string</param>
        private void Log(TraceEventType eventType, string format, params object[] args)
        {
            try
            {
                // A format error, such as {1} with only one argument, is turned into an Error
                // message carrying the exception text instead of reaching the caller.
                string message = string.Format(format, args);
                Log(eventType, message);
            }
            catch (Exception ex)
            {
                Log(TraceEventType.Error, string.Format("TraceIt.Log(,,) Exception caught: {0}", ex));
            }
        }

        /// <summary>
        ///     Creates the text file logger.
        /// </summary>
        private void CreateTextWriterTraceListener()
        {
            // Starts a new segment: records the weekday, resets the line count and advances the
            // segment number before any name is built, so a generated name carries the new number.
            today = DateTime.Now.DayOfWeek.ToString();

            linesWritten = 0;
            segmentsWritten++;

            // A name preset through TraceFileName is used for the first file only; after a
            // rollover the field is null and a generated name is used.
            if (traceFileName == null)
            {
                traceFileName = BuildTraceFileName();
            }

            // Create truncates, so a preset TraceFileName that exists is overwritten whole;
            // FileShare.Read lets viewers tail it.
            fileStream = new FileStream(traceFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            TextWriterTraceListener textListener = new TextWriterTraceListener(fileStream);
            // The listener is named after its path, so SwitchToNewFileIfRequired and ProcessQueue
            // can find it by that name to close it.
            textListener.Name = traceFileName;
            this.ts.Listeners.Add(textListener);
        }

        private string BuildTraceFileName()
        {
            // Produces {directory}\{machine}_{application}_{process
            // id}_{yyyyMMdd_HHmmss}_Seg{n}.TraceIt, where the timestamp is the moment this segment
            // was opened.
            return string.Format(
                    "{0}\\{1}_{2}_{3}_{4}_Seg{5}.TraceIt",
                    destinationDirectory,
                    MachineName,
                    applicationName,
                    ProcessId,
                    DateTime.Now.ToString("yyyyMMdd'_'HHmmss"),
                    segmentsWritten);
        }

        /// <summary>
        ///     Creates the eventlog logger.
        /// </summary>
        private void CreateEventLogTraceListener()
        {
            // If the application name is already registered as a source under a log with a
            // different name, that registration is removed, so the source can be registered under
            // a log named after the application when the EventLog below writes. "." is the local
            // machine.
            if (EventLog.SourceExists(this.applicationName))
            {
                string logName = EventLog.LogNameFromSourceName(this.applicationName, ".");

                if (logName != this.applicationName)
                {
                    EventLog.DeleteEventSource(this.applicationName);
                }
            }

            this.eventLog = new EventLog(this.applicationName);
            this.eventLog.Source = this.applicationName;
            EventLogTraceListener listener = new EventLogTraceListener(this.eventLog);
            this.ts.Listeners.Add(listener);
        }

        /// <summary>
        ///     Creates the console listener.
        /// </summary>
        private void CreateConsoleTraceListener()
        {
            ConsoleTraceListener consoleListener = new ConsoleTraceListener();
            consoleListener.Name = TRACEIT_CONSOLE_TRACE_LISTENER;
            this.ts.Listeners.Add(consoleListener);
        }

        /// <summary>
        /// Creates the SQL trace listener.
        /// </summary>
        private void CreateSqlTraceListener()
        {
            // Built from the static connection string and table name as they stand at construction
            // time.
            SqlTraceListener sqlListener = new SqlTraceListener(SqlTraceDbConnectionString, SqlTraceTableName);
            sqlListener.Name = TRACEIT_SQL_TRACE_LISTENER;
            this.ts.Listeners.Add(sqlListener);
        }

        /// <summary>
        ///     Log the string
        /// </summary>
        /// <param name="eventType">Type of trace event - there are 5 of them</param>
        /// <param name="message">The string to trace</param>
        private void Log(TraceEventType eventType, string message)
        {
            // Nothing is queued when no destination is on and nobody is subscribed, which also
            // avoids the stack walk in GetCaller.
            if (TraceToFile || TraceToSql || TraceToConsole || TraceToEventLog || traceMessageHandlers != null)
            {
                // Time, thread id and caller are captured here on the logging thread, so they
                // describe the caller rather than the worker; a null message is stored as empty.
                lock (TraceItMessageQueue)
                {
                    // Have to make a copy of the string so that it isn't altered in the calling app's thread
                    TraceItMessageQueue.Enqueue(new TraceItMessage(DateTime.Now, Thread.CurrentThread.ManagedThreadId, eventType, GetCaller(), string.Copy(message ?? string.Empty)));
                }

                // Signalled after the lock is released; a wake-up that arrives while the worker is
                // draining does no harm, because the worker checks the queue count again.
                workToDoEvent.Set();
            }
        }

        /// <summary>
        /// Processes the queue.
        /// </summary>
        private void ProcessQueue()
        {
            // Runs once when the worker starts; the constructor note on DeleteLogFilesOverNDaysOld
            // explains when a value is in place by then.
            if (DeleteLogFilesOverNDaysOld > 0)
            {
                DeleteOldLogFiles();
            }

            // The outer loop sleeps until signalled; the inner loop then empties the queue,
            // because one signal can stand for many messages.
            while (!shutdown)
            {
                this.workToDoEvent.WaitOne();

                while (this.TraceItMessageQueue.Count > 0)
                {
                    try
                    {
                        TraceItMessage message;
                        lock (this.TraceItMessageQueue)
                        {
                            message = this.TraceItMessageQueue.Dequeue();
                        }

                        // Messages below Level are dequeued and dropped here, with no sequence
                        // number and no event.
                        if (this.ts != null && this.ts.Switch.ShouldTrace(message.eventType))
                        {
                            // Checked before writing, so the message that crosses a limit goes
                            // into the new file.
                            SwitchToNewFileIfRequired();

                            // Stripping changes the shared message, so console, SQL, event log and
                            // TraceMessage subscribers also receive the stripped text when both
                            // flags are on.
                            if (RemoveCrLf && TraceToFile)
                            {
                                message.message = message.message.Replace(CarriageReturn, ' ');
                                message.message = message.message.Replace(LineFeed, ' ');
                            }

                            // Line body is prefix, caller, then message, e.g. "{time} 000012
                            // Ns.Worker.Run() started".
                            string text = string.Format("{0} {1} {2}", GetPrefix(message), message.caller, message.message);
                            // The sequence number is passed as the event id to each listener, then
                            // copied onto the message so TraceMessage handlers see the same
                            // number.
                            this.ts.TraceEvent(message.eventType, ++sequenceNumber, text);
                            message.sequenceNumber = sequenceNumber;
                            this.ts.Flush();
                            FireMessageEvent(message);

                            // Counts messages, not physical lines, and counts each traced message
                            // even when file tracing is off.
                            this.linesWritten++;
                        }
                    }
                    catch
                    {
                        // nothing we can do
                    }
                }
            }

            // Tidy up log files that are useless bcs they never held anything
            if (TraceToFile && this.linesWritten == 0)
            {
                // A file switch happens just before a write, so an empty current file mainly means
                // nothing was traced during the run; that file is closed, detached and deleted.
                try
                {
                    TextWriterTraceListener txtListener = this.ts.Listeners[traceFileName] as TextWriterTraceListener;
                    if (txtListener != null)
                    {
                        txtListener.Close();
                        txtListener.Dispose();
                        this.ts.Listeners.Remove(traceFileName);
                        File.Delete(traceFileName);
                    }
                }
                catch 
                {
                }
            }
        }

        /// <summary>
        /// Switches to new file if required.
        /// </summary>
        private void SwitchToNewFileIfRequired()
        {
            // Example with MaximumLinesInFile at 10,000: after 10,000 messages linesWritten equals
            // the limit, so the next message closes the current file and opens Seg2 under a fresh
            // name.
            if (TraceToFile)
            {
                if (
                    (this.startNewFileEveryDay && this.today != DateTime.Now.DayOfWeek.ToString())
                    || this.linesWritten >= maximumLinesInFile)
                {
                    TextWriterTraceListener txtListener = this.ts.Listeners[traceFileName] as TextWriterTraceListener;
                    if (txtListener != null)
                    {
                        txtListener.Close();
                        txtListener.Dispose();
                        this.ts.Listeners.Remove(traceFileName);
                        // Clearing the name makes CreateTextWriterTraceListener build a new one
                        // instead of reopening, and so truncating, the same path.
                        traceFileName = null;
                        CreateTextWriterTraceListener();
                    }

                    // Old files are pruned at each switch, so a long run keeps trimming the
                    // directory without a restart.
                    if (DeleteLogFilesOverNDaysOld > 0)
                    {
                        DeleteOldLogFiles();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the old log files.
        /// </summary>
        private void DeleteOldLogFiles()
        {
            if (DeleteLogFilesOverNDaysOld == 0)
            {
                return;
            }

            try
            {
                // Example: a setting of 7 removes matching files last accessed more than seven
                // days before now.
                TimeSpan howLongAgo = new TimeSpan(DeleteLogFilesOverNDaysOld, 0, 0, 0);
                DateTime deleteOlderThanThisDate = DateTime.Now.Subtract(howLongAgo);

                // Matches files of this machine and application from any process, e.g.
                // "PC1_Tool_*.TraceIt".
                string wildCardSpec = string.Format(
                        "{0}_{1}_*.{2}",
                        MachineName,
                        applicationName,
                        "TraceIt");

                // Age is judged by last access time, so a file that is still being read is kept.
                foreach (string s in Directory.GetFiles(destinationDirectory, wildCardSpec))
                {
                    FileInfo fi = new FileInfo(s);
                    if (fi.LastAccessTime < deleteOlderThanThisDate)
                    {
                        try
                        {
                            // Each outcome is logged through the queue and written by this same
                            // worker once it returns to its loop; a failed delete does not stop
                            // the loop.
                            File.Delete(s);

                            // New log file has recently been created
                            this.LogInfo("We've successfully deleted expired log file'{0}'", s);
                        }
                        catch (Exception ex)
                        {
                            this.LogError("We failed to delete '{0}'. Reason: {1}", s, Util.ShowAllExceptions(ex, false));
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gets the prefix.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The prefix as dd/MM/yyyy-HH:mm:ss.ffff followed by the thread id</returns>
        private string GetPrefix(TraceItMessage message)
        {
            // Example: thread 12 is written as "000012" after the time, so the columns line up for
            // thread ids below a million.
            return string.Format("{0} {1}", message.timestamp.ToString("dd/MM/yyyy-HH:mm:ss.ffff"), message.threadId.ToString("000000"));
        }

        /// <summary>
        /// Gets the caller.
        /// </summary>
        /// <returns>The caller as declaring namespace.methodname</returns>
        private string GetCaller()
        {
            // Frame 0 is this method. The walk starts at frame 1 and moves outward past each frame
            // whose type name starts with System or ends with TraceIt, so the Log overloads are
            // skipped and the first application method is reported as Namespace.Class.Method().
            StackTrace trace = new StackTrace();

            int counter = 0;
            StackFrame stackFrame;
            MethodBase methodBase;
            string namespaceAndClassName;

            do
            {
                counter++;
                stackFrame = trace.GetFrame(counter);
                methodBase = stackFrame.GetMethod();

                namespaceAndClassName = methodBase.ReflectedType.FullName;
            } while (
                   namespaceAndClassName.StartsWith("System")
                   || namespaceAndClassName.EndsWith("TraceIt"));

            return string.Format("{0}.{1}()", namespaceAndClassName, methodBase.Name);
        }
    }
}
