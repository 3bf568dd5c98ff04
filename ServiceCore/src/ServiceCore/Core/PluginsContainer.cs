/*
 * Loads plugin assemblies from the "plugins" folder under Program.AssemblyPath. For each DLL it
 * runs CoreService.LoadSubasms, then creates every class that implements one of the factory
 * interfaces. Each instance is registered by PluginName in public dictionaries, and a repeated
 * name overwrites the earlier entry. Reader and flow-block factories are also stored as web
 * modules. RegPluginsStatic lets those modules register their static files and builds the combined
 * JS and CSS from them, so it must run after LoadPlugins to include them. The static rootlock is
 * shared by all containers and guards registration and enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

using ExportPluginsTypes;

namespace ServiceCore.Core
{
    public class PluginsContainer
    {
        static Object rootlock = new object();

        Action<String> onLog;

        public Dictionary<String, IRfidPluginFabric> readersFabrics = new Dictionary<String, IRfidPluginFabric>();
        public Dictionary<String, IFlowBlockPluginFabric> flowblocksFabrics = new Dictionary<String, IFlowBlockPluginFabric>();
        public Dictionary<String, IWebPlugin> webmodules = new Dictionary<String, IWebPlugin>();
        public Dictionary<String, IConfigPagePlugin> configpages = new Dictionary<String, IConfigPagePlugin>();

        public PluginsContainer(Action<String> onLog)
        {
            this.onLog = onLog;
        }

        void Logging(String msg)
        {
            onLog(msg);
        }

        void PluginLog(String msg)
        {
            onLog("\t\t" + msg);
        }

        /// <summary>
        /// Starts from the existing "js/_plugins.js" content in ServiceWorkerHost.files, which must
        /// be present or the lookup throws. It then appends each web module's JS part on its own
        /// line.
        /// </summary>
        Byte[] MakePluginsJS()
        {
            var js_sb = new StringBuilder();
            js_sb.Append(UTF8Encoding.UTF8.GetString(ServiceWorkerHost.files["js/_plugins.js"]));
            lock (rootlock)
            {
                foreach (var plugin in webmodules.Values)
                    js_sb.AppendLine(plugin.jsPart());
            }
            return UTF8Encoding.UTF8.GetBytes(js_sb.ToString());
        }

        /// <summary>
        /// Unlike the JS, the CSS has no base content and consists only of the module parts.
        /// </summary>
        Byte[] MakePluginsCss()
        {
            var css_sb = new StringBuilder();
            lock (rootlock)
            {
                foreach (var plugin in webmodules.Values)
                    css_sb.AppendLine(plugin.cssPart());
            }
            return UTF8Encoding.UTF8.GetBytes(css_sb.ToString());
        }

        /// <summary>
        /// The nested locks inside MakePluginsJS and MakePluginsCss succeed because C# locks are
        /// reentrant. The combined files are written after the plugins' own registration, so they
        /// replace any entry of the same name.
        /// </summary>
        public void RegPluginsStatic(Dictionary<string, byte[]> static_files)
        {
            lock (rootlock)
            {
                foreach (var plugin in webmodules.Values)
                    plugin.RegisterStatics(static_files);
                static_files["css/_plugins.css"] = MakePluginsCss();
                static_files["js/_plugins.js"] = MakePluginsJS();
            }
        }

        /// <summary>
        /// Shifts the elements from dest to source-1 right by one, then puts the source element at
        /// dest, which requires dest &lt;= source. For example, [a,b,c,d] with source 2 and dest 0
        /// becomes [c,a,b,d].
        /// </summary>
        void MoveWithinArray(Array array, int source, int dest)
        {
            var o = array.GetValue(source);
            Array.Copy(array, dest, array, dest + 1, source - dest);
            array.SetValue(o, dest);
        }

        public void LoadPlugins()
        {
            Logging("Begin load plugins");
            if (!Directory.Exists(Path.Combine(Program.AssemblyPath, "plugins")))
            {
                PluginLog("No plugins directory found");
            }
            else
            {
                var dlls = Directory.GetFiles(Path.Combine(Program.AssemblyPath, "plugins"), "*.dll");
                if (dlls.Length == 0)
                {
                    PluginLog("No plugins found");
                }
                else
                {
                    //кое-что подправим - переместим ReaderDemo в начало
                    {
                        // The name is matched as a case-insensitive suffix, and only the first
                        // match is moved so it loads first.
                        int demoIndex = -1;
                        for (int i = 0; i < dlls.Length; i++)
                        {
                            if (dlls[i].ToLower().EndsWith("readerdemo.dll"))
                            {
                                demoIndex = i;
                                break;
                            }
                        }
                        if (demoIndex >= 0)
                            MoveWithinArray(dlls, demoIndex, 0);
                    }

                    foreach (var dll in dlls)
                        LoadAssembly(dll);
                }
            }
        }

        /// <summary>
        /// Errors are logged and not rethrown, so one bad DLL does not stop the rest from loading.
        /// This includes the "Is not plugin" error from ProcessTypes.
        /// </summary>
        void LoadAssembly(String dllName)
        {
            try
            {
                var pluginAssembly =
                    Assembly.LoadFile(Path.GetFullPath(dllName));
                PluginLog("Loading " + dllName);
                lock (rootlock)
                {
                    CoreService.LoadSubasms(pluginAssembly);
                    ProcessTypes(pluginAssembly);
                }
            }
            catch (Exception ex)
            {
                PluginLog("ErrorLoad(" + dllName + "): " + ex.Message);
            }
        }

        /// <summary>
        /// A class that implements several factory interfaces is instantiated once for each of
        /// them.
        /// </summary>
        void ProcessTypes(Assembly pluginAssembly)
        {
            bool isplugin = false;

            foreach (var assemblyType in pluginAssembly.GetTypes())
            {
                if (!assemblyType.IsClass)
                    continue;
                foreach (var iface_type in assemblyType.GetInterfaces())
                {
                    if (iface_type == typeof(IRfidPluginFabric))
                    {
                        LoadReaderPlugin(assemblyType);
                        isplugin = true;
                    }
                    if (iface_type == typeof(IFlowBlockPluginFabric))
                    {
                        LoadFlowBlockPlugin(assemblyType);
                        isplugin = true;
                    }
                    if (iface_type == typeof(IConfigPagePlugin))
                    {
                        LoadConfigPagePlugin(assemblyType);
                        isplugin = true;
                    }
                }
            }

            // LoadSubasms has already run for this assembly, and only the plugin registration was
            // skipped.
            if (!isplugin)
                throw new Exception("Is not plugin");
        }

        void LoadReaderPlugin(Type assemblyType)
        {
            var fabric = (IRfidPluginFabric)Activator.CreateInstance(assemblyType);
            readersFabrics[fabric.PluginName()] = fabric;
            // The same factory instance is stored under its name in both dictionaries, so it adds
            // JS and CSS parts too.
            webmodules[fabric.PluginName()] = fabric;
        }

        void LoadFlowBlockPlugin(Type assemblyType)
        {
            var fabric = (IFlowBlockPluginFabric)Activator.CreateInstance(assemblyType);
            flowblocksFabrics[fabric.PluginName()] = fabric;
            webmodules[fabric.PluginName()] = fabric;
        }

        void LoadConfigPagePlugin(Type assemblyType)
        {
            var page = (IConfigPagePlugin)Activator.CreateInstance(assemblyType);
            // Config pages are not added to webmodules, so they add no static files, JS or CSS.
            configpages[page.PluginName()] = page;
        }
    }
}
