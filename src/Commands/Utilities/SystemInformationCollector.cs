using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Rhino;

namespace GH_Plugin.InlineChat.Commands.Utilities
{
    /// <summary>
    /// Utility class for collecting system information including loaded plugins
    /// </summary>
    public static class SystemInformationCollector
    {
        /// <summary>
        /// Collects comprehensive system information
        /// </summary>
        /// <returns>JSON string containing system information</returns>
        public static string CollectSystemInformation()
        {
            var systemInfo = new SystemInfo
            {
                OperatingSystem = GetOperatingSystem(),
                GrasshopperVersion = GetGrasshopperVersion(),
                RhinoVersion = GetRhinoVersion(),
                LoadedPlugins = GetLoadedPlugins()
            };

            // Nulls are dropped from the output, but each getter below returns "Unknown" rather
            // than null, so those fields stay present.
            return JsonConvert.SerializeObject(systemInfo, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Gets the operating system information
        /// </summary>
        /// <returns>OS information string</returns>
        private static string GetOperatingSystem()
        {
            try
            {
                var os = Environment.OSVersion;
                // Service pack text is appended only when present; an empty string adds nothing.
                return $"{os.Platform} {os.Version}{(string.IsNullOrEmpty(os.ServicePack) ? "" : " " + os.ServicePack)}";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Gets the Grasshopper version
        /// </summary>
        /// <returns>Grasshopper version string</returns>
        private static string GetGrasshopperVersion()
        {
            try
            {
                // This reads the version of the assembly that defines GH_Component, which is the
                // Grasshopper assembly.
                return typeof(GH_Component).Assembly.GetName().Version?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Gets the Rhino version
        /// </summary>
        /// <returns>Rhino version string</returns>
        private static string GetRhinoVersion()
        {
            try
            {
                var version = RhinoApp.Version;
                var buildDate = RhinoApp.BuildDate;
                return $"{version.Major}.{version.Minor}.{version.Build} (Build: {buildDate:yyyy-MM-dd})";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Gets information about loaded plugins in Grasshopper (including components, parameters, and libraries)
        /// </summary>
        /// <returns>List of plugin information</returns>
        private static List<PluginInfo> GetLoadedPlugins()
        {
            var plugins = new List<PluginInfo>();

            try
            {
                // Collect component server objects - this includes all loaded plugins and their components
                var componentServer = Instances.ComponentServer;
                if (componentServer != null)
                {
                    var proxies = componentServer.ObjectProxies;
                    if (proxies != null)
                    {
                        // Group by LibraryGuid to identify unique plugins
                        var uniquePlugins = proxies
                            .Where(p => p != null && p.Exposure != Grasshopper.Kernel.GH_Exposure.hidden && p.Exposure != Grasshopper.Kernel.GH_Exposure.obscure)
                            .GroupBy(p => p.LibraryGuid)
                            .Select(g => g.First())
                            .OrderBy(p => p.LibraryGuid);

                        foreach (var proxy in uniquePlugins)
                        {
                            try
                            {
                                // Each kept proxy is instantiated to read a fallback name; a failure
                                // skips that library rather than aborting the whole list.
                                var instance = proxy.CreateInstance();
                                var plugin = new PluginInfo
                                {
                                    Name = componentServer.FindAssembly(proxy.LibraryGuid)?.Name ?? instance?.Name ?? "Unknown",
                                    Guid = proxy.LibraryGuid.ToString(),
                                    Type = GetPluginType(proxy),
                                    Version = "Unknown" // Version info not readily available from proxy
                                };
                                plugins.Add(plugin);
                            }
                            catch
                            {
                                // Skip plugins that cannot be instantiated
                                continue;
                            }
                        }
                    }
                }
            }
            catch
            {
                // If collection fails, return empty list rather than throwing
            }

            return plugins;
        }

        /// <summary>
        /// Gets the plugin type based on the object proxy
        /// </summary>
        /// <param name="proxy">Object proxy</param>
        /// <returns>Plugin type string</returns>
        private static string GetPluginType(IGH_ObjectProxy proxy)
        {
            try
            {
                var category = proxy.Desc?.Category ?? "";
                // The category check runs before the kind check, so a compiled object in a
                // "Params" category is reported as a Parameter.
                if (category.IndexOf("Params", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Parameter";
                if (proxy.Kind == Grasshopper.Kernel.GH_ObjectType.CompiledObject)
                    return "Component";
                return "Library";
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Structure for system information
        /// </summary>
        private class SystemInfo
        {
            public string OperatingSystem { get; set; }
            public string GrasshopperVersion { get; set; }
            public string RhinoVersion { get; set; }
            public List<PluginInfo> LoadedPlugins { get; set; }
        }

        /// <summary>
        /// Structure for plugin information
        /// </summary>
        private class PluginInfo
        {
            public string Name { get; set; }
            public string Version { get; set; }
            public string Guid { get; set; }
            public string Type { get; set; }
        }
    }
}
