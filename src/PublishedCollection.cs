/*
 * Keeps named long counters and publishes every change as a PUBLISH message through
 * PubSubServer.Singleton. Counters are keyed by name alone: the topic only chooses where the
 * update goes, so one name used under two topics shares a single value.
 */
using System.Collections.Generic;

namespace Telderix.Applications.Common
{
    public class PublishedCollection
    {
        private Dictionary<string, long> counters = null;

        public PublishedCollection()
        {
            this.counters = new Dictionary<string, long>();
        }

        public void Increment(string topic, string counterName)
        {
            IncrementBy(topic, counterName, 1);
        }

        public void Decrement(string topic, string counterName)
        {
            IncrementBy(topic, counterName, -1);
        }

        public void DecrementBy(string topic, string counterName, long value)
        {
            IncrementBy(topic, counterName, -value);
        }

        /// <summary>
        /// A new name starts at the given value, as if counting from zero; Increment, Increment,
        /// then DecrementBy 5 on a new name publishes 1, 2, then -3.
        /// </summary>
        public void IncrementBy(string topic, string counterName, long value)
        {
            long adjustedValue;
            lock (this.counters)
            {
                adjustedValue = value;
                if (this.counters.ContainsKey(counterName))
                {
                    adjustedValue = this.counters[counterName] + value;
                    this.counters[counterName] = adjustedValue;
                }
                else
                {
                    this.counters.Add(counterName, value);
                }
                // Publishing inside the lock keeps published values in the same order as the
                // updates.
                PublishUpdate(topic, counterName, adjustedValue);
            }
        }

        public void SetTo(string topic, string counterName, long value)
        {
            lock (this.counters)
            {
                if (this.counters.ContainsKey(counterName))
                {
                    this.counters[counterName] = value;
                }
                else
                {
                    this.counters.Add(counterName, value);
                }
                PublishUpdate(topic, counterName, value);
            }
        }

        /// <summary>
        /// Sends one key/value pair per message, with the value as text.
        /// </summary>
        public void PublishUpdate(string topic, string key, string value)
        {
            Sdd sdd = new Sdd(Commands.PUBLISH, topic);
            sdd.Add(key, value);
            PubSubServer.Singleton.Publish(sdd);
        }

        private void PublishUpdate(string topic, string key, long value)
        {
            PublishUpdate(topic, key, value.ToString());
        }
    }
}
