// Stand-in for the platform's event service client (Melnotro.Sdk.DxpAppServer; its server does not
// run here). EdsServiceUrl names a folder on this machine; a channel is a subfolder of it and an
// event is a file in a channel: ID is the file name, SentTime its last write time (UTC), Content
// its text. A user posts an event by writing a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Melnotro.Sdk.DxpAppServer
{
    public class EDSEvent
    {
        public string ID { get; set; }
        public DateTime SentTime { get; set; }
        public string Content { get; set; }
    }

    public class EDSClient
    {
        private readonly string folder;
        private readonly Dictionary<string, List<string>> listeners = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, string> readFiles = new Dictionary<string, string>();

        public EDSClient(string url)
        {
            folder = url;
        }

        public string SessionID { get; set; }

        public void RegisterEventChannel(string channelName)
        {
            Directory.CreateDirectory(Path.Combine(folder, channelName));
        }

        public void RegisterEventListener(string listenerName, List<string> channelNames)
        {
            listeners[listenerName] = channelNames;
        }

        /// <summary>
        /// At most maxCount events of the listener's channels, oldest first.
        /// </summary>
        public List<EDSEvent> ReadEvents(int maxCount, string listenerName, string filter, string source, string machineName)
        {
            var files = listeners[listenerName]
                .SelectMany(channel => new DirectoryInfo(Path.Combine(folder, channel)).GetFiles())
                .OrderBy(file => file.LastWriteTimeUtc)
                .Take(maxCount)
                .ToList();
            files.ForEach(file => readFiles[file.Name] = file.FullName);
            return files.Select(file => new EDSEvent
            {
                ID = file.Name,
                SentTime = file.LastWriteTimeUtc,
                Content = File.ReadAllText(file.FullName)
            }).ToList();
        }

        /// <summary>
        /// Acknowledges events read by this client: their files are removed.
        /// </summary>
        public void ProcessEvents(List<string> eventIds)
        {
            foreach (var id in eventIds.Where(readFiles.ContainsKey))
            {
                File.Delete(readFiles[id]);
                readFiles.Remove(id);
            }
        }
    }
}
