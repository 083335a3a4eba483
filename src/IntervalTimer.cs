using System;
using System.Diagnostics;
using System.Text;

namespace Telderix.Applications.Common
{
    /// <summary>
    /// This class implements a simple intrerval timer.
    /// Note: This implementation is not thread safe - but will only need to be in my usage.
    /// </summary>
    /// <remarks>   
    /// <see cref="URL:http://www.simple-talk.com/blogs/2009/11/23/different-ways-of-measuring-timespans-in-net-and-their-pitfalls" />
    /// 
    /// Note that the underlying system DateTime instance is inaccurate on timing the execution of a method.
    /// </remarks>
    public class IntervalTimer
    {
        /// <summary>
        /// The default constructor - starts the timer. Uses the high-performance Stopwatch class.
        /// </summary>
        public IntervalTimer()
        {
            // Only this constructor uses the Stopwatch. The obsolete one leaves usingStopwatch
            // false and times with DateTime.Now.
            usingStopwatch = true;
            stopwatch = new Stopwatch();
            stopwatch.Start();
        }

        /// <summary>
        /// Use this constructor to start an interval.
        /// </summary>
        /// <param name="startTime">The start DateTime is stored in the startTime member. Use the default contructor instead. 
        /// This uses the the System.Diagnostics.Stopwatch class which is more accurate than System.DataTime.</param>
        [Obsolete("Use the default contructor instead. This uses the the System.Diagnostics.Stopwatch class which is more accurate than System.DataTime.")]
        public IntervalTimer(DateTime startTime)
        {
            // The interval runs from this supplied time, not from construction.
            this.startTime = startTime;
        }

        #region Properties

        /// <summary>
        /// Gets the interval in a TimeSpan.
        /// </summary>
        public TimeSpan Interval
        {
            get { return interval; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Use this method to start a timer - either immediately (default) or lazily - when
        /// you explicitly invoke it.
        /// </summary>
        public void Start()
        {
            if (usingStopwatch)
            {
                // Reset before Start restarts the count from zero instead of adding to the earlier
                // elapsed time.
                stopwatch.Reset();
                stopwatch.Start();
            }
            else
            {
                startTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Stop the timer and calculate the interval.
        /// </summary>
        /// <returns>Returns the interval .</returns>
        public TimeSpan Stop()
        {
            if (usingStopwatch)
            {
                stopwatch.Stop();
                // Interval keeps this value until the next Stop, and it is zero before the first
                // Stop.
                interval = stopwatch.Elapsed;
            }
            else
            {
                interval = DateTime.Now.Subtract(startTime);
            }

            return Interval;
        }

        public override string ToString()
        {
            StringBuilder returnValue = new StringBuilder();
            // Only nonzero components are listed, largest first. For example, 1 h 2 min 3.004 s
            // gives "1 hour, 2 minutes, 3 seconds, 4 milliseconds". A zero interval gives an empty
            // string.
            if (Interval.Days > 0)
            {
                if (1 == Interval.Days)
                    returnValue.Append("1 day, ");
                else
                    returnValue.AppendFormat("{0} days, ", Interval.Days);
            }
            if (Interval.Hours > 0)
            {
                if (1 == Interval.Hours)
                    returnValue.Append("1 hour, ");
                else
                    returnValue.AppendFormat("{0} hours, ", Interval.Hours);
            }

            if (Interval.Minutes > 0)
            {
                if (1 == Interval.Minutes)
                    returnValue.Append("1 minute, ");
                else
                    returnValue.AppendFormat("{0} minutes, ", Interval.Minutes);
            }
            if (Interval.Seconds > 0)
            {
                if (1 == Interval.Seconds)
                    returnValue.Append("1 second, ");
                else
                    returnValue.AppendFormat("{0} seconds, ", Interval.Seconds);
            }

            if (Interval.Milliseconds > 0)
            {
                if (1 == Interval.Milliseconds)
                    returnValue.Append("1 millisecond");
                else
                    returnValue.AppendFormat("{0} milliseconds", Interval.Milliseconds);
            }
            else if (Interval.TotalMilliseconds > 0)
            {
                // This is reached when the millisecond component is zero but time has passed, such
                // as 0.4 ms or exactly 2 s.
                returnValue.Append("0 milliseconds");
            }

            return returnValue.ToString();
        }

        #endregion

        #region Private fields
        private DateTime startTime;
        private TimeSpan interval;

        private Stopwatch stopwatch;
        private bool usingStopwatch;
        #endregion
        
    }
}
