/*
 * Runs the Log Service as a separate mono process on the shipped configuration and waits until its
 * binary view answers. It then sends rows as UDP datagrams and polls the view until they are
 * counted. Await retries each query, because the service starts and handles datagrams on its own
 * schedule.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EPiTrace.Analyzer;
using Xunit;

namespace EPiTrace.Tests
{
	public class StartTests
	{
		/// <summary>
		/// Polls until the answer comes, for about twenty seconds at most
		/// </summary>
		private static int Await(Func<int> query, int expected)
		{
			// Stays -1 if no query ever succeeds, so a failed wait shows as a mismatch.
			int answer = -1;
			for (int i = 0; i < 200 && answer != expected; i++)
			{
				try
				{
					answer = query();
				}
				catch (Exception)
				{
				}
				if (answer != expected)
					Thread.Sleep(100);
			}
			return answer;
		}

		[Fact]
		public void LogService_LoadsTheShippedConfigurationAndPublishesTheBinaryView()
		{
			Assert.NotNull(Shared.View); // the client side of the tcp channel is this process's
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			Process service = Process.Start(new ProcessStartInfo("mono", "LogService.exe EPiTrace.config") { WorkingDirectory = folder, UseShellExecute = false });
			try
			{
				EPiTraceBinaryAnalyzerView view = (EPiTraceBinaryAnalyzerView)Activator.GetObject(typeof(EPiTraceBinaryAnalyzerView), "tcp://localhost:7072/EPiTraceBinaryAnalyzerView.rem");
				// Next id 1 shows that the service is up and that /start/ is still empty.
				Assert.Equal(1, Await(() => view.GetNextId("/start/"), 1));

				using (UdpClient udp = new UdpClient())
				{
					foreach (string row in new[] { Shared.Row("/start/a.aspx", 1, 1, "a", "192.0.2.1"), Shared.Row("/start/b.aspx", 2, 2, "b", "192.0.2.2"), Shared.Row("/startother/a.aspx", 1, 3, "c", "192.0.2.3") })
					{
						byte[] datagram = Encoding.UTF8.GetBytes(row);
						// The service stamps each message with its arrival time, not the row's own
						// time.
						udp.Send(datagram, datagram.Length, "localhost", 7071);
					}
				}
				Assert.Equal(2, Await(() => view.GetRequestCount("/start/"), 2));
				Assert.Equal(2, view.GetClientCount("/start/"));
				Assert.Equal(1, view.GetRequestCount("/startother/"));
			}
			finally
			{
				// The service loops forever, so it is killed even when an assertion fails.
				service.Kill();
			}
		}
	}
}
