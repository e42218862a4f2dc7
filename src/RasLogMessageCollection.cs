using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.Services.RapidSync
{
    /// <summary>
    /// Holds a collection of RasLogMessage
    /// </summary>
    public class RasLogMessageCollection : IEnumerable
    {
        /// <summary>
        /// A set, so adding a message that compares equal to one already held is silently dropped
        /// and enumeration order is not insertion order.
        /// </summary>
        HashSet<RasLogMessage> _list;

        /// <summary>
        /// Number of messages
        /// </summary>
        public int Count { get { return _list.Count; } }

        /// <summary>
        /// What category the the highest category number in message?
        /// </summary>
        public int HighestMessageCategory
        {
            get
            {
                // An empty collection counts as category 1000, so ContainsError is false with no
                // messages.
                int errnum = Count == 0 ? 0 : _list.Select(msg => (int)msg.MessageId).Max();

                // Buckets by thousands, e.g. highest id 3512 gives 3000, and 999 or any negative
                // id still gives 1000.
                if (errnum >= (int)RasLogMessageCategory.FatalError) return (int)RasLogMessageCategory.FatalError;
                if (errnum >= (int)RasLogMessageCategory.Error) return (int)RasLogMessageCategory.Error;
                if (errnum >= (int)RasLogMessageCategory.Warning) return (int)RasLogMessageCategory.Warning;

                return (int)RasLogMessageCategory.Information;
            }
        }

        /// <summary>
        /// Helper to check if there is an error or warning in stored messages
        /// </summary>
        public bool ContainsError
        {
            // Only the 3000 and 4000 categories count as errors; 2000 does not.
            get { int n = HighestMessageCategory; return (n == (int)RasLogMessageCategory.Error || n == (int)RasLogMessageCategory.FatalError); }
        }


        /// <summary>
        /// Creates an empty message collection
        /// </summary>
        public RasLogMessageCollection()
        {
            _list = new HashSet<RasLogMessage>();
        }

        /// <summary>
        /// Appends an item to the collection
        /// </summary>
        /// <param name="item"></param>
        public void Add(RasLogMessage item)
        {
            // Returns no indication of whether the item was a duplicate.
            _list.Add(item);
        }

        /// <summary>
        /// Standard enumerator
        /// </summary>
        /// <returns></returns>
        public virtual IEnumerator GetEnumerator()
        {
            return _list.GetEnumerator();
        }
    }

}
