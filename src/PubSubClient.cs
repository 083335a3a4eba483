/*
 * Runs one TCP connection that exchanges Sdd messages: a reader thread raises SddReceived for each
 * message read, and a writer thread drains a locked queue filled by SubscribeToTopic and Publish.
 * A client is either built around an already connected TcpClient, after which the caller must call
 * StartIOThreads, or created empty and connected with ConnectToServer, which starts the threads
 * itself. A failed connect raises ConnectionClosed with true and arms a one-shot timer that calls
 * ConnectToServer again after ConnectionRetryInterval milliseconds. A failed read or write raises
 * ConnectionClosed and calls Shutdown, which stops both threads and disposes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

namespace Telderix.Applications.Common
{
    public class PubSubClient : IDisposable
    {
        const int MILLISECONDS_IN_A_SECDOND = 1000;
        private TcpClient client;
        private SddNetworkIO io;
        private Thread readSddThread;
        private Queue<Sdd> sddWriteQueue = new Queue<Sdd>();
        /// <summary>
        /// Auto-reset, so each Set releases one wait of the writer; messages queued during a write
        /// are still picked up, since the event stays set until the writer's next wait.
        /// </summary>
        private AutoResetEvent sddWriteQueueEvent = new AutoResetEvent(false);
        private Thread writeSddThread;
        private System.Timers.Timer connectionTimer;
        private string hostName;
        private int port;
        /// <summary>
        /// Milliseconds; used as the retry timer's interval.
        /// </summary>
        private int retryInterval;
        /// <summary>
        /// Cached "address:port" of the remote end, filled on the first read of NetworkAddress.
        /// </summary>
        private string networkAddress = null;
        /// <summary>
        /// Shared by both I/O threads; once it is true neither loop starts another pass, and
        /// nothing clears it.
        /// </summary>
        private bool shutdown = false;
        private bool disposed = false;

        public event SddDelegate SddReceived;
        public event ConnectionDelegate ConnectionClosed;

        public PubSubClient(TcpClient client)
        {
            this.client = client;
            // SetUp only prepares the stream; no I/O threads run until StartIOThreads is called.
            SetUp(client);
        }

        public PubSubClient()
        {
            client = new TcpClient();
        }

        public string NetworkAddress
        {
            get
            {
                if (string.IsNullOrEmpty(networkAddress))
                {
                    // Needs a connected socket; the text is computed once and kept even after a
                    // disconnect.
                    System.Net.IPEndPoint ep = client.Client.RemoteEndPoint as System.Net.IPEndPoint;
                    networkAddress = string.Format("{0}:{1}", ep.Address, ep.Port);
                }
                return networkAddress;
            }
        }

        public bool Connected
        {
            get { return client.Connected; }
        }

        public int ConnectionRetryInterval
        {
            get { return retryInterval; }
            set { retryInterval = value; }
        }

        public void Shutdown()
        {
            TraceIt.Singleton.LogInfo("Shutting down worker threads for client {0}.", networkAddress);

            shutdown = true;
            // Wakes the writer from its wait so it sees shutdown and exits.
            this.sddWriteQueueEvent.Set();

            // Abort stops the reader even if it is blocked in a socket read that the shutdown flag
            // alone cannot break. The reader itself is not aborted, so it goes on to Dispose.
            if (readSddThread != null && readSddThread != Thread.CurrentThread)
                readSddThread.Abort();

            Dispose();
        }

        public bool ConnectToServer(string hostName, int port)
        {
            bool connected = true;
            try
            {
                this.hostName = hostName;
                this.port = port;
                // A TcpClient cannot reconnect after Dispose closes it; that case reaches the
                // ObjectDisposedException branch, which starts no retry timer once disposed.
                client.Connect(hostName, port);
                // SetUp takes the network stream, so it must follow Connect; any pending retry
                // timer is then stopped before the threads start.
                SetUp(client);
                KillTheRetryTimer();
                StartIOThreads();

                TraceIt.Singleton.LogInfo("Connected to {0} on port {1}", hostName, port);
                // False reports a successful connection to ConnectionClosed handlers; true is
                // passed on failure or closure.
                ReportConnectionClosure(false);
            }
            catch (SocketException)
            {
                ReportConnectionClosure(true);
                StartRetryTimer();
                connected = false;
            }
            catch (ObjectDisposedException)
            {
                ReportConnectionClosure(true);
                StartRetryTimer();
                connected = false;
            }

            return connected;
        }

        public void SubscribeToTopic(string topic)
        {
            Sdd sdd = new Sdd(Commands.SUBSCRIBE, topic);
            AddSddToWriteQueue(sdd);
        }

        public void Publish(Sdd sdd)
        {
            AddSddToWriteQueue(sdd);
        }

        private void AddSddToWriteQueue(Sdd sdd)
        {
            // The writer holds this lock while it writes, so a caller can block here until the
            // current batch has been sent.
            lock (sddWriteQueue)
            {
                sddWriteQueue.Enqueue(sdd);
            }
            sddWriteQueueEvent.Set();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The disposed flag makes a second call, for example from Shutdown after a user's
            // Dispose, do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    KillTheRetryTimer();
                    if (client != null)
                    {
                        if (client.Connected)
                        {
                            client.Client.Disconnect(false);
                        }
                        client.Close();
                    }
                }
                // there are no unmanaged resources to release, but
                // if we add them, they need to be released here.
            }
            disposed = true;
        }

        public void StartIOThreads()
        {
            // ConnectToServer calls this after each successful connect; a client built from a
            // TcpClient needs its owner to call it.
            this.readSddThread = new Thread(ReadSdd);
            this.readSddThread.Name = "ReadSdd Worker";
            this.readSddThread.Start();

            this.writeSddThread = new Thread(WriteSdd);
            this.writeSddThread.Name = "WriteSdd Worker";
            this.writeSddThread.Start();
        }
        
        private void StartRetryTimer()
        {
            // Only one timer is created. It fires once per failed attempt, so a slow connect never
            // overlaps the next retry.
            if (disposed)
                return;
            if (connectionTimer == null)
            {
                connectionTimer = new System.Timers.Timer();
                connectionTimer.Elapsed += RetryConnection;
                connectionTimer.AutoReset = false;
                connectionTimer.Interval = ConnectionRetryInterval;
            }
            connectionTimer.Start();
        }

        private void ReportConnectionClosure(bool connectionClosed)
        {
            if (ConnectionClosed != null)
            {
                try
                {
                    // Handler exceptions are logged, so a failing subscriber cannot end the
                    // reader, the writer or a retry.
                    ConnectionClosed(this, connectionClosed);
                }
                catch(Exception ex)
                {
                    TraceIt.Singleton.LogError("ConnectionClosed event handler had a problem. Description: {0}", ex);
                }
            }
        }

        private void SetUp(TcpClient client)
        {
            // Linger is off, so Close returns at once instead of waiting on unsent data.
            client.LingerState = new LingerOption(false, 0);
            io = new SddNetworkIO(client.GetStream());
        }

        private void KillTheRetryTimer()
        {
            if (connectionTimer != null)
            {
                connectionTimer.Stop();
                connectionTimer.Dispose();
                connectionTimer = null;
            }
        }

        private void RetryConnection(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread when the timer elapses; a failure there re-arms the
            // same timer through StartRetryTimer.
            ConnectToServer(this.hostName, this.port);
        }

        private void ReadSdd()
        {
            while (!shutdown)
            {
                // A null result is taken as a closed or broken connection.
                Sdd sdd = io.ReadSdd();
                if (sdd != null)
                {
                    if (SddReceived != null)
                    {
                        // Handlers run on the reader thread, so a slow handler delays reading the
                        // next message.
                        SddReceived(this, sdd);
                    }
                }
                else
                {
                    ReportConnectionClosure(true);
                    // Shutdown from the reader sets the flag that ends this loop.
                    Shutdown();
                }
            }
        }

        private void WriteSdd()
        {
            TraceIt.Singleton.LogInfo("Worker thread is up and running.");
            while (!shutdown)
            {
                this.sddWriteQueueEvent.WaitOne();
                lock (sddWriteQueue)
                {
                    while (!shutdown && sddWriteQueue.Count > 0)
                    {
                        Sdd sdd = sddWriteQueue.Dequeue();
                        // A false result is treated as a lost connection; Shutdown sets the flag
                        // that ends both loops, and messages still queued are not sent.
                        if (!io.WriteSdd(sdd))
                        {
                            ReportConnectionClosure(true);
                            Shutdown();
                        }
                    }
                }
            }
            TraceIt.Singleton.LogInfo("Worker thread exiting.");
        }

        public delegate void SddDelegate(PubSubClient psClient, Sdd sdd);
        public delegate void ConnectionDelegate(PubSubClient psClient, bool connected);
    }
}
