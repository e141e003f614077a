/*
 * Turns a vault event payload about a change in a revision's lifecycle state into
 * NotificationParams, and writes notification rows to the database. GetNotificationParams reads
 * the dynamic JSON and looks up the transition, author, revision and item through the repository.
 * It returns null when a required lookup fails or when the transition starts from an initial
 * state. It then tries to build a project-scoped message and falls back to an item-scoped one. The
 * transition is kept in a field that both TryFill methods read, so they rely on
 * GetNotificationParams having set it first.
 */
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    public class RevisionStateChangeParser : IParsingStrategy
    {
        /// <summary>
        /// Stored on each GetNotificationParams call; the two link builders read its Domain from
        /// here.
        /// </summary>
        IPluginParameters pluginParameters;
        /// <summary>
        /// Set by GetNotificationParams before either TryFill method runs. Both methods dereference
        /// its before and after states, which are checked for null first.
        /// </summary>
        TblAluLifeCycleStateTransition transition;

        public NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, IPluginParameters pluginParameters)
        {
            this.pluginParameters = pluginParameters;

            // FolderGuid starts empty and only the item-scoped path fills it. A missing Note in
            // the JSON becomes an empty string, so later IsNullOrEmpty checks treat an absent note
            // and a blank one alike.
            NotificationParams notifParams = new NotificationParams()
            {
                ObjectGuid = contentJson.Item.ItemRevisionGUID.Value,
                AuthorGuid = contentJson.Item.LastModifiedByGUID.Value,
                CreatedAt = (DateTime)contentJson.Item.LastModifiedAt.Value,
                SpaceGuid = pluginParameters.Space,
                FolderGuid = string.Empty,
                Note = contentJson.Item.Note != null ? contentJson.Item.Note.Value : string.Empty,
            };

            //transition parsing

            string transitionGUID = contentJson.Item.LifeCycleStateTransitionGUID;

            transition = repository.GetTransitionByGuid(transitionGUID);
            // All three must be present because both message builders read the Hrid of the before
            // and after states.
            if (transition == null || transition.LifeCycleStateBefore == null || transition.LifeCycleStateAfter == null)
            {
                return null;
            }

            // IsInitialState is compared with 1, so the flag is numeric; any other value lets
            // processing continue.
            if (transition.LifeCycleStateBefore.IsInitialState == 1)
            {
                // We don't notify about a change from the initial state
                return null;
            }

            // A missing user does not stop the notification. AuthorUserName then stays unset and
            // goes into the message dictionary as is, since Dictionary accepts null values.
            TblUser author = repository.GetUserById(notifParams.AuthorGuid);

            if (author != null)
            {
                notifParams.AuthorUserName = author.UserName;
            }

            //revision parsing
            var revision = repository.GetItemRevisionByGuid(contentJson.Item.ItemRevisionGUID.Value);

            if(revision == null)
            {
                return null;
            }

            // The revision's Hrid is the display name later stored as RevisionHrid.
            notifParams.ObjectName = revision.Hrid;

            // The item is fetched before the project check, so a revision with no item yields null
            // even when a project would match.
            var item = repository.GetItemByGuid(revision.ItemGuid);

            if (item == null)
            {
                return null;
            }

            /*НОТИФИКАЦИИ ПРО ИЗМЕНЕНИЕ LIFECYCLE*/

            //searching project

            if (TryFillParamByProject(contentJson, repository, notifParams) == true)
            {
                return notifParams;
            }
            
            // Reached only when no project is found for the revision; the message then targets the
            // item itself.
            if (TryFillParamByContentType(contentJson, repository, notifParams, item) == true)
            {
                return notifParams;
            }

            return null;
        }

        /// <summary>
        /// Runs the shared insert SQL with the three values bound as named parameters rather than
        /// spliced into the query text.
        /// </summary>
        public void SendNotifications(DataContext context, string messageGuid, string objectGuid, string parentObjectGuid)
        {
            string query = NotificationsCommonUtils.GetInsertIntoNotificationsSql();
            context.Database.ExecuteSqlCommand(query,
                NotificationsCommonUtils.GetDbParameter("messageGuid", messageGuid),
                NotificationsCommonUtils.GetDbParameter("objectGuid", objectGuid),
                NotificationsCommonUtils.GetDbParameter("parentObjectGuid", parentObjectGuid));
        }

        protected bool TryFillParamByProject(dynamic contentJson, IRepository repository, NotificationParams notifParams)
        {
            // The project is looked up by the revision GUID (ObjectGuid), not by the item.
            var projectId = repository.GetProjectIdByRevisionId(notifParams.ObjectGuid);
            if(string.IsNullOrEmpty(projectId))
            {
                return false;
            }
            var project = repository.GetProjectById(projectId);
            if (project == null)
            {
                return false;
            }

            notifParams.EventKind = (int)EventTypeCommon.ProjectRevisionStateChange;
            notifParams.TargetObjectGuid = project.Guid;

            Dictionary<string, string> propertyLinks = new Dictionary<string, string>();
            // DateTime.ToString() with no format uses the current culture, so the stored text
            // depends on the server's culture settings.
            propertyLinks.Add(ParameterNames.CreatedAt, notifParams.CreatedAt.ToString());
            propertyLinks.Add(ParameterNames.CreatedByGuid, notifParams.AuthorGuid);
            propertyLinks.Add(ParameterNames.CreatedByName, notifParams.AuthorUserName);
            propertyLinks.Add(ParameterNames.RevisionGuid, notifParams.ObjectGuid);
            propertyLinks.Add(ParameterNames.RevisionHrid, notifParams.ObjectName);
            propertyLinks.Add(ParameterNames.LifeCycleStateBefore, transition.LifeCycleStateBefore.Hrid);
            propertyLinks.Add(ParameterNames.LifeCycleStateAfter, transition.LifeCycleStateAfter.Hrid);

            // The note key is added only for a non-empty note, so consumers must treat CreatorNote
            // as optional.
            if (!string.IsNullOrEmpty(notifParams.Note))
            {
                propertyLinks.Add(ParameterNames.CreatorNote, notifParams.Note);
            }

            // Dictionary.Add throws ArgumentException if two ParameterNames constants share a
            // value, so the keys above must stay distinct.
            notifParams.MessageText = NotificationsCommonUtils.SerializeObject(propertyLinks);
            return true;
        }

        protected bool TryFillParamByContentType(dynamic contentJson, IRepository repository, NotificationParams notifParams, TblAluItem item)
        {
            // Unlike the project path, this path also sets FolderGuid and adds the item's GUID and
            // Hrid to the message.
            notifParams.FolderGuid = item.FolderGuid;
            notifParams.EventKind = (int)EventTypeCommon.ComponentRevisionStateChange;
            notifParams.TargetObjectGuid = item.Guid;

            Dictionary<string, string> propertyLinks = new Dictionary<string, string>();
            propertyLinks.Add(ParameterNames.CreatedAt, notifParams.CreatedAt.ToString());
            propertyLinks.Add(ParameterNames.CreatedByGuid, notifParams.AuthorGuid);
            propertyLinks.Add(ParameterNames.CreatedByName, notifParams.AuthorUserName);
            propertyLinks.Add(ParameterNames.RevisionGuid, notifParams.ObjectGuid);
            propertyLinks.Add(ParameterNames.RevisionHrid, notifParams.ObjectName);
            propertyLinks.Add(ParameterNames.ItemGuid, item.Guid);
            propertyLinks.Add(ParameterNames.ItemHrid, item.Hrid);
            propertyLinks.Add(ParameterNames.LifeCycleStateBefore, transition.LifeCycleStateBefore.Hrid);
            propertyLinks.Add(ParameterNames.LifeCycleStateAfter, transition.LifeCycleStateAfter.Hrid);

            if (!string.IsNullOrEmpty(notifParams.Note))
            {
                propertyLinks.Add(ParameterNames.CreatorNote, notifParams.Note);
            }
            
            notifParams.MessageText = NotificationsCommonUtils.SerializeObject(propertyLinks);

            return true;
        }

        /// <summary>
        /// Builds an HTML anchor to the vault explorer with the revision Hrid as link text.
        /// itemOrRevision is the fragment segment placed before the GUID, so segment "x" and GUID
        /// "g" give "#x/g".
        /// </summary>
        string MakeItemRevisionLink(string revisionGuid, string revisionHrid, string itemOrRevision) =>
            $"<a href='http://{pluginParameters.Domain}/vaultexplorer#{itemOrRevision}/{revisionGuid}'>{revisionHrid}</a>";

        /// <summary>
        /// Builds an HTML anchor to the project details page, using the project Hrid as the link
        /// text.
        /// </summary>
        string MakeProjectLink(string projectGuid, string projectHrid) =>
            $"<a href='http://{pluginParameters.Domain}/projectsmanagement/Projects/Details/{projectGuid}'>{projectHrid}</a>";
    }
}
