/*
 * Writes message bodies to files on a background thread. Log adds each message to a queue under a
 * lock and signals an AutoResetEvent; the worker thread, started by the private constructor, waits
 * on that event, empties the queue and writes each body as UTF-8 to a named file under the
 * destination directory. After each successful write it raises LogMessage. Nothing is queued until
 * Start(true) is called, and Shutdown sets a flag and wakes the worker so its loop can end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;



namespace Telderix.Applications.Common
{
    public struct LoggerMessage
    {
        public DateTime timestamp;
        public int      threadId;
        public string   body;
        public string   filename;

        public LoggerMessage(DateTime timestamp, int threadId, string body, string filename)
        {
            this.timestamp = timestamp;
            this.threadId  = threadId;
            this.body      = body;
            this.filename  = filename;
        }
    }

    public class XmlLogger
    {
        /// <summary>
        /// Lock object that guards only the creation of the singleton; the queue uses its own
        /// instance as a lock.
        /// </summary>
        private static readonly object TheLock = typeof(XmlLogger);

        public delegate void XmlLoggerDelegate(LoggerMessage logMessage);

        private static XmlLogger theOneAndOnlyXmlLogger;
        private Queue<LoggerMessage> LoggerMessageQueue = new Queue<LoggerMessage>();
        private Thread worker;
        /// <summary>
        /// One Set wakes the worker once. Because the worker empties the whole queue on each wake,
        /// several Sets before it wakes still get every queued message written.
        /// </summary>
        private AutoResetEvent workToDoEvent = new AutoResetEvent(false);
        private XmlLoggerDelegate logMessageHandlers;
        private bool       shutdown;

        private bool logXml;

        private XmlLogger()
        {
            CreateMessageProcessingThread();
        }

        public static XmlLogger Singleton
        {
            get
            {
                if (theOneAndOnlyXmlLogger == null)
                {
                    lock (TheLock)
                    {
                        if (theOneAndOnlyXmlLogger == null)
                        {
                            theOneAndOnlyXmlLogger = new XmlLogger();
                        }
                    }
                }

                return theOneAndOnlyXmlLogger;
            }
        }

        /// <summary>
        /// Add and remove use a compare-and-swap loop: they read the current delegate, build the
        /// combined or reduced one, and retry if another thread replaced the field in the meantime.
        /// This way concurrent subscriptions are not lost, and no lock is taken.
        /// </summary>
        public event XmlLoggerDelegate LogMessage
        {
            add
            {
                XmlLoggerDelegate oldHandlers, newHandlers;
                do
                {
                    oldHandlers = this.logMessageHandlers;
                    newHandlers = (XmlLoggerDelegate)Delegate.Combine(oldHandlers, value);
                } while (Interlocked.CompareExchange(ref this.logMessageHandlers, newHandlers, oldHandlers) != oldHandlers);
            }

            remove
            {
                XmlLoggerDelegate oldHandlers, newHandlers;
                do
                {
                    oldHandlers = this.logMessageHandlers;
                    newHandlers = (XmlLoggerDelegate)Delegate.Remove(oldHandlers, value);
                } while (Interlocked.CompareExchange(ref this.logMessageHandlers, newHandlers, oldHandlers) != oldHandlers);
            }
        }

        private void FireMessageEvent(LoggerMessage message)
        {
            if (logMessageHandlers != null)
            {
                logMessageHandlers(message);
            }
        }

        private void CreateMessageProcessingThread()
        {
             // The worker starts as soon as the singleton is built, before Start is called, and
             // waits idle until the first message is signalled.
             worker = new Thread(ProcessQueue);
             worker.Name = "XmlLogger Worker";
             worker.Start();
        }

        public bool Active
        {
            get
            {
                return logXml;
            }
        }

        /// <summary>
        /// The filename is joined to DestinationDirectory when the worker writes the message.
        /// </summary>
        public void WriteXml(string body, string filename)
        {
            Log(body, filename);
        }
         
        /// <summary>
        /// Only sets the flag, because the worker is already running. Start(false) stops new
        /// messages from being queued, but messages already queued are still written.
        /// </summary>
        public void Start(bool logXml)
        {
            this.logXml = logXml;
        }

        public void Shutdown()
        {
            // The worker checks this flag only after it has emptied the queue. Shutdown therefore
            // lets pending messages be written before the loop exits.
            shutdown = true;
            workToDoEvent.Set();
        }

        private void Log(string body, string filename)
        {
            // When logging is inactive, the message is dropped with no error.
            if (logXml)
            {
                lock (LoggerMessageQueue)
                {
                    LoggerMessageQueue.Enqueue(new LoggerMessage(DateTime.Now, Thread.CurrentThread.ManagedThreadId, body, filename));
                }
                workToDoEvent.Set();
            }
        }

        private void ProcessQueue()
        {
            while (!shutdown)
            {
                workToDoEvent.WaitOne();

                while (LoggerMessageQueue.Count > 0)
                {
                    try
                    {
                        LoggerMessage message;

                        lock (LoggerMessageQueue)
                        {
                            message = LoggerMessageQueue.Dequeue();
                        }

                        // For example, directory C:\Logs and filename a.xml give C:\Logs\a.xml.
                        // The trailing backslash is trimmed wherever the directory is set, so the
                        // separator is not doubled.
                        string path = String.Format(@"{0}\{1}", destinationDirectory, message.filename);
                        byte[] buffer = Encoding.UTF8.GetBytes(message.body);

                        // FileMode.Create replaces an existing file of the same name.
                        // FileShare.Read lets other processes read the file while it is being
                        // written.
                        using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            fs.Write(buffer, 0, buffer.Count());
                        }
                        // Handlers run on the worker thread and only after a successful write. An
                        // exception thrown by a handler is caught below and logged like a write
                        // failure.
                        FireMessageEvent(message);
                    }
                    catch (Exception ex)
                    {
                        // A failure affects only this message; the loop goes on with the next
                        // queued one.
                        TraceIt.Singleton.LogError("Unable to write to Xml Log, {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// The default is the application base directory without a trailing backslash.
        /// </summary>
        private static string destinationDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');

        public static string DestinationDirectory
        {
            get { return destinationDirectory; }
            // A null or empty value is ignored and the current directory kept. A missing directory
            // is created first. Any failure while checking or creating it is rethrown as an
            // Exception that names the value. The change applies to messages written afterwards.
            set
            {
                try
                {
                    if (!String.IsNullOrEmpty(value))
                    {
                        if (!Directory.Exists(value))
                        {
                            Directory.CreateDirectory(value);
                        }

                        destinationDirectory = value.TrimEnd('\\');
                    }
                }
                catch
                {
                    throw new Exception(String.Format("XmlLogger could not access its destination directory: {0}", value ?? "null"));
                }
            }
        }
    }
}
