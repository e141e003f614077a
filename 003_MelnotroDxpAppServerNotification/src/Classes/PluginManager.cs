/*
 * Wraps one static NotificationPluginsLoader shared by the whole process. Callers must run
 * LoadPlugins before InitPlugins, which calls Initialize on each loaded plugin, and UnloadPlugins
 * at shutdown.
 */
namespace Melnotro.DxpAppServer.NotificationsService.Classes
{
    using NotificationPlugins;
    using NotificationsCommon;

    public class PluginManager
    {
        private static NotificationPluginsLoader loader = new NotificationPluginsLoader();

        public static void LoadPlugins(IPluginParameters pluginParameters)
        {
            loader.LoadAllPlugIns(pluginParameters);
        }

        public static void InitPlugins()
        {
            loader.PlugIns.ForEach(plugin => plugin.Initialize());
        }

        public static void UnloadPlugins()
        {
            loader.UnloadAllPlugins();
        }
    }
}
