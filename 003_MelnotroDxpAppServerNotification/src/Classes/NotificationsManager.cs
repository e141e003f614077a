/*
 * Serves one signed-in user's notifications. It keeps the objects the user follows, counts, pages,
 * marks read and removes the user's notifications, and mails notifications that have not been sent
 * yet. The constructor checks the session with the identity service and keeps the user, and every
 * instance query filters on that user's id. Each method opens and disposes its own data context
 * through GetDataContext. SendEmails is static and covers all users. GetNotifications builds each
 * item's text through GetStreamMessage, then ProcessStreamTemplate, then the placeholder helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using Melnotro.DxpAppServer.NotificationsCommon;
using Melnotro.DxpAppServer.NotificationsCommon.Data;
using Melnotro.DxpAppServer.NotificationsService.Classes.DTO;
using Melnotro.DxpAppServer.NotificationsService.Classes.Mail;
using Melnotro.DxpAppServer.NotificationsService.Classes.TemplateContext;
using Melnotro.DxpAppServer.NotificationsService.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Newtonsoft.Json;

namespace Melnotro.DxpAppServer.NotificationsService.Classes
{
    public class NotificationsManager
    {
        /// <summary>
        /// Read from configuration when the instance is created. It is substituted for the
        /// {BaseUri} placeholder and passed to the web-link builders.
        /// </summary>
        private string baseUri = AppsServerConfigWrapper.Instance.WebServiceUrl;
        /// <summary>
        /// Set only by the constructor from the validated session. Every instance query scopes its
        /// rows to this user's UserId.
        /// </summary>
        private IDSUser _user;

        #region Constructor & public properties 
        /// <summary>
        /// Throws ArgumentException for a null or empty id and ApplicationException when validation
        /// returns null, so an instance never exists without a user.
        /// </summary>
        public NotificationsManager(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId))
            {
                throw new ArgumentException("SessionID cannot be null or empty.");
            }

            var idsClient = new IDSClient(AppsServerConfigWrapper.Instance.IndetityServiceUrl);

            var validSession = idsClient.ValidateSession(sessionId, string.Empty);

            if (validSession == null)
            {
                throw new ApplicationException("Invalid or expired Session.");
            }

            // Stores the session id returned by validation, not the argument passed in.
            SessionId = validSession.SessionId;

            _user = validSession.User;
        }

        public string SessionId { get; private set; }

        #endregion

        #region Notifications API
        /// <summary>
        /// Static so the static SendEmails can also use it. The caller owns the returned context
        /// and must dispose it, as every caller here does with using.
        /// </summary>
        public static DataContext GetDataContext()
        {
            return NotificationsCommonUtils.GetDataContext<DataContext>();
        }

        /// <summary>
        /// Both lists are comma-separated object ids, and either may be null or empty to skip that
        /// half. Split does not trim, so a space after a comma stays part of the id. Any exception
        /// is logged with the arguments and rethrown.
        /// </summary>
        public void SetFollowData(string objectKind, string objectsToAdd, string objectsToDelete)
        {
            try
            {
                using (var dataContext = GetDataContext())
                {
                    if (!string.IsNullOrEmpty(objectsToAdd))
                    {
                        var ids = objectsToAdd.Split(',').ToList();
                        foreach (var objectId in ids)
                        {
                            // Adds a follow only when this user has no saved row for the same kind
                            // and id. Repeated calls with the same id therefore leave one saved
                            // row.
                            if (
                                !dataContext.Follows.Any(
                                    m =>
                                    m.ObjectKind == objectKind && m.ObjectGuid == objectId && m.UserGuid == _user.UserId))
                            {
                                // Each follow row gets a new upper-case GUID string as its key.
                                dataContext.Follows.Add(new TblFollow
                                    {
                                        Guid = Guid.NewGuid().ToString().ToUpper(),
                                        UserGuid = _user.UserId,
                                        ObjectKind = objectKind,
                                        ObjectGuid = objectId
                                    });
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(objectsToDelete))
                    {
                        var ids = objectsToDelete.Split(',').ToList();
                        foreach (var objectId in ids)
                        {
                            // Deletes only a row matching kind, id and this user. Ids with no such
                            // row are ignored.
                            var followData = dataContext.Follows.FirstOrDefault(
                                m => m.ObjectKind == objectKind && m.ObjectGuid == objectId && m.UserGuid == _user.UserId);
                            if (followData != null)
                            {
                                dataContext.Follows.Attach(followData);
                                dataContext.Follows.Remove(followData);
                            }
                        }
                    }

                    // A single SaveChanges commits the additions and deletions together. The trace
                    // is written only after the save succeeds.
                    dataContext.SaveChanges();
                    NLogHelper.Trace(
                        string.Format(@"SetFollowData: objectKind='{0}', objectsToAdd='{1}', objectsToDelete='{2}'",
                                      objectKind, objectsToAdd, objectsToDelete));
                }
            }
            catch (Exception ex)
            {
                NLogHelper.Error(string.Format(@"SetFollowData: objectKind='{0}', objectsToAdd='{1}', objectsToDelete='{2}', error:{3}",
                                               objectKind, objectsToAdd, objectsToDelete, NLogHelper.GetExceptionDetails(ex)));
                // Rethrows after logging so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Matches the object id case-insensitively and ignores ObjectKind. A follow of any kind
        /// for this id returns true.
        /// </summary>
        public bool CheckFollowData(string objectGuid)
        {
            using (var dataContext = GetDataContext())
                return dataContext.Follows.Any(m => m.ObjectGuid.Equals(objectGuid, StringComparison.InvariantCultureIgnoreCase) && m.UserGuid == _user.UserId);
        }

        /// <summary>
        /// Counts this user's unarchived notifications. Null or empty counts them all. An id that
        /// maps to the Unread event type counts unread ones across all sources. Any other id counts
        /// those whose message came from that event source.
        /// </summary>
        public int GetNotificationsCount(string eventSourceId)
        {
            int result;
            using (var dataContext = GetDataContext())
            {
                var query = from mes in dataContext.Messages
                            join notif in dataContext.Notifications on mes.Guid equals notif.MessageGuid
                            where notif.UserGuid == _user.UserId && notif.Archived == 0
                            select new { mes, notif };

                // Keeps only the message guid, event source and read flag, which are the fields
                // the counts below need.
                var list =
                    from m in (from q in query
                               where q.notif.UserGuid == _user.UserId && q.notif.Archived == 0
                               select
                                   new
                                   {
                                       mes = q.mes.Guid,
                                       q.mes.EventSourceId,
                                       q.notif.MessageRead
                                   })
                    select m;

                if (string.IsNullOrEmpty(eventSourceId))
                {
                    result = list.Count();
                }
                else
                {
                    var eventType = NotificationsCommonUtils.GetEventTypeByGuid(eventSourceId);
                    // Unread is a virtual filter, not a real source. For example, passing its id
                    // with 3 unread out of 10 returns 3, not the number of messages stored under
                    // that id.
                    if (eventType == EventTypeCommon.Unread)
                    {
                        result = list.Count(m => m.MessageRead == 0);
                    }
                    else
                    {
                        result = list.Count(m => m.EventSourceId == eventSourceId);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// searchParams is passed by ref because TotalCount is written back into it. The filtering
        /// rules match GetNotificationsCount.
        /// </summary>
        public List<NotificationItem> GetNotifications(ref NotificationsSearchParams searchParams)
        {
            using (var dataContext = GetDataContext())
            {
                var query = from mes in dataContext.Messages
                            join notif in dataContext.Notifications on mes.Guid equals notif.MessageGuid
                            where notif.UserGuid == _user.UserId && notif.Archived == 0
                            select new { mes, notif };

                var eventSourceId = searchParams.EventSourceId;
                if (!string.IsNullOrEmpty(eventSourceId))
                {
                    if (NotificationsCommonUtils.GetEventTypeByGuid(eventSourceId) == EventTypeCommon.Unread)
                    {
                        query = query.Where(m => m.notif.MessageRead == 0);
                    }
                    else
                    {
                        query = query.Where(m => m.mes.EventSourceId == eventSourceId);
                    }
                }

                // The total is counted after the filter but before paging, so it covers every
                // match, not just the returned page.
                searchParams.TotalCount = query.Count();
                // Newest first, with the notification guid as a tie-breaker so rows with equal
                // timestamps keep a fixed order between pages.
                var page = query.OrderByDescending(m => m.mes.CreatedAt).ThenBy(m => m.notif.Guid).AsQueryable();
                // A PageSize of zero or less returns every match. PageIndex is zero-based: index 2
                // with size 20 skips 40 rows and takes 20.
                if (searchParams.PageSize > 0)
                {
                    page = page.Skip(searchParams.PageIndex * searchParams.PageSize).Take(searchParams.PageSize);
                }

                // ToList runs the query first, so GetStreamMessage is applied in memory to the
                // fetched rows.
                return page.ToList().Select(m => new NotificationItem
                    {
                        Guid = m.notif.Guid,
                        MessageGuid = m.mes.Guid,
                        EventSourceId = m.mes.EventSourceId,
                        ObjectGuid = m.mes.ObjectGuid,
                        CreatedByGuid = m.mes.CreatedByGuid,
                        CreatedAt = m.mes.CreatedAt,
                        MessageRead = m.notif.MessageRead,
                        Text = GetStreamMessage(m.mes.EventSourceId, m.mes.Text)
                    }).ToList();
            }
        }

        /// <summary>
        /// Throws on an empty argument. Ids that do not exist or belong to another user are skipped
        /// without error, and already-read notifications are set to 1 again.
        /// </summary>
        public void MarkNotificationsAsRead(string notificationGuids)
        {
            if (string.IsNullOrEmpty(notificationGuids))
                throw new Exception("Argument 'notificationGuids' is empty");

            using (var dataContext = GetDataContext())
            {
                string[] guids = notificationGuids.Split(',');
                // The user filter keeps a caller from changing other users' notifications by
                // guessing their ids.
                var notifications = dataContext.Notifications.Where(m => guids.Contains(m.Guid) && m.UserGuid == _user.UserId).ToList();
                foreach (TblNotifications notification in notifications)
                {
                    notification.MessageRead = 1;
                }
                dataContext.SaveChanges();
            }
        }


        /// <summary>
        /// Deletes the listed notifications under the same rules as MarkNotificationsAsRead: an
        /// empty argument throws, and ids not owned by this user are ignored.
        /// </summary>
        public void RemoveNotifications(string notificationGuids)
        {
            if (string.IsNullOrEmpty(notificationGuids))
                throw new Exception("Argument 'notificationGuids' is empty");

            using (var dataContext = GetDataContext())
            {
                string[] guids = notificationGuids.Split(',');
                var notifications = dataContext.Notifications.Where(m => guids.Contains(m.Guid) && m.UserGuid == _user.UserId).ToList();
                foreach (TblNotifications notification in notifications)
                {
                    dataContext.Notifications.Attach(notification);
                    dataContext.Notifications.Remove(notification);
                }
                dataContext.SaveChanges();
            }
        }

        /// <summary>
        /// Mails each notification not yet mailed to its user, rendered by its event's templates,
        /// and marks it sent; an event that skips mail is marked sent without one.
        /// </summary>
        public static void SendEmails()
        {
            try
            {
                var config = AppsServerConfigWrapper.Instance;
                // A non-empty Amazon access key selects Amazon SES. Otherwise SMTP is used, and a
                // configured pickup directory switches SMTP from network delivery to writing files
                // there.
                var mail = !string.IsNullOrEmpty(config.AmazonAccessKey)
                    ? Mail.Mail.CreateAmazonSimpleMail(config.EmailFrom, config.AmazonAccessKey, config.AmazonSecretKey)
                    : Mail.Mail.CreateSmtp(new MailSettings
                    {
                        EmailFrom = config.EmailFrom,
                        DeliveryMethod = string.IsNullOrEmpty(config.SmtpPickUpDirectory)
                            ? MailDeliveryMethod.Network
                            : MailDeliveryMethod.SpecifiedPickupDirectory,
                        Host = config.SmtpHost,
                        Port = config.SmtpPort,
                        UserName = config.SmtpUserName,
                        Password = config.SmtpPassword,
                        EnableSsl = config.SmtpEnableSsl,
                        PickUpDirectory = config.SmtpPickUpDirectory,
                        XmlSettingPath = config.SmtpSettingsXmlPath
                    });

                using (var dataContext = GetDataContext())
                {
                    // Loads every unsent notification with its message and recipient into memory
                    // before sending any.
                    var unsent = (from notif in dataContext.Notifications
                                  join mes in dataContext.Messages on notif.MessageGuid equals mes.Guid
                                  join user in dataContext.Users on notif.UserGuid equals user.Guid
                                  where notif.EmailSent == 0
                                  select new { notif, mes.EventSourceId, mes.Text, user }).ToList();

                    foreach (var m in unsent)
                    {
                        // The || short-circuits: for an event type that skips mail, SendMail is
                        // never called and the row is still marked sent. When SendMail returns
                        // false the row keeps EmailSent 0, so a later run tries it again.
                        if (NotificationsCommonUtils.GetEventTypeByGuid(m.EventSourceId).GetSkipSendMail() ||
                            mail.SendMail(m.EventSourceId, config.WebServiceUrl,
                                new TemplateContextAccount { FirstName = m.user.FirstName, LastName = m.user.LastName, Email = m.user.Email },
                                JsonConvert.DeserializeObject<Dictionary<string, string>>(m.Text)))
                        {
                            m.notif.EmailSent = 1;
                            m.notif.SentTime = DateTime.UtcNow;
                            // Saves after each notification, so rows already marked stay marked if
                            // a later send throws.
                            dataContext.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown. Because the catch wraps the whole loop, an
                // exception stops the remaining notifications for this run.
                NLogHelper.Error(ex);
            }
        }

        #endregion

        #region Stream helpers
        /// <summary>
        /// Parses the message JSON into string pairs and renders it. Any exception, including a
        /// missing key while rendering, is logged and replaced by a fixed error text so one bad
        /// message does not fail the whole list.
        /// </summary>
        private string GetStreamMessage(string eventSourceId, string jsonMessage)
        {
            try
            {
                var parameters = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonMessage);
                return ProcessStreamTemplate(eventSourceId, parameters);
            }
            catch (Exception ex)
            {
                NLogHelper.Error(ex);
                return "Parsing notification error";
            }
        }

        /// <summary>
        /// Fills the event type's stream template with values from the parameters. The event type
        /// is looked up by the source id, and a fixed message is returned when the template or
        /// parameters are missing or the type is not handled.
        /// </summary>
        private string ProcessStreamTemplate(string eventSourceId, Dictionary<string, string> parameters)
        {
            EventTypeCommon currentEventType = NotificationsCommonUtils.GetEventTypeByGuid(eventSourceId);

            string template = currentEventType.GetStreamTemplate();

            if (string.IsNullOrEmpty(template))
            {
                return string.Format("{0}: template not found", currentEventType.GetHrid());
            }
            // The JSON literal null deserializes to a null dictionary, which ends up here.
            if (parameters == null)
            {
                return string.Format("{0}: parameters not found", currentEventType.GetHrid());
            }

            // Placeholders have the form {Name}. The doubled braces in the format string produce
            // literal braces, so "BaseUri" becomes "{BaseUri}".
            var sb = new StringBuilder(template);
            switch (currentEventType)
            {
                case EventTypeCommon.ProjectCreate:
                case EventTypeCommon.ProjectUpdate:
                case EventTypeCommon.ProjectRelease:
                case EventTypeCommon.ProjectCommits:
                    //BaseUri
                    sb.Replace(string.Format(@"{{{0}}}", "BaseUri"), baseUri);
                    // The indexer throws KeyNotFoundException when a parameter is missing.
                    // GetStreamMessage catches it and shows its error text.
                    sb.Replace(string.Format(@"{{{0}}}", ParameterNames.ProjectGuid), parameters[ParameterNames.ProjectGuid]);
                    sb.Replace(string.Format(@"{{{0}}}", ParameterNames.ProjectHrid), parameters[ParameterNames.ProjectHrid]);
                    TryReplaceCreatorNote(sb, parameters);
                    break;

                case EventTypeCommon.ProjectDelete:
                    sb.Replace(string.Format(@"{{{0}}}", ParameterNames.ProjectHrid), parameters[ParameterNames.ProjectHrid]);
                    break;

                case EventTypeCommon.ProjectRevisionStateChange:
                case EventTypeCommon.ComponentRevisionStateChange:
                    // A link placeholder is left as it is when the revision keys are missing, but
                    // missing state values throw.
                    TryReplaceRevisionWebLink(sb, parameters);
                    sb.Replace(string.Format(@"{{{0}}}", ParameterNames.LifeCycleStateBefore),
                               parameters[ParameterNames.LifeCycleStateBefore]);
                    sb.Replace(string.Format(@"{{{0}}}", ParameterNames.LifeCycleStateAfter),
                               parameters[ParameterNames.LifeCycleStateAfter]);
                    break;

                case EventTypeCommon.ComponentRelease:
                    //BaseUri
                    sb.Replace(string.Format(@"{{{0}}}", "BaseUri"), baseUri);
                    sb.Replace(string.Format(@"{{{0}}}", ParameterNames.ItemGuid),
                               parameters[ParameterNames.ItemGuid]);
                    sb.Replace(string.Format(@"{{{0}}}", ParameterNames.ItemHrid),
                               parameters[ParameterNames.ItemHrid]);
                    break;

                case EventTypeCommon.ComponentDelete:
                    TryReplaceDeleteComponent(sb, parameters);
                    TryReplaceCreatorNote(sb, parameters);
                    break;

                case EventTypeCommon.LifecycleApprovalRequestCreate:
                case EventTypeCommon.LifecycleApprovalRequestAssigneChange:
                case EventTypeCommon.LifecycleApprovalRequestReject:
                case EventTypeCommon.LifecycleApprovalRequestComplete:
                case EventTypeCommon.LifecycleApprovalRequestCancel:
                case EventTypeCommon.LifecycleApprovalRequestRemind:
                    TryReplaceItemWebLink(sb, parameters);
                    TryReplaceCreatorNote(sb, parameters);
                    break;

                // Event types not listed above do not show the template and get an "event type not
                // supported" text instead.
                default:
                    return string.Format("{0}: event type not supported", currentEventType.GetHrid());
            }

            // Commit events also get an HTML list of the changed files appended after
            // substitution.
            if (currentEventType == EventTypeCommon.ProjectCommits)
            {
                sb.Append(GetFilesInfoByXml(parameters[ParameterNames.CommaSeparatedFiles]));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds an HTML list with each file name HTML-encoded. For example "a.cs,b&lt;.cs" gives
        /// a list with the items a.cs and b&amp;lt;.cs. Null or empty input returns an empty
        /// string.
        /// </summary>
        protected string GetFilesInfoByXml(string commaSeparatedFiles)
        {
            if (string.IsNullOrEmpty(commaSeparatedFiles))
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.Append(@"<ul class=""notifications-vcsplugin-filelist"">");
            foreach (string fileName in commaSeparatedFiles.Split(','))
            {
                sb.Append(string.Format(@"<li>{0}</li>" , WebUtility.HtmlEncode(fileName)));
            }
            sb.Append(@"</ul>");
            return sb.ToString();
        }

        /// <summary>
        /// Replaces the {key} placeholder only when the key is present. Otherwise the placeholder
        /// stays in the text.
        /// </summary>
        private void TryReplace(StringBuilder stringBuilder, Dictionary<string, string> dictionary, string key)
        {
            if (dictionary.ContainsKey(key))
            {
                stringBuilder.Replace(string.Format(@"{{{0}}}", key), dictionary[key]);
            }
        }

        /// <summary>
        /// A missing or empty CreatorNote removes its placeholder. A note such as "ok" becomes ":
        /// ok", so the template can put the placeholder right after the preceding text.
        /// </summary>
        private void TryReplaceCreatorNote(StringBuilder stringBuilder, Dictionary<string, string> dictionary)
        {
            var value = dictionary.ContainsKey(ParameterNames.CreatorNote) ? dictionary[ParameterNames.CreatorNote] : string.Empty;

            if (string.IsNullOrEmpty(value))
            {
                stringBuilder.Replace(string.Format(@"{{{0}}}", ParameterNames.CreatorNote), string.Empty);
            }
            else
            {
                stringBuilder.Replace(string.Format(@"{{{0}}}", ParameterNames.CreatorNote),
                           ": " + dictionary[ParameterNames.CreatorNote]);
            }
        }

        /// <summary>
        /// Needs both the item guid and hrid. If either is missing, {ItemWebLink} stays in the text
        /// unchanged.
        /// </summary>
        private void TryReplaceItemWebLink(StringBuilder stringBuilder, Dictionary<string, string> dictionary)
        {
            if (dictionary.ContainsKey(ParameterNames.ItemGuid) && dictionary.ContainsKey(ParameterNames.ItemHrid))
            {
                stringBuilder.Replace("{ItemWebLink}",
                                       NotificationsCommonUtils.GetItemWebLink(baseUri,
                                                            dictionary[ParameterNames.ItemGuid],
                                                            dictionary[ParameterNames.ItemHrid]));
            }
        }

        /// <summary>
        /// Needs both revision keys. If either is missing, {RevisionWebLink} stays in the text.
        /// </summary>
        private void TryReplaceRevisionWebLink(StringBuilder stringBuilder, Dictionary<string, string> dictionary)
        {
            if (dictionary.ContainsKey(ParameterNames.RevisionGuid) && dictionary.ContainsKey(ParameterNames.RevisionHrid))
            {
                stringBuilder.Replace("{RevisionWebLink}",
                                       NotificationsCommonUtils.GetRevisionWebLink(baseUri,
                                                            dictionary[ParameterNames.RevisionGuid],
                                                            dictionary[ParameterNames.RevisionHrid]));
            }
        }

        /// <summary>
        /// Needs only RevisionGuid to build the URL that replaces {RevisionDxpUrl}.
        /// </summary>
        private void TryReplaceRevisionDxpUrl(StringBuilder stringBuilder, Dictionary<string, string> dictionary)
        {
            if (dictionary.ContainsKey(ParameterNames.RevisionGuid))
            {
                stringBuilder.Replace("{RevisionDxpUrl}",
                                       NotificationsCommonUtils.GetRevisionDxpUrl(baseUri, dictionary[ParameterNames.RevisionGuid]));
            }
        }

        /// <summary>
        /// Prefers the revision when both its guid and hrid are non-empty, giving "Revision R1".
        /// Otherwise a non-empty item hrid gives "Item X". If neither applies, {ItemOrRevisionName}
        /// stays in the text.
        /// </summary>
        private void TryReplaceDeleteComponent(StringBuilder stringBuilder, Dictionary<string, string> dictionary)
        {
            if (dictionary.ContainsKey(ParameterNames.RevisionGuid) && dictionary.ContainsKey(ParameterNames.RevisionHrid)
                && !string.IsNullOrEmpty(dictionary[ParameterNames.RevisionGuid]) && !string.IsNullOrEmpty(dictionary[ParameterNames.RevisionHrid]))
            {
                stringBuilder.Replace("{ItemOrRevisionName}",
                                       "Revision " + dictionary[ParameterNames.RevisionHrid]);

            }
            else if (dictionary.ContainsKey(ParameterNames.ItemHrid) && !string.IsNullOrEmpty(dictionary[ParameterNames.ItemHrid]))
            {
                stringBuilder.Replace("{ItemOrRevisionName}",
                                       "Item " + dictionary[ParameterNames.ItemHrid]);

            }
        }
        #endregion
    }
}
