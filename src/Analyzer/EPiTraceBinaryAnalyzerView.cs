/*
 * Serves statistics over a site's recorded requests and users, taken from an analyzer held in a
 * static field that every instance shares. Each query looks up a site by its root and walks that
 * site's request or user list from the head, which holds the newest entry. It stops at the first
 * entry outside its window, so it depends on the lists staying ordered newest first. Results come
 * back as counts, string arrays or single-table DataSets capped at the site's MaxRowCount. Errors
 * inside a query's try block are logged and the partly filled result is returned; the few calls
 * outside a try pass exceptions to the caller.
 */
#region Using directives

using System;
using System.Collections;
using System.Data;
using System.Globalization;

using EPiServer.Log.Core;

using log4net;
using System.Xml;
#endregion

namespace EPiTrace.Analyzer
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a caller in another application domain reaches it
    /// through a proxy instead of receiving a copy.
    /// </summary>
    public class EPiTraceBinaryAnalyzerView : MarshalByRefObject, IAnalyzerView
    {
        private static ILog _log = LogManager.GetLogger(typeof(EPiTraceBinaryAnalyzerView));

        /// <summary>
        /// Static, so setting Analyzer on any instance, or setting AnalyzerEx on the type, changes
        /// the analyzer that all instances see. Every query casts it to EPiTraceAnalyzer.
        /// </summary>
        private static AnalyzerBase _analyzer;
        public AnalyzerBase Analyzer
        {
            get { return _analyzer; }
            set { _analyzer = value; }
        }
        /// <summary>
        /// Write-only static setter that stores into the same field as Analyzer, so the analyzer
        /// can be set before any instance exists.
        /// </summary>
        public static AnalyzerBaseEx AnalyzerEx
        {
            set { _analyzer = value; }
        }

        public int GetHitsLastHour(string root)
        {
            DateTime start = DateTime.Now;
            int hits = 0;
            try
            {
                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                
                DateTime oneHourAgo = DateTime.Now.AddHours(-1);
                // Counts from the head up to the first request at or older than one hour. Reading
                // Head also trims the list by its count and age limits.
                for (TimeItem msg = site.Requests.Head; msg != null && msg.Time > oneHourAgo; msg = msg.Next)
                    hits++;
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the caller gets the count reached so far, which is
                // zero if the site lookup failed.
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetHitsLastHour, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return hits;
        }

        /// <summary>
        /// Builds a table of request counts per hour of day for the last 24 hours.
        /// </summary>
        public DataSet GetHourStats(string root)
        {
            DateTime start = DateTime.Now;
            DataTable hours = new DataTable();
            hours.Locale = CultureInfo.InvariantCulture;
            hours.Columns.Add("Hour", typeof(int));
            hours.Columns.Add("Count", typeof(int));
            try
            {
                DateTime oneDayAgo = DateTime.Now.AddDays(-1);
                Hashtable statistics = new Hashtable();

                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                for (TimeItem msg = site.Requests.Head; msg != null && msg.Time > oneDayAgo; msg = msg.Next)
                {
                    // Keys are clock hours 0 to 23, so the first and last partial hours of the
                    // window share a key. At 14:30 now, requests from 14:30 to 15:00 yesterday and
                    // requests since 14:00 today both count under 14.
                    if (statistics.Contains(msg.Time.Hour))
                        statistics[msg.Time.Hour] = (int)statistics[msg.Time.Hour] + 1;
                    else
                        statistics[msg.Time.Hour] = 1;
                }

                IDictionaryEnumerator e = statistics.GetEnumerator();
                // Rows follow Hashtable enumeration order, not hour order, and stop at
                // MaxRowCount. With at most 24 keys, the cap only matters if it is below 24.
                while (e.MoveNext() && hours.Rows.Count < site.MaxRowCount)
                {
                    DataRow row = hours.NewRow();
                    row["Hour"] = e.Key;
                    row["Count"] = e.Value;
                    hours.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(hours);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetHourStats, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        public int GetClientsLastHour(string root)
        {
            DateTime start = DateTime.Now;
            int hits = 0;
            try
            {
                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                
                DateTime oneHourAgo = DateTime.Now.AddHours(-1);
                // Works like GetHitsLastHour but over the Users list, where MaxList keeps one node
                // per distinct item, so each client within the last hour is counted once.
                for (TimeItem item = site.Users.Head; item != null && item.Time > oneHourAgo; item = item.Next)
                    hits++;
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetClientsLastHour, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return hits; 
        }

        /// <summary>
        /// Counts distinct clients per hour of day over the last 24 hours, derived from the
        /// Requests list rather than the Users list.
        /// </summary>
        public DataSet GetClientsPerHour(string root)
        {
            DateTime start = DateTime.Now;
            DataTable hours = new DataTable();
            hours.Locale = CultureInfo.InvariantCulture;
            hours.Columns.Add("Hour", typeof(int));
            hours.Columns.Add("Count", typeof(int));
            try
            {
                DateTime oneDayAgo = DateTime.Now.AddDays(-1);
                Hashtable statistics = new Hashtable();

                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);

                for (TimeItem item = site.Requests.Head; item != null && item.Time > oneDayAgo; item = item.Next)
                {
                    // Each hour maps to an inner Hashtable used as a set of User keys.
                    Hashtable usersUsedPerHour;
                    if (statistics.Contains(item.Time.Hour))
                        usersUsedPerHour = (Hashtable)statistics[item.Time.Hour];
                    else
                    {
                        usersUsedPerHour = new Hashtable();
                        statistics[item.Time.Hour] = usersUsedPerHour;
                    }

                    Request request = (Request)item.Item;                    
                    // User equality uses UserSid plus RemoteHost. Two requests in one hour from
                    // the same SID and host count once, while the same SID from two hosts counts
                    // twice.
                    User user = new User(request.UserSid, request.RemoteHost);
                    
                    if (!usersUsedPerHour.Contains(user))
                        usersUsedPerHour[user] = 1;
                }

                IDictionaryEnumerator e = statistics.GetEnumerator();
                while (e.MoveNext() && hours.Rows.Count < site.MaxRowCount)
                {
                    DataRow row = hours.NewRow();
                    row["Hour"] = e.Key;
                    // The inner table's size is the number of distinct clients seen in that hour.
                    row["Count"] = ((Hashtable)e.Value).Count;
                    hours.Rows.Add(row);
                }
            }
            catch (Exception ex) 
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(hours);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetClientsPerHour, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        /// <summary>
        /// Not wrapped in try, so a failed site lookup or a different analyzer type throws to the
        /// caller.
        /// </summary>
        public int GetNextId(string root)
        {
            SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
            return site.NextId;
        }

        /// <summary>
        /// Returns up to ten distinct users taken from the head of the Users list, each with the
        /// time of its entry.
        /// </summary>
        public DataSet LastTenClients(string root)
        {
            DateTime start = DateTime.Now;
            DataTable clients = new DataTable();
            clients.Locale = CultureInfo.InvariantCulture;
            clients.Columns.Add("UserSid", typeof(int));
            clients.Columns.Add("RemoteHost", typeof(string));
            clients.Columns.Add("TimeStamp", typeof(DateTime));
            try
            {
                Hashtable recentUsers = new Hashtable();
                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                // Stops after ten distinct items or at the end of the list; no time window applies
                // here.
                for (TimeItem item = site.Users.Head; item != null && recentUsers.Count < 10; item = item.Next)
                {
                    if (!recentUsers.Contains(item.Item))
                        recentUsers.Add(item.Item, item.Time);
                }

                // Hashtable order means the rows are not sorted newest first, even though they
                // were collected in that order.
                IDictionaryEnumerator e = recentUsers.GetEnumerator();
                while (e.MoveNext() && clients.Rows.Count < site.MaxRowCount)
                {
                    DataRow row = clients.NewRow();
                    User user = (User)e.Key;
                    row["UserSid"] = user.UserSid;
                    row["RemoteHost"] = user.RemoteHost;
                    row["TimeStamp"] = e.Value;
                    clients.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(clients);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("LastTenClients, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        /// <summary>
        /// Expects XML with a root element holding siteroot and index children, and returns
        /// requests from the head whose ID is above index.
        /// </summary>
        public DataSet GetRequestsIndex(string inputXml)
        {
            DateTime start = DateTime.Now;
            DataTable requests = new DataTable();
            requests.Locale = CultureInfo.InvariantCulture;
            requests.Columns.Add("UserSid", typeof(int));
            requests.Columns.Add("TimeStamp", typeof(DateTime));
            requests.Columns.Add("RemoteHost", typeof(string));
            requests.Columns.Add("Session", typeof(string));
            requests.Columns.Add("PageId", typeof(int));
            requests.Columns.Add("ID", typeof(int));
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the document from fetching external entities or DTDs while
                // loading.
                doc.XmlResolver = null;
                doc.LoadXml(inputXml);
                XmlNode node = doc.SelectSingleNode("/root/siteroot");
                string root = node.InnerText;
                XmlNode indexNode = doc.SelectSingleNode("/root/index");
                // A missing node causes a NullReferenceException and a non-numeric value causes a
                // FormatException. Both land in the catch and yield an empty table.
                int index = int.Parse(indexNode.InnerText);
                

                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                // The walk stops at the first request whose ID is not greater than index, so it
                // returns only the leading run from the head. With head IDs 12, 11, 9 and index
                // 10, it returns 12 and 11.
                for (TimeItem msg = site.Requests.Head; msg != null && ((Request)msg.Item).ID> index && requests.Rows.Count < site.MaxRowCount; msg = msg.Next)
                {
                    DataRow row = requests.NewRow();
                    Request r = (Request)msg.Item;
                    row["UserSid"] = r.UserSid;
                    row["TimeStamp"] = r.TimeStamp;
                    row["RemoteHost"] = r.RemoteHost;
                    row["Session"] = r.Session;
                    row["PageId"] = r.PageId;
                    row["ID"] = r.ID;
                    requests.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(requests);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetRequestsIndex, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        /// <summary>
        /// Returns requests whose IDs lie between startindex and stopindex, both inclusive, read
        /// from the same XML layout with those two nodes added.
        /// </summary>
        public DataSet GetRequestsIndexInterval(string inputXml)
        {
            DateTime start = DateTime.Now;
            DataTable requests = new DataTable();
            requests.Locale = CultureInfo.InvariantCulture;
            requests.Columns.Add("UserSid", typeof(int));
            requests.Columns.Add("TimeStamp", typeof(DateTime));
            requests.Columns.Add("RemoteHost", typeof(string));
            requests.Columns.Add("Session", typeof(string));
            requests.Columns.Add("PageId", typeof(int));
            requests.Columns.Add("ID", typeof(int));
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(inputXml);
                XmlNode node = doc.SelectSingleNode("/root/siteroot");
                string root = node.InnerText;
                XmlNode startNode = doc.SelectSingleNode("/root/startindex");
                int start_index = int.Parse(startNode.InnerText);
                XmlNode stopNode = doc.SelectSingleNode("/root/stopindex");
                int stop_index = int.Parse(stopNode.InnerText);
                

                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                TimeItem temp = site.Requests.Head;
                // Skips head entries with IDs above stop_index. With IDs 10, 9, 8, 7, 6, 5, stop 8
                // and start 6, this skips 10 and 9, and the next loop takes 8, 7 and 6.
                while (temp != null && ((Request)temp.Item).ID > stop_index)
                    temp = temp.Next;

                for (TimeItem msg = temp; msg != null && ((Request)msg.Item).ID >= start_index && requests.Rows.Count < site.MaxRowCount; msg = msg.Next)
                {
                    DataRow row = requests.NewRow();
                    Request r = (Request)msg.Item;
                    row["UserSid"] = r.UserSid;
                    row["TimeStamp"] = r.TimeStamp;
                    row["RemoteHost"] = r.RemoteHost;
                    row["Session"] = r.Session;
                    row["PageId"] = r.PageId;
                    row["ID"] = r.ID;
                    requests.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(requests);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetRequestsIndexInterval, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        /// <summary>
        /// Returns requests from the head whose time is strictly after the timestamp node's value.
        /// </summary>
        public DataSet GetRequestsTimeStamp(string inputXml)
        {
            DateTime start = DateTime.Now;
            DataTable requests = new DataTable();
            requests.Locale = CultureInfo.InvariantCulture;
            requests.Columns.Add("UserSid", typeof(int));
            requests.Columns.Add("TimeStamp", typeof(DateTime));
            requests.Columns.Add("RemoteHost", typeof(string));
            requests.Columns.Add("Session", typeof(string));
            requests.Columns.Add("PageId", typeof(int));
            requests.Columns.Add("ID", typeof(int));
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(inputXml);
                XmlNode node = doc.SelectSingleNode("/root/siteroot");
                string root = node.InnerText;
                XmlNode timestampNode = doc.SelectSingleNode("/root/timestamp");
                // DateTime.Parse uses the server's current culture, so the text must match that
                // culture's date format.
                DateTime ts = DateTime.Parse(timestampNode.InnerText);


                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                // The cutoff compares TimeItem.Time, not Request.TimeStamp.
                for (TimeItem msg = site.Requests.Head; msg != null && msg.Time > ts && requests.Rows.Count < site.MaxRowCount; msg = msg.Next)
                {
                    DataRow row = requests.NewRow();
                    Request r = (Request)msg.Item;
                    row["UserSid"] = r.UserSid;
                    row["TimeStamp"] = r.TimeStamp;
                    row["RemoteHost"] = r.RemoteHost;
                    row["Session"] = r.Session;
                    row["PageId"] = r.PageId;
                    row["ID"] = r.ID;
                    requests.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(requests);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetRequestsTimeStamp, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        /// <summary>
        /// Returns requests with times after timestampstart and up to and including timestampstop.
        /// </summary>
        public DataSet GetRequestsTimeStampInterval(string inputXml)
        {
            DateTime start = DateTime.Now;
            DataTable requests = new DataTable();
            requests.Locale = CultureInfo.InvariantCulture;
            requests.Columns.Add("UserSid", typeof(int));
            requests.Columns.Add("TimeStamp", typeof(DateTime));
            requests.Columns.Add("RemoteHost", typeof(string));
            requests.Columns.Add("Session", typeof(string));
            requests.Columns.Add("PageId", typeof(int));
            requests.Columns.Add("ID", typeof(int));

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(inputXml);
                XmlNode node = doc.SelectSingleNode("/root/siteroot");
                string root = node.InnerText;
                XmlNode startNode = doc.SelectSingleNode("/root/timestampstart");
                DateTime start_ts = DateTime.Parse(startNode.InnerText);
                XmlNode stopNode = doc.SelectSingleNode("/root/timestampstop");
                DateTime stop_ts = DateTime.Parse(stopNode.InnerText);


                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                TimeItem temp = site.Requests.Head;
                // Skips entries newer than stop_ts. The next loop then takes entries until one is
                // at or before start_ts, so the start bound is exclusive.
                while (temp != null && temp.Time > stop_ts)
                    temp = temp.Next;

                for (TimeItem msg = temp; msg != null && msg.Time > start_ts && requests.Rows.Count < site.MaxRowCount; msg = msg.Next)
                {
                    DataRow row = requests.NewRow();
                    Request r = (Request)msg.Item;
                    row["UserSid"] = r.UserSid;
                    row["TimeStamp"] = r.TimeStamp;
                    row["RemoteHost"] = r.RemoteHost;
                    row["Session"] = r.Session;
                    row["PageId"] = r.PageId;
                    row["ID"] = r.ID;
                    requests.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(requests);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetRequestsTimeStampInterval, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        /// <summary>
        /// Counts page-to-page moves within sessions and returns them sorted by count, caching the
        /// result on the site.
        /// </summary>
        public DataSet GetHighWay(string root)
        {
            DateTime start = DateTime.Now;

            SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
            // Once site.HighWay is set, this method returns it without rebuilding or checking its
            // age.
            if (site.HighWay != null)
            {
                if (_log.IsDebugEnabled)
                    _log.Debug(String.Format("GetHighWay, cached, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));

                return site.HighWay.Data; 
            }

            DataTable routes = new DataTable();
            routes.Columns.Add("From", typeof(string));
            routes.Columns.Add("To", typeof(string));
            routes.Columns.Add("count", typeof(int));
            try
            {


                DataTable history = GetRawData(site);

                // Sorting by Session puts each session's rows next to each other, so consecutive
                // rows can be compared.
                DataView view = new DataView(history, "", "Session DESC", DataViewRowState.Unchanged | DataViewRowState.CurrentRows);
                Hashtable routing = new Hashtable();

                // These hold the previous row's session, timestamp and page for comparison with
                // the current row.
                string oldSession = "";
                int lastPage = 0;
                DateTime time = DateTime.Now;
                int i = 0;

                foreach (DataRowView row in view)
                {
                    i++;
                    if (oldSession == (string)row["Session"] && i > 0)
                    {
                        // A move is counted only when the previous row's time minus this row's
                        // time is under 60 seconds and the page differs from the previous row's.
                        if ((time - ((DateTime)row["TimeStamp"])).TotalSeconds < 60 && lastPage != (int)row["PageId"])
                        {
                            // The key joins this row's page and the previous row's page with a
                            // semicolon and is split below into From and To. A previous row on
                            // page 5 followed by this row on page 7 gives key 7;5, so From is 7
                            // and To is 5.
                            string key = row["PageId"].ToString() + ";" + lastPage.ToString();
                            if (routing.ContainsKey(key))
                            {
                                routing[key] = (int)routing[key] + 1;
                            }
                            else
                                routing[key] = 1;
                        }
                    }
                    oldSession = (string)row["Session"];
                    time = (DateTime)row["TimeStamp"];
                    lastPage = (int)row["PageId"];
                }
                DataTable rawRoutesData = new DataTable();
                rawRoutesData.Columns.Add("key", typeof(string));
                rawRoutesData.Columns.Add("count", typeof(int));


                // Copying stops once MaxRowCount rows exist, and it happens before the sort by
                // count.
                foreach (string v in routing.Keys)
                {
                    rawRoutesData.Rows.Add(v, routing[v]);
                    if (rawRoutesData.Rows.Count >= site.MaxRowCount)
                        break;
                }

                view = new DataView(rawRoutesData, "", "count DESC", DataViewRowState.Unchanged | DataViewRowState.CurrentRows);

                foreach (DataRowView row in view)
                {
                    // Both parts are integer page IDs, so splitting on the semicolon gives exactly
                    // two parts.
                    string[] temp = row["key"].ToString().Split(';');
                    routes.Rows.Add(temp[0], temp[1], row["count"]);
                }

            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            DataSet dset = new DataSet();
            dset.Tables.Add(routes);

            // The result is cached even when the try block failed, so an empty table can then be
            // served from the cache.
            site.HighWay = new HighWayHolder(dset,DateTime.Now);
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetHighWay, none cached, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return dset;
        }

        /// <summary>
        /// Copies the session, timestamp and page of each request newer than the cutoff into a
        /// table for GetHighWay.
        /// </summary>
        private DataTable GetRawData(SiteValueHolder site)
        {
            DateTime start = DateTime.Now;
            DataTable history = new DataTable();
            history.Locale = CultureInfo.InvariantCulture;
            history.Columns.Add("Session", typeof(string));
            history.Columns.Add("TimeStamp", typeof(DateTime));
            history.Columns.Add("PageId", typeof(int));
            try
            {
                // The cutoff is now plus HighWayTimeInHours as configured, so a value of -6 looks
                // back six hours. The loop ends at the first entry at or before the cutoff.
                DateTime time = DateTime.Now.AddHours(((EPiTraceAnalyzer)Analyzer).HighWayTimeInHours);
                for (TimeItem item = site.Requests.Head; item != null && item.Time > time; item = item.Next)
                {
                    Request request = (Request)item.Item;
                    DataRow row = history.NewRow();
                    row["Session"] = request.Session;
                    row["TimeStamp"] = request.TimeStamp;
                    row["PageId"] = request.PageId;
                    history.Rows.Add(row);
                }
            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetRawData, none cached, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return history;
        }

        /// <summary>
        /// Reads the index count without going through Head, so entries past the age limit that
        /// have not yet been trimmed are still counted.
        /// </summary>
        public int GetRequestCount(string root)
        {
            SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
            return site.Requests.Count;
        }

        /// <summary>
        /// Same as GetRequestCount, but for the Users list.
        /// </summary>
        public int GetClientCount(string root)
        {
            SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
            return site.Users.Count;
        }

        /// <summary>
        /// Collects distinct remote hosts across the whole request list in first-seen order, which
        /// is newest first. ArrayList.Contains is a linear search, so the cost grows with hosts
        /// times requests.
        /// </summary>
        public string[] GetIpAdresses(string root)
        {
            DateTime start = DateTime.Now;
            ArrayList ipAdresses = new ArrayList();
            try
            {
                SiteValueHolder site = ((EPiTraceAnalyzer)Analyzer).GetSite(root);
                for (TimeItem item = site.Requests.Head; item != null; item = item.Next)
                {
                    Request request = (Request)item.Item;
                    if (!ipAdresses.Contains(request.RemoteHost))
                        ipAdresses.Add(request.RemoteHost);
                }

            }
            catch (Exception ex)
            {
                _log.Error(String.Format("Time:{0}", DateTime.Now.ToString()), ex);
            }
            if (_log.IsDebugEnabled)
                _log.Debug(String.Format("GetIpAdresses, request time {0}ms", (DateTime.Now - start).TotalMilliseconds));
            return (string[])ipAdresses.ToArray(typeof(string));
        }
    }
}
