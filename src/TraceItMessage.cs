/*
 * Carries one queued trace entry from the logging thread to the TraceIt worker.
 */
namespace Telderix.Applications.Common
{
    using System;
    using System.Diagnostics;

    public struct TraceItMessage
    {
        public DateTime timestamp;
        public int threadId;
        public TraceEventType eventType;
        public string caller;
        public string message;
        public long sequenceNumber;

        public TraceItMessage(DateTime timestamp, int threadId, TraceEventType eventType, string caller, string message)
        {
            this.timestamp = timestamp;
            this.threadId = threadId;
            this.eventType = eventType;
            this.caller = caller;
            this.message = message;
            // Stays zero until the worker traces the message and stamps the shared counter onto
            // it.
            this.sequenceNumber = 0;
        }
    }
}
