/*
 * Declares the contract for parsers that turn an event's JSON content into notification
 * parameters, using repository lookups.
 */
using Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Models;

namespace Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.Classes.Parser
{
    public interface IParsingStrategy
    {
        NotificationParams GetNotificationParams(IRepository repository, object contentJson, string spaceGuid, string domain);
    }
}
