using System;
using System.Xml;
using EPiTrace.Analyzer;
using LogService;
using Xunit;

// The remoting channel can be registered once a process and the views keep their analyzer in a static field
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EPiTrace.Tests
{
	/// <summary>
	/// One analyzer for all tests, created and initialized as the Log Service does; each test uses a site of its own
	/// </summary>
	static class Shared
	{
		/// <summary>
		/// The binary view listens on 7082 here, so it stays apart from the service started in
		/// StartTests.
		/// </summary>
		public const string Config =
			"<analyzer type='EPiTrace.Analyzer.EPiTraceAnalyzer, EPiTrace' method='ReceiveMessage'>" +
			"<setting name='EPiTraceMaxRequestsSaved' value='30' />" +
			"<setting name='EPiTraceMaxTimeSavedHours' value='48' />" +
			"<setting name='EPiTraceMaxRowCount' value='12' />" +
			"<setting name='EPiTraceHighWayTimeInHours' value='24' />" +
			"<view type='EPiTrace.Analyzer.EPiTraceBinaryAnalyzerView, EPiTrace' protocol='tcp/binary' port='7082' />" +
			"<view type='EPiTrace.Analyzer.EPiTraceAnalyzerView, EPiTrace' protocol='soap.tcp' />" +
			"</analyzer>";

		public static readonly AnalyzerHost Host;

		/// <summary>The binary view, over tcp/binary remoting</summary>
		public static readonly EPiTraceBinaryAnalyzerView View;

		static Shared()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Config);
			Host = new AnalyzerHost(doc.DocumentElement);
			// The URL must use the port given to the binary view in Config.
			View = (EPiTraceBinaryAnalyzerView)Activator.GetObject(typeof(EPiTraceBinaryAnalyzerView), "tcp://localhost:7082/EPiTraceBinaryAnalyzerView.rem");
		}

		/// <summary>
		/// The message layout: 0 time, 1 level, 2 page id, 3 user SID, 4 session, 5 page URL, 6 remote host
		/// </summary>
		public static string Row(string url, int pageId, int sid, string session, string host)
		{
			// Field 0 is fixed text; Send gives each message its own time through LogMessage.
			return string.Join("|", "2026-12-11 10:00:00", "INFO", pageId, sid, session, url, host);
		}

		public static void Send(string url, int pageId, int sid, string session, string host, DateTime time)
		{
			// This goes straight to the host, with no network between.
			Host.Receive(new LogMessage(Row(url, pageId, sid, session, host), time));
		}
	}
}
