using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// It is the responsibility of this class to listen for incoming connections from subscribers and then to manage their
    /// connections.
    /// </summary>
    public class PubSubServer
    {
        /// <summary>
        /// Raised for every non-null Sdd that any connected client receives, on whatever thread
        /// that client raises its own SddReceived.
        /// </summary>
        public delegate void SddDelegate(PubSubClient psClient, Sdd sdd);

        /// <summary>
        /// Notifies the client that a new Sdd has been received from a subscriber.
        /// </summary>
        public event SddDelegate SddReceived;

        private static PubSubServer theOneAndOnlyPubSubServer;
        private static object theLock = typeof (PubSubServer); // Used by the Singleton property.
        private Thread listeningThread;
        private int portNumber;
        private bool shutdown;
        private TcpListener listener;
        /// <summary>
        /// Keyed by NetworkAddress, so at most one live connection per address is kept.
        /// </summary>
        private Dictionary<string, PubSubClient> clients;
        /// <summary>
        /// Maps each topic to its subscribers. A topic enters this dictionary and topicDataCache
        /// together and is never removed, even when its list becomes empty.
        /// </summary>
        private Dictionary<string, List<PubSubClient>> subscriptionList;
        /// <summary>
        /// Holds one Sdd per topic. Its Data keeps the latest value of every key ever published to
        /// that topic and is what snapshots are made from.
        /// </summary>
        private Dictionary<string, Sdd> topicDataCache;


        /// <summary>
        /// Constructs the singleton pub subserver.
        /// </summary>
        private PubSubServer()
        {
            // Initialise the private members of this class.
            this.clients = new Dictionary<string, PubSubClient>();
            this.subscriptionList = new Dictionary<string, List<PubSubClient>>();
            this.topicDataCache = new Dictionary<string, Sdd>();
        }

        /// <summary>
        /// Created on first access. The second null check inside the lock stops two threads that
        /// both saw null from each creating an instance.
        /// </summary>
        public static PubSubServer Singleton
        {
            get
            {
                if (theOneAndOnlyPubSubServer == null)
                {
                    // This thread is the first thread to use the property. Lock out anyone else and then create the PubSubServer.
                    lock (theLock)
                    {
                        if (theOneAndOnlyPubSubServer == null)
                        {
                            theOneAndOnlyPubSubServer = new PubSubServer();
                        }
                    }
                }

                return theOneAndOnlyPubSubServer;
            }
        }

        /// <summary>
        /// Starts a thread to listen for subscription requests.
        /// </summary>
        /// <param name="portNumber">The port number to listen on for connections.</param>
        public void StartListeningForConnections(int portNumber)
        {
            // Stored before the thread starts because ListenForConnections reads it on that
            // thread.
            this.portNumber = portNumber;

            this.listeningThread = new Thread(this.ListenForConnections);
            this.listeningThread.Name = "PubSubListener";
            this.listeningThread.Start();
        }

        /// <summary>
        /// Orderly end of everything.
        /// </summary>
        public void Shutdown()
        {
            // The flag is set before the listener is stopped because Stop makes the blocking
            // AcceptTcpClient throw, and the loop must not resume. StartListeningForConnections
            // must have run and its thread must have created the listener, otherwise this.listener
            // is null.
            TraceIt.Singleton.LogInfo("Called.");

            // Stop any loops.
            this.shutdown = true;

            // Stop the listener.
            this.listener.Stop();

            // Close all remaining subscriber sockets.
            this.KillAllClients();
        }

        /// <summary>
        /// Publishes the Sdd to all its subscribers.
        /// </summary>
        public void Publish(Sdd sdd)
        {
            try
            {
                // The cache is merged first so that a client subscribing afterwards receives this
                // data in its snapshot. Publishing to an unknown topic creates it with no
                // subscribers.
                this.UpdateTopicDataCache(sdd);

                // Synchronise
                lock (this.subscriptionList)
                {
                    if (this.subscriptionList.ContainsKey(sdd.Topic))
                    {
                        List<PubSubClient> psClients = this.subscriptionList[sdd.Topic];
                        // Subscribers get the Sdd as received, not the merged cache entry. An
                        // exception from one subscriber ends delivery of this Sdd to the rest of
                        // the list, and it is only logged.
                        foreach (PubSubClient psClient in psClients)
                        {
                            psClient.Publish(sdd);
                            TraceIt.Singleton.LogInfo("Topic {0} sent to {1}.", sdd.Topic, psClient.NetworkAddress);
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Encountered a problem. Description: {0}", ex);                
            }            
        }

        /// <summary>
        /// Subscribes the client to the topic contained in the Sdd object and sends the client a snapshot of the topic.
        /// A topic that is not yet known is created.
        /// </summary>
        /// <param name="psClient"></param>
        /// <param name="sdd"></param>
        public void Subscribe(PubSubClient psClient, Sdd sdd)
        {
            // This method and its helpers take subscriptionList first and topicDataCache second,
            // the same order as UpdateTopicDataCache. C# locks are reentrant, so the nested locks
            // in the helpers do not block this thread.
            lock (this.subscriptionList)
            {
                if (this.subscriptionList.ContainsKey(sdd.Topic))
                {
                    List<PubSubClient> psClients = this.subscriptionList[sdd.Topic];
                    if (!psClients.Contains(psClient))
                    {
                        // The snapshot is sent while subscriptionList is still held, and Publish
                        // needs that lock to merge. So no publish can reach this client between
                        // joining and receiving its snapshot.
                        psClients.Add(psClient);
                        TraceIt.Singleton.LogInfo("{0} has subscribed to topic {1} from {2}.", sdd.Who, sdd.Topic, psClient.NetworkAddress);

                        // Now send the current snapshot back to the subscriber.
                        this.SendTopicSnapShotToClient(psClient, sdd.Topic);
                    }
                    else
                    {
                        // A repeat subscription gets no second snapshot.
                        TraceIt.Singleton.LogWarn("{0} at {1} is already subscribed to topic {2}.", sdd.Who, psClient.NetworkAddress, sdd.Topic);
                    }
                }
                else
                {
                    // A new topic has an empty cache entry, so its first subscriber is added
                    // without a snapshot.
                    this.InitialiseNewTopic(psClient, sdd.Who, sdd.Topic);
                }
            }
        }

        /// <summary>
        /// Sends a snapshot of the specified topic to the client.
        /// </summary>
        /// <param name="psClient"></param>
        /// <param name="who"></param>
        /// <param name="topic"></param>
        public void SnapShot(PubSubClient psClient, string who, string topic)
        {
            TraceIt.Singleton.LogInfo("Sending snapshot for {0} on topic {1} to {2}.", who, topic, psClient.NetworkAddress);

            // This does not subscribe the client. For an unknown topic the lookup in
            // SendTopicSnapShotToClient throws, the error is logged and nothing is sent.
            this.SendTopicSnapShotToClient(psClient, topic);            
        }

        /// <summary>
        /// Removes the client from the subscriber lists of all topics.
        /// </summary>
        /// <param name="psClient"></param>
        public void UnsubscribeFromAllTopics(PubSubClient psClient)
        {
            lock (this.subscriptionList)
            {                
                // Topics whose list becomes empty stay known, so later publishes still update
                // their cache.
                this.subscriptionList.Values.ForEach(list => list.Remove(psClient));
            }
        }

        /// <summary>
        /// Removes the client from the subscriber list of the specified topic.
        /// </summary>
        /// <param name="psClient"></param>
        /// <param name="who"></param>
        /// <param name="topic"></param>
        public void UnsubscribeFromTopic(PubSubClient psClient, string who, string topic)
        {
            lock (this.subscriptionList)
            {
                if (this.subscriptionList.ContainsKey(topic))
                {
                    List<PubSubClient> psClients = this.subscriptionList[topic];
                    if (psClients.Contains(psClient))
                    {
                        psClients.Remove(psClient);
                        TraceIt.Singleton.LogInfo("{0} is unsubscribing from topic '{1}' on network address {2}", who, topic, psClient.NetworkAddress);
                    }
                    else
                    {
                        TraceIt.Singleton.LogInfo("Could not unsubscribe {0} from topic '{1}' on network address {2}. User is not subscribed.", who, topic, psClient.NetworkAddress);
                    }
                    
                }
                else
                {
                    TraceIt.Singleton.LogInfo("Could not unsubscribe {0} from topic '{1}' on network address {2}. Topic not known.", who, topic, psClient.NetworkAddress);
                }                
            }
        }

        /// <summary>
        /// Merges by key: keys in the new Sdd overwrite and all other keys keep their values. With
        /// a cache of {a=1, b=2} and an incoming {b=3}, the cache becomes {a=1, b=3}. The cached
        /// header stays as created in InitialiseNewTopic.
        /// </summary>
        private void UpdateTopicDataCache(Sdd sdd)
        {
            Sdd topicData;

            // The subscription list is locked first, in the same order as Subscribe.
            lock (this.subscriptionList)
            lock (this.topicDataCache)
            {
                // The check and the creation happen under both locks, so two publishers of a new
                // topic cannot both add it.
                if (!this.topicDataCache.ContainsKey(sdd.Topic))
                {
                    this.InitialiseNewTopic(sdd.Who, sdd.Topic);
                }

                topicData = this.topicDataCache[sdd.Topic];

                // Update the topicData with each piece of new data.
                foreach (DictionaryEntry entry in sdd.Data)
                {
                    topicData[(string)entry.Key] = (string)entry.Value;
                }
            }            
        }

        /// <summary>
        /// Creates the lists to hold the subscribers and topic data.
        /// </summary>
        /// <param name="who"></param>
        /// <param name="topic"></param>
        private void InitialiseNewTopic(string who, string topic)
        {
            this.InitialiseNewTopic(null, who, topic);
        }

        /// <summary>
        /// Creates the lists to hold the subscribers and topic data.
        /// </summary>
        /// <param name="psClient"></param>
        /// <param name="who"></param>
        /// <param name="topic"></param>
        private void InitialiseNewTopic(PubSubClient psClient, string who, string topic)
        {
            // The topic must be in neither dictionary, otherwise Dictionary.Add throws
            // ArgumentException. Callers check under the subscriptionList lock, so the check and
            // both adds act as one step. A null psClient creates the topic with no subscribers.
            List<PubSubClient> psClients;

            lock (this.topicDataCache)
            {
                this.topicDataCache.Add(topic, new Sdd(Commands.PUBLISH, topic));
            }

            psClients = new List<PubSubClient>();
            if (psClient != null)
            {
                psClients.Add(psClient);
                TraceIt.Singleton.LogInfo("New topic {0} has been added by {1} on {2}.", topic, who, psClient.NetworkAddress);
            }
            else
            {
                TraceIt.Singleton.LogInfo("New topic {0} has been added by {1}.", topic, who);
            }

            lock (this.subscriptionList)
            {
                this.subscriptionList.Add(topic, psClients);
            }            
        }

        private void SendTopicSnapShotToClient(PubSubClient psClient, string topic)
        {
            Sdd sdd;
            Sdd sddPublish;

            try
            {
                // The copy is taken under the cache lock and sent after that lock is released, so
                // a concurrent merge cannot change the Sdd while the client handles it.
                lock (this.topicDataCache)
                {
                    sddPublish = this.topicDataCache[topic];
                    sdd = sddPublish.DeepCopy();
                }

                psClient.Publish(sdd);
            }
            catch (Exception ex)
            {
                // Only the message is logged. A missing topic shows up here as a
                // KeyNotFoundException.
                TraceIt.Singleton.LogError("Encountered an error. Description: {0}", ex.Message);
            }
        }

        private void KillAllClients()
        {
            // Synchronise
            lock (this.clients)
            {
                foreach (PubSubClient client in this.clients.Values)
                {
                    // Each client is shut down in its own try, so one failure does not leave the
                    // others open.
                    try
                    {
                        client.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        TraceIt.Singleton.LogInfo("{0}", ex.Message);
                    }
                }
            }
        }

        private void ListenForConnections()
        {
            TcpClient tcpClient;
            PubSubClient psClient;            

            try
            {
                // Instantiate the listener.
                this.listener = new TcpListener(portNumber);
                TraceIt.Singleton.LogInfo("Listening for connections on port {0}.", portNumber);
                this.listener.Start();

                // Listen to the client.
                while (!this.shutdown)
                {
                    // Blocks until a connection arrives. The shutdown flag is only seen between
                    // accepts, so Shutdown ends a pending wait by stopping the listener.
                    tcpClient = listener.AcceptTcpClient();

                    // Linger is disabled, so closing the socket returns at once instead of waiting
                    // for unsent data.
                    tcpClient.LingerState = new LingerOption(false, 0);

                    // Instantiate a new PubSubClient.
                    psClient = new PubSubClient(tcpClient);
                    TraceIt.Singleton.LogInfo("Connection request accepted for remote client {0}.", psClient.NetworkAddress);

                    // Synchronise
                    lock (this.clients)
                    {
                        // A second connection from an address already in the dictionary is closed
                        // and the first is kept. Clients are added only while this lock is held,
                        // so a ConnectionClosed handled on another thread waits until the client
                        // is in the dictionary.
                        if (!this.clients.ContainsKey(psClient.NetworkAddress))
                        {
                            // Setup the event handlers prior to starting the threads to avoid missing any messages.
                            psClient.SddReceived += SddReceivedEventHandler;
                            psClient.ConnectionClosed += ConnectionClosedEventHandler;

                            // Start the client's IO threads.
                            psClient.StartIOThreads();

                            // Add the socket to the list of clients.
                            this.clients.Add(psClient.NetworkAddress, psClient);
                        }
                        else
                        {
                            TraceIt.Singleton.LogWarn("Client at {0} is already connected. New connection will be closed.", psClient.NetworkAddress);
                            psClient.Dispose();
                        }
                    }
                }                
            }
            catch (SocketException ex)
            {
                // Stopping the listener from Shutdown interrupts AcceptTcpClient with a
                // SocketException. One carrying this text is logged as the orderly stop; any other
                // ends listening as a failure.
                if (ex.Message.Contains("WSACancelBlockingCall"))
                {
                    TraceIt.Singleton.LogInfo("Stopped listening for client connections.");
                }
                else
                {
                    TraceIt.Singleton.LogError("SocketException caught. No further communications will take place. Description: {0}", ex);
                }                
            }
            catch (Exception ex)
            {
                TraceIt.Singleton.LogError("Exception caught. Description: {0}", ex);
            }
            finally
            {
                TraceIt.Singleton.LogInfo("Exiting.");
            }
        }

        /// <summary>
        /// Takes the clients lock and then, through UnsubscribeFromAllTopics, the subscriptionList
        /// lock. The client is found by its NetworkAddress.
        /// </summary>
        private void ConnectionClosedEventHandler(PubSubClient psClient, bool connectionClosed)
        {
            lock (this.clients)
            {
                if (this.clients.ContainsKey(psClient.NetworkAddress))
                {
                    TraceIt.Singleton.LogInfo("Removing client {0} from connection list and unsubscribing from all topics.", psClient.NetworkAddress);

                    //unsubscribe the client from all topics.
                    this.UnsubscribeFromAllTopics(psClient);

                    // Remove the client from the client list.
                    this.clients.Remove(psClient.NetworkAddress);
                }
                else
                {
                    TraceIt.Singleton.LogWarn("Client {0} not found in connection list.", psClient.NetworkAddress);
                }
            }
        }

        private void SddReceivedEventHandler(PubSubClient psClient, Sdd sdd)
        {
            // Pass the event up for the server manager to handle and to show to users.
            if (this.SddReceived != null && sdd != null)
            {
                // Sdds are dropped when they are null or when no handler is attached.
                this.SddReceived(psClient, sdd);
            }
        }
    }
}
