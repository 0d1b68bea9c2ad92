/*
 * Keeps per-site tracing data in memory by wrapping each log message with its timestamp and adding
 * it to two MaxList collections, one of users and one of requests, built with the same count and
 * time limits. Each request gets an increasing id from _nextId. A cached HighWayHolder is returned
 * only while it is recent, and a static helper appends text entries to a log file under the
 * application folder.
 */
using System;
using Microsoft.Web.Services2;
using System.Data.SqlClient;
using System.Globalization;
using EPiServer.Log.Core;
using System.Security.Cryptography.X509Certificates;
using System.IO;
namespace EPiTrace.Analyzer
{
    /// <summary>
    /// Class for keeping in memory storage of tracing information for a site
    /// </summary>
    public class SiteValueHolder
    {
        private const int ANONYMOUS_SID = -1;
        public const int REMOTE_HOST = 6;

        #region private fields
        private MaxList _users;
        private MaxList _requests;
        private int _maxCount;
        private int _maxTime;
        private int _maxRowCount;
        /// <summary>
        /// Id for the next stored request. It starts at 1 and grows by one per message until it
        /// reaches int.MaxValue.
        /// </summary>
        private int _nextId = 1;
        private HighWayHolder _highway = null;
        #endregion

        #region private methods
        
        private SiteValueHolder()
        {

        }
        #endregion

        #region public methods
        public SiteValueHolder(int maxCount, int maxTime, int maxRowCount)
        {
            _users = new MaxList(maxCount, maxTime);
            _requests = new MaxList(maxCount, maxTime);
            _maxCount = maxCount;
            _maxTime = maxTime;
            _maxRowCount = maxRowCount;
        }
        #endregion

        #region public properties
        /// <summary>
        /// Get the user objects stored for this site
        /// </summary>
        public MaxList Users
        {
            get
            {
                return _users;
            }
        }

        /// <summary>
        /// Get the requests stored for this site
        /// </summary>
        public MaxList Requests
        {
            get
            {
                return _requests;
            }
        }

        /// <summary>
        /// Gets the next request PK id
        /// </summary>
        public int NextId
        {
            get
            {
                return _nextId;
            }
        }

        /// <summary>
        /// Gets maximum items stored per user/request
        /// </summary>
        public int MaxRowCount
        {
            get
            {
                return _maxRowCount;
            }
        }

        internal HighWayHolder HighWay
        {
            get
            {
                // The cached holder is stale once its Saved time is more than five minutes before
                // the current local time. Callers then get null instead of the old value.
                if (_highway == null || DateTime.Now.AddMinutes(-5) > _highway.Saved)
                {
                    return null;
                }
                else
                {
                    return _highway;
                }
            }
            set
            {
                _highway = value;
            }
        }
        #endregion

        #region public methods
        /// <summary>
        /// Store and parse a log row
        /// </summary>
        /// <param name="msg"></param>
        public void StoreMessage(IMessage msg)
        {
            // A user entry is added for every message, whichever request branch runs below.
            _users.Add(new TimeItem(msg.Time, new User(msg)));

            // When the counter hits int.MaxValue, the request list is replaced by a new empty one
            // and numbering restarts. The new request takes id 1 and _nextId becomes 2, so ids
            // stay unique within the current list.
            if (_nextId < int.MaxValue)
            {
                _requests.Add(new TimeItem(msg.Time, new Request(msg, _nextId)));
                _nextId++;
            }
            else
            {
                _requests = new MaxList(_maxCount, _maxTime);
                _requests.Add(new TimeItem(msg.Time, new Request(msg, 1)));
                _nextId = 2;
            }
        }
        #endregion

        public static void WriteToLog(string entry)
        {
            // The temp folder is created on first use so opening the writer below does not fail on
            // a missing directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EPiTrace/temp");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            // Append mode (true) keeps earlier entries. Each call adds a dashed header with the
            // local time, then the entry.
            StreamWriter writer = new StreamWriter(Path.Combine(path, "info.log"), true);

            writer.WriteLine("--------------" + DateTime.Now.ToString() + "------------------------");
            writer.Write(entry + "\r\n");

            writer.Flush();
            writer.Close();
        }
    }
}
