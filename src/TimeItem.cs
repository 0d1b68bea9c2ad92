using System;
namespace EPiTrace.Analyzer
{
    /// <summary>
    /// A type for time based chains
    /// </summary>
    public class TimeItem
    {
        #region private fields
        private DateTime _time;
        private object _item;
        private TimeItem _prev;
        private TimeItem _next;
        #endregion

        #region public properties
        /// <summary>
        /// Get or set the previous item in the chain
        /// </summary>
        public TimeItem Prev
        {
            get
            {
                return _prev;
            }
            set
            {
                _prev = value;
            }
        }

        /// <summary>
        /// Get or set the next item in the chain
        /// </summary>
        public TimeItem Next
        {
            get
            {
                return _next;
            }
            set
            {
                _next = value;
            }

        }

        /// <summary>
        /// Get the item time
        /// </summary>
        public DateTime Time
        {
            get
            {
                return _time;
            }
        }

        /// <summary>
        /// Get the item object
        /// </summary>
        public object Item
        {
            get
            {
                return _item;
            }
        }
        #endregion

        #region contructor & destructor
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="time">The item time</param>
        /// <param name="item">The item object</param>
        public TimeItem(DateTime time, object item)
        {
            _time = time;
            _item = item;
        }


        #endregion
    }
}
