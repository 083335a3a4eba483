/*
 * Two abstract bases, one plain and one deriving from ConfigurationSection, give configuration
 * objects the same change tracking. Derived classes call NotifyPropertyChanged with a property
 * name and its old and new values. That call sets Modified, appends a timestamped line naming the
 * current user to History, and then raises PropertyChanged. Subscription to that event is
 * lock-free, using compare-and-swap loops. Both types are [Serializable], and the section variant
 * also requires a ToSdd conversion per topic.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;

namespace Telderix.Applications.Common
{
    [Serializable]
    public abstract class BaseConfig : INotifyPropertyChanged
    {
        private string errorText;
        /// <summary>
        /// Change log lines, created empty by the constructor; the setter may swap in another
        /// collection, and assigning null makes the next NotifyPropertyChanged throw a
        /// NullReferenceException inside UpdateHistory.
        /// </summary>
        private StringCollection history;
        /// <summary>
        /// Set by every NotifyPropertyChanged call and never cleared by this class; callers reset
        /// it through the Modified setter, for example after saving.
        /// </summary>
        private bool modified;

        [Browsable(false)] public bool Modified
        {
            get { return modified; }
            set { modified = value; }
        }

        /// <summary>
        /// Marked NonSerialized so subscribers are not serialized with the configuration; after
        /// deserialization the field is null until something subscribes again.
        /// </summary>
        [NonSerialized] private PropertyChangedEventHandler _PropertyChanged;

        protected BaseConfig()
        {
            history = new StringCollection();
            modified = false;
        }

        public abstract bool IsValid();

        // This error text is set either when the configuration is loaded
        // (section 1) or as the user steps away from any configuration component.
        [Browsable(false)]
        public string ErrorText
        {
            get { return errorText; }
            set { errorText = value; }
        }

        [Browsable(false)]
        public StringCollection History
        {
            get { return history; }
            set { history = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Reads the current delegate, builds the combined one and swaps it in only if the
            // field still holds what was read; if another thread changed it in between, the loop
            // retries with the newer value.
            add
            {
                var handler = _PropertyChanged;

                PropertyChangedEventHandler prevHandler;

                do
                {
                    prevHandler = handler;
                    var newHandler = (PropertyChangedEventHandler) Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
            // Same retry loop using Delegate.Remove; removing a handler that was never added
            // leaves the invocation list as it was.
            remove
            {
                var handler = _PropertyChanged;

                PropertyChangedEventHandler prevHandler;

                do
                {
                    prevHandler = handler;
                    var newHandler = (PropertyChangedEventHandler) Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
        }

        /// <summary>
        /// Records the change before raising the event, so the history line and Modified are set
        /// even when nobody is subscribed; for example ("Port", 80, null) logs "Port from '80' to
        /// 'null'".
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName, object oldValue, object newValue)
        {
            modified = true;

            UpdateHistory(string.Format("{0} from '{1}' to '{2}'", propertyName, oldValue ?? "null", newValue ?? "null"));

            // Copying to a local means a concurrent unsubscribe cannot make the field null between
            // the check and the call.
            var handler = _PropertyChanged;

            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void UpdateHistory(string what)
        {
            // The "F" pattern is the full date and time format of the current culture, so history
            // text differs between locales.
            var when = DateTime.Now.ToString("F");
            history.Add(string.Format("{0} {1} changed {2}", when, Environment.UserName, what));
        }
    }

    /// <summary>
    /// Base class for a configuration section
    /// </summary>
    [Serializable]
    public abstract class BaseConfigSection : ConfigurationSection, INotifyPropertyChanged
    {
        private string errorText;
        private StringCollection history;
        /// <summary>
        /// NonSerialized so subscribers are not serialized with the section; the field is null
        /// after deserialization.
        /// </summary>
        [NonSerialized] private PropertyChangedEventHandler _PropertyChanged;
        private bool modified;

        [Browsable(false)] public bool Modified
        {
            get { return modified; }
            set { modified = value; }
        }

        protected BaseConfigSection()
        {
            history = new StringCollection();
            modified = false;
        }

        public abstract bool IsValid();
        /// <summary>
        /// Each concrete section must turn itself into an Sdd for the given topic.
        /// </summary>
        public abstract Sdd ToSdd(string topic);

        // This error text is set either when the configuration is loaded
        // (section 1) or as the user steps away from any configuration component.
        [Browsable(false)]
        public string ErrorText
        {
            get { return errorText; }
            set { errorText = value; }
        }

        [Browsable(false)]
        public StringCollection History
        {
            get { return history; }
            set { history = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Compare-and-swap loop; retries when another thread replaced the delegate between the
            // read and the exchange.
            add
            {
                var handler = _PropertyChanged;

                PropertyChangedEventHandler prevHandler;

                do
                {
                    prevHandler = handler;
                    var newHandler = (PropertyChangedEventHandler) Delegate.Combine(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
            remove
            {
                var handler = _PropertyChanged;

                PropertyChangedEventHandler prevHandler;

                do
                {
                    prevHandler = handler;
                    var newHandler = (PropertyChangedEventHandler) Delegate.Remove(prevHandler, value);
                    handler = System.Threading.Interlocked.CompareExchange(ref _PropertyChanged, newHandler, prevHandler);
                }
                while (handler != prevHandler);
            }
        }

        /// <summary>
        /// Same order as in BaseConfig, but the history text has no quotes around values: ("Port",
        /// 80, 81) logs "Port from 80 to 81".
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName, object oldValue, object newValue)
        {
            modified = true;

            UpdateHistory(string.Format("{0} from {1} to {2}", propertyName, oldValue ?? "null", newValue ?? "null"));

            // Local copy keeps a concurrent unsubscribe from nulling the handler after the check.
            PropertyChangedEventHandler handler = _PropertyChanged;
            
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void UpdateHistory(string what)
        {
            var when = DateTime.Now.ToString("F");
            history.Add(string.Format("{0} {1} changed {2}", when, Environment.UserName, what));
        }
    }
}
