using Melnotro.DxpAppServer.NotificationPlugins;

[assembly: NotificationPlugin("TasksPlugin", "Melnotro.DxpAppServer.NotificationPlugins.TasksPlugin.TasksPlugin")]
