/*
 * Defines the contract for a parsing strategy: build notification parameters from a message's
 * dynamic JSON content using a repository and plugin parameters, then send notifications for a
 * message.
 */
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    public interface IParsingStrategy
    {
        NotificationParams GetNotificationParams(IRepository repository, dynamic contentJson,
            IPluginParameters pluginParameters);

        /// <summary>
        /// Takes a data context directly, unlike GetNotificationParams, which reads through the
        /// repository.
        /// </summary>
        void SendNotifications(DataContext context, string messageGuid,
            string objectGuid, string parentObjectGuid);
    }
}
