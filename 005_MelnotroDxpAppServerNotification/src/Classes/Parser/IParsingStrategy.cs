/*
 * Contract for strategies that turn raw content into NotificationParams and send notifications for
 * a message.
 */
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Models;

namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Classes.Parser
{
    public interface IParsingStrategy
    {
        NotificationParams GetNotificationParams(IRepository repository, object contentJson, string spaceGuid, string domain);
        /// <summary>
        /// Takes the same NotificationParams type that GetNotificationParams returns, so that
        /// result can be passed straight in.
        /// </summary>
        void SendNotifications(DataContext context, string messageGuid, NotificationParams notifParams);
    }
}
