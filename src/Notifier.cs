namespace Telderix.Applications.Common
{
    /// <summary>
    /// This is a singleton class that emits events to a client with a command and string text.
    /// </summary>
    public class Notifier
    {
        public const string START = "START";
        public const string STOP = "STOP";
        public const string PAUSE = "PAUSE";
        public const string CONTINUE = "CONTINUE";
        public const string DELETE_FILE = "DELETE_FILE";
        public const string ADD_FILE_TO_QUEUE = "ADD_FILE_TO_QUEUE";
        public const string REMOVE_FILE_FROM_PENDING_QUEUE = "REMOVE_FILE_FROM_PENDING_QUEUE";

        /// <summary>
        /// This shared object guards creation of the single instance.
        /// </summary>
        private static object theLock = typeof(Notifier);
        private static Notifier theOneAndOnlyNotifier;

        #region Delegate and Event
        /// <summary>
        /// This is the delegate for the event sourced by itself.
        /// </summary>
        public delegate void notifierDelegate(string command, object text);
        public event notifierDelegate NotificationReceived;
        #endregion

        /// <summary>
        /// The default constructor.
        /// </summary>
        private Notifier()
        {

        }

        /// <summary>
        /// This is the singleton.
        /// </summary>
        public static Notifier Singleton
        {
            get
            {
                // The check outside the lock lets later calls skip locking. The check inside
                // ensures two threads racing here create only one instance.
                if (theOneAndOnlyNotifier == null)
                {
                    //Locking only when the instance is null.  This may save on overhead a bit.
                    lock (theLock)
                    {
                        if (theOneAndOnlyNotifier == null)
                        {
                            // The private constructor makes this the only place an instance is
                            // created.
                            theOneAndOnlyNotifier = new Notifier();
                        }
                    }
                }
                return theOneAndOnlyNotifier;
            }
        }

        /// <summary>
        /// Accept notification to be distributed to any number of subscribers.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="text"></param>
        public void SendNotification(string command, string text)
        {
            // With no subscribers the notification is dropped. Handlers receive the text typed as
            // object.
            if (NotificationReceived != null)
            {
               NotificationReceived(command, text);
            }
        }   
    }
}
