/*
 * Exposes notification operations as SOAP web methods. Each call builds a fresh
 * NotificationsManager from the caller's session id and delegates to it, so this class keeps no
 * state between requests.
 */
namespace Melnotro.DxpAppServer.NotificationsService
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web.Services;
    using Melnotro.DxpAppServer.NotificationsService.Classes;
    using Melnotro.DxpAppServer.NotificationsService.Classes.DTO;

    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class NotificationsService : WebService
    {
        /// <summary>
        /// Adds and removes follow subscriptions of the given object kind in one call; objectToAdd
        /// and objectToDelete are passed through unchanged for the manager to interpret.
        /// </summary>
        [WebMethod]
        public void SetFollowData(string sessionId, string objectKind, string objectToAdd, string objectToDelete)
        {
            var notificationsManager = new NotificationsManager(sessionId);
            notificationsManager.SetFollowData(objectKind, objectToAdd, objectToDelete);
        }

        [WebMethod]
        public bool CheckFollowData(string sessionId, string objectGuid)
        {
            var notificationsManager = new NotificationsManager(sessionId);
            return notificationsManager.CheckFollowData(objectGuid);
        }

        /// <summary>
        /// searchParams is passed by reference, so any changes the manager makes to it are sent
        /// back to the client along with the list.
        /// </summary>
        [WebMethod]
        public List<NotificationItem> GetNotifications(string sessionId, ref NotificationsSearchParams searchParams)
        {
            var notificationsManager = new NotificationsManager(sessionId);
            return notificationsManager.GetNotifications(ref searchParams);
        }

        [WebMethod]
        public int GetNotificationCount(string sessionId, string eventSourceId)
        {
            var result = new NotificationsManager(sessionId);
            return result.GetNotificationsCount(eventSourceId);
        }

        /// <summary>
        /// notificationGuids arrives as a single string and is handed to the manager as is, both
        /// here and in RemoveNotifications.
        /// </summary>
        [WebMethod]
        public void MarkNotificationsAsRead(string sessionId, string notificationGuids)
        {
            var notificationsManager = new NotificationsManager(sessionId);
            notificationsManager.MarkNotificationsAsRead(notificationGuids);
        }

        [WebMethod]
        public void RemoveNotifications(string sessionId, string notificationGuids)
        {
            var notificationsManager = new NotificationsManager(sessionId);
            notificationsManager.RemoveNotifications(notificationGuids);
        }
    }
}
