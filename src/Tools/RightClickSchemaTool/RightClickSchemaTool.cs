using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.SDK.Mappers;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.RightClickSchemaTool
{
    public static class RightClickSchemaTool
    {
        private const string LOG_CATEGORY = "RightClickSchemaTool";

        // Source tags surfaced on LookupResult.Source. Test suites match against
        // these values, so they form a stable contract with the caller.
        private const string SOURCE_LIVE = "live-extraction";

        // Cache of resolved-by-GUID proxies, so repeated lookups of the same
        // component GUID skip scanning GH_ComponentServer.ObjectProxies.
        private static readonly object _proxyCacheLock = new object();
        private static readonly Dictionary<Guid, IGH_ObjectProxy> _proxyByComponentGuid = new Dictionary<Guid, IGH_ObjectProxy>();

        /// <summary>
        /// Result of a single schema lookup. Source lets the caller
        /// know which mode was used (and we surface "ambiguity" cases via
        /// the optional Error string — Found is still true so callers can
        /// use the schema, but UX can show a warning).
        /// </summary>
        public sealed class LookupResult
        {
            public bool Found { get; set; }
            public string ResolvedGuid { get; set; }
            public string ResolvedName { get; set; }
            public RightClickSchema Schema { get; set; }
            public string Source { get; set; } // "live-canvas" | "live-extraction"
            public string Error { get; set; }
        }

        /// <summary>
        /// Single entry point. The argument is treated as a Component GUID first;
        /// if it doesn't parse, as a component name.
        /// 
        /// Resolution order is GUID-first (LIVE CANVAS INSTANCE → PROXY) because
        /// it is strictly correct: the GUID identifies the exact component the
        /// user asked about. Name-based fallback exists only because callers
        /// often pass component names (e.g. cache_builder).
        /// </summary>
        public static LookupResult GetSchema(string guidOrName)
        {
            if (string.IsNullOrWhiteSpace(guidOrName))
            {
                return NotFound(null, "Input is null or whitespace");
            }

            DevelopmentLogger.LogImmediateInfo(LOG_CATEGORY, "GetSchema", $"Resolving '{guidOrName}'");

            // A string that parses as a GUID is never tried as a name, so a component literally
            // named like a GUID is only reachable through GetSchemaByName.
            if (Guid.TryParse(guidOrName, out Guid guid))
            {
                return GetSchemaByGuid(guid);
            }

            return GetSchemaByName(guidOrName);
        }

        /// <summary>
        /// Packaged-version-safe lookup by Component GUID.
        /// Tries the live canvas instance first, then falls back to the proxy
        /// (creating a transient instance just for reflection).
        /// </summary>
        public static LookupResult GetSchemaByGuid(Guid componentGuid)
        {
            DevelopmentLogger.LogImmediateInfo(LOG_CATEGORY, "GetSchemaByGuid", $"Resolving by GUID '{componentGuid}'");

            // The argument is compared against canvas InstanceGuids first; only when no open
            // document holds it is it treated as a component type GUID.
            IGH_DocumentObject liveObject = FindLiveObjectByInstanceGuid(componentGuid);
            if (liveObject != null)
            {
                return ExtractFromLiveObject(liveObject, componentGuid);
            }

            var proxy = ResolveProxyByGuid(componentGuid);
            if (proxy == null)
            {
                string err = $"No canvas instance or proxy found with GUID '{componentGuid}'";
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "GetSchemaByGuid", err);
                return NotFound(componentGuid.ToString(), err);
            }

            // No ambiguity is possible on the GUID path, so Error stays null on success.
            return ExtractFromProxy(proxy, ambiguityNote: null);
        }

        /// <summary>
        /// Test-friendly lookup by Component Name.
        /// 
        /// Returns NotFound if no proxy matches, otherwise the first match's
        /// schema (with an "ambiguity" Error string when more than one proxy
        /// shares the name across namespaces).
        /// </summary>
        public static LookupResult GetSchemaByName(string componentName)
        {
            if (string.IsNullOrWhiteSpace(componentName))
            {
                return NotFound(null, "componentName is null or whitespace");
            }

            DevelopmentLogger.LogImmediateInfo(LOG_CATEGORY, "GetSchemaByName", $"Resolving by name '{componentName}'");

            var matches = ResolveProxiesByName(componentName);

            if (matches.Count == 0)
            {
                string err = $"No proxy with name '{componentName}'";
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "GetSchemaByName", err);
                return NotFound(resolvedGuid: null, error: err);
            }

            string ambiguityNote = null;
            if (matches.Count > 1)
            {
                // Skip(1) leaves out the match actually used, so with three matches the note lists
                // two GUIDs.
                var candidateGuids = string.Join(", ", matches.Skip(1).Select(p => p.Guid.ToString()));
                ambiguityNote = $"Ambiguous name — {matches.Count} matches; using first. Other GUIDs: {candidateGuids}";
                DevelopmentLogger.LogImmediateWarning(LOG_CATEGORY, "GetSchemaByName", ambiguityNote);
            }

            // Found stays true with the note in Error; callers must check Found rather than Error
            // to tell success from failure.
            return ExtractFromProxy(matches[0], ambiguityNote);
        }

        /// <summary>
        /// Walks every open GH_Document looking for a live IGH_DocumentObject
        /// whose InstanceGuid matches. Null if no document holds one.
        /// </summary>
        private static IGH_DocumentObject FindLiveObjectByInstanceGuid(Guid instanceGuid)
        {
            var documentServer = Instances.DocumentServer;
            if (documentServer == null) return null;

            foreach (var document in documentServer)
            {
                if (document == null) continue;

                // Upstream documents are not searched, so objects inside clusters are not found
                // here.
                var found = document.FindObject(instanceGuid, searchUpstreamObjects: false);
                // The first document in server order wins if the same InstanceGuid appears in more
                // than one document.
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Lift the live object's current state directly: every dropdown,
        /// value, options array, etc. The *_KnownKey components inside
        /// RightClickSchemaExtractor.Extract have a safety check that
        /// refuses to mutate a live GH_ValueList, so passing one of those
        /// through safely produces its generic schema.
        /// </summary>
        private static LookupResult ExtractFromLiveObject(IGH_DocumentObject component, Guid instanceGuid)
        {
            string resolvedGuid = instanceGuid.ToString();
            // Found is true here even when extraction throws; the failure is reported only through
            // Schema.Error.
            string resolvedName = component?.Name ?? "Unknown";

            RightClickSchema schema;
            try
            {
                schema = RightClickSchemaExtractor.Extract(component);
            }
            catch (Exception ex)
            {
                // Extraction failure is caught so one broken component yields a schema carrying
                // Error instead of aborting the lookup.
                string err = $"RightClickSchemaExtractor.Extract threw {ex.GetType().Name}: {ex.Message}";
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "ExtractFromLiveObject", $"{err} (instanceGuid={resolvedGuid}, name={resolvedName})");
                schema = new RightClickSchema { Error = err };
            }

            DevelopmentLogger.LogImmediateInfo(LOG_CATEGORY, "ExtractFromLiveObject",
                $"Extracted '{resolvedName}' (live, instanceGuid={resolvedGuid}) " +
                $"CL={schema.ComponentLevel?.Count ?? 0} " +
                $"In={schema.Inputs?.Count ?? 0} " +
                $"Out={schema.Outputs?.Count ?? 0} " +
                $"Err={(string.IsNullOrEmpty(schema.Error) ? "none" : "yes")}");

            DumpSchemaItems(schema, $"live, instanceGuid={resolvedGuid}, name={resolvedName}", "ExtractFromLiveObject");

            return new LookupResult
            {
                Found = true,
                ResolvedGuid = resolvedGuid,
                ResolvedName = resolvedName,
                Schema = schema,
                Source = "live-canvas"
            };
        }

        /// <summary>
        /// Materialises a transient instance from the proxy just to read its
        /// input/output param types via reflection, then extracts.
        /// 
        /// Note: if the extractor's *_KnownKey branch triggers, the instance
        /// is a generic GH_ValueList (fresh from CreateInstance) — the safety
        /// check correctly refuses to mutate it, so the result is the
        /// generic-component schema.
        /// </summary>
        private static LookupResult ExtractFromProxy(IGH_ObjectProxy proxy, string ambiguityNote)
        {
            string resolvedGuid = proxy.Guid.ToString();
            string resolvedName = proxy.Desc?.Name ?? "Unknown";

            IGH_DocumentObject instance;
            try
            {
                // CreateInstance runs third-party component constructors, so any exception type
                // can surface here.
                instance = proxy.CreateInstance();
            }
            catch (Exception ex)
            {
                string err = $"proxy.CreateInstance() threw {ex.GetType().Name}: {ex.Message}";
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "ExtractFromProxy", err);
                // Construction failure is Found=false with Schema left null, unlike extraction
                // failure, which is Found=true with an Error schema.
                return new LookupResult
                {
                    Found = false,
                    ResolvedGuid = resolvedGuid,
                    ResolvedName = resolvedName,
                    Source = SOURCE_LIVE,
                    Error = err
                };
            }

            if (instance == null)
            {
                string err = "proxy.CreateInstance() returned null — component may require dependencies not loaded";
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "ExtractFromProxy", $"{err} (guid={resolvedGuid}, name={resolvedName})");
                return new LookupResult
                {
                    Found = false,
                    ResolvedGuid = resolvedGuid,
                    ResolvedName = resolvedName,
                    Source = SOURCE_LIVE,
                    Error = err
                };
            }

            RightClickSchema schema;
            try
            {
                schema = RightClickSchemaExtractor.Extract(instance);
            }
            catch (Exception ex)
            {
                string err = $"RightClickSchemaExtractor.Extract threw {ex.GetType().Name}: {ex.Message}";
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "ExtractFromProxy", $"{err} (guid={resolvedGuid}, name={resolvedName})");
                schema = new RightClickSchema { Error = err };
            }

            DevelopmentLogger.LogImmediateInfo(LOG_CATEGORY, "ExtractFromProxy",
                $"Extracted '{resolvedName}' (guid={resolvedGuid}) " +
                $"CL={schema.ComponentLevel?.Count ?? 0} " +
                $"In={schema.Inputs?.Count ?? 0} " +
                $"Out={schema.Outputs?.Count ?? 0} " +
                $"Err={(string.IsNullOrEmpty(schema.Error) ? "none" : "yes")}");

            DumpSchemaItems(schema, $"proxy, guid={resolvedGuid}, name={resolvedName}", "ExtractFromProxy");

            return new LookupResult
            {
                Found = true,
                ResolvedGuid = resolvedGuid,
                ResolvedName = resolvedName,
                Schema = schema,
                Source = SOURCE_LIVE,
                Error = ambiguityNote // null on single-match resolution; set when name was ambiguous
            };
        }

        /// <summary>
        /// Logs every item of the component-level, input and output menus.
        /// Inputs and outputs are keyed by param index. Debugging aid.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0038:Use pattern matching", Justification = "<Pending>")]
        private static void DumpSchemaItems(RightClickSchema schema, string contextLabel, string source)
        {
            // Runs after the summary log line, so a null schema still gets its counts logged as
            // zero.
            if (schema == null) return;

            LogSchemaSection("CL", schema.ComponentLevel, contextLabel, source);

            if (schema.Inputs != null)
            {
                foreach (var kv in schema.Inputs)
                    LogSchemaSection($"In[{kv.Key}]", kv.Value, contextLabel, source);
            }

            if (schema.Outputs != null)
            {
                foreach (var kv in schema.Outputs)
                    LogSchemaSection($"Out[{kv.Key}]", kv.Value, contextLabel, source);
            }
        }

        private static void LogSchemaSection(string section, IList<RightClickMenuItem> items, string contextLabel, string source)
        {
            // Empty sections produce no lines, so a component with no options logs only its
            // summary.
            if (items == null || items.Count == 0) return;

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Each path segment is joined with "/", e.g. ["Maths", "Round"] logs as
                // "Maths/Round".
                string path = item.FullPath != null ? string.Join("/", item.FullPath) : "<null>";
                string optSuffix = item.GroupOptions != null && item.GroupOptions.Count > 0
                    ? $" options=[{string.Join(", ", item.GroupOptions)}]"
                    : "";

                DevelopmentLogger.LogImmediateInfo(LOG_CATEGORY, source,
                    $"[{contextLabel}] {section}[{i}]: kind={item.Kind ?? "?"} fullPath=[{path}]{optSuffix}");
            }
        }

        /// <summary>
        /// Resolves the proxy for a component GUID: the cache first, then the
        /// proxies' own Guid, then the ComponentGuid of a transient instance
        /// of each proxy. Null if nothing matches.
        /// </summary>
        private static IGH_ObjectProxy ResolveProxyByGuid(Guid componentGuid)
        {
            var componentServer = Instances.ComponentServer;
            if (componentServer == null)
            {
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "ResolveProxyByGuid", "Instances.ComponentServer is null");
                return null;
            }

            // The lock covers only the read; two threads missing together may both scan and both
            // write the same entry, which is harmless since the last write wins.
            lock (_proxyCacheLock)
            {
                if (_proxyByComponentGuid.TryGetValue(componentGuid, out var cached))
                {
                    return cached;
                }
            }

            // Phase 1: proxy's top-level Guid property. Works for most proxies;
            // short-circuits on first match.
            var byDesc = componentServer.ObjectProxies.FirstOrDefault(p => p != null && p.Guid == componentGuid);
            if (byDesc != null)
            {
                CacheProxy(componentGuid, byDesc);
                return byDesc;
            }

            // Phase 2: materialise each proxy's instance and compare the
            // instance's ComponentGuid. Slower but catches proxies whose
            // Guid property doesn't match the instance Guid.
            foreach (var p in componentServer.ObjectProxies)
            {
                if (p == null) continue;
                // Matched by type name string, so a renamed or differently named user-object proxy
                // type would not be skipped.
                if (p.GetType().Name == "GH_UserObjectProxy") continue; // skip native user objects

                IGH_DocumentObject candidate;
                try
                {
                    // Phase 2 instantiates every remaining proxy until a match, which can be slow
                    // on a large library; the cache limits this cost to the first lookup per GUID.
                    candidate = p.CreateInstance();
                }
                catch
                {
                    // Proxies whose constructor throws are skipped silently so one bad plug-in
                    // cannot stop the scan.
                    continue;
                }

                if (candidate == null) continue;

                if (candidate.ComponentGuid == componentGuid)
                {
                    CacheProxy(componentGuid, p);
                    return p;
                }
            }

            // Misses are not cached, so an unknown GUID repeats the full two-phase scan on each
            // call.
            return null;
        }

        /// <summary>
        /// Caches a resolved proxy. Thread-safe.
        /// </summary>
        private static void CacheProxy(Guid componentGuid, IGH_ObjectProxy proxy)
        {
            lock (_proxyCacheLock)
            {
                _proxyByComponentGuid[componentGuid] = proxy;
            }
        }

        /// <summary>
        /// Returns every proxy whose Desc.Name matches case-insensitively.
        /// Common names (e.g. "String") often return multiple from this list;
        /// that's why we expose the ambiguity in the caller above rather
        /// than silently picking the first.
        /// </summary>
        private static List<IGH_ObjectProxy> ResolveProxiesByName(string componentName)
        {
            var componentServer = Instances.ComponentServer;
            if (componentServer == null)
            {
                DevelopmentLogger.LogImmediateError(LOG_CATEGORY, "ResolveProxiesByName", "Instances.ComponentServer is null");
                return new List<IGH_ObjectProxy>();
            }

            // Order follows ObjectProxies, which decides which match GetSchemaByName treats as
            // first.
            return componentServer.ObjectProxies
                .Where(p => p != null && string.Equals(p.Desc?.Name, componentName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static LookupResult NotFound(string resolvedGuid, string error)
        {
            return new LookupResult
            {
                Found = false,
                ResolvedGuid = resolvedGuid,
                Error = error
            };
        }
    }
}
