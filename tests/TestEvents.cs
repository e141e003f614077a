using System;
using System.IO;
using System.Threading;
using Melnotro.DxpAppServer.NotificationPlugins;
using Melnotro.NetConfiguration.Classes;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Events posted to the event service stand-in's folder, for plugins running as the loader runs
    /// them.
    /// </summary>
    public static class TestEvents
    {
        public static readonly IPluginParameters Parameters = new PluginParameters { Domain = "localhost:8080" };

        /// <returns>the plugin, initialized: it reads its channel from now on</returns>
        public static T Started<T>(T plugin) where T : INotificationPlugin
        {
            TestDatabase.EnsureSystemUser();
            plugin.Initialize();
            return plugin;
        }

        /// <summary>
        /// Posts the event (an object is written as JSON) and waits until the plugin has
        /// acknowledged it.
        /// </summary>
        public static void Process(string channel, object content, DateTime? sentTime = null)
        {
            Process(AppsServerConfigWrapper.Instance.EdsServiceUrl, channel, content, sentTime);
        }

        public static void Process(string edsFolder, string channel, object content, DateTime? sentTime = null)
        {
            var folder = Path.Combine(edsFolder, channel);
            Directory.CreateDirectory(folder);
            var draft = Path.Combine(edsFolder, Guid.NewGuid().ToString());
            File.WriteAllText(draft, content as string ?? JsonConvert.SerializeObject(content));
            File.SetLastWriteTimeUtc(draft, sentTime ?? DateTime.UtcNow);
            var file = Path.Combine(folder, Path.GetFileName(draft));
            File.Move(draft, file);

            for (int i = 0; i < 300 && File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(file), "the event was not acknowledged");
        }
    }
}
