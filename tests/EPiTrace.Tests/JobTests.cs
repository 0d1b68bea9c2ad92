/*
 * Feeds formatted rows to the shared analyzer's receiving method and checks the answers, mostly
 * through the tcp/binary proxy and once through a SOAP view. Each test uses its own site path, so
 * counts from other tests don't mix in. Times are offsets from one Now, and the expectations
 * follow Shared's settings: 30 requests kept, 48 hours, 12 rows per answer and a 24-hour route
 * window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using EPiTrace.Analyzer;
using Xunit;
using static EPiTrace.Tests.Shared;

namespace EPiTrace.Tests
{
	/// <summary>
	/// One test a job (../shared/JOBS.md): messages handed to the analyzer's receiving method, answers read back
	/// through the binary view over tcp/binary remoting, or the SOAP view as AnalyzerBase.Initialize wired it
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// Read once, so each send time and each bound a test computes is an offset from the same
		/// instant.
		/// </summary>
		private static readonly DateTime Now = DateTime.Now;

		/// <summary>
		/// Keeps the answer's row order, so the array assertions also check that rows come newest
		/// first.
		/// </summary>
		private static int[] Ids(DataSet result)
		{
			return result.Tables[0].Rows.Cast<DataRow>().Select(row => (int)row["ID"]).ToArray();
		}

		private static Dictionary<int, int> Hours(DataSet result)
		{
			return result.Tables[0].Rows.Cast<DataRow>().ToDictionary(row => (int)row["Hour"], row => (int)row["Count"]);
		}

		[Fact]
		public void Collect_KeepsRequestsNewestFirstWithinCountAndAge()
		{
			// Requests 1 to 35 arrive a minute apart, and sid and host both follow i % 3, giving
			// three visitors. The newest 30 are kept, and index 0 returns 35 down to 24, the 12
			// rows allowed. The 49-hour-old request below is past the 48 hours kept.
			for (int i = 1; i <= 35; i++)
				Send("/collect/page.aspx", i, i % 3, "s" + i % 5, "192.0.2." + i % 3, Now.AddMinutes(i - 36));
			Send("/collectage/page.aspx", 1, 7, "old", "192.0.2.7", Now.AddHours(-49));
			Send("/collectage/page.aspx", 1, 8, "new", "192.0.2.8", Now.AddMinutes(-1));

			Assert.Equal(30, View.GetRequestCount("/collect/"));
			Assert.Equal(3, View.GetClientCount("/collect/"));
			Assert.Equal(new[] { 35, 34, 33, 32, 31, 30, 29, 28, 27, 26, 25, 24 }, Ids(View.GetRequestsIndex("<root><siteroot>/collect/</siteroot><index>0</index></root>")));
			Assert.Equal(1, View.GetRequestCount("/collectage/"));
			Assert.Equal(1, View.GetClientCount("/collectage/"));
		}

		[Fact]
		public void Hits_LastHourAndPerHourOverTheLastDay()
		{
			DateTime[] times = { Now.AddMinutes(-10), Now.AddMinutes(-20), Now.AddMinutes(-30), Now.AddHours(-3), Now.AddHours(-3.1), Now.AddHours(-30) };
			foreach (DateTime time in times)
				Send("/hits/page.aspx", 1, 1, "s", "192.0.2.1", time);

			Assert.Equal(3, View.GetHitsLastHour("/hits/"));
			// Built from the times rather than written out, since the clock hours they fall in
			// depend on when the test runs.
			Dictionary<int, int> expected = times.Where(t => t > Now.AddDays(-1)).GroupBy(t => t.Hour).ToDictionary(g => g.Key, g => g.Count());
			Assert.Equal(expected, Hours(View.GetHourStats("/hits/")));
		}

		[Fact]
		public void Visitors_LastHourAndDistinctPerHourOverTheLastDay()
		{
			// Sid 5 from two hosts makes two visitors in the last hour; a visitor is the sid and
			// host together.
			var requests = new[] {
				new { Sid = 5, Host = "192.0.2.1", Time = Now.AddMinutes(-30) },
				new { Sid = 5, Host = "192.0.2.1", Time = Now.AddMinutes(-20) },
				new { Sid = 5, Host = "192.0.2.1", Time = Now.AddMinutes(-10) },
				new { Sid = 5, Host = "192.0.2.2", Time = Now.AddMinutes(-15) },
				new { Sid = 6, Host = "192.0.2.3", Time = Now.AddHours(-3) },
				new { Sid = 7, Host = "192.0.2.4", Time = Now.AddHours(-30) } };
			foreach (var r in requests)
				Send("/visitors/page.aspx", 1, r.Sid, "s" + r.Sid, r.Host, r.Time);

			Assert.Equal(2, View.GetClientsLastHour("/visitors/"));
			Dictionary<int, int> expected = requests.Where(r => r.Time > Now.AddDays(-1)).GroupBy(r => r.Time.Hour).ToDictionary(g => g.Key, g => g.Select(r => r.Sid + r.Host).Distinct().Count());
			Assert.Equal(expected, Hours(View.GetClientsPerHour("/visitors/")));
		}

		[Fact]
		public void Counts_RequestsVisitorsAndNextId()
		{
			// Page ids 1, 2, 1, 3 give four requests by two visitors. GetNextId answers 5, one
			// past the four arrival ids rather than past the largest page id, and 1 for an empty
			// site.
			Send("/counts/page.aspx", 1, 1, "a", "192.0.2.1", Now.AddMinutes(-4));
			Send("/counts/page.aspx", 2, 1, "a", "192.0.2.1", Now.AddMinutes(-3));
			Send("/counts/page.aspx", 1, 2, "b", "192.0.2.2", Now.AddMinutes(-2));
			Send("/counts/page.aspx", 3, 2, "b", "192.0.2.2", Now.AddMinutes(-1));

			Assert.Equal(4, View.GetRequestCount("/counts/"));
			Assert.Equal(2, View.GetClientCount("/counts/"));
			Assert.Equal(5, View.GetNextId("/counts/"));
			Assert.Equal(1, View.GetNextId("/countsempty/"));
		}

		[Fact]
		public void LastTenClients_TheNewestTenVisitors()
		{
			// Sids 0 to 11 arrive a minute apart, then sid 0 returns, so the newest ten are 0 and
			// 3 to 11, and sid 0's row holds its latest time.
			for (int sid = 0; sid < 12; sid++)
				Send("/lastten/page.aspx", 1, sid, "s" + sid, "192.0.2.1", Now.AddMinutes(sid - 20));
			Send("/lastten/page.aspx", 2, 0, "s0", "192.0.2.1", Now.AddMinutes(-1));

			DataTable clients = View.LastTenClients("/lastten/").Tables[0];
			Assert.Equal(new[] { 0, 3, 4, 5, 6, 7, 8, 9, 10, 11 }, clients.Rows.Cast<DataRow>().Select(row => (int)row["UserSid"]).OrderBy(sid => sid));
			Assert.Equal(Now.AddMinutes(-1), (DateTime)clients.Select("UserSid = 0")[0]["TimeStamp"]);
		}

		[Fact]
		public void Requests_NewerThanAnIdAndBetweenTwoIds()
		{
			for (int i = 1; i <= 8; i++)
				Send("/ids/page.aspx", i, 1, "s", "192.0.2.1", Now.AddMinutes(i - 10));

			// Index 5 gives the ids above it, while the interval 2 to 4 includes both ends.
			Assert.Equal(new[] { 8, 7, 6 }, Ids(View.GetRequestsIndex("<root><siteroot>/ids/</siteroot><index>5</index></root>")));
			Assert.Equal(new[] { 4, 3, 2 }, Ids(View.GetRequestsIndexInterval("<root><siteroot>/ids/</siteroot><startindex>2</startindex><stopindex>4</stopindex></root>")));
		}

		[Fact]
		public void Requests_NewerThanATimeAndBetweenTwoTimes()
		{
			// Requests 1 to 5 arrive 50 to 10 minutes ago. After 35 minutes ago come 5, 4 and 3,
			// and between 45 and 15 minutes ago come 4, 3 and 2.
			for (int i = 1; i <= 5; i++)
				Send("/times/page.aspx", i, 1, "s", "192.0.2.1", Now.AddMinutes(-10 * (6 - i)));

			Assert.Equal(new[] { 5, 4, 3 }, Ids(View.GetRequestsTimeStamp("<root><siteroot>/times/</siteroot><timestamp>" + Now.AddMinutes(-35).ToString("o") + "</timestamp></root>")));
			Assert.Equal(new[] { 4, 3, 2 }, Ids(View.GetRequestsTimeStampInterval("<root><siteroot>/times/</siteroot><timestampstart>" + Now.AddMinutes(-45).ToString("o") + "</timestampstart><timestampstop>" + Now.AddMinutes(-15).ToString("o") + "</timestampstop></root>")));
		}

		[Fact]
		public void HighWay_RoutesWithinASessionMostUsedFirstAndCached()
		{
			// A walks 1, 2, 3 and B walks 1, 2, ten seconds a step, giving 1>2 twice and 2>3 once.
			// C's steps are five minutes apart and D's lie past the 24-hour window, and neither
			// route is expected.
			DateTime a = Now.AddMinutes(-5), b = Now.AddMinutes(-10), d = Now.AddHours(-30);
			Send("/highway/page.aspx", 1, 1, "A", "192.0.2.1", a);
			Send("/highway/page.aspx", 2, 1, "A", "192.0.2.1", a.AddSeconds(10));
			Send("/highway/page.aspx", 3, 1, "A", "192.0.2.1", a.AddSeconds(20));
			Send("/highway/page.aspx", 1, 2, "B", "192.0.2.2", b);
			Send("/highway/page.aspx", 2, 2, "B", "192.0.2.2", b.AddSeconds(10));
			Send("/highway/page.aspx", 20, 3, "C", "192.0.2.3", Now.AddMinutes(-20));
			Send("/highway/page.aspx", 21, 3, "C", "192.0.2.3", Now.AddMinutes(-15));
			Send("/highway/page.aspx", 5, 4, "D", "192.0.2.4", d);
			Send("/highway/page.aspx", 6, 4, "D", "192.0.2.4", d.AddSeconds(10));

			string[] expected = { "1>2:2", "2>3:1" };
			Assert.Equal(expected, Routes(View.GetHighWay("/highway/")));

			// E's new route 7>8 must not change the second answer, which is expected to come from
			// cache.
			Send("/highway/page.aspx", 7, 5, "E", "192.0.2.5", Now.AddMinutes(-2));
			Send("/highway/page.aspx", 8, 5, "E", "192.0.2.5", Now.AddMinutes(-2).AddSeconds(5));
			Assert.Equal(expected, Routes(View.GetHighWay("/highway/")));
		}

		internal static string[] Routes(DataSet result)
		{
			return result.Tables[0].Rows.Cast<DataRow>().Select(row => row["From"] + ">" + row["To"] + ":" + row["count"]).ToArray();
		}

		[Fact]
		public void IpAdresses_TheVisitorsAddresses()
		{
			Send("/ips/page.aspx", 1, 1, "a", "192.0.2.1", Now.AddMinutes(-4));
			Send("/ips/page.aspx", 1, 2, "b", "192.0.2.2", Now.AddMinutes(-3));
			Send("/ips/page.aspx", 2, 1, "a", "192.0.2.1", Now.AddMinutes(-2));
			Send("/ipsother/page.aspx", 1, 3, "c", "192.0.2.3", Now.AddMinutes(-1));

			Assert.Equal(new[] { "192.0.2.1", "192.0.2.2" }, View.GetIpAdresses("/ips/").OrderBy(ip => ip));
		}

		[Fact]
		public void MaxRowCount_CapsTheRowsOfAQuery()
		{
			for (int i = 1; i <= 20; i++)
				Send("/rowcap/page.aspx", i, 1, "s", "192.0.2.1", Now.AddMinutes(i - 30));

			Assert.Equal(20, View.GetRequestCount("/rowcap/"));
			Assert.Equal(12, View.GetRequestsIndex("<root><siteroot>/rowcap/</siteroot><index>0</index></root>").Tables[0].Rows.Count);
		}

		[Fact]
		public void SoapView_AnswersForTheConfiguredAnalyzer()
		{
			// Arrival ids are 1 to 4 though page ids are 20, 21, 1, 2, so index 2 returns 4 and 3.
			// As in the highway test, only the steps seconds apart form a route.
			Send("/soap/page.aspx", 20, 2, "b", "192.0.2.2", Now.AddMinutes(-20));
			Send("/soap/page.aspx", 21, 2, "b", "192.0.2.2", Now.AddMinutes(-15));
			Send("/soap/page.aspx", 1, 1, "a", "192.0.2.1", Now.AddMinutes(-5));
			Send("/soap/page.aspx", 2, 1, "a", "192.0.2.1", Now.AddMinutes(-5).AddSeconds(30));

			// Expected to share the analyzer Host created, which Initialize also gave to the SOAP
			// view it made.
			EPiTraceAnalyzerView soap = new EPiTraceAnalyzerView();
			Assert.Same(Host.Analyzer, soap.Analyzer);
			Assert.Equal(4, soap.GetHitsLastHour("/soap/"));
			Assert.Equal(2, soap.GetClientCount("/soap/"));
			Assert.Equal(new[] { 4, 3 }, Ids(soap.GetRequestsIndex("<root><siteroot>/soap/</siteroot><index>2</index></root>")));
			Assert.Equal(new[] { "1>2:1" }, Routes(soap.GetHighWay("/soap/")));
		}

		[Fact]
		public void WriteToLog_AppendsToInfoLogUnderTheProgramFolder()
		{
			// A fresh GUID keeps an earlier run's log from satisfying the check.
			string entry = Guid.NewGuid().ToString();
			SiteValueHolder.WriteToLog(entry);

			string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EPiTrace", "temp", "info.log"));
			Assert.Contains(entry, log);
		}
	}
}
