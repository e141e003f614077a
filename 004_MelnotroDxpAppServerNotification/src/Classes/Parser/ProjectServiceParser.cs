/*
 * Turns a project event payload, read as dynamic JSON, into NotificationParams.
 * GetNotificationParams takes the object's GUID, HRID, last modifier and event type, then looks up
 * the author through the repository to fill in the name fields. It then serializes a summary
 * dictionary as the message text. It also stores the repository and domain in fields, and
 * GetProjectHridById reads that stored repository.
 */
using Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Models;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using System;
using System.Collections.Generic;

namespace Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.Classes.Parser
{
    public class ProjectServiceParser : IParsingStrategy
    {
        private IRepository _repository;
        private string _domain;

        public NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson, string spaceGuid, string domain)
        {
            _repository = repository;
            _domain = domain;
            var notifParams = new NotificationParams
            {
                ObjectGuid = contentJson.Object.GUID.Value,
                ObjectName = contentJson.Object.HRID.Value,
                AuthorGuid = contentJson.Object.LASTMODIFIEDBYGUID.Value,
                EventKind = (int)contentJson.EventType.Value
            };
            notifParams.SpaceGuid = spaceGuid;
            notifParams.ProjectGuid = contentJson.Object.GUID.Value;
            notifParams.ProjectHrid = contentJson.Object.HRID.Value;
            // Event kind 2 is stamped with the current UTC time; any other kind casts the
            // payload's LASTMODIFIEDAT.
            notifParams.CreatedAt = notifParams.EventKind == 2 ? DateTime.UtcNow : (DateTime)contentJson.Object.LASTMODIFIEDAT.Value;
            var user = GetUserById(repository, notifParams.AuthorGuid);
            // When no user is found, the author name fields stay unset, so the message's
            // CreatedByName entry is null.
            if (user != null)
            {
                notifParams.AuthorUserName = user.UserName;
                notifParams.AuthorFirstName = user.FirstName;
                notifParams.AuthorLastName = user.LastName;
            }

            // A payload without SOURCEPROJECTGUID leaves SourceProjectGuid unset.
            if (contentJson.Object.SOURCEPROJECTGUID != null)
            {
                notifParams.SourceProjectGuid = contentJson.Object.SOURCEPROJECTGUID.Value;
            }

            // This must run after the author lookup, because the message reads AuthorUserName.
            notifParams.MessageText = GetMessageText(notifParams);

            return notifParams;
        }

        private TblUser GetUserById(IRepository repository, string id)
        {
            return repository.GetUserById(id);
        }

        private string GetMessageText(NotificationParams notifParams)
        {
            // CreatedAt is formatted with the current culture's default DateTime format.
            return NotificationsCommonUtils.SerializeObject(new Dictionary<string, string>
            {
                {ParameterNames.CreatedAt, notifParams.CreatedAt.ToString()},
                {ParameterNames.CreatedByGuid, notifParams.AuthorGuid},
                {ParameterNames.CreatedByName, notifParams.AuthorUserName},
                {ParameterNames.ProjectGuid, notifParams.ObjectGuid},
                {ParameterNames.ProjectHrid, notifParams.ObjectName},
            });
        }

        private string GetProjectHridById(string projectId)
        {
            // This uses the repository stored by the most recent GetNotificationParams call.
            var project = _repository.GetProjectById(projectId);
            return project.Hrid;
        }
    }
}
