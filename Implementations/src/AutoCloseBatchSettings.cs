/*
 * Holds settings for closing batches automatically: an on/off flag, a start and end time, and a
 * retry interval.
 */
namespace Implementations
{
    using System;

    public class AutoCloseBatchSettings
    {
        public bool CloseBatchActive { get; set; }

        public DateTime BatchStartTime { get; set; }

        public DateTime BatchEndTime { get; set; }

        public int BatchRetryInterval { get; set; }

        /// <summary>
        /// Equal only to another AutoCloseBatchSettings whose start time, end time and retry
        /// interval all match; CloseBatchActive is not compared, and null or any other type gives
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var compareTo = obj as AutoCloseBatchSettings;
            if (compareTo != null)
            {
                if (compareTo.BatchStartTime.Equals(BatchStartTime))
                {
                    if (compareTo.BatchEndTime.Equals(BatchEndTime))
                    {
                        if (compareTo.BatchRetryInterval == BatchRetryInterval)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
