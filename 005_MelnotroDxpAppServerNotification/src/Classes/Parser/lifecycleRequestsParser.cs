/*
 * Turns a lifecycle approval request event, which arrives as dynamic JSON, into
 * NotificationParams, then writes one notification row per recipient. GetNotificationParams copies
 * fields from the JSON and maps the action string to an event kind. It builds the message text by
 * asking the vault service for the target revision's item. SendNotifications then builds a
 * dialect-specific INSERT ... SELECT whose placeholders are numbered in the same order as its
 * parameter values: message GUID first, then user GUIDs, then group GUIDs.
 */
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Models;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Classes.Parser
{
    public class lifecycleRequestsParser : IParsingStrategy
    {
        string domain;
        /// <summary>
        /// Any field missing from contentJson, or an action that GetEventKindByAction does not
        /// know, throws here, so no params are returned and nothing is sent.
        /// </summary>
        public NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, string spaceGuid, string domain)
        {
            this.domain = domain;
            var notifParams = new NotificationParams()
            {
                ObjectGuid = contentJson.TaskGuid.Value,
                ObjectName = contentJson.ObjectHrid,
                AuthorGuid = contentJson.CreatedByGuid.Value,
                AuthorUserName = contentJson.CreatedByName.Value,
                CreatedAt = contentJson.CreatedAt.Value,
                EventKind = (int)GetEventKindByAction(contentJson.Action.Value),
                SpaceGuid = spaceGuid,
                TargetObjectGuid = contentJson.ObjectGuid.Value,
                AssigneeUserGuids = contentJson.TargetUserGuids.Value,
                AssigneeRoleGuids = contentJson.TargetRoleGuids.Value,
                LifeCycleStateAfter = contentJson.LifeCycleStateAfterHrid.Value,
                LifeCycleStateBefore = contentJson.LifeCycleStateBeforeHrid.Value,
            };
            // Set after the initializer because GetMessageText reads the already filled params,
            // including TargetObjectGuid and ObjectName.
            notifParams.MessageText = GetMessageText(notifParams, contentJson.CreatorNote.Value);
            return notifParams;
        }
        public void SendNotifications(DataContext context, string messageGuid, NotificationParams notifParams)
        {
            // The order must match the placeholder numbering in
            // GetInsertIntoNotificationsSqlForRemind. For users "a,b" and groups "g" the values
            // are message, a, b, g, bound as p0, p1, p2, p3.
            var values = new List<string> { messageGuid };
            values.AddRange(SplitGuids(notifParams.AssigneeUserGuids));
            values.AddRange(SplitGuids(notifParams.AssigneeRoleGuids));
            string insertQuery = GetInsertIntoNotificationsSqlForRemind(messageGuid, notifParams.AssigneeUserGuids, notifParams.AssigneeRoleGuids);
            var parameters = new List<object>();
            // The command is used only to create provider-specific parameter objects, which are
            // then passed to ExecuteSqlCommand.
            using (var command = context.Database.Connection.CreateCommand())
            {
                for (int i = 0; i < values.Count; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "p" + i;
                    // A null value is sent as DBNull.Value, since a plain null cannot be bound as
                    // a parameter value.
                    parameter.Value = (object)values[i] ?? DBNull.Value;
                    parameters.Add(parameter);
                }
            }
            context.Database.ExecuteSqlCommand(insertQuery, parameters.ToArray());
        }

        /// <summary>
        /// Only the five lifecycle request actions are accepted. Any other string, including null,
        /// reaches the throw.
        /// </summary>
        private EventTypeCommon GetEventKindByAction(string action)
        {
            switch (action)
            {
                case "LifecycleRequestCreate":
                    return EventTypeCommon.LifecycleApprovalRequestCreate;
                case "LifecycleRequestAssigneeChange":
                    return EventTypeCommon.LifecycleApprovalRequestAssigneChange;
                case "LifecycleRequestComplete":
                    return EventTypeCommon.LifecycleApprovalRequestComplete;
                case "LifecycleRequestReject":
                    return EventTypeCommon.LifecycleApprovalRequestReject;
                case "LifecycleRequestCancel":
                    return EventTypeCommon.LifecycleApprovalRequestCancel;
            }
            throw new Exception(string.Format("Unknow action: {0}", action));
        }

        private string GetInsertIntoNotificationsSqlForRemind(string messageGuid, string userGuids, string groupGuids)
        {
            var dbType = AppsServerConfigWrapper.Instance.DbType;
            // Group placeholders continue after p0 and the user placeholders. With two user GUIDs
            // this is 3, so the groups start at p3. With no users it is 1.
            int groupStartIndex = 1 + SplitGuids(userGuids).Length;
            switch (dbType)
            {
                case DatabaseType.Postgres:
                    // A recipient is any user listed directly or any active member of a listed
                    // group. Because rows are selected from IDS_USER with OR, a user matched both
                    // ways, or listed twice, still gets one row. EMAILSENT is written as 0 when
                    // SendMailEnabled is true and as 1 otherwise.
                    return string.Format(
                        @"INSERT INTO NTF_NOTIFICATIONS (GUID, USERGUID, MESSAGEGUID, EMAILSENT)
                        SELECT uuid_to_char(gen_uuid()), U.GUID, {0}, {3} 
                        FROM IDS_USER U
                        WHERE U.GUID IN ({1}) OR U.GUID IN (SELECT GM.USERGUID FROM IDS_GROUPMEMBERSHIP GM WHERE GM.ACTIVE = 1 AND GM.GROUPGUID IN ({2}))",
                        "@p0", GetPlaceholders(userGuids, "@", 1),
                        GetPlaceholders(groupGuids, "@", groupStartIndex),
                        AppsServerConfigWrapper.Instance.SendMailEnabled ? 0 : 1
                        );
                // sys_guid() returns 32 hex characters, and the regular expression inserts dashes
                // in the 8-4-4-4-12 layout. Table names are qualified with the configured
                // DbUserName schema.
                case DatabaseType.Oracle:
                    return string.Format(
                        @"INSERT INTO {4}.NTF_NOTIFICATIONS (GUID, USERGUID, MESSAGEGUID, EMAILSENT)
                        SELECT REGEXP_REPLACE ( sys_guid() , '(........)(....)(....)(....)(............)' , '\1-\2-\3-\4-\5'), U.GUID, {0}, {3}
                        FROM {4}.IDS_USER U
                        WHERE U.GUID IN ({1}) OR U.GUID IN (SELECT GM.USERGUID FROM {4}.IDS_GROUPMEMBERSHIP GM WHERE GM.ACTIVE = 1 AND GM.GROUPGUID IN ({2}))",
                        ":p0", GetPlaceholders(userGuids, ":", 1),
                        GetPlaceholders(groupGuids, ":", groupStartIndex),
                        AppsServerConfigWrapper.Instance.SendMailEnabled ? 0 : 1,
                        AppsServerConfigWrapper.Instance.DbUserName
                        );
                default:
                    throw new Exception(string.Format("Unknown database type '{0}' in config file",
                        AppsServerConfigWrapper.Instance.DbType));
            }
        }

        private string GetPlaceholders(string splittedGuids, string prefix, int startIndex)
        {
            string[] guids = SplitGuids(splittedGuids);
            // An empty list gives IN (''), which keeps the SQL valid and uses no parameter index,
            // so the numbering of the later placeholders is not shifted.
            if (guids.Length == 0)
            {
                return "''";
            }
            return string.Join(",", guids.Select((m, i) => prefix + "p" + (startIndex + i)).ToArray());
        }

        private static string[] SplitGuids(string splittedGuids)
        {
            // Both null and an empty string produce zero GUIDs. Non-empty input is split on commas
            // with no trimming, so spaces stay part of each GUID.
            if (string.IsNullOrEmpty(splittedGuids))
            {
                return new string[0];
            }
            return splittedGuids.Split(',');
        }

        private string GetMessageText(NotificationParams notifParams, string userMessage)
        {
            var vaultClient = new VaultClient(AppsServerConfigWrapper.Instance.VaultServiceUrl)
            {
                SessionID = SessionValidator.GetSessionId(),
            };

            var messageParams = new Dictionary<string, string>
            {
                {ParameterNames.CreatedAt, notifParams.CreatedAt.ToString()},
                {ParameterNames.CreatedByGuid, notifParams.AuthorGuid},
                {ParameterNames.CreatedByName, notifParams.AuthorUserName},
                {ParameterNames.RevisionGuid, notifParams.TargetObjectGuid},
                {ParameterNames.RevisionHrid, notifParams.ObjectName},
                {ParameterNames.LifeCycleStateAfter, notifParams.LifeCycleStateAfter},
                {ParameterNames.LifeCycleStateBefore, notifParams.LifeCycleStateBefore},
                {ParameterNames.CreatorNote, userMessage}
            };

            // The vault lookup runs with the current session ID and treats TargetObjectGuid as an
            // item revision GUID.
            var itemRevision = vaultClient.GetItemRevisionByGuid(notifParams.TargetObjectGuid, null);

            // Item GUID and HRID are added only when the revision is found. Otherwise the message
            // carries only the revision and lifecycle fields.
            if (itemRevision != null)
            {
                messageParams.Add(ParameterNames.ItemGuid, itemRevision.ItemGUID);
                messageParams.Add(ParameterNames.ItemHrid, itemRevision.ItemHRID);
            }

            // The message text is the serialized dictionary of named parameters, not formatted
            // prose.
            return NotificationsCommonUtils.SerializeObject(messageParams);
        }

        private string MakeItemRevisionLink(string revisionGuid, string revisionHrid, string itemOrRevision)
        {
            return string.Format("<a href='http://{0}/vaultexplorer#{1}/{2}'>{3}</a>", domain, itemOrRevision, revisionGuid, revisionHrid);
        }
    }
}
