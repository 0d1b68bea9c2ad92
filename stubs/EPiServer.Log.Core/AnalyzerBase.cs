// Stand-in for EPiServer.Log.Core (the EPiServer Log Service's core library): the base class of every analyzer
// that the Log Service loads. Initialize reads the analyzer's settings from its configuration node and creates
// the views that the Log Service publishes itself (every protocol but tcp/binary, which AnalyzerBaseEx publishes).
using System;
using System.Globalization;
using System.Xml;
using log4net;

namespace EPiServer.Log.Core
{
	public abstract class AnalyzerBase
	{
		private AnalyzerConfig _config;

		protected ILog Log
		{
			get { return LogManager.GetLogger(GetType()); }
		}

		protected AnalyzerConfig Config
		{
			get { return _config; }
		}

		public virtual void Initialize(XmlNode node)
		{
			_config = new AnalyzerConfig(node);
			foreach (XmlNode viewNode in node.SelectNodes("view"))
			{
				if (viewNode.Attributes["protocol"].Value.ToLower().Equals("tcp/binary"))
					continue;
				IAnalyzerView view = (IAnalyzerView)Activator.CreateInstance(Type.GetType(viewNode.Attributes["type"].Value, true));
				view.Analyzer = this;
			}
		}
	}

	/// <summary>
	/// The settings of an analyzer: &lt;setting name="..." value="..." /&gt; under its node
	/// </summary>
	public class AnalyzerConfig
	{
		private XmlNode _node;

		public AnalyzerConfig(XmlNode node)
		{
			_node = node;
		}

		/// <summary>
		/// The setting as a number, 0 where it is absent
		/// </summary>
		public int GetInt(string name)
		{
			XmlAttribute value = (XmlAttribute)_node.SelectSingleNode("setting[@name='" + name + "']/@value");
			return value == null ? 0 : int.Parse(value.Value, CultureInfo.InvariantCulture);
		}
	}
}
