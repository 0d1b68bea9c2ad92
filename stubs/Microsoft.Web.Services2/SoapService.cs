// Stand-in for WSE 2.0 (Microsoft.Web.Services2): the base class and attributes of a SOAP service.
// It carries no soap.tcp transport: a view derived from SoapService is called in process.
using System;

namespace Microsoft.Web.Services2
{
	public class SoapService
	{
	}

	/// <summary>
	/// The actor URI that a SOAP service answers to
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class SoapActorAttribute : Attribute
	{
		private string _actor;

		public SoapActorAttribute(string actor)
		{
			_actor = actor;
		}

		public string Actor
		{
			get { return _actor; }
		}
	}

	/// <summary>
	/// The SOAP action that a method of a SOAP service answers to
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class SoapMethodAttribute : Attribute
	{
		private string _action;

		public SoapMethodAttribute(string action)
		{
			_action = action;
		}

		public string Action
		{
			get { return _action; }
		}
	}
}
