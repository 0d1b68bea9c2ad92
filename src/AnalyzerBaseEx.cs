/*
 * Extends the base analyzer so its configuration node can declare view child elements, each
 * exposed over .NET Remoting on its own TCP channel. Initialize runs the base setup first, then
 * creates one view per "view" child. A failure is logged rather than propagated, so one bad view
 * does not stop the others. CreateView accepts only "tcp/binary", needs a port and a type, and
 * derives an object URI when none is given. It hands this analyzer to the view type's static
 * AnalyzerEx property, then registers that type as a singleton well-known service.
 */
using System;
using System.Xml;
using EPiServer.Log.Core;

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Reflection;


namespace EPiServer.Log.Core
{
	public class AnalyzerBaseEx : AnalyzerBase
	{
		public AnalyzerBaseEx()
		{
		}

		public override void Initialize (XmlNode node)
		{
			base.Initialize (node);
			
			foreach (XmlNode viewNode in node.ChildNodes) 
			{
				if (viewNode.LocalName.Equals ("view"))
				{
					try
					{
						// A missing attribute arrives as null. A missing protocol makes CreateView
						// throw, which is logged below.
						CreateView (viewNode.Attributes["type"], viewNode.Attributes["protocol"], viewNode.Attributes["port"], viewNode.Attributes["objectUri"]);
					}
					catch (Exception ex)
					{
						Log.Error ("11.9.3 Configuration error - can't create view for the analyzer", ex);
					}
					catch 
					{
						Log.Error ("11.9.3 Configuration error - can't create view for the analyzer");
					}
				}
			}
		}
		private void CreateView (XmlAttribute typeAttribute, XmlAttribute protocolAttribute, XmlAttribute portAttribute, XmlAttribute objectUriAttribute)
		{
			//Only support tcp/binary
			if (!protocolAttribute.Value.ToLower ().Equals ("tcp/binary") )
			{
				return;
			}
			//Port attribute must exist
			if (portAttribute == null || portAttribute.Value.Length == 0)
			{
				//Log an error, but don't throw an exception
				Log.Warn ("11.9.2 port must be given (as number) for tcp/binary protocol");
				return;
			}
			//Type attribute must exist
			if (typeAttribute == null || typeAttribute.Value.Length == 0)
			{
				throw new LogServiceException ("The Type attribute for the view node has to be set to a valid class");
			}

			string objectUri;
			if ( objectUriAttribute == null || objectUriAttribute.Value.Length == 0) // Not Given
			{
				// With "A.B.MyView, MyAsm", the last part of the type name gives "MyView.rem".
				string[] typeName = typeAttribute.Value.Split (',')[0].Split ('.');
				objectUri = typeName[typeName.Length - 1] + ".rem";
			}
			else // given
			{
				objectUri = objectUriAttribute.Value;
			}
			
			// This channel is used only for new connection from the viewer 
			TcpChannel viewChannel = new TcpChannel (int.Parse(portAttribute.Value));

			// Register view channel
			ChannelServices.RegisterChannel(viewChannel);
			
			//Create new view class
			Type t = Type.GetType(typeAttribute.Value);
			
			PropertyInfo pi = t.GetProperty("AnalyzerEx", BindingFlags.Static | BindingFlags.Public);
			if(pi == null)
			{
				Log.Warn ("11.9.2 View class used with TCP/BINARY must have property AnalyzerEx");
				return;
			}
			//else
			pi.SetValue(null, this, null);
				
			// Singleton mode means one instance of the type serves all remote calls.
			RemotingConfiguration.RegisterWellKnownServiceType(t, objectUri, WellKnownObjectMode.Singleton);
		}

	}
}
