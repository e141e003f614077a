/*
 * Starts the notification service. On application start it logs, then on a background task loads
 * and initializes the plugins and, when configuration enables it, schedules the periodic email
 * run. Every request not aimed at the service page is redirected to it, and application end
 * unloads the plugins.
 */
namespace Melnotro.DxpAppServer.NotificationsService
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Melnotro.DxpAppServer.NotificationPlugins;
    using Melnotro.DxpAppServer.NotificationsCommon;
    using Melnotro.DxpAppServer.NotificationsService.Classes;
    using Melnotro.NetConfiguration.Classes;

    public class Global : HttpApplication
    {
        protected void Application_Start()
        {
            NLogHelper.ConfigurateLogger("NotificationsService");
            NLogHelper.Info("WebService started");

            // The work runs on a separate task so startup does not wait for it; the rethrow only
            // faults that task, after the error has been logged.
            new Task(() =>
            {
                try
                {
                    PluginManager.LoadPlugins(GetPluginParameters());
                    PluginManager.InitPlugins();
                    SendEmails();
                }
                catch (Exception ex)
                {
                    NLogHelper.Error(ex);
                    throw;
                }
            }).Start();
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Any other path, including the site root, is redirected to the service page.
            if (Request.AppRelativeCurrentExecutionFilePath != "~/NotificationsService.asmx")
            {
                Response.Redirect("~/NotificationsService.asmx");
            }
        }

        protected void Application_End(object sender, EventArgs e)
        {
            NLogHelper.Trace("Unload plugins...");
            PluginManager.UnloadPlugins();
            NLogHelper.Info("WebService stopped");
        }

        private IPluginParameters GetPluginParameters()
        {
            var pluginParameters = new PluginParameters
            {
                Domain = AppsServerConfigWrapper.Instance.WebServiceUrl
            };

            return pluginParameters;
        }

        private void SendEmails()
        {
            if (AppsServerConfigWrapper.Instance.SendMailEnabled)
            {
                var cancellationTokenSource = new CancellationTokenSource();
                // The interval comes from configuration in milliseconds; a value that is not an
                // integer makes int.Parse throw, and the startup task logs that error.
                PeriodicTaskFactory.Start(() => NotificationsManager.SendEmails(),
                    int.Parse(AppsServerConfigWrapper.Instance.CheckMailIntervalInMs), 0, -1, -1, true,
                    cancellationTokenSource.Token);
            }
        }
    }
}
