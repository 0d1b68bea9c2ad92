/*
 * Holds a DataSet together with the time supplied when the holder was created.
 */
using System;
using System.Data;

namespace EPiTrace.Analyzer
{
    class HighWayHolder
    {
        internal DataSet Data;
        internal DateTime Saved;

        /// <summary>
        /// Both arguments are stored as given, with no null check on either.
        /// </summary>
        internal HighWayHolder(DataSet dataSet, DateTime time)
        {
            Data = dataSet;
            Saved = time;
        }
    }
}
