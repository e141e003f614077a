/*
 * Discovers, loads and unloads notification plugins, each in its own AppDomain. LoadAllPlugIns
 * runs three stages in order. GetAssemblyNames reads each *Plugin.dll file's
 * NotificationPluginAttribute inside a temporary domain, CreateAppDomain makes one domain per
 * attribute, and InitPlugIn creates the plugin's entry type in that domain and keeps the returned
 * proxy. All three collections use the same attribute instances as keys or items, and
 * UnloadAllPlugins unloads the domains and clears the lists.
 */
using Melnotro.DxpAppServer.NotificationPlugins;
using Melnotro.NetConfiguration.Classes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;

namespace Melnotro.DxpAppServer.NotificationsCommon
{
    public class NotificationPluginsLoader
    {
        private Dictionary<NotificationPluginAttribute, AppDomain> _appDomains = new Dictionary<NotificationPluginAttribute, AppDomain>();
        private Dictionary<NotificationPluginAttribute, INotificationPlugin> _plugIns = new Dictionary<NotificationPluginAttribute, INotificationPlugin>();
        private List<NotificationPluginAttribute> _plugInsInfo = new List<NotificationPluginAttribute>();

        public NotificationPluginsLoader()
        {
            NLogHelper.ConfigurateLogger("NotificationsService");
        }

        public List<INotificationPlugin> PlugIns
        {
            // A new list is built on each read, and plugins that failed in InitPlugIn are absent
            // from it.
            get { return _plugIns.Values.ToList(); }
        }

        public void LoadAllPlugIns(IPluginParameters pluginParameters)
        {
            GetAssemblyNames();

            // Every domain is created before any plugin is instantiated, because InitPlugIn looks
            // up its domain in _appDomains.
            _plugInsInfo.ForEach(CreateAppDomain);
            _plugInsInfo.ForEach(m => InitPlugIn(m, pluginParameters));
        }

        /// <summary>
        /// Unloads the domains and forgets their plugins, so LoadAllPlugIns can scan again.
        /// </summary>
        public void UnloadAllPlugins()
        {
            // A domain whose unload throws is logged and stays in _appDomains, because Remove runs
            // after Unload inside the same try.
            _plugInsInfo.ForEach(UnLoadAppDomain);
            _plugIns.Clear();
            _plugInsInfo.Clear();
        }

        private void GetAssemblyNames()
        {
            // Searches the Plugins folder under the hosting web application's root, including
            // subfolders, for files ending in Plugin.dll.
            var assemblies = Directory.GetFiles(Path.Combine(HttpRuntime.AppDomainAppPath, "Plugins"), "*Plugin.dll", SearchOption.AllDirectories);

            var info = new AppDomainSetup();

            info.CachePath = AppDomain.CurrentDomain.SetupInformation.CachePath;
            info.ApplicationName = "TempDomain";
            var path = typeof(LoadAssemblyAttributesProxy).Assembly.CodeBase;
            path = new Uri(path).LocalPath;

            info.ApplicationBase = Path.GetDirectoryName(path);
            // Plugin assemblies are inspected in a throwaway domain so that unloading it releases
            // them, since an assembly loaded into the current domain cannot be unloaded.
            var appDomain = AppDomain.CreateDomain("TempDomain", AppDomain.CurrentDomain.Evidence, info);

            // The proxy is created inside the temporary domain from the
            // NotificationPluginInterfaces assembly. If the cast gives null, the loop adds
            // nothing.
            var proxy = appDomain.CreateInstanceAndUnwrap("NotificationPluginInterfaces", typeof(LoadAssemblyAttributesProxy).FullName) as LoadAssemblyAttributesProxy;

            foreach (var assembly in assemblies)
            {
                if (proxy != null)
                {
                    var infos = proxy.LoadAssemblyAttributes(assembly);
                    // Only the first attribute of each assembly is kept, and assemblies with none
                    // are skipped.
                    if (infos != null && infos.Length > 0)
                        _plugInsInfo.Add(infos[0]);
                }
            }

            AppDomain.Unload(appDomain);
        }

        private void CreateAppDomain(NotificationPluginAttribute plugInInfo)
        {
            var info = new AppDomainSetup();
            info.CachePath = AppDomain.CurrentDomain.SetupInformation.CachePath;
            info.ApplicationName = plugInInfo.PlugInName;
            info.ConfigurationFile = plugInInfo.PlugInName + ".dll.config";
            var path = typeof(LoadAssemblyAttributesProxy).Assembly.CodeBase;
            path = new Uri(path).LocalPath;

            // With the proxy's assembly in app\bin, ..\Plugins resolves to app\Plugins. That is
            // the same folder GetAssemblyNames scans when bin sits directly under the web root.
            info.ApplicationBase = Path.Combine(Path.GetDirectoryName(path), @"..\Plugins");

            var appDomain = AppDomain.CreateDomain(info.ApplicationName, AppDomain.CurrentDomain.Evidence, info);
            // Lets the plugin domain fall back to PluginResolveEventHandler when normal probing
            // cannot find a dependency.
            appDomain.AssemblyResolve += PluginResolveEventHandler;
            _appDomains.Add(plugInInfo, appDomain);
        }

        private void InitPlugIn(NotificationPluginAttribute plugInInfo, IPluginParameters pluginParameters)
        {
            var appDomain = _appDomains[plugInInfo];

            try
            {
                // The entry type's constructor receives pluginParameters, which therefore crosses
                // the domain boundary. Any failure, such as a missing type or a throwing
                // constructor, is logged below and leaves the plugin out of _plugIns while its
                // domain stays loaded.
                var plugIn = appDomain.CreateInstanceAndUnwrap(plugInInfo.PlugInName, plugInInfo.EntryType, false, BindingFlags.Default, null, new object[] { pluginParameters }, null, null) as INotificationPlugin;
                _plugIns.Add(plugInInfo, plugIn);
                NLogHelper.Trace("InitPlugIn '{0}': success", plugInInfo.PlugInName);
            }
            catch (Exception ex)
            {
                NLogHelper.Error("InitPlugIn '{0}' error: {1}", plugInInfo.PlugInName, ex);
            }
        }

        private void UnLoadAppDomain(NotificationPluginAttribute plugInInfo)
        {
            try
            {
                AppDomain.Unload(_appDomains[plugInInfo]);
                _appDomains.Remove(plugInInfo);
                NLogHelper.Trace("UnLoadAppDomain with plugin '{0}': success", plugInInfo.PlugInName);
            }
            catch (Exception ex)
            {
                NLogHelper.Error("UnLoadAppDomain with plugin '{0}' error: {1}", plugInInfo.PlugInName, ex);
            }
        }

        private static Assembly PluginResolveEventHandler(object sender, ResolveEventArgs args)
        {
            var an = new AssemblyName(args.Name);

            // System and Microsoft assemblies are never resolved from the plugin folder; such
            // requests, like those for a file the folder lacks, get null so the runtime falls back.
            if (an.Name.ToUpperInvariant().StartsWith("SYSTEM") || an.Name.ToUpperInvariant().StartsWith("MICROSOFT"))
                return null;

            var path = typeof(LoadAssemblyAttributesProxy).Assembly.CodeBase;
            path = new Uri(path).LocalPath;
            path = Path.GetDirectoryName(path);
            path = Path.Combine(path, @"..\Plugins");
            var assemblyPath = Path.Combine(path.ToLowerInvariant(), an.Name.ToLowerInvariant() + ".dll");
            try
            {
                Assembly r = Assembly.LoadFrom(assemblyPath);
                return r;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }
    }
}
