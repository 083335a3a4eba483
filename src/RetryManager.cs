/*
 * Drives a retry loop around database work. The caller asks ShouldAttempt before each try, calls
 * BeginAttempt when starting one, and calls Backoff after a failure it wants repeated, using the
 * SqlException checks to decide which failures qualify. Backoff sleeps for the current interval
 * and then doubles it. ValidateAndAdjustParameters keeps the interval times two to the power of
 * the attempt limit within MAXIMUM_RETRY_INTERVAL. The attempt counter is never reset, so a used
 * instance does not start over.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace Telderix.Applications.Common
{
    public class RetryManager
    {
        public const int DEFAULT_RETRIES = 3;
        public const int DEFAULT_RETRY_INTERVAL = 100;
        public const int MAXIMUM_RETRY_INTERVAL = 40000;     // 40 seconds
        public const int MINIMUM_RETRY_INTERVAL = 100;       // 0.1 seconds
        public const int RESOURCELOCK_TIMEOUT = 1204;
        public const int DEADLOCK = 1205;
        public const int LOCK_TIMEOUT = 1222;
        public const int RPC_TIMEOUT = 7214;
        public const int OPTIMIZATION_TIMEOUT = 8628;
        public const int MEMORY_TIMEOUT = 8645;

        /// <summary>
        /// Backoff sets this flag and BeginAttempt clears it, so an attempt that ends without
        /// calling Backoff stops the loop.
        /// </summary>
        private bool retry;
        private int attempts;
        private int retryInterval = MINIMUM_RETRY_INTERVAL;
        private int maxAttempts = DEFAULT_RETRIES;
        /// <summary>
        /// WasTimeout treats these server error numbers as timeouts. DEADLOCK is not in this set;
        /// WasDeadlocked checks it separately.
        /// </summary>
        private HashSet<int> timeoutErrorCodes = new HashSet<int>() { RESOURCELOCK_TIMEOUT, LOCK_TIMEOUT, RPC_TIMEOUT,
                                                             OPTIMIZATION_TIMEOUT, MEMORY_TIMEOUT };

        public RetryManager()
        {
            ValidateAndAdjustParameters();            
        }

        public RetryManager(int maxAttempts)
        {
            this.maxAttempts = maxAttempts;
            ValidateAndAdjustParameters();            
        }

        public RetryManager(int maxAttempts, int retryInterval)
        {
            this.maxAttempts = maxAttempts;
            this.retryInterval = retryInterval;
            ValidateAndAdjustParameters();            
        }

        public int MaxAttempts
        {
            get
            {
                return this.maxAttempts;
            }
            set
            {
                // Zero or negative values are ignored without error, leaving the previous limit.
                // An accepted value is then adjusted against the interval.
                if (value > 0)
                {
                    this.maxAttempts = value;
                    this.ValidateAndAdjustParameters();
                }
            } 
        }

        public int RetryInterval
        {
            get
            {
                return this.retryInterval;
            }
            set
            {
                // Values below MINIMUM_RETRY_INTERVAL are ignored. Because Backoff doubles the
                // interval through this setter, each doubling is re-validated. With 8 attempts and
                // 100 ms, 200 ms would give 200 × 256 = 51,200, so the interval is trimmed back to
                // 156 ms and stays there.
                if (value >= MINIMUM_RETRY_INTERVAL)
                {
                    this.retryInterval = value;
                    this.ValidateAndAdjustParameters();
                }
            }
        }

        /// <summary>
        /// Returns true before the first attempt. After that it returns true only if fewer than
        /// MaxAttempts attempts have been made and Backoff was called since the last BeginAttempt.
        /// With the default of 3, the call after a third failed attempt returns false and logs an
        /// error naming the caller.
        /// </summary>
        public bool ShouldAttempt()
        {
            bool shouldRetry = true;
            if (attempts > 0)
            {
                shouldRetry = attempts < this.MaxAttempts && retry;
                if (attempts == this.MaxAttempts && retry)
                {
                    TraceIt.Singleton.LogError("Caller {0} We attempted the operation {1} times without success.", this.GetCaller(), this.attempts);
                }
            }

            return shouldRetry;
        }

        public void BeginAttempt()
        {
            retry = false;
            attempts++;

            if (attempts > 1)
            {
                TraceIt.Singleton.LogInfo("Caller {0} Retrying operation. Attempt number {1}", this.GetCaller(), this.attempts);
            }
        }

        public void Backoff()
        {
            TraceIt.Singleton.LogWarn("Caller {0} Retrying the request in {1} miliseconds. This was attempt {2} of {3}.", this.GetCaller(), this.RetryInterval, 
                this.attempts, this.MaxAttempts);

            Thread.Sleep(this.RetryInterval);
            RetryInterval *= 2;
            retry = true;
        }

        /// <summary>
        /// Walks the current stack and names the first method whose type name does not start with
        /// System or end with RetryManager, as the full type name, a dot, the method name and empty
        /// parentheses. The result labels log lines.
        /// </summary>
        private string GetCaller()
        {
            StackTrace stackTrace = new StackTrace();
            StackFrame stackFrame;
            MethodBase methodBase;
            string nameSpace;
            int index = 0;
            
            // The frame at index zero is this method, so it is skipped. Frames whose type belongs to System or to
            // RetryManager are skipped as well; the first remaining frame is the original calling source method.
            do
            {
                index++;
                stackFrame = stackTrace.GetFrame(index);
                methodBase = stackFrame.GetMethod();
                nameSpace = methodBase.ReflectedType.FullName;
                
            }
            while (nameSpace.StartsWith("System") || (nameSpace.EndsWith("RetryManager")));

            return string.Format("{0}.{1}()", nameSpace, methodBase.Name);            
        }

        public bool WasDeadlocked(SqlException ex)
        {
            bool deadlocked = false;
            foreach (SqlError error in ex.Errors)
            {
                if (error.Number == DEADLOCK) // deadlock
                {
                    deadlocked = true;
                    break;
                }
            }

            return deadlocked;
        }

        public bool WasTimeout(SqlException ex)
        {            
            // A SqlException number of -2 counts as a timeout even when none of the individual
            // errors is in the set.
            bool timedOut = ex.Number == -2;
            
            foreach (SqlError error in ex.Errors)
            {
                if (this.timeoutErrorCodes.Contains(error.Number)) // timeout
                {
                    timedOut = true;
                    break;
                }
            }

            return timedOut;
        }

        public bool WasDeadlockedOrTimeout(SqlException ex)
        {
            bool deadlockedOrTimedOut = false;
            if (this.WasDeadlocked(ex) || this.WasTimeout(ex))
            {
                deadlockedOrTimedOut = true;
            }

            return deadlockedOrTimedOut;
        }

        /// <summary>
        /// When the interval is above the minimum, it is lowered first, one millisecond per pass;
        /// after that, the attempt limit is lowered. For example, 100 ms with 10 attempts gives 100
        /// × 1024 = 102,400, so the limit drops to 8, where 25,600 fits. With 10,000 ms and 3
        /// attempts, the interval falls to 5,000 ms, where 5,000 × 8 equals the maximum.
        /// </summary>
        private void ValidateAndAdjustParameters()
        {
            /// Check that the backoff will not exceed the maximum allowed retry interval.
            /// If it will then reduce the backoff interval or max attempts until the criterion is met.
            while (this.retryInterval * Math.Pow(2, this.maxAttempts) > MAXIMUM_RETRY_INTERVAL)
            {
                if (this.retryInterval > MINIMUM_RETRY_INTERVAL)
                {
                    // Reduce the backoff interval by one millisecond.
                    this.retryInterval--;
                }
                else
                {
                    this.maxAttempts--;
                }
            }
        }   
    }
}
