using System;

using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using System.Collections.Generic;
using Melnotro.DxpAppServer.NotificationsCommon.Data;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    /// <summary>
    /// Parse event release comand 
    /// </summary>
    public class ReleaseParser : IParsingStrategy
    {
        // plugin parameters
        private IPluginParameters pluginParameters;

        /// <summary>
        /// Builds the notification for one release event, or returns null. The project check runs
        /// first, so a revision found on a project is always reported as ProjectRelease even if
        /// its content type would also match the space case.
        /// </summary>
        public NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, IPluginParameters pluginParameters)
        {
            // Kept in a field for this call only; each call replaces the value from the previous
            // one.
            this.pluginParameters = pluginParameters;
            // Create notification params
            NotificationParams notifParams = new NotificationParams()
            {
                ObjectGuid = contentJson.Revision.GUID.Value,
                ObjectName = contentJson.Revision.HRID.Value,
                CreatedAt = (DateTime)contentJson.Revision.LastModifiedAt.Value,

                ObjectUrl = string.Empty,

                SpaceGuid = pluginParameters.Space,
                FolderGuid = string.Empty
            };

            dynamic authorGuid;

            // An empty or missing last-modifier falls back to the item's creator, so a first
            // release still has an author.
            if (!string.IsNullOrEmpty(contentJson.Revision.LastModifiedByGUID.Value))
            {
                authorGuid = contentJson.Revision.LastModifiedByGUID.Value;
            }
            else
            {
                authorGuid = contentJson.Item.CratedByGUID.Value;
            }

            // Author guid
            notifParams.AuthorGuid = authorGuid;
            // Author user name
            TblUser user = repository.GetUserById(notifParams.AuthorGuid);

            // When no user matches, AuthorUserName keeps whatever value it already had, and that
            // value goes into the message unchanged.
            if (user != null)
            {
                notifParams.AuthorUserName = user.UserName;
            }

            // Target guid and kind and message text
            // Try parse by project
            if (TryFillParamByProject(contentJson, repository, notifParams))
            {
                return notifParams;
            }

            // Try parse by content type
            if (TryFillParamByContentType(contentJson, repository, notifParams))
            {
                return notifParams;
            }

            // Neither a project nor a recognised content type matched, so null tells the caller no
            // notification is to be made for this event.
            return null;
        }

        /// <summary>
        /// Values are passed as named parameters to the shared insert statement rather than joined
        /// into the SQL text.
        /// </summary>
        public void SendNotifications(DataContext context, string messageGuid, string objectGuid, string parentObjectGuid)
        {
            // sql query
            string query = NotificationsCommonUtils.GetInsertIntoNotificationsSql();
            // execute sql query
            context.Database.ExecuteSqlCommand(query, NotificationsCommonUtils.GetDbParameter("messageGuid", messageGuid),
                NotificationsCommonUtils.GetDbParameter("objectGuid", objectGuid),
                NotificationsCommonUtils.GetDbParameter("parentObjectGuid", parentObjectGuid));
        }

        /// <summary>
        /// taget project
        /// </summary>
        protected bool TryFillParamByProject(dynamic contentJson, IRepository repository, NotificationParams notifParams)
        {
            // ObjectGuid holds the revision GUID here, so the project is looked up through the
            // revision and not through the item.
            string targetProjectGuid = repository.GetProjectIdByRevisionId(notifParams.ObjectGuid);

            // An empty id and an unknown project both hand the event to the content-type check
            // instead of failing it.
            if (string.IsNullOrEmpty(targetProjectGuid))
            {
                return false;
            }

            TblProject targetProject = repository.GetProjectById(targetProjectGuid);

            if (targetProject == null)
            {
                return false;
            }

            // save notification params
            notifParams.EventKind = (int)EventTypeCommon.ProjectRelease;
            // FolderGuid stays empty for project releases; only the space branch sets it.
            notifParams.TargetObjectGuid = targetProject.Guid;

            // Message dictionary
            Dictionary<string, string> messagesDictionary = new Dictionary<string, string>();
            // Created at
            messagesDictionary.Add(ParameterNames.CreatedAt, notifParams.CreatedAt.ToString());
            // Created by
            messagesDictionary.Add(ParameterNames.CreatedByGuid, notifParams.AuthorGuid);
            // This value may be null when the author lookup found no user.
            messagesDictionary.Add(ParameterNames.CreatedByName, notifParams.AuthorUserName);
            // Released on project
            messagesDictionary.Add(ParameterNames.ProjectGuid, targetProject.Guid);
            // Dictionary.Add throws on a duplicate key, so each parameter name must be added only
            // once.
            messagesDictionary.Add(ParameterNames.ProjectHrid, targetProject.Hrid);

            // Save notifiaction message
            notifParams.MessageText = NotificationsCommonUtils.SerializeObject(messagesDictionary);

            return true;
        }

        /// <summary>
        /// Fill release to space parameters
        /// </summary>
        protected bool TryFillParamByContentType(dynamic contentJson, IRepository repository, NotificationParams notifParams)
        {
            // The dynamic JSON value is converted to a string here. The comparison below is
            // case-sensitive, so the same GUID written in different casing does not count as a
            // space release.
            string releaseContentType = contentJson.Revision.ContentTypeGUID;
            // Is null or empty
            if (string.IsNullOrEmpty(releaseContentType))
            {
                return false;
            }
            // Is it released to space
            if (string.Equals(releaseContentType, "CB3C11C4-E317-11DF-B822-12313F0024A2"))
            {
                // the released component objects
                string releasedComponentObjectGuid = contentJson.Revision.ItemGUID;
                // find the released component objects
                TblAluItem releasedComponentObject = repository.GetItemByGuid(releasedComponentObjectGuid);

                // An unknown item stops the space case, and the event then produces no
                // notification.
                if (releasedComponentObject == null)
                {
                    return false;
                }

                // save notification params
                notifParams.FolderGuid = releasedComponentObject.FolderGuid;
                notifParams.EventKind = (int)EventTypeCommon.ComponentRelease;
                // The target is the item, while ObjectGuid stays the revision. Both GUIDs are
                // written into the message below.
                notifParams.TargetObjectGuid = releasedComponentObjectGuid;

                // Message dictionary
                Dictionary<string, string> messagesDictionary = new Dictionary<string, string>();
                // Created at
                messagesDictionary.Add(ParameterNames.CreatedAt, notifParams.CreatedAt.ToString());
                // Created by
                messagesDictionary.Add(ParameterNames.CreatedByGuid, notifParams.AuthorGuid);
                messagesDictionary.Add(ParameterNames.CreatedByName, notifParams.AuthorUserName);
                // Target designpackage
                messagesDictionary.Add(ParameterNames.RevisionGuid, notifParams.ObjectGuid);
                messagesDictionary.Add(ParameterNames.RevisionHrid, notifParams.ObjectName);
                // Target object
                messagesDictionary.Add(ParameterNames.ItemGuid, releasedComponentObject.Guid);
                messagesDictionary.Add(ParameterNames.ItemHrid, releasedComponentObject.Hrid);

                // Save notifiaction message
                notifParams.MessageText = NotificationsCommonUtils.SerializeObject(messagesDictionary);

                return true;
            }

            return false;
        }
    }
}
