using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper;
using GH_IO.Types;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    /// <summary>
    /// Helper class for canvas operations using the SDK.
    /// </summary>
    public class CanvasMapper
    {
        private const string MAPPER_NAME = "CanvasMapper";

        // ComponentGuid → IGH_ObjectProxy. Static because service instances are short-lived but
        // ComponentServer.ObjectProxies is stable for the server's lifetime. Hits skip the linear
        // scan + CreateInstance loop.
        private static readonly object _proxyCacheLock = new object();
        /// <summary>
        /// Guarded by _proxyCacheLock; entries are never evicted, and misses are not cached, so an
        /// unknown guid rescans every time.
        /// </summary>
        private static readonly Dictionary<Guid, IGH_ObjectProxy> _proxyByComponentGuid = new Dictionary<Guid, IGH_ObjectProxy>();

        /// <summary>
        /// Finds the GUID of a component by its name or NickName.
        /// </summary>
        /// <param name="componentName">Component name (e.g.: "Addition", "+", "Add")</param>
        /// <returns>Component GUID or Empty GUID if not found</returns>
        public static Guid FindComponentGuidByName(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "FindComponentGuidByName", "Component name is null or empty");
                return Guid.Empty;
            }

            try
            {
                var componentServer = Instances.ComponentServer;
                if (componentServer == null)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "FindComponentGuidByName", "ComponentServer is not available");
                    return Guid.Empty;
                }

                // Search by exact name
                var proxy = componentServer.FindObjectByName(componentName, true, true);
                if (proxy != null)
                {
                    return proxy.Guid;
                }

                // Fallback: iterate over all components looking for Name or NickName
                foreach (var p in componentServer.ObjectProxies)
                {
                    // The first proxy whose name or nickname matches ignoring case wins;
                    // duplicates after it are unreachable here.
                    if (p.Desc.Name.Equals(componentName, StringComparison.OrdinalIgnoreCase) ||
                        p.Desc.NickName.Equals(componentName, StringComparison.OrdinalIgnoreCase))
                    {
                        return p.Guid;
                    }
                }

                DevelopmentLogger.LogWarning(MAPPER_NAME, "FindComponentGuidByName", $"Component not found: {componentName}");
                return Guid.Empty;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "FindComponentGuidByName", $"Error finding component: {ex.Message}");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Finds the ObjectProxy of a component by its GUID.
        /// </summary>
        /// <param name="componentGuid">Component GUID</param>
        /// <returns>ObjectProxy or null if not found</returns>
        public static IGH_ObjectProxy FindProxyByGuid(Guid componentGuid)
        {
            var cs = Instances.ComponentServer;
            if (cs == null)
            {
                DevelopmentLogger.LogWarning(MAPPER_NAME, "FindProxyByGuid", "Instances.ComponentServer is null");
                return null;
            }

            // Cache hit — skips the linear scan + CreateInstance loop on the hot path.
            lock (_proxyCacheLock)
            {
                if (_proxyByComponentGuid.TryGetValue(componentGuid, out var cached))
                    return cached;
            }

            // Step 1: cheap proxy.Guid match — covers components whose component-GUID
            // matches the proxy descriptor GUID directly.
            var proxy = cs.ObjectProxies.FirstOrDefault(p => p != null && p.Guid == componentGuid);
            if (proxy != null)
            {
                CacheProxy(componentGuid, proxy);
                return proxy;
            }

            // Step 2: slow path — instantiate each non-user-object proxy and compare
            // ComponentGuid. User-object proxies are skipped.
            foreach (var p in cs.ObjectProxies)
            {
                // User-object proxies are skipped by type name, not by type, so a renamed class
                // would no longer be excluded.
                if (p == null || p.GetType().Name == "GH_UserObjectProxy") continue;

                IGH_DocumentObject instance;
                // CreateInstance can throw for some plugin components; those proxies are skipped.
                try { instance = p.CreateInstance(); }
                catch { continue; }

                if (instance == null) continue;
                if (instance.ComponentGuid != componentGuid) continue;

                CacheProxy(componentGuid, p);
                return p;
            }

            return null;
        }

        private static void CacheProxy(Guid componentGuid, IGH_ObjectProxy proxy)
        {
            lock (_proxyCacheLock)
            {
                // Last writer wins; two threads resolving the same guid store the same proxy.
                _proxyByComponentGuid[componentGuid] = proxy;
            }
        }

        /// <summary>
        /// Gets a list of all available active components.
        /// </summary>
        /// <returns>Dictionary with Name -&gt; GUID</returns>
        public static Dictionary<string, Guid> GetAvailableComponents()
        {
            var components = new Dictionary<string, Guid>();

            try
            {
                var componentServer = Instances.ComponentServer;
                if (componentServer == null)
                {
                    DevelopmentLogger.LogWarning(MAPPER_NAME, "GetAvailableComponents", "ComponentServer is not available");
                    return components;
                }

                foreach (var proxy in componentServer.ObjectProxies)
                {
                    var name = proxy.Desc.Name;
                    // On duplicate names the first proxy seen keeps the entry.
                    if (!string.IsNullOrEmpty(name) && !components.ContainsKey(name))
                    {
                        components[name] = proxy.Guid;
                    }
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(MAPPER_NAME, "GetAvailableComponents", $"Error getting components: {ex.Message}");
            }

            return components;
        }

        /// <summary>
        /// Gets the canvas position of an existing component.
        /// </summary>
        /// <param name="obj">Canvas object</param>
        /// <returns>Position (X, Y) or Empty Point if not found</returns>
        public static PointF GetComponentPosition(IGH_DocumentObject obj)
        {
            if (obj == null || obj.Attributes == null)
                return PointF.Empty;

            // Pivot is the object's anchor point in canvas coordinates.
            return obj.Attributes.Pivot;
        }
    }
}
