/*
 * Checks the rules beneath the jobs. MaxList is built and filled by hand, while site matching and
 * malformed queries go through the shared analyzer and binary view. MaxList's constructor takes a
 * count limit and then an age limit in hours, as the two limited cases show.
 */
using System;
using System.Collections.Generic;
using EPiTrace.Analyzer;
using Xunit;
using static EPiTrace.Tests.Shared;

namespace EPiTrace.Tests
{
	/// <summary>
	/// The rules that the jobs rest on
	/// </summary>
	public class RuleTests
	{
		/// <summary>
		/// Enumerates in list order, so the assertions check newest-first ordering.
		/// </summary>
		private static string[] Items(MaxList list)
		{
			List<string> items = new List<string>();
			foreach (TimeItem item in list)
				items.Add((string)item.Item);
			return items.ToArray();
		}

		[Fact]
		public void MaxList_KeepsNewestFirstAndMovesAReturningItemToTheFront()
		{
			DateTime now = DateTime.Now;
			MaxList list = new MaxList(MaxList.Max, MaxList.Max);
			list.Add(new TimeItem(now.AddMinutes(-2), "b")).Add(new TimeItem(now.AddMinutes(-3), "c")).Add(new TimeItem(now.AddMinutes(-1), "a"));
			Assert.Equal(new[] { "a", "b", "c" }, Items(list));

			// Re-adding c with a newer time moves it to the front instead of adding a fourth item.
			list.Add(new TimeItem(now, "c"));
			Assert.Equal(new[] { "c", "a", "b" }, Items(list));
			Assert.Equal(3, list.Count);
		}

		[Fact]
		public void MaxList_DropsTheOldestBeyondTheCountAndTheAge()
		{
			DateTime now = DateTime.Now;
			MaxList byCount = new MaxList(2, MaxList.Max);
			byCount.Add(new TimeItem(now.AddMinutes(-1), "a")).Add(new TimeItem(now.AddMinutes(-3), "c")).Add(new TimeItem(now.AddMinutes(-2), "b"));
			Assert.Equal(new[] { "a", "b" }, Items(byCount));

			// An age limit of one hour drops the item that is 61 minutes old.
			MaxList byAge = new MaxList(MaxList.Max, 1);
			byAge.Add(new TimeItem(now.AddMinutes(-61), "old")).Add(new TimeItem(now.AddMinutes(-59), "new"));
			Assert.Equal(new[] { "new" }, Items(byAge));
			Assert.Equal(1, byAge.Count);
		}

		[Fact]
		public void Site_IsTheFirstSegmentOfTheRootWithOrWithoutItsSlashes()
		{
			// Paths with and without the leading slash both count under /segment, while /segments
			// does not.
			Send("/segment/a.aspx", 1, 1, "a", "192.0.2.1", DateTime.Now.AddMinutes(-2));
			Send("segment/b.aspx", 2, 1, "a", "192.0.2.1", DateTime.Now.AddMinutes(-1));
			Send("/segments/c.aspx", 3, 1, "a", "192.0.2.1", DateTime.Now);

			Assert.Equal(2, View.GetRequestCount("/segment"));
		}

		[Fact]
		public void MalformedQuery_IsAnsweredWithAnEmptyTable()
		{
			Send("/malformed/a.aspx", 1, 1, "a", "192.0.2.1", DateTime.Now);

			// A query missing its index, or one with an unparseable timestamp, gives an empty
			// table.
			Assert.Empty(View.GetRequestsIndex("<root><siteroot>/malformed/</siteroot>").Tables[0].Rows);
			Assert.Empty(View.GetRequestsTimeStamp("<root><siteroot>/malformed/</siteroot><timestamp>yesterday</timestamp></root>").Tables[0].Rows);
		}
	}
}
