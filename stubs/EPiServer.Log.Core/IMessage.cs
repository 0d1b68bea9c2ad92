// Stand-in for EPiServer.Log.Core (the EPiServer Log Service's core library): a log message as the Log Service hands it to an analyzer.
using System;

namespace EPiServer.Log.Core
{
	public interface IMessage
	{
		/// <summary>The message text</summary>
		string Msg { get; }

		/// <summary>When the message was received</summary>
		DateTime Time { get; }
	}
}
