using Melnotro.DxpAppServer.NotificationPlugins;

[assembly: NotificationPlugin("ProjectsPlugin", "Melnotro.DxpAppServer.NotificationPlugins.ProjectsPlugin.ProjectsPlugin")]
