/*
 * Builds the database-dependent pieces used by the notification code and the HTML links placed in
 * notification messages. Contexts and connections come from the configured connection factory, and
 * the insert SQL and parameter objects are chosen from the configured DbType (Firebird, Postgres
 * or Oracle), so placeholders in the SQL must be bound with parameters from GetDbParameter for the
 * same database. Event types are resolved from GUID strings against EventTypeCommon. Each link
 * helper pairs a raw Url method with a Link method that wraps the URL in an HTML anchor.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Net;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using Melnotro.NetConfiguration.Classes;
using FirebirdSql.Data.FirebirdClient;
using Newtonsoft.Json;
using Npgsql;
using Oracle.DataAccess.Client;

namespace Melnotro.DxpAppServer.NotificationsCommon
{
	public static class NotificationsCommonUtils
	{
		/// <returns>db context with connection for current config db type</returns>
		public static T GetDataContext<T>() where T : BaseDbContext
		{
			// T needs a public constructor that accepts the connection; otherwise
			// Activator.CreateInstance throws at run time instead of at compile time.
			return (T)Activator.CreateInstance(typeof(T), AppsServerConfigWrapper.Instance.CreateConnection(true));
		}

		public static T GetDataContext<T>(DbConnection connection) where T : BaseDbContext
		{
			return (T)Activator.CreateInstance(typeof(T), connection);
		}

		/// <returns>created db connection for current config db type</returns>
		public static DbConnection GetConnection()
		{
			return AppsServerConfigWrapper.Instance.CreateConnection(true);
		}

		public static EventTypeCommon GetEventTypeByGuid(string guid)
		{
			// With no match, FirstOrDefault returns default(EventTypeCommon), which is Root, so an
			// unknown or null GUID looks the same as a real Root match. The comparison uses ==, so
			// case must match exactly.
			var eventType = Enum.GetValues(typeof(EventTypeCommon)).Cast<EventTypeCommon>()
				.FirstOrDefault(v => v.GetGuid() == guid);
			return eventType;
		}

		/// <summary>
		/// insert notifications for all our follower on the object or his parent
		/// </summary>
		public static string GetInsertIntoNotificationsSql()
		{
			// Each NTF_FOLLOW row whose OBJECTGUID equals the object or its parent yields one
			// inserted row; a user following both gets two. EMAILSENT is 0 when mail is enabled
			// and 1 when it is disabled, so with mail off the rows start out marked as sent.
			switch (AppsServerConfigWrapper.Instance.DbType)
			{
				case DatabaseType.Firebird:
				case DatabaseType.Postgres:
					// Firebird and Postgres share this text with @-prefixed placeholders; the
					// values are bound by name through GetDbParameter.
					return String.Format(
						@"INSERT INTO NTF_NOTIFICATIONS (GUID, USERGUID, MESSAGEGUID, EMAILSENT)
                            SELECT uuid_to_char(gen_uuid()), F.USERGUID, @messageGuid, {0} 
                            FROM NTF_FOLLOW F
                            WHERE F.OBJECTGUID IN (@objectGuid, @parentObjectGuid)",
						AppsServerConfigWrapper.Instance.SendMailEnabled ? 0 : 1);
				case DatabaseType.Oracle:
					// sys_guid() gives 32 hex characters; the regex splits them 8-4-4-4-12 and
					// joins the groups with dashes to get the usual GUID form. Tables are
					// qualified with the configured DbUserName as schema, and the placeholders use
					// the colon prefix.
					return String.Format(
						@"INSERT INTO {1}.NTF_NOTIFICATIONS (GUID, USERGUID, MESSAGEGUID, EMAILSENT)
                            SELECT REGEXP_REPLACE ( sys_guid() , '(........)(....)(....)(....)(............)' , '\1-\2-\3-\4-\5'), F.USERGUID, :messageGuid, {0} 
                            FROM {1}.NTF_FOLLOW F 
                            WHERE F.OBJECTGUID IN (:objectGuid, :parentObjectGuid)",
						AppsServerConfigWrapper.Instance.SendMailEnabled ? 0 : 1,
						AppsServerConfigWrapper.Instance.DbUserName);
				default:
					// Any other configured DbType fails here and in GetDbParameter with the same
					// message.
					throw new Exception(String.Format("Unknown database type '{0}' in config file",
						AppsServerConfigWrapper.Instance.DbType));
			}
		}

		/// <summary>
		/// create db parameter with needed provider for current config db type
		/// </summary>
		public static DbParameter GetDbParameter(string name, string value)
		{
			// The name must match a placeholder in the SQL built for the same DbType.
			switch (AppsServerConfigWrapper.Instance.DbType)
			{
				case DatabaseType.Firebird:
					return new FbParameter(name, value);
				case DatabaseType.Oracle:
					return new OracleParameter(name, value);
				case DatabaseType.Postgres:
					return new NpgsqlParameter(name, value);
				default:
					throw new Exception(String.Format("Unknown database type '{0}' in config file",
						AppsServerConfigWrapper.Instance.DbType));
			}
		}

		public static string SerializeObject(object obj)
		{
			return JsonConvert.SerializeObject(obj);
		}

		public static string GetItemWebUrl(string domain, string itemGuid)
		{
			return String.Format(@"http://{0}/vaultexplorer/explorer#Item/{1}/Full", domain, itemGuid);
		}

		public static string GetItemWebLink(string domain, string itemGuid, string caption)
		{
			// Both the URL and the caption are HTML-encoded, so a caption "A<B" is rendered as
			// "A&lt;B". The domain and GUID go into the URL as given.
			return String.Format("<a href='{0}'>{1}</a>",
				WebUtility.HtmlEncode(GetItemWebUrl(domain, itemGuid)), WebUtility.HtmlEncode(caption));
		}

		public static string GetRevisionWebUrl(string domain, string revisionGuid)
		{
			return String.Format(@"http://{0}/vaultexplorer/explorer#Revision/{1}/Full", domain, revisionGuid);
		}

		public static string GetRevisionWebLink(string domain, string revisionGuid, string caption)
		{
			return String.Format("<a href='{0}'>{1}</a>",
				WebUtility.HtmlEncode(GetRevisionWebUrl(domain, revisionGuid)), WebUtility.HtmlEncode(caption));
		}

		public static string GetRevisionDxpUrl(string domain, string revisionGuid)
		{
			return String.Format(@"http://{0}/vaultexplorer/explorer/OpenDxpLink/{1}", domain, revisionGuid);
		}

		public static string GetRevisionDxpLink(string domain, string revisionGuid, string caption)
		{
			// The Dxp links add target='_blank' so they open in a new window or tab; the Web links
			// do not.
			return String.Format("<a href='{0}' target='_blank'>{1}</a>",
				WebUtility.HtmlEncode(GetRevisionDxpUrl(domain, revisionGuid)), WebUtility.HtmlEncode(caption));
		}

		public static string GetProjectDxpUrl(string domain, string projectGuid)
		{
			return String.Format(@"http://{0}/projectsmanagement/Projects/OpenDxpLink/{1}", domain, projectGuid);
		}

		public static string GetProjectDxpLink(string domain, string projectGuid, string caption)
		{
			return String.Format("<a href='{0}' target='_blank'>{1}</a>",
				WebUtility.HtmlEncode(GetProjectDxpUrl(domain, projectGuid)), WebUtility.HtmlEncode(caption));
		}

		public static string GetProjectWebUrl(string domain, string projectGuid)
		{
			return String.Format(@"http://{0}/projectsmanagement/Projects/Details/{1}", domain, projectGuid);
		}

		public static string GetProjectWebLink(string domain, string projectGuid, string caption)
		{
			return String.Format("<a href='{0}'>{1}</a>",
				WebUtility.HtmlEncode(GetProjectWebUrl(domain, projectGuid)), WebUtility.HtmlEncode(caption));
		}
	}
}
