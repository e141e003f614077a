/*
 * Delegates message handling to a swappable strategy: the repository given at construction is kept
 * and handed to whichever strategy SetStrategy installed, and both notification methods forward to
 * that strategy.
 */
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Data;
using Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Models;

namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    public class MessageParser
    {
        public MessageParser(IRepository repository)
        {
            Repository = repository;
        }
        
        protected IRepository Repository { get; set; }
        protected IParsingStrategy ParsingStrategy { get; set; }

        /// <summary>
        /// Must be called before either forwarding method, since the strategy starts unset; calling
        /// it again replaces the strategy for later calls.
        /// </summary>
        public void SetStrategy(IParsingStrategy parsingStrategy)
        {
            ParsingStrategy = parsingStrategy;
        }

        public NotificationParams GetNotificationParams(dynamic contentJson, IPluginParameters pluginParameters)
        {
	        return ParsingStrategy.GetNotificationParams(Repository, contentJson, pluginParameters);
        }
        
        public void SendNotifications(DataContext context, string messageGuid, string objectGuid, string parentObjectGuid)
        {
            ParsingStrategy.SendNotifications(context, messageGuid, objectGuid, parentObjectGuid);
        }
    }
}
