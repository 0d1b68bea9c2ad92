/*
 * Serves read-only statistics over SOAP from the per-site data the analyzer stores. Each method
 * resolves the site through GetSite on the static Analyzer, which must be set and be an
 * EPiTraceAnalyzer before any call. It then walks a linked list (Requests or Users) from Head.
 * Most loops stop at the first item older than a cutoff, so they assume newest-first order.
 * Results come back as counts or as DataSets capped at the site's MaxRowCount. Errors are logged
 * and the empty or partial table is still returned. GetHighWay builds page-to-page transition
 * counts and caches the result on the site.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Services.Configuration;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Web.Services2;
using System.Web.Caching;
using EPiServer.Log;
using EPiServer.Log.Core;
using log4net;

namespace EPiTrace.Analyzer
{
	[SoapActor("soap.tcp://localhost/EPiTraceAnalyzerView")]
	public class EPiTraceAnalyzerView : SoapService, IAnalyzerView {
		static private ILog _log = LogManager.GetLogger(typeof(EPiTraceAnalyzerView));

		/// <summary>
		/// The field is static, so one assignment is seen by every instance of the service. Every
		/// method casts it to EPiTraceAnalyzer, so any other analyzer type makes those calls throw.
		/// </summary>
		private static AnalyzerBase _analyzer;
		public AnalyzerBase Analyzer {
			get {
				return _analyzer;
			}
			set {
				_analyzer=value;
			}
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetHitsLastHour")]
		public int GetHitsLastHour(string root) {
			// start is used only for the debug timing log at the end.
			DateTime start=DateTime.Now;
			int count=0;
			try {
				
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);

				DateTime time=DateTime.Now.AddHours(-1.0);

				// This counts Requests entries newer than one hour. On an exception the count
				// reached so far is returned, which is 0 if GetSite failed.
				for (TimeItem timeItem=site.Requests.Head;timeItem!=null && timeItem.Time>time;timeItem=timeItem.Next)
				{
					count++;
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetHitsLastHour, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return count;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetHourStats")]
		public DataSet GetHourStats(string root) {
			DateTime start=DateTime.Now;
            DataTable info = new DataTable();
			info.Locale = System.Globalization.CultureInfo.InvariantCulture;
            info.Columns.Add("Hour",typeof(int));
            info.Columns.Add("Count",typeof(int));
			try {
				// The window is the last 24 hours, exclusive of the exact cutoff.
				DateTime time=DateTime.Now.AddDays(-1.0);
			
				Hashtable stats=new Hashtable();
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);

				for (TimeItem timeItem=site.Requests.Head;timeItem!=null && timeItem.Time>time;timeItem=timeItem.Next) 
				{
					// The buckets are hour of day (0–23), so two calendar hours can merge. At
					// 14:30, requests from 14:30–15:00 yesterday and from 14:00–14:30 today both
					// count under 14.
					if (stats.Contains(timeItem.Time.Hour)) 
					{
						stats[timeItem.Time.Hour]=((int)stats[timeItem.Time.Hour])+1;
					} 
					else 
					{
						stats[timeItem.Time.Hour]=1;
					}
				}
                System.Data.DataRow dr;
				IDictionaryEnumerator statsEnumerator=stats.GetEnumerator();
                // Hashtable enumeration order is not sorted, so rows are not guaranteed to come
                // out by hour.
                while(statsEnumerator.MoveNext() && info.Rows.Count<site.MaxRowCount) 
				{
                    dr = info.NewRow();
                    dr["Hour"]=statsEnumerator.Key;
                    dr["Count"]=statsEnumerator.Value;
					info.Rows.Add(dr);
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
            DataSet retVal = new DataSet();
            retVal.Tables.Add(info);
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetHourStats, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return retVal;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetClientsLastHour")]
		public int GetClientsLastHour(string root) {
			DateTime start=DateTime.Now;
			int count=0;
			try {
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);

				DateTime time=DateTime.Now.AddHours(-1.0);

				// This matches GetHitsLastHour but counts entries of the Users list instead of
				// Requests.
				for (TimeItem timeItem=site.Users.Head;timeItem!=null && timeItem.Time>time;timeItem=timeItem.Next)
				{
					count++;
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetClientsLastHour, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return count;
		}


		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetClientsPerHour")]
		public DataSet GetClientsPerHour(string root) {
			DateTime start=DateTime.Now;
            DataTable info = new DataTable();
			info.Locale = System.Globalization.CultureInfo.InvariantCulture;
            info.Columns.Add("Hour",typeof(int));
            info.Columns.Add("Count",typeof(int));
			try {
				
				DateTime time=DateTime.Now.AddDays(-1.0);
			
				Hashtable stats=new Hashtable();
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);

				// This walks Requests, not Users, collecting the distinct clients seen in each
				// hour-of-day bucket.
				for (TimeItem timeItem=site.Requests.Head;timeItem!=null && timeItem.Time>time;timeItem=timeItem.Next) 
				{
					Hashtable usersUsedPerHour;
					if (stats.Contains(timeItem.Time.Hour)) 
					{
						usersUsedPerHour=(Hashtable)stats[timeItem.Time.Hour];
					} 
					else 
					{
						usersUsedPerHour=new Hashtable();
						stats[timeItem.Time.Hour]=usersUsedPerHour;
					}
					// A client is the pair of UserSid and RemoteHost. Deduplication through
					// Contains depends on User's equality and hash code.
					User user=new User(((Request)timeItem.Item).UserSid,((Request)timeItem.Item).RemoteHost);
					if (!usersUsedPerHour.Contains(user))
					usersUsedPerHour[user]=1;
				}
                System.Data.DataRow dr;
				IDictionaryEnumerator statsEnumerator=stats.GetEnumerator();
                while (statsEnumerator.MoveNext() && info.Rows.Count<site.MaxRowCount) 
				{
                    dr = info.NewRow();
                    dr["Hour"]=statsEnumerator.Key;
					// Count is the number of distinct User keys in that hour.
					dr["Count"]=((Hashtable)statsEnumerator.Value).Count;	
					info.Rows.Add(dr);
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
            DataSet retVal = new DataSet();
            retVal.Tables.Add(info);
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetClientsPerHour, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return retVal;
		}


		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetNextId")]
		public int GetNextId(string root) {
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);
				return site.NextId;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/LastTenClients")]
		public DataSet LastTenClients(string root) {

			DateTime start=DateTime.Now;
            DataTable info = new DataTable();
			info.Locale = System.Globalization.CultureInfo.InvariantCulture;
            info.Columns.Add("UserSid",typeof(int));
            info.Columns.Add("RemoteHost",typeof(string));
			info.Columns.Add("TimeStamp",typeof(DateTime));
			try {
				// try to find last N unique clients
				Hashtable last10=new Hashtable();
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);
				for (TimeItem timeItem=site.Users.Head;timeItem!=null && last10.Count<10;timeItem=timeItem.Next) {
					if (!last10.Contains(timeItem.Item))
						last10.Add(timeItem.Item,timeItem.Time);
				}
                DataRow dr;
				IDictionaryEnumerator last10Enumerator=last10.GetEnumerator();
                // Rows follow Hashtable order, not time order.
                while (last10Enumerator.MoveNext() && info.Rows.Count<site.MaxRowCount) 
				{
					dr=info.NewRow();
					User user=(User)(last10Enumerator.Key);
					dr["UserSid"]=user.UserSid;
					dr["RemoteHost"]=user.RemoteHost;
					dr["TimeStamp"]=last10Enumerator.Value;
					info.Rows.Add(dr);
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
			DataSet retVal = new DataSet();
			retVal.Tables.Add(info);
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("LastTenClients, request time {0}ms",timeUsed.TotalMilliseconds));
			}
            return retVal;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetRequestsIndex")]
		public DataSet GetRequestsIndex(string inputXml) {

			DateTime start=DateTime.Now;
            DataTable info = new DataTable();
			info.Locale = System.Globalization.CultureInfo.InvariantCulture;
            info.Columns.Add("UserSid",typeof(int));
            info.Columns.Add("TimeStamp",typeof(DateTime));
			info.Columns.Add("RemoteHost",typeof(string));
			info.Columns.Add("Session",typeof(string));
            info.Columns.Add("PageId",typeof(int));
			info.Columns.Add("ID",typeof(int));
			try { 
				XmlDocument doc=new XmlDocument();
				doc.XmlResolver=null;
				// The expected input is <root><siteroot>…</siteroot><index>n</index></root>. With
				// XmlResolver null, no external DTDs or entities are fetched. A missing node
				// throws a NullReferenceException, which is caught and gives an empty table.
				doc.LoadXml(inputXml);
				XmlNode rootNode=doc.SelectSingleNode("/root/siteroot");
				string root=rootNode.InnerText;
				XmlNode indexNode=doc.SelectSingleNode("/root/index");
				int index=System.Int32.Parse(indexNode.InnerText);
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);
                DataRow dr;
				// Rows are returned while ID is greater than index, and the walk stops at the
				// first ID ≤ index, so IDs are assumed to fall from Head. If Head IDs are 45, 44,
				// …, 40 and index is 40, five rows come back. Passing the largest ID already seen
				// therefore gives only newer requests.
				for (TimeItem timeItem = site.Requests.Head;timeItem!=null && ((Request)timeItem.Item).ID>index && info.Rows.Count<site.MaxRowCount; timeItem=timeItem.Next) 
				{
					dr=info.NewRow();
					Request req=(Request)timeItem.Item;
					dr["UserSid"]=req.UserSid;
					dr["TimeStamp"]=req.TimeStamp;
					dr["RemoteHost"]=req.RemoteHost;
					dr["Session"]=req.Session;
					dr["PageId"]=req.PageId;
					dr["ID"]=req.ID;
					info.Rows.Add(dr);
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
			DataSet retVal = new DataSet();
			retVal.Tables.Add(info);
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetRequestsIndex, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return retVal;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetRequestsTimeStamp")]
		public DataSet GetRequestsTimeStamp(string inputXml) {
			DateTime start=DateTime.Now;
			DataTable info = new DataTable();
			info.Locale = System.Globalization.CultureInfo.InvariantCulture;
			info.Columns.Add("UserSid",typeof(int));
			info.Columns.Add("TimeStamp",typeof(DateTime));
			info.Columns.Add("RemoteHost",typeof(string));
			info.Columns.Add("Session",typeof(string));
			info.Columns.Add("PageId",typeof(int));
			info.Columns.Add("ID",typeof(int));
			try { 
				XmlDocument doc=new XmlDocument();
				doc.XmlResolver=null;
				doc.LoadXml(inputXml);
				XmlNode rootNode=doc.SelectSingleNode("/root/siteroot");
				string root=rootNode.InnerText;
				XmlNode timestampNode=doc.SelectSingleNode("/root/timestamp");
				// DateTime.Parse uses the server's current culture, so the client must send a
				// format that culture accepts.
				DateTime timestamp=DateTime.Parse(timestampNode.InnerText);
				DataRow dr;
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);
				// Only requests strictly newer than the timestamp are returned, up to MaxRowCount.
				for (TimeItem timeItem = site.Requests.Head;timeItem!=null && timeItem.Time>timestamp && info.Rows.Count<site.MaxRowCount; timeItem=timeItem.Next) 
				{
					dr=info.NewRow();
					Request req=(Request)timeItem.Item;
					dr["UserSid"]=req.UserSid;
					dr["TimeStamp"]=req.TimeStamp;
					dr["RemoteHost"]=req.RemoteHost;
					dr["Session"]=req.Session;
					dr["PageId"]=req.PageId;
					dr["ID"]=req.ID;
					info.Rows.Add(dr);
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
			DataSet retVal = new DataSet();
			retVal.Tables.Add(info);
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetRequestsTimeStamp, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return retVal;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetHighWay")]
		public DataSet GetHighWay(string root) {
			DateTime start=DateTime.Now;
			SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);
			// Any cached result is returned; the time stored in HighWayHolder is not checked here.
			if(site.HighWay!=null)
			{
				if(_log.IsDebugEnabled)
				{
					TimeSpan timeUsed=DateTime.Now-start;
					_log.Debug(string.Format("GetHighWay, cached, request time {0}ms",timeUsed.TotalMilliseconds));
				}

				return site.HighWay.Data;
			}
            DataTable table = new DataTable();
			table.Columns.Add("From", typeof(string));
			table.Columns.Add("To", typeof(string));
			table.Columns.Add("count",typeof(int));
			try {
				DataTable rawData=GetRawData(site);

				// Sorting by Session puts each session's requests side by side, so consecutive
				// rows can be paired.
				DataView rawDataView=new DataView(rawData,"","Session DESC",DataViewRowState.CurrentRows);

				Hashtable stats=new Hashtable();
			
				string lastSession="";
				int lastPageId=0;
				DateTime lastStamp=DateTime.Now;

				int rowCount=0;
				foreach (DataRowView row in rawDataView) 
				{
					rowCount++;
					// Only consecutive rows of the same session form a transition.
					if (lastSession==(string)row["Session"] && rowCount>0) 
					{
						TimeSpan diff=lastStamp-(DateTime)row["TimeStamp"];
						// diff is the previous row's time minus this row's time. If the previous
						// row was page 7 at 10:00:30 and this row is page 3 at 10:00:00, diff is
						// 30s and key "3;7" is counted. Equal pages or gaps of 60s or more are
						// skipped.
						if (diff.TotalSeconds<60 && lastPageId!=(int)row["PageId"]) 
						{
							string key=row["PageId"].ToString()+";"+lastPageId.ToString();
							if (stats.ContainsKey(key)) 
							{
								stats[key]=(int)stats[key]+1;
							} 
							else 
							{
								stats[key]=1;
							}
						}
					}
					// These update on every row, so each row is compared with the one directly
					// before it.
					lastSession=(string)row["Session"];
					lastStamp=(DateTime)row["TimeStamp"];
					lastPageId=(int)row["PageId"];
				}

				rawData=new DataTable();
				rawData.Columns.Add("key", typeof(string));
				rawData.Columns.Add("count",typeof(int));
				// The MaxRowCount cap applies here, while keys are still in hash order, before the
				// count sort below.
				foreach(object key in stats.Keys)
				{
					rawData.Rows.Add(new object[]{key,stats[key]});
					if (rawData.Rows.Count>=site.MaxRowCount)
					{
						break;
					}
				}
			
				// This orders transitions from most to least frequent.
				rawDataView=new DataView(rawData,"","count DESC",DataViewRowState.CurrentRows);
			
				foreach (DataRowView row in rawDataView) 
				{
					// Page IDs are ints, so each key splits into exactly two parts.
					string[] columns=row["key"].ToString().Split(';');
					table.Rows.Add(new object[]{columns[0],columns[1],row["count"]});
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
			DataSet retVal = new DataSet();
			retVal.Tables.Add(table);
			// The table is cached even after an exception, so an empty or partial result is also
			// reused by later calls.
			site.HighWay=new HighWayHolder(retVal,DateTime.Now);
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetHighWay, none cached, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return retVal;
		}
		private DataTable GetRawData(SiteValueHolder site) 
		{
			DateTime start=DateTime.Now;
			DataTable info = new DataTable();
			info.Locale = System.Globalization.CultureInfo.InvariantCulture;
			info.Columns.Add("Session",typeof(string));
			info.Columns.Add("TimeStamp",typeof(DateTime));
			info.Columns.Add("PageId",typeof(int));
			try {
				// HighWayTimeInHours is negative, so this goes back in time, three days by
				// default.
				DateTime time=DateTime.Now.AddHours(((EPiTraceAnalyzer)Analyzer).HighWayTimeInHours);
				for (TimeItem timeItem = site.Requests.Head;timeItem!=null  && timeItem.Time>time; timeItem=timeItem.Next) {
					Request req=(Request)timeItem.Item;
					DataRow dr=info.NewRow();
					dr["Session"]=req.Session;
					dr["TimeStamp"]=req.TimeStamp;
					dr["PageId"]=req.PageId;
					info.Rows.Add(dr);
				}
			} catch (Exception e) {
				_log.Error(string.Format("Time:{0}",DateTime.Now.ToString()),e);
			}
			if(_log.IsDebugEnabled)
			{
				TimeSpan timeUsed=DateTime.Now-start;
				_log.Debug(string.Format("GetRawData, none cached, request time {0}ms",timeUsed.TotalMilliseconds));
			}
			return info;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetRequestCount")]
		public int GetRequestCount(string root) {
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);
				// This is the full list size, with no time window.
				return site.Requests.Count;
		}

		[SoapMethodAttribute ("soap.tcp://localhost/EPiTraceAnalyzerView/GetClientCount")]
		public int GetClientCount(string root) {
				SiteValueHolder site=((EPiTraceAnalyzer)Analyzer).GetSite(root);
				// Like GetRequestCount, this is the full Users list size.
				return site.Users.Count;
		}
	}
}
