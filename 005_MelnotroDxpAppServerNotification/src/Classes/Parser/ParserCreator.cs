/*
 * Chooses a parsing strategy from an event name, giving a new lifecycleRequestsParser for each of
 * five lifecycle request events.
 */
namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Classes.Parser
{
    class ParserCreator
    {
        public static IParsingStrategy Create(string eventName)
        {
            switch (eventName)
            {
                case "LifecycleRequestCreate":
                case "LifecycleRequestAssigneeChange":
                case "LifecycleRequestComplete":
                case "LifecycleRequestReject":
                case "LifecycleRequestCancel":
                    return new lifecycleRequestsParser();
                default:
                    // Any other name, null included, yields null, so callers must check the result
                    // before SetStrategy.
                    return null;
            }
        }
    }
}
