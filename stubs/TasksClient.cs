// Stand-in for the platform's tasks service client (Melnotro.Sdk.DxpAppServer; its server does not
// run here). TasksServiceUrl names a folder of "<task guid>.json" files, each a
// TaskLifecycleRequestExt.
using System.Collections.Generic;
using System.IO;
using Melnotro.Sdk.DxpAppServer.TasksServiceProxy;
using Newtonsoft.Json;

namespace Melnotro.Sdk.DxpAppServer
{
    public class TasksClient
    {
        private readonly string folder;

        public TasksClient(string url)
        {
            folder = url;
        }

        public string SessionId { get; set; }

        /// <returns>the task, or null for an unknown task GUID</returns>
        public TaskLifecycleRequestExt GetTaskByGuid(string taskGuid)
        {
            var file = Path.Combine(folder, taskGuid + ".json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<TaskLifecycleRequestExt>(File.ReadAllText(file)) : null;
        }
    }
}

namespace Melnotro.Sdk.DxpAppServer.TasksServiceProxy
{
    public class TaskLifecycleRequestExt
    {
        public string ObjectGuid { get; set; }
        public string ObjectHrid { get; set; }
        public TaskAssignee Assignee { get; set; }
    }

    public class TaskAssignee
    {
        public List<TaskAssigneeEntry> Users { get; set; }
        public List<TaskAssigneeEntry> Groups { get; set; }
    }

    public class TaskAssigneeEntry
    {
        public string Guid { get; set; }
    }
}
