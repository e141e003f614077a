using Melnotro.DxpAppServer.NotificationPlugins;

[assembly: NotificationPlugin("VcsPlugin", "Melnotro.DxpAppServer.NotificationPlugins.VcsPlugin.VcsPlugin")]
