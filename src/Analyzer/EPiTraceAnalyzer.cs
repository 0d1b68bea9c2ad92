/*
 * Collects incoming log messages per site, where the site is the first path segment of the page
 * URL carried in each message. It keeps one SiteValueHolder per site, created on first use with
 * limits read from configuration; a setting that reads as zero falls back to the class default.
 * ReceiveMessage is the write path. GetSite is also the read path that the view service uses to
 * reach the stored data.
 */
using System;
using System.Collections;
using EPiServer.Log.Core;
using System.Security.Permissions;
using log4net;

using System.Diagnostics;

namespace EPiTrace.Analyzer {
	public class EPiTraceAnalyzer : AnalyzerBaseEx {
		public EPiTraceAnalyzer() {
		}

		private const int DefaultRequestMaxCount=1000;
		private const int DefaultRequestRowCount=1000;
		private const int DefaultRequestMaxTimeHours=24*7; //1 week
		private const int DefaultHighwayInHours=24*3; //3 days
		private Hashtable _sites = new Hashtable();

		public int HighWayTimeInHours {
			get {
				// Zero from Config falls back to the default. The result is negated so callers can
				// pass it straight to AddHours; the default 72 becomes -72, three days back.
				return -1 * (Config.GetInt("EPiTraceHighWayTimeInHours") != 0 ? Config.GetInt("EPiTraceHighWayTimeInHours") : DefaultHighwayInHours);
			}
		}

		public string GetSiteString(string root) {
			try {
				// The search starts at index 1 to skip a leading '/'. For "/site/page", l=5 and
				// start=1, giving "site"; with no later slash the rest of the string is taken. An
				// empty root makes IndexOf throw, and the catch returns empty.
				int l =root.IndexOf('/',1);
				int start=root.StartsWith("/")?1:0;
				string site = root.Substring(start,l==-1?root.Length-start:l-start);
				return site;
			} catch (System.ArgumentOutOfRangeException e) {
				Log.Debug("11.5.1 Problem getting root node",e);
			}
			return string.Empty;
		}
		public SiteValueHolder GetSite(string root) {
			string site = GetSiteString(root);
			// Each distinct site string gets its own holder, so an empty site string from a failed
			// parse is shared by all such messages.
			if (!_sites.Contains(site))
			{
				int maxRequests = Config.GetInt("EPiTraceMaxRequestsSaved");
				int maxTimeSaved = Config.GetInt("EPiTraceMaxTimeSavedHours");
				int maxRowCount = Config.GetInt("EPiTraceMaxRowCount");
				_sites[site]=new SiteValueHolder(maxRequests==0?DefaultRequestMaxCount:maxRequests,maxTimeSaved==0?DefaultRequestMaxTimeHours:maxTimeSaved,maxRowCount==0?DefaultRequestRowCount:maxRowCount);
			}
			return (SiteValueHolder)_sites[site];
		}

		/// <summary>
		/// Called by the Log Service with each log message: stores it for the site of its page URL (field 5)
		/// </summary>
		public void ReceiveMessage(IMessage msg) {
			// The message text is split on '|' and its sixth field is the URL; a message with
			// fewer fields throws here.
			GetSite(msg.Msg.Split('|')[5]).StoreMessage(msg);
		}

	}



}
