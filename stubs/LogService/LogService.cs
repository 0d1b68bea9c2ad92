// Stand-in for the EPiServer Log Service, the host program that loads this analyzer plug-in. It does the Log
// Service's part and no more: reads the configuration file named on its command line, creates the analyzer class
// that it names and calls its Initialize with the analyzer's node, then hands every log message that arrives as a
// UDP datagram on the configured loopback port (as log4net's UdpAppender sends them) to the analyzer's receiving
// method, until it is stopped.
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Xml;
using EPiServer.Log.Core;
using log4net;
using log4net.Config;

namespace LogService
{
	/// <summary>
	/// A log message: the datagram's text and when it arrived
	/// </summary>
	public class LogMessage : IMessage
	{
		private string _msg;
		private DateTime _time;

		public LogMessage(string msg, DateTime time)
		{
			_msg = msg;
			_time = time;
		}

		public string Msg
		{
			get { return _msg; }
		}

		public DateTime Time
		{
			get { return _time; }
		}
	}

	/// <summary>
	/// The analyzer that an &lt;analyzer type="..." method="..."&gt; node names, created and initialized
	/// </summary>
	public class AnalyzerHost
	{
		private AnalyzerBase _analyzer;
		private MethodInfo _receive;

		public AnalyzerHost(XmlNode node)
		{
			Type type = Type.GetType(node.Attributes["type"].Value, true);
			_analyzer = (AnalyzerBase)Activator.CreateInstance(type);
			_analyzer.Initialize(node);
			_receive = type.GetMethod(node.Attributes["method"].Value, new Type[] { typeof(IMessage) });
		}

		public AnalyzerBase Analyzer
		{
			get { return _analyzer; }
		}

		public void Receive(IMessage msg)
		{
			_receive.Invoke(_analyzer, new object[] { msg });
		}
	}

	public class Program
	{
		private static ILog _log = LogManager.GetLogger(typeof(Program));

		public static void Main(string[] args)
		{
			BasicConfigurator.Configure();
			XmlDocument config = new XmlDocument();
			config.Load(args[0]);
			XmlNode service = config.SelectSingleNode("/logService");
			AnalyzerHost host = new AnalyzerHost(service.SelectSingleNode("analyzer"));

			UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(service.Attributes["port"].Value)));
			_log.Info("Receiving log messages on " + udp.Client.LocalEndPoint);
			while (true)
			{
				IPEndPoint sender = null;
				byte[] datagram = udp.Receive(ref sender);
				try
				{
					host.Receive(new LogMessage(Encoding.UTF8.GetString(datagram), DateTime.Now));
				}
				catch (Exception ex)
				{
					_log.Error("The analyzer could not take the message", ex);
				}
			}
		}
	}
}
