using System;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Used internally to break out and terminate a synchronization using error and get error info
    /// </summary>
    class RapidSyncException : Exception
    {
        /// <summary>
        /// Carries the log message that ends the synchronization; callers log SyncMessage rather
        /// than the exception text.
        /// </summary>
        public RapidSyncException(RasLogMessage msg)
        {
            SyncMessage = msg;
        }

        public RasLogMessage SyncMessage
        {
            get;
            private set;
        }
    }
}
