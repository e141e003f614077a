using Melnotro.DxpAppServer.NotificationPlugins;

[assembly: NotificationPlugin("VaultEventsPlugin", "Melnotro.DxpAppServer.NotificationPlugins.VaultEventsPlugin.VaultEventsPlugin")]
