/*
 * Turns a deleted-item event into notification parameters, then writes the notification rows with
 * one SQL insert. GetNotificationParams copies the item fields from the event's JSON, looks up the
 * author's user name through the repository, and serializes a map of property names to values into
 * MessageText. SendNotifications takes the Guid of an already stored message and runs the shared
 * insert statement with the message, object and parent object guids as bound parameters.
 */
using System;
using System.Collections.Generic;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    /// <summary>
    /// A deleted item, or a deleted revision of it when the event names one, for the followers of
    /// the item and of its folder. The event carries the names, since the rows may be gone.
    /// </summary>
    public class DeleteParser : IParsingStrategy
    {
        /// <summary>
        /// Every Item field read here must be present in the JSON except Note and ItemRevisionGUID,
        /// which are checked for null first; a missing one gives null from the dynamic access, and
        /// reading .Value on it throws.
        /// </summary>
        public NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, IPluginParameters pluginParameters)
        {
            NotificationParams notifParams = new NotificationParams()
            {
                ObjectGuid = contentJson.Item.GUID.Value,
                ObjectName = contentJson.Item.HRID.Value,
                AuthorGuid = contentJson.Item.LastModifiedByGUID.Value,
                CreatedAt = (DateTime)contentJson.Item.LastModifiedAt.Value,
                SpaceGuid = pluginParameters.Space,
                EventKind = (int)EventTypeCommon.ComponentDelete,
                TargetObjectGuid = contentJson.Item.GUID.Value,
                FolderGuid = contentJson.Item.FolderGUID.Value,
                Note = contentJson.Item.Note != null ? contentJson.Item.Note.Value : string.Empty,
            };

            // An author not found leaves AuthorUserName at its initial value, and the
            // CreatedByName entry below gets that value.
            TblUser author = repository.GetUserById(notifParams.AuthorGuid);
            if (author != null)
            {
                notifParams.AuthorUserName = author.UserName;
            }

            // Dictionary.Add throws on a duplicate key, so each ParameterNames constant used here
            // must be distinct.
            Dictionary<string, string> propertyLinks = new Dictionary<string, string>();
            propertyLinks.Add(ParameterNames.CreatedAt, notifParams.CreatedAt.ToString());
            propertyLinks.Add(ParameterNames.CreatedByGuid, notifParams.AuthorGuid);
            propertyLinks.Add(ParameterNames.CreatedByName, notifParams.AuthorUserName);
            propertyLinks.Add(ParameterNames.ItemGuid, notifParams.ObjectGuid);
            propertyLinks.Add(ParameterNames.ItemHrid, notifParams.ObjectName);
            // The two revision entries are added only when the event names a revision;
            // ItemRevisionHRID is then read without a check, so it must be present as well.
            if (contentJson.Item.ItemRevisionGUID != null)
            {
                propertyLinks.Add(ParameterNames.RevisionGuid, (string)contentJson.Item.ItemRevisionGUID.Value);
                propertyLinks.Add(ParameterNames.RevisionHrid, (string)contentJson.Item.ItemRevisionHRID.Value);
            }
            // A note that is empty, or absent from the JSON and so set to string.Empty above, adds
            // no CreatorNote entry.
            if (!string.IsNullOrEmpty(notifParams.Note))
            {
                propertyLinks.Add(ParameterNames.CreatorNote, notifParams.Note);
            }

            notifParams.MessageText = NotificationsCommonUtils.SerializeObject(propertyLinks);
            return notifParams;
        }

        /// <summary>
        /// The values are bound as named DB parameters, not spliced into the SQL text;
        /// VaultEventsPlugin passes the event's FolderGuid as parentObjectGuid.
        /// </summary>
        public void SendNotifications(DataContext context, string messageGuid, string objectGuid, string parentObjectGuid)
        {
            context.Database.ExecuteSqlCommand(NotificationsCommonUtils.GetInsertIntoNotificationsSql(),
                NotificationsCommonUtils.GetDbParameter("messageGuid", messageGuid),
                NotificationsCommonUtils.GetDbParameter("objectGuid", objectGuid),
                NotificationsCommonUtils.GetDbParameter("parentObjectGuid", parentObjectGuid));
        }
    }
}
