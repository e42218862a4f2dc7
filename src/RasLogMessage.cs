using System;
using System.Collections.Specialized;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Container for a log message
    /// </summary>
    public class RasLogMessage
    {
        private readonly RasLogMessageID _msgID;
        private readonly StringCollection _strings;

        /// <summary>
        /// Message ID getter
        /// </summary>
        /// <returns> The message id</returns>
        public RasLogMessageID MessageId
        {
            get
            {
                return _msgID;
            }
        }

        /// <summary>
        /// String container getter
        /// </summary>
        /// <returns> a container of strings</returns>
        public StringCollection Strings
        {
            get
            {
                return _strings;
            }
        }

        /// <summary>
        /// Constructor for the RasLogMessage class
        /// </summary>
        /// <param name="message">the RasLogMessageID that the message is assigned with</param>
        /// <param name="strings">extra information in a string collection to be added to the messege</param>
        public RasLogMessage(RasLogMessageID message, params string[] strings)
        {
            _msgID = message;
            _strings = new StringCollection();
            foreach (string s in strings) Strings.Add(s);
        }

        /// <summary>
        /// Get the hashcode for the the log message
        /// </summary>
        /// <returns>the hashcode for the log message</returns>
        public override int GetHashCode()
        {
            // XOR-combines the ID with every string hash; strings equal under ordinal comparison
            // give equal hashes, as Equals needs.
            int hash = (int)MessageId;

            // XOR ignores order, so the same strings in another order share a hash but are still
            // not Equal.
            for (int a = Strings.Count, b = 0; b < a; b++)
                hash ^= Strings[b].GetHashCode();

            return hash;
        }

        /// <summary>
        /// Checks if this log message is the same as the supplied log message
        /// </summary>
        /// <param name="msgObj">the log message to be checked against this log message</param>
        /// <returns>boolean, true if they are equal</returns>
        public override bool Equals(object msgObj)
        {
            RasLogMessage rlm = (msgObj as RasLogMessage);
            if (rlm == null)
                return false;

            if (rlm.MessageId != this.MessageId)
                return false;

            if (rlm.Strings.Count != this.Strings.Count)
                return false;

            // Strings are compared ordinally and in order, so case and position both matter.
            for (int a = this.Strings.Count, b = 0; b < a; b++)
                if (string.Compare(this.Strings[b], rlm.Strings[b], StringComparison.Ordinal) != 0)
                    return false;

            return true;
        }
    }
}
