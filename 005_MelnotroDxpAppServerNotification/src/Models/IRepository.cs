namespace Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.Models
{
    /// <summary>
    /// Lookups handed to the parsing strategies; the lifecycle request parser needs none.
    /// </summary>
    public interface IRepository
    {
    }
}
