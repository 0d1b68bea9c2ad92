/*
 * Turns pipe-separated log messages into request and client records. PageId, UserSid and Session
 * come from fields 2, 3 and 4, and the host comes from the field at SiteValueHolder.REMOTE_HOST.
 */
using System;
using EPiServer.Log.Core;
using System.Globalization;

namespace EPiTrace.Analyzer
{
	public class Request
	{

		public int UserSid;
		public int PageId;
		public int ID;
		public DateTime TimeStamp;
		public string RemoteHost;
		public string Session;

		/// <summary>
		/// Throws if the message has too few fields or non-numeric IDs. The ID comes from the
		/// caller, not from the message.
		/// </summary>
		public Request(IMessage msg, int id)
		{
			string[] message = msg.Msg.Split('|');
			this.ID = id;
            this.UserSid = Convert.ToInt32(message[3], CultureInfo.InvariantCulture);
			this.Session = message[4];
			this.TimeStamp = msg.Time;
			// int.Parse uses the current culture, unlike the invariant conversion used for
			// UserSid.
			this.PageId = int.Parse(message[2]);
			this.RemoteHost = message[SiteValueHolder.REMOTE_HOST];
		}
	}

    class User
    {
        internal int UserSid;
        internal string RemoteHost;

        internal User(IMessage msg)
        {
            string[] message = msg.Msg.Split('|');
            this.UserSid = Convert.ToInt32(message[3], CultureInfo.InvariantCulture);
            this.RemoteHost = message[SiteValueHolder.REMOTE_HOST];
        }

        internal User(int userSid, string remoteHost)
        {
            this.UserSid = userSid;
            this.RemoteHost = remoteHost;
        }


        /// <summary>
        /// Clients are equal when both UserSid and RemoteHost match, which lets User serve as a
        /// Hashtable key.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is User))
                return false;

            User other = (User)obj;
            if (other.RemoteHost != this.RemoteHost || other.UserSid != this.UserSid)
                return false;
            
            return true;

        }

        public override int GetHashCode()
        {
            // A null RemoteHost makes this throw.
            return RemoteHost.GetHashCode() + UserSid;
        }


    }
}
