/*
 * Defines what a notification plugin must provide: a name, an initialize step and a shutdown step.
 * The plugin base class and the assembly proxy derive from MarshalByRefObject, so they can be
 * called through proxies across application domains, while the serializable parameters and
 * attribute travel by copy. An assembly names its plugin and entry type through the assembly-level
 * attribute, which the proxy reads by loading the file.
 */
using Melnotro.Sdk.DxpAppServer;
using System;
using System.Reflection;

namespace Melnotro.DxpAppServer.NotificationPlugins
{
    public interface INotificationPlugin
    {
        string Name { get; }
        void Initialize();
        void Shutdown();
    }

    public interface IPluginParameters
    {
        string Space { get; set; }
        string Domain { get; set; }
    }

    [Serializable]
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
    public sealed class NotificationPluginAttribute : Attribute
    {
        public string PlugInName { get; private set; }
        public string EntryType { get; private set; }

        public NotificationPluginAttribute(string pluginName, string entryType)
        {
            PlugInName = pluginName;
            EntryType = entryType;
        }
    }

    [Serializable]
    public class PluginParameters : IPluginParameters
    {
        public PluginParameters() { }

        public string Space { get; set; }
        public string Domain { get; set; }
    }

    public abstract class NotificationPlugin : MarshalByRefObject, INotificationPlugin
    {
        /// <summary>
        /// Not assigned anywhere in this class, so it stays null unless derived code sets it.
        /// </summary>
        protected EDSClient EdsClient;
        protected IPluginParameters PluginParameters;

        public abstract string Name { get; }
        public abstract void Initialize();
        public abstract void Shutdown();

        protected NotificationPlugin(IPluginParameters pluginParameters)
        {
            PluginParameters = pluginParameters;
        }
    }

    public class LoadAssemblyAttributesProxy : MarshalByRefObject
    {
        /// <summary>
        /// The method runs in the application domain that created this proxy, so the assembly is
        /// loaded there.
        /// </summary>
        public NotificationPluginAttribute[] LoadAssemblyAttributes(string assFile)
        {
            // Load assembly for inspection
            Assembly ass = Assembly.LoadFrom(assFile);
            // The array is empty when the assembly lacks the attribute, and AllowMultiple = false
            // keeps it to at most one entry.
            NotificationPluginAttribute[] atts = ass.GetCustomAttributes(typeof(NotificationPluginAttribute), false) as NotificationPluginAttribute[];
            return (atts);
        }
    }
}
