/*
 * Maps an event name from an incoming notification to the parsing strategy for that event,
 * creating a fresh strategy object on each call.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.Classes.Parser
{
    internal class ParserCreator
    {
        /// <summary>
        /// Создаёт стратегию обработки сообщения для конкретного события
        /// </summary>
        /// <param name="eventName"></param>
        /// <returns></returns>
        public static IParsingStrategy Create(string eventName)
        {
            switch (eventName)
            {
                case "RevisionStateChange":
                    return new RevisionStateChangeParser();
                case "Release":
                    return new ReleaseParser();
                case "Delete":
                    return new DeleteParser();
                case "RemindApprovalRequest":
                    return new RemindApprovalRequestParser();
                // Any unlisted name, including null, gives null, so callers must check the result
                // before using it.
                default:
                    return null;
            }
        }
    }
}
