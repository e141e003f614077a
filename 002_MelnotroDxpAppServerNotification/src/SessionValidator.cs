using System;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;

namespace Melnotro.DxpAppServer.NotificationsCommon
{
	/// <summary>
	/// Holds one system session for the whole process and hands it out to callers, logging in again
	/// only when the current one no longer validates.
	/// </summary>
	public static class SessionValidator
	{
		/// <summary>
		/// validate session and refresh if needed
		/// </summary>
		public static string GetSessionId()
		{
			// The lock lets one caller at a time validate or replace the shared session, so
			// parallel callers do not each log in.
			lock (Padlock)
			{
				var client = new IDSClient(AppsServerConfigWrapper.Instance.IndetityServiceUrl);
				if (!String.IsNullOrEmpty(sessionId))
				{
					// An unknown session (null) or any exception from validation counts as an
					// expired session. Errors thrown by the new login are not caught and reach the
					// caller.
					try
					{
						if (client.ValidateSession(sessionId, "") != null)
							return sessionId;
					}
					catch (Exception)
					{
						return TryGetSessionId(client);
					}
				}
				return TryGetSessionId(client);
			}
		}

		private static string sessionId;

		private static string TryGetSessionId(IDSClient client)
		{
			var result = client.Login(
				AppsServerConfigWrapper.Instance.SystemUserName,
				AppsServerConfigWrapper.Instance.SystemUserPassword,
				"localhost",
				true);
			// Caches the new id for later calls. It is only written while the lock is held.
			return sessionId = result.SessionId;
		}

		private static readonly object Padlock = new object();
	}
}
