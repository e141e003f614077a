using System;
using System.IO;
using System.Linq;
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
            WaitUntilAcknowledged(Post(edsFolder, channel, Draft(edsFolder, content, sentTime ?? DateTime.UtcNow)));
        }

        /// <summary>
        /// Posts the events at once, each sent a second before the next, so that the plugin reads
        /// them in one batch in that order, and waits until it has acknowledged them all.
        /// </summary>
        public static void ProcessTogether(string channel, params object[] contents)
        {
            var edsFolder = AppsServerConfigWrapper.Instance.EdsServiceUrl;
            var drafts = contents.Select((m, i) => Draft(edsFolder, m, DateTime.UtcNow.AddSeconds(i - contents.Length))).ToList();
            drafts.Select(m => Post(edsFolder, channel, m)).ToList().ForEach(WaitUntilAcknowledged);
        }

        private static string Draft(string edsFolder, object content, DateTime sentTime)
        {
            var draft = Path.Combine(edsFolder, Guid.NewGuid().ToString());
            Directory.CreateDirectory(edsFolder);
            File.WriteAllText(draft, content as string ?? JsonConvert.SerializeObject(content));
            File.SetLastWriteTimeUtc(draft, sentTime);
            return draft;
        }

        private static string Post(string edsFolder, string channel, string draft)
        {
            var folder = Path.Combine(edsFolder, channel);
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, Path.GetFileName(draft));
            File.Move(draft, file);
            return file;
        }

        private static void WaitUntilAcknowledged(string file)
        {
            for (int i = 0; i < 300 && File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(file), "the event was not acknowledged");
        }
    }
}
