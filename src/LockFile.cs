using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Timers;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// This class manages a lock file on a shared network drive.
    /// It protects against multiple runners accessing a commin resource at the same time.
    /// </summary>
    /// <remarks>
    /// Notes:
    /// You should acquire the lock file asap after the application starts and hold onto it until the application ends.
    /// 
    /// You need to test the existance of the lock file prior to acquiring the lock.
    ///                                                           
    /// The code as developed here will work for any machine running on the same operating system family (Windows) but does not work for a heterogenous system 
    /// (e.g., Windows and Linux) because of different endian encoding.
    /// 
    /// Serialization must be binary serialization.  
    /// It is not readable when SOAP serialization is used.  I strongly suggest that you look at the contents of the lock file in a hex editor to see
    /// how the record is stored in the lock file.  It is safe, but not the easiest, to edit the lock file record with a hex editor prior to updating the record.
    /// 
    /// </remarks>
    public class LockFile : IDisposable
    {
        #region Member Properties
        /// <summary>The lock file name suffix</summary>
        public const string LOCK_FILE_SUFFIX = ".lock";

        /// <summary>
        /// Returns true if I have the the lock and it is safe to work on shared resources.
        /// </summary>
        public bool GotTheLock { get; private set;}
        #endregion

        #region Member Methods
        /// <summary>
        /// This delegate is used to notify the subscribers that we have lost our lock on the lock file.
        /// </summary>
        /// <param name="error"></param>
        public delegate void LostLockDelegate(string error);

        /// <summary>
        /// This event is fired when we have lost the lock file.
        /// </summary>
        public event LostLockDelegate LostLock;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="lockFileNamePath">The lock file name and relative or absolute path.</param>
        public LockFile(string lockFileNamePath)
        {
            this.lockFileNamePath = lockFileNamePath;
            this.GotTheLock = false;

            this.formatter = new BinaryFormatter();
            // The simple assembly style writes the assembly name without its version, so readers
            // built against another version of this assembly can still deserialize the record.
            this.formatter.AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple;

            this.lockFileRecord = new LockFileRecord();
            this.lockFileRecord.MachineName = Environment.MachineName;
            this.lockFileRecord.UserId = Environment.UserName;
            this.lockFileRecord.MessageQueuePathName = "";
            // These fields identify the owner to anyone reading the lock file.
            this.lockFileRecord.ProcessId = Process.GetCurrentProcess().Id;
        }

        /// <summary>
        ///  The work queue associated with this lock
        /// </summary>
        public string MessageQueuePathName
        {
            get
            {
                return lockFileRecord.MessageQueuePathName;
            }
            set
            {
                // The new value is written to the file at the next update. A value set before
                // GetLockFileLock is cleared when the lock is taken.
                lockFileRecord.MessageQueuePathName = value;
                TraceIt.Singleton.LogInfo("Set 'MessageQueuePathName' to {0}", MessageQueuePathName ?? "null");
            }
        }

        /// <summary>
        /// If no one else has the lock file create a lock file and commit to updating it once a second.
        /// </summary>
        /// <returns></returns>
        public bool GetLockFileLock()
        {
            try
            {
                if (GotTheLock == false)
                {
                    if (File.Exists(lockFileNamePath))
                    {
                        // Write access with FileShare.Read lets other processes read the record,
                        // but a second writer fails with an IOException. That failure is how a
                        // held lock is detected.
                        lockFileStream = new FileStream(lockFileNamePath, FileMode.Open, FileAccess.Write, FileShare.Read);
                        TraceIt.Singleton.LogInfo("We have acquired the lock file: {0}", lockFileNamePath);
                    }
                    else
                    {
                        // Both branches open the file the same way, and only the log message
                        // differs.
                        lockFileStream = new FileStream(lockFileNamePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                        TraceIt.Singleton.LogInfo("We have created a new lock file: {0} and have acquired the lock.", lockFileNamePath);
                    }

                    // This must be set before UpdateLockFile, which writes nothing while
                    // GotTheLock is false.
                    GotTheLock = true;

                    // Update the fields in the record before we write it out.
                    lockFileRecord.Started = DateTime.Now;
                    // Each acquisition starts with no queue, so set MessageQueuePathName after
                    // acquiring.
                    lockFileRecord.MessageQueuePathName = "";

                    // The timer starts only if the first write succeeded. A failed write has
                    // already released the stream and raised LostLock.
                    if (UpdateLockFile() == true)
                    {
                        StartUpdatingLockFile();
                    }
                }
                else
                {
                    // A second call while holding the lock changes nothing and returns true.
                    TraceIt.Singleton.LogError("We already have write access to the lock file.");
                }
            }
            catch (IOException)
            {
                // Capture this specific exception because it happens when someone else has the lock.
                GotTheLock = false;
            }
            catch (Exception e)
            {
                // Other failures are logged, and GotTheLock keeps whatever value it had.
                TraceIt.Singleton.LogError("We had a problem trying to get write-acces to the lock file {0}  Description: {1}", lockFileNamePath, e.Message);
            }

            return GotTheLock;
        }

        /// <summary>
        /// Call all of the event subscribers.
        /// </summary>
        /// <param name="errorMessage"></param>
        private void FireLostLockEvent(string errorMessage)
        {
            try
            {
                if (LostLock != null)
                {
                    // Subscriber exceptions are logged and swallowed so they cannot escape the
                    // timer thread or the failed update.
                    LostLock(errorMessage);
                }
            }
            catch (Exception e)
            {
                TraceIt.Singleton.LogError(@"We had a problem firing the LostLock event: Description: {0}", e.Message);
            }
        }

        /// <summary>
        /// Start the update once a second timer.
        /// </summary>
        private void StartUpdatingLockFile()
        {
            if (lockFileTimer == null)
            {
                TraceIt.Singleton.LogInfo("Setting up the lock file update timer.  This will run one second after the last run.");

                // AutoReset is false, so each tick fires once and is restarted only after a
                // successful write. Writes never overlap, and a failure ends the cycle.
                lockFileTimer = new System.Timers.Timer();
                lockFileTimer.Interval = ONE_SECOND;
                lockFileTimer.Elapsed += LockFileUpdateTimerPopped;
                lockFileTimer.AutoReset = false;
                lockFileTimer.Start();
            }
            else
            {
                TraceIt.Singleton.LogInfo("Restarting the lock file update timer.  This will run one second after the last run.");
                // The existing timer is reused when the lock is taken again after being lost.
                lockFileTimer.Start();
            }
        }

        /// <summary>
        /// This is the callback that the timer calls.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LockFileUpdateTimerPopped(object sender, ElapsedEventArgs e)
        {
            if (UpdateLockFile() == true)
            {
                lockFileTimer.Start();
            }
            else
            {
                TraceIt.Singleton.LogWarn("The lock file update timer has been stopped.");
            }
        }

        /// <summary>
        /// Write the updates back to disk and move the pointer to the beginning of the file in case someone is watching it grow.
        /// </summary>
        private bool UpdateLockFile()
        {
            bool result = false;

            try
            {
                // Test this before entering the critical section.
                if ((GotTheLock == true) && (lockFileStream != null))
                {
                    lock (lockFileStream)
                    {
                        // Each update rewrites the record from the start of the file, so readers
                        // always find it at offset zero.
                        lockFileStream.Seek(0, SeekOrigin.Begin);
                        lockFileRecord.LastUpdated = DateTime.Now;
                        formatter.Serialize(lockFileStream, lockFileRecord);
                        lockFileStream.Flush();
                        result = true;
                    }
                }
            }
            catch (IOException ioe)
            {
                TraceIt.Singleton.LogError("We failed to update the lock file. Reason: {0}", ioe.Message);
                // Any write failure drops the lock: the stream is closed, GotTheLock becomes false
                // and subscribers get the reason.
                DisposeOfLockFileStream();
                FireLostLockEvent(ioe.Message);
            }
            catch (Exception e)
            {
                TraceIt.Singleton.LogError("Failed to update the lock file. Reason: {0}", e.Message);
                DisposeOfLockFileStream();
                FireLostLockEvent(e.Message);
            }

            return result;
        }

        /// <summary>
        /// Read the lock file record.  This is a static method.
        /// </summary>
        /// <param name="lockFileNamePath">The full path to the lock file.</param>
        /// <returns>A <see cref="LockFileRecord"/></returns>
        public static LockFileRecord ReadLockFileRecord(string lockFileNamePath)
        {
            // The owner opened the file with FileShare.Read, so read-only opens are not refused
            // while the lock is held.
            LockFileRecord record = Serializer<LockFileRecord>.RestoreBinarySettings(lockFileNamePath);
            return record;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Flushes and closes the lock file stream at the end of main.
        /// We need to control the resources in the right order.
        /// </summary>
        private void DisposeOfLockFileStream()
        {
            try
            {
                if (lockFileStream != null)
                {
                    lockFileStream.Dispose();
                    lockFileStream = null;
                    TraceIt.Singleton.LogInfo("Disposed of the lock file stream");
                }
            }
            catch (Exception e)
            {
                TraceIt.Singleton.LogError("Failed to dispose of the lock file stream. Reason: {0}", e.Message);
            }
            finally
            {
                // This is cleared even if closing the stream throws, so no further updates are
                // attempted.
                GotTheLock = false;
            }
        }

        /// <summary>
        /// Shuts down and disposes of the update lock file timer.
        /// </summary>
        private void DisposeOfLockFileTimer()
        {
            try
            {
                if (lockFileTimer != null)
                {
                    lockFileTimer.Stop();
                    lockFileTimer.Dispose();
                    lockFileTimer = null;
                }
            }
            catch (Exception e)
            {
                TraceIt.Singleton.LogError("Failed to dispose of the lock file timer. Reason: {0}", e.Message);
            }
        }

        /// <summary>
        /// Dispose of the lock file resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region IDisposable Members
        private bool disposed;
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (disposed == false)
            {
                if (disposeManagedResources)
                {
                    // The stream goes first. Once GotTheLock is false, a tick already in flight
                    // writes nothing before the timer is stopped.
                    DisposeOfLockFileStream();
                    DisposeOfLockFileTimer();
                }

                disposed = true;
            }
        }
        #endregion
        #endregion
        #region Constants
        /// <summary>
        /// This is in milliseconds, as System.Timers.Timer.Interval expects.
        /// </summary>
        private const int ONE_SECOND = 1000;
        #endregion


        #region Fields
        private string lockFileNamePath;
        private FileStream lockFileStream;
        private System.Timers.Timer lockFileTimer;
        private LockFileRecord lockFileRecord;
        private BinaryFormatter formatter;
        #endregion
    }

    /// <summary>
    /// This class defines the record that is recorded in the lock file.
    /// </summary>
    [Serializable]
    public class LockFileRecord
    {
        /// <summary>
        /// The date and time the current lock owner acquired the lock file.
        /// </summary>
        [Category("Lock File Properties"),
        Description("The date and time the current lock owner acquired the lock file.")]
        public DateTime Started
        {
            get;
            set;
        }

        /// <summary>
        /// The date and time that the current lock owner last updated the lock file.
        /// </summary>
        [Description("The date and time that the current lock owner last updated the lock file."),
        Category("Lock File Properties")]
        public DateTime LastUpdated
        {
            get;
            set;
        }

        /// <summary>
        /// The machine on which the current lock owner is running.
        /// </summary>
        [Category("Lock File Properties"),
        Description("The machine on which the current lock owner is running.")]
        public string MachineName
        {
            get;
            set;
        }

        /// <summary>
        /// The process id of the current lock owner.
        /// </summary>
        [Category("Lock File Properties"),
        Description("The process id of the current lock owner.")]
        public int ProcessId
        {
            get;
            set;
        }

        /// <summary>
        /// The user id of the current lock owner.
        /// </summary>
        [Category("Lock File Properties"),
        Description("The user id of the current lock owner.")]
        public string UserId
        {
            get;
            set;
        }

        /// <summary>
        /// The work queue associated with this lock.
        /// </summary>
        [Category("Lock File Properties"),
        Description("The work queue associated with this lock.")]
        public string MessageQueuePathName
        {
            get;
            set;
        }
        #region Object Override
        /// <summary>
        /// Override the default ToString method to display the lock record for trace messages.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("Started: {0}, LastUpdated: {1}, MachineName: {2}, ProcessId: {3}, UserId: {4}, MessageQueuePathName: {5}",
                Started, LastUpdated , MachineName, ProcessId, UserId, MessageQueuePathName);
        }
        #endregion
    }
}
