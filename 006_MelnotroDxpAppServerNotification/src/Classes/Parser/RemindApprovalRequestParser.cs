/*
 * Builds a reminder notification for a lifecycle approval task and then writes one notification
 * row per recipient. GetNotificationParams reads the task, author and note from the incoming JSON,
 * resolves the author's name, fetches the task from the tasks service and keeps it in a field,
 * then serializes a parameter dictionary, enriched with item revision data, as the message text.
 * SendNotifications reads that stored task's assignee users and groups to build one INSERT ...
 * SELECT, so it depends on GetNotificationParams having run first on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.NetConfiguration.Classes;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    public class RemindApprovalRequestParser : IParsingStrategy
    {
        /// <summary>
        /// Set by TryFillParamByTask and read by SendNotifications; this is the only state carried
        /// between the two calls.
        /// </summary>
        private Sdk.DxpAppServer.TasksServiceProxy.TaskLifecycleRequestExt task;
        private IPluginParameters pluginParameters;

        public NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, IPluginParameters pluginParameters)
        {
            this.pluginParameters = pluginParameters;
            // MessageText starts as the creator's note; TryFillParamByTask later replaces it with
            // the serialized dictionary, which keeps the note under CreatorNote.
            var notifParams = new NotificationParams()
            {
                ObjectGuid = contentJson.TaskGuid.Value,
                AuthorGuid = contentJson.CreatedByGuid.Value,
                CreatedAt = DateTime.UtcNow,
                EventKind = (int)EventTypeCommon.LifecycleApprovalRequestRemind,
                SpaceGuid = pluginParameters.Space,
                MessageText = contentJson.Message.Value
            };

            // If no user is found, AuthorUserName stays unset and goes as-is into CreatedByName.
            var user = repository.GetUserById(notifParams.AuthorGuid);
            if (user != null)
            {
                notifParams.AuthorUserName = user.UserName;
            }

            return TryFillParamByTask(notifParams) ? notifParams : null;
        }

        public void SendNotifications(DataContext context, string messageGuid, string objectGuid, string parentObjectGuid)
        {
            var assignee = task.Assignee;
            // The placeholder literal keeps the IN list non-empty when there are no assigned
            // users.
            string userGuids = "''";
            if (assignee.Users != null && assignee.Users.Any())
            {
                // For example, users with Guids A1 and O'B become 'A1','O''B', which are spliced
                // directly into the IN clause.
                userGuids = string.Join(",", assignee.Users.Select(m => string.Format("'{0}'", EscapeSql(m.Guid))));
            }

            string groupGuids = "''";
            if (assignee.Groups != null && assignee.Groups.Any())
            {
                groupGuids = string.Join(",", assignee.Groups.Select(m => string.Format("'{0}'", EscapeSql(m.Guid))));
            }

            // Recipients are the direct users plus active members of the assigned groups;
            // selecting from IDS_USER yields each matching user once, even if they qualify both
            // ways.
            string sql = GetInsertIntoNotificationsSqlForRemind(messageGuid, userGuids, groupGuids);
            context.Database.ExecuteSqlCommand(sql);
        }

        private static string EscapeSql(object value)
        {
            // Doubling single quotes keeps the value inside a SQL string literal; a null value
            // converts to an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }

        private string GetInsertIntoNotificationsSqlForRemind(string messageGuid, string userGuids, string groupGuids)
        {
	        // Firebird and Postgres share one statement, Oracle has its own; any other configured
	        // type throws before anything is written.
	        switch(AppsServerConfigWrapper.Instance.DbType){
                case NetConfiguration.Classes.DatabaseType.Firebird:
                case NetConfiguration.Classes.DatabaseType.Postgres:
                    // EMAILSENT is 0 when mail sending is enabled and 1 when it is disabled.
                    return string.Format(@"INSERT INTO NTF_NOTIFICATIONS (GUID, USERGUID, MESSAGEGUID, EMAILSENT)
                        SELECT uuid_to_char(gen_uuid()), U.GUID, '{0}', {3} 
                        FROM IDS_USER U 
                        WHERE U.GUID IN ({1}) OR U.GUID IN (SELECT GM.USERGUID FROM IDS_GROUPMEMBERSHIP GM WHERE GM.ACTIVE = 1 AND GM.GROUPGUID IN ({2}))",
                        EscapeSql(messageGuid), userGuids, groupGuids, AppsServerConfigWrapper.Instance.SendMailEnabled ? 0 : 1);
                case NetConfiguration.Classes.DatabaseType.Oracle:
                    // Oracle tables are qualified with the configured database user name as
                    // schema, and sys_guid's hex output is reformatted by the regex into
                    // 8-4-4-4-12 hyphenated form.
                    return string.Format(@"INSERT INTO {4}.NTF_NOTIFICATIONS (GUID, USERGUID, MESSAGEGUID, EMAILSENT)
                        SELECT REGEXP_REPLACE ( sys_guid() , '(........)(....)(....)(....)(............)' , '\1-\2-\3-\4-\5'), U.GUID, '{0}', {3} 
                        FROM {4}.IDS_USER U 
                        WHERE U.GUID IN ({1}) OR U.GUID IN (SELECT GM.USERGUID FROM {4}.IDS_GROUPMEMBERSHIP GM WHERE GM.ACTIVE = 1 AND GM.GROUPGUID IN ({2}))", 
                        EscapeSql(messageGuid), userGuids, groupGuids, AppsServerConfigWrapper.Instance.SendMailEnabled ? 0 : 1, AppsServerConfigWrapper.Instance.DbUserName);
	            default:
	                throw new Exception(string.Format("Unknown database type '{0}' in config file", AppsServerConfigWrapper.Instance.DbType));
	        }
        }

        private bool TryFillParamByTask(NotificationParams notifParams)
        {
            // The client carries the current session id, so the task lookup runs under that
            // session.
            var tasksClient = new Sdk.DxpAppServer.TasksClient(AppsServerConfigWrapper.Instance.TasksServiceUrl) { SessionId = SessionValidator.GetSessionId() };
            var t = tasksClient.GetTaskByGuid(notifParams.ObjectGuid);
            if (t == null)
            {
                throw new Exception("Task not found");
            }

            task = t as Sdk.DxpAppServer.TasksServiceProxy.TaskLifecycleRequestExt;
            notifParams.TargetObjectGuid = task.ObjectGuid;
            notifParams.ObjectName = task.ObjectHrid;
            notifParams.EventKind = (int)EventTypeCommon.LifecycleApprovalRequestRemind;
            // This must come after TargetObjectGuid and ObjectName are set, because GetMessageText
            // reads both.
            notifParams.MessageText = GetMessageText(notifParams);
            return true;
        }

        private string GetMessageText(NotificationParams notifParams)
        {
            Sdk.DxpAppServer.VaultClient vClient = new Sdk.DxpAppServer.VaultClient(AppsServerConfigWrapper.Instance.VaultServiceUrl) { SessionID = SessionValidator.GetSessionId() };

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            // The timestamp is formatted with the current culture's default format.
            parameters.Add(ParameterNames.CreatedAt, notifParams.CreatedAt.ToString());
            parameters.Add(ParameterNames.CreatedByGuid, notifParams.AuthorGuid);
            parameters.Add(ParameterNames.CreatedByName, notifParams.AuthorUserName);
            parameters.Add(ParameterNames.RevisionGuid, notifParams.TargetObjectGuid);
            parameters.Add(ParameterNames.RevisionHrid, notifParams.ObjectName);
            parameters.Add(ParameterNames.CreatorNote, notifParams.MessageText);
            // Item guid and hrid are added only when the revision is found; otherwise those keys
            // are absent from the message.
            Sdk.DxpAppServer.VaultItemRevision itemRevision = vClient.GetItemRevisionByGuid(notifParams.TargetObjectGuid, null);
            if (itemRevision != null)
            {
                parameters.Add(ParameterNames.ItemGuid, itemRevision.ItemGUID);
                parameters.Add(ParameterNames.ItemHrid, itemRevision.ItemHRID);
            }

            // The serialized dictionary becomes the notification's message text.
            return NotificationsCommonUtils.SerializeObject(parameters);
        }
    }
}
