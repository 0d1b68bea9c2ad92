// Stand-in for EPiServer.Log.Core (the EPiServer Log Service's core library): an error in the Log Service or its configuration.
using System;

namespace EPiServer.Log.Core
{
	public class LogServiceException : Exception
	{
		public LogServiceException(string message) : base(message)
		{
		}
	}
}
