/*
 * Builds a searchable catalog of every object the Grasshopper component server knows about, and
 * can save it as JSON or load it back. The build walks each server proxy, creates an instance
 * where it can, and reads names, category, assembly, author, version, input and output parameters
 * and input defaults into a ComponentInfo keyed by GUID. As each entry is added, UpdateMetadata
 * files its name under category, assembly, author and version indexes, and SortMetadata orders
 * those name lists once the walk is done. The finished database goes into static state shared by
 * the whole process. A later save writes two JSON files into a project folder found by
 * GetProjectBaseDirectory, which the load method also uses to read the database back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Database
{
    /// <summary>
    /// All state here is static, so every caller in the process sees the same Database and build
    /// flags.
    /// </summary>
    public class ComponentDatabaseBuilder
    {
        /// <summary>
        /// Guards only the check-and-set of IsBuilding. The build itself runs outside the lock, so
        /// a concurrent caller is turned away rather than queued.
        /// </summary>
        private static readonly object _buildLock = new object();

        /// <summary>
        /// One catalog entry per proxy, stored in ComponentDatabase.Components under Guid. Entries
        /// made when extraction fails carry only the proxy-level fields plus Error. Author and
        /// Version can stay null when nothing supplies them.
        /// </summary>
        public class ComponentInfo
        {
            public string Guid { get; set; }
            public string Name { get; set; }
            public string Nickname { get; set; }
            public string Description { get; set; }
            public string Category { get; set; }
            public string Subcategory { get; set; }
            public string Author { get; set; }
            public string Version { get; set; }
            public string Assembly { get; set; }
            public string AssemblyLocation { get; set; }
            public string Exposure { get; set; }
            public bool Obsolete { get; set; }
            public bool Hidden { get; set; }
            public string Error { get; set; }
            public bool HasIcon24 { get; set; }
            public bool HasPreview { get; set; }
            public bool IsVariable { get; set; }
            /// <summary>
            /// Runtime type name of the proxy. The string "GH_UserObjectProxy" in this value is
            /// what switches GUID, assembly and author lookup to the user-object path.
            /// </summary>
            public string ProxyType { get; set; }
            /// <summary>
            /// Components without edit rows get null here, so the list is left out of the JSON
            /// rather than written as an empty array.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<EditableProperty> EditableProperties { get; set; }
            public List<ParameterInfo> Inputs { get; set; } = new List<ParameterInfo>();
            public List<ParameterInfo> Outputs { get; set; } = new List<ParameterInfo>();
        }

        /// <summary>
        /// A row describing one editable setting of a special component. Kind is "choice", "string"
        /// or "number" in the lists built below, and Options is filled only for "choice". Operation
        /// and Field are stored as plain strings and are not interpreted in this class.
        /// </summary>
        public class EditableProperty
        {
            public string Name { get; set; }
            public string Kind { get; set; }
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public List<string> Options { get; set; }
            public string Operation { get; set; }
            public string Field { get; set; }
        }

        /// <summary>
        /// Describes one input or output of an IGH_Component. The default-value fields are filled
        /// only for inputs.
        /// </summary>
        public class ParameterInfo
        {
            public string Name { get; set; }
            public string Nickname { get; set; }
            public string Description { get; set; }
            public string Type { get; set; }
            public string Access { get; set; }
            public bool Optional { get; set; }
            public string DataMapping { get; set; }
            public bool HasDefault { get; set; }
            /// <summary>
            /// Holds a primitive or a string after ConvertToSerializableValue, so JSON can write it
            /// without custom converters.
            /// </summary>
            public object DefaultValue { get; set; }
            /// <summary>
            /// For persistent data this is the runtime type name of the stored item. For the
            /// fallback lookup by parameter type it is a fixed name such as "Double".
            /// </summary>
            public string ValueType { get; set; }
            public bool IsPersistent { get; set; }
        }

        /// <summary>
        /// Summary and indexes for a build. Each index maps a key to the names of the components
        /// filed under it, and each processed entry adds its name once per index.
        /// </summary>
        public class DatabaseMetadata
        {
            public string CreatedDate { get; set; }
            public string GrasshopperVersion { get; set; }
            /// <summary>
            /// Counts every non-null entry processed, so it can exceed Components.Count when two
            /// proxies share a GUID and the later one overwrites the earlier.
            /// </summary>
            public int TotalComponents { get; set; }
            /// <summary>
            /// Counts proxies whose extraction threw or came back null. Entries that carry an Error
            /// text are still stored and are not counted here.
            /// </summary>
            public int ErrorsEncountered { get; set; }
            public int DefaultValuesFound { get; set; }
            /// <summary>
            /// Values are typed object, but the build always stores Dictionary&lt;string,
            /// List&lt;string&gt;&gt; (subcategory to names). After a JSON load, Newtonsoft fills
            /// object slots with JSON token objects instead.
            /// </summary>
            public Dictionary<string, object> Categories { get; set; } = new Dictionary<string, object>();
            public Dictionary<string, List<string>> Assemblies { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, List<string>> Authors { get; set; } = new Dictionary<string, List<string>>();
            public Dictionary<string, List<string>> Versions { get; set; } = new Dictionary<string, List<string>>();
            /// <summary>
            /// Free-form flags telling readers of the saved file what the parameter data includes.
            /// </summary>
            public Dictionary<string, object> Features { get; set; } = new Dictionary<string, object>();
        }

        public class ComponentDatabase
        {
            public DatabaseMetadata Metadata { get; set; } = new DatabaseMetadata();
            /// <summary>
            /// Keyed by ComponentInfo.Guid; an entry with a repeated GUID replaces the earlier one.
            /// </summary>
            public Dictionary<string, ComponentInfo> Components { get; set; } = new Dictionary<string, ComponentInfo>();
        }

        /// <summary>
        /// Replaced as a whole by a successful build or load. A failed build leaves the previous
        /// value in place.
        /// </summary>
        public static ComponentDatabase Database { get; private set; }
        
        /// <summary>
        /// Set and cleared by BuildDatabaseInternal. It is read to refuse overlapping builds.
        /// </summary>
        public static bool IsBuilding { get; private set; }
        /// <summary>
        /// Set by both a successful build and a load, and never cleared.
        /// </summary>
        public static bool IsInitialized { get; private set; }
        /// <summary>
        /// Local time of the last successful build. A load from file does not update it or
        /// LastComponentCount.
        /// </summary>
        public static DateTime? LastBuildTime { get; private set; }
        public static int? LastComponentCount { get; private set; }
        
        /// <summary>
        /// A load that deserializes to null sets IsInitialized but leaves this false.
        /// </summary>
        public static bool IsDatabaseReady => IsInitialized && Database != null;

        /// <summary>
        /// Runs the whole build on the calling thread and returns an already completed task, so
        /// awaiting it gives no background work.
        /// </summary>
        public static System.Threading.Tasks.Task<ComponentDatabase> BuildDatabaseAsync(bool persistToFile = true)
        {
            return System.Threading.Tasks.Task.FromResult(BuildDatabaseInternal(persistToFile));
        }
        
        public static ComponentDatabase BuildDatabase()
        {
            return BuildDatabaseInternal(persistToFile: true);
        }
        
        /// <summary>
        /// Builds a fresh database, publishes it to the static state and optionally writes it to
        /// disk. It throws InvalidOperationException if the server is missing or the build fails
        /// outside the per-proxy handling.
        /// </summary>
        private static ComponentDatabase BuildDatabaseInternal(bool persistToFile)
        {
            lock (_buildLock)
            {
                // A second caller arriving mid-build gets the current Database, which is still the
                // previous build, or null if no build or load has finished yet.
                if (IsBuilding)
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogWarning(
                        "ComponentDatabaseBuilder",
                        nameof(BuildDatabaseInternal),
                        "Build already in progress, returning existing database");
                    return Database;
                }
                IsBuilding = true;
            }
            
            try
            {
                // Timing covers extraction and, when persisting, happens before the save, so the
                // logged milliseconds exclude file writing.
                var buildStartTime = System.Diagnostics.Stopwatch.StartNew();
                var server = Grasshopper.Instances.ComponentServer;
                if (server == null)
                {
                    throw new InvalidOperationException("Could not access Grasshopper Component Server");
                }

                var database = new ComponentDatabase();
                // Local time, formatted with the current culture.
                database.Metadata.CreatedDate = DateTime.Now.ToString();
                database.Metadata.GrasshopperVersion = Grasshopper.Versioning.Version.ToString();
                database.Metadata.Features["includes_default_values"] = true;
                database.Metadata.Features["includes_parameter_properties"] = true;
                database.Metadata.Features["parameter_info_version"] = "2.1";
                database.Metadata.Features["excluded_parameter_properties"] = new[] { "kind", "type_hint", "sources_count", "recipients_count" };

                int totalComponents = 0;
                int errors = 0;
                int defaultValuesFound = 0;
                var extractionFailures = new List<string>();

                // ToList takes a snapshot, so changes to the server's proxy list during the walk
                // don't disturb the loop.
                foreach (var proxy in server.ObjectProxies.ToList())
                {
                    // Each proxy is handled on its own, so one failure only adds to errors and
                    // extractionFailures and the walk goes on.
                    try
                    {
                        var componentInfo = GetComponentInfo(proxy);
                        if (componentInfo != null)
                        {
                            // Last write wins for a repeated GUID, while the counters and metadata
                            // lists still include both entries.
                            database.Components[componentInfo.Guid] = componentInfo;
                            
                            // Outputs never get HasDefault set, so in practice only inputs add to
                            // this count.
                            foreach (var param in componentInfo.Inputs.Concat(componentInfo.Outputs))
                            {
                                if (param.HasDefault)
                                {
                                    defaultValuesFound++;
                                }
                            }
                            
                            // Entries carrying an Error, built from proxy data alone, are still
                            // indexed, under their fallback name and "Unknown" or proxy category.
                            UpdateMetadata(database.Metadata, componentInfo);
                            totalComponents++;

                            // An entry with an Error text is kept in the database but reported in
                            // the warning summary. Example: a proxy whose instance came back null
                            // is stored with its proxy name and listed here as a failure.
                            if (!string.IsNullOrEmpty(componentInfo.Error))
                            {
                                extractionFailures.Add($"{componentInfo.Name} - {componentInfo.Error}");
                            }
                        }
                        else
                        {
                            // Counts a null result, which is also logged with whatever the proxy
                            // description can provide.
                            errors++;
                            extractionFailures.Add($"{GetProxyDescription(proxy)} - GetComponentInfo returned null");
                        }
                    }
                    catch (Exception ex)
                    {
                        errors++;
                        extractionFailures.Add($"{GetProxyDescription(proxy)} - Exception: {ex.GetType().Name}: {ex.Message}");
                    }
                }

                database.Metadata.TotalComponents = totalComponents;
                database.Metadata.ErrorsEncountered = errors;
                database.Metadata.DefaultValuesFound = defaultValuesFound;

                // Only the first three failures are named in the log; the count covers all of
                // them.
                if (extractionFailures.Count > 0)
                {
                    // Log a compact summary at warning level so degraded extraction is visible.
                    var exampleNames = string.Join(" | ", extractionFailures.Take(3));
                    global::InlineChat.Logging.DevelopmentLogger.LogWarning(
                        "ComponentDatabaseBuilder",
                        $"[{nameof(BuildDatabaseInternal)}] {extractionFailures.Count} component(s) failed extraction or extracted with errors. Examples: {exampleNames}");
                }

                // Sorting happens before publishing, so readers of Database never see unsorted
                // name lists.
                SortMetadata(database.Metadata);

                // Publishing happens before the save, so the in-memory database is ready even if
                // writing the files fails below.
                Database = database;
                IsInitialized = true;
                LastBuildTime = DateTime.Now;
                LastComponentCount = totalComponents;

                // BuildDatabase always persists. BuildDatabaseAsync lets the caller choose.
                if (persistToFile)
                {
                    try
                    {
                        // Save to components_database folder in main project
                        SaveToComponentDatabaseFolder(database);
                        global::InlineChat.Logging.DevelopmentLogger.LogInfo(
                            "ComponentDatabaseBuilder",
                            nameof(BuildDatabaseInternal),
                            $"Database built and saved to file ({totalComponents} components, {errors} errors, {buildStartTime.ElapsedMilliseconds} ms)");
                    }
                    catch (Exception saveEx)
                    {
                        // The save failure is logged here, as well as inside
                        // SaveToComponentDatabaseFolder, and is not rethrown, so the method still
                        // returns the built database.
                        global::InlineChat.Logging.DevelopmentLogger.LogError(
                            "ComponentDatabaseBuilder",
                            saveEx,
                            $"Failed to save database to file, but database is available in memory: {saveEx.Message}");
                    }
                }
                else
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogInfo(
                        "ComponentDatabaseBuilder",
                        nameof(BuildDatabaseInternal),
                        $"Database built in memory only ({totalComponents} components, {errors} errors, {buildStartTime.ElapsedMilliseconds} ms)");
                }
                
                return database;
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(
                    "ComponentDatabaseBuilder",
                    ex,
                    $"Failed to build component database: {ex.Message}");
                // Wraps any failure, including the missing-server case, in one exception type.
                // Database and IsInitialized keep their previous values because they are assigned
                // only after the walk succeeds.
                throw new InvalidOperationException($"Failed to build component database: {ex.Message}", ex);
            }
            finally
            {
                // Runs on success and on failure alike, so a failed build doesn't block later
                // builds.
                IsBuilding = false;
            }
        }
        
        /// <summary>
        /// Writes the full database and, separately, just its metadata into components_database
        /// under the project root. Existing files are overwritten. Failures are logged and rethrown
        /// as InvalidOperationException.
        /// </summary>
        private static void SaveToComponentDatabaseFolder(ComponentDatabase database)
        {
            try
            {
                // Use the project root directory for production builds
                string baseDirectory = GetProjectBaseDirectory();

                // GetProjectBaseDirectory returns null when no candidate qualifies, so this turns
                // that into an error instead of writing relative to the working directory.
                if (string.IsNullOrEmpty(baseDirectory))
                {
                    throw new InvalidOperationException("Unable to determine base directory for component database");
                }

                var folderPath = Path.Combine(baseDirectory, "components_database");
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // NullValueHandling.Ignore drops every null property, such as a missing Author or
                // a ParameterInfo.ValueType with no default, from both files.
                var settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    NullValueHandling = NullValueHandling.Ignore
                };

                var databasePath = Path.Combine(folderPath, "gh_components_database.json");
                var databaseJson = JsonConvert.SerializeObject(database, settings);
                File.WriteAllText(databasePath, databaseJson);

                // The metadata is also embedded in the database file. This second file repeats it
                // on its own.
                var metadataPath = Path.Combine(folderPath, "gh_components_metadata.json");
                var metadataJson = JsonConvert.SerializeObject(database.Metadata, settings);
                File.WriteAllText(metadataPath, metadataJson);
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(
                    "ComponentDatabaseBuilder",
                    ex,
                    $"Failed to save database files: {ex.Message}");
                throw new InvalidOperationException($"Failed to save database files: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Turns one proxy into a ComponentInfo and never returns null. If the instance can't be
        /// created, or any step throws, it returns a reduced entry built from the proxy's own
        /// description with Error set, so the proxy still appears in the catalog.
        /// </summary>
        private static ComponentInfo GetComponentInfo(IGH_ObjectProxy proxy)
        {
            try
            {
                // Creating an instance runs the component's constructor, which is what exposes
                // inputs, outputs and instance-level names that the proxy alone lacks.
                var instance = proxy.CreateInstance();

                // Proxies whose instantiation returns null are still recorded from their proxy
                // description, so they are not missing from the database.
                if (instance == null)
                {
                    var emptyGuid = proxy.Guid.ToString();
                    return new ComponentInfo
                    {
                        Guid = emptyGuid,
                        Name = Coalesce($"Unknown ({emptyGuid})", proxy.Desc?.Name, proxy.Desc?.Description, proxy.GetType().Name),
                        Category = Coalesce("Unknown", proxy.Desc?.Category),
                        Subcategory = proxy.Desc?.SubCategory ?? "",
                        Description = proxy.Desc?.Description ?? "",
                        Error = "CreateInstance() returned null - component may require dependencies not loaded",
                        ProxyType = proxy.GetType().Name
                    };
                }

                // User-object proxies are keyed by the proxy GUID. All others use the instance's
                // ComponentGuid. The test compares the type name as text, so a type with that
                // exact name elsewhere would also match.
                string guid = proxy.GetType().Name == "GH_UserObjectProxy"
                    ? proxy.Guid.ToString()
                    : instance?.ComponentGuid.ToString() ?? proxy.LibraryGuid.ToString();

                // Name takes the first non-blank of the listed sources. Example: instance Name ""
                // and NickName "Add" gives "Add"; if every source is blank the result is "Unknown
                // (" + guid + ")". Hidden is read by reflection and is false when the instance has
                // no such property.
                var info = new ComponentInfo
                {
                    Guid = guid,
                    Name = Coalesce(
                        $"Unknown ({guid})",
                        instance?.Name,
                        instance?.NickName,
                        proxy.Desc?.Name,
                        proxy.Desc?.Description,
                        proxy.GetType().Name),
                    Nickname = instance?.NickName ?? "",
                    Description = instance?.Description ?? "",
                    Category = Coalesce("Unknown", instance?.Category, proxy.Desc?.Category),
                    Subcategory = instance?.SubCategory ?? "",
                    Exposure = proxy.Exposure.ToString(),
                    Obsolete = proxy.Obsolete,
                    Hidden = instance != null && HasProperty(instance, "Hidden") ? (bool)(GetProperty(instance, "Hidden") ?? false) : false,
                    ProxyType = proxy.GetType().Name
                };

                // These helpers catch their own errors and blank the fields they own, so a failure
                // in one leaves the rest of the entry intact.
                GetAssemblyInfo(instance, proxy, info);
                GetAuthorAndVersion(instance, proxy, info);

                if (instance != null)
                {
                    GetParameterInfo(instance, info);
                }

                // Only records whether the proxy has an icon; the image itself is not stored.
                info.HasIcon24 = proxy.Icon != null;
                // HasPreview and IsVariable only test whether the instance type declares a
                // property with that name, not its value.
                info.HasPreview = instance != null && HasProperty(instance, "Preview");
                info.IsVariable = instance != null && HasProperty(instance, "VariableParameterMaintenance");
                info.EditableProperties = GetEditableProperties(instance);

                return info;
            }
            catch (Exception ex)
            {
                // Falls back to the proxy GUID, which for non-user-object proxies may differ from
                // the ComponentGuid a successful extraction would have used.
                var errorGuid = proxy.Guid.ToString();
                return new ComponentInfo
                {
                    Guid = errorGuid,
                    Name = Coalesce($"Unknown ({errorGuid})", proxy.Desc?.Name, proxy.Desc?.Description, proxy.GetType().Name),
                    Category = Coalesce("Unknown", proxy.Desc?.Category),
                    Subcategory = proxy.Desc?.SubCategory ?? "",
                    Error = $"{ex.GetType().Name}: {ex.Message}",
                    ProxyType = proxy.GetType().Name
                };
            }
        }

        /// <summary>
        /// Extracts a single entry on demand without touching Database or its metadata.
        /// </summary>
        internal static ComponentInfo GetComponentInfoByProxy(IGH_ObjectProxy proxy)
        {
            if (proxy == null) return null;
            return GetComponentInfo(proxy);
        }

        /// <summary>
        /// Finds the server proxy for a placed component by comparing the proxy's description name
        /// with the component's Name (ordinal, case-sensitive) and the proxy GUID with the
        /// component's ComponentGuid. Returns null on null input, when no server is available, when
        /// nothing matches, or when the lookup throws.
        /// </summary>
        internal static IGH_ObjectProxy FindProxyForComponent(IGH_DocumentObject component)
        {
            if (component == null) return null;

            try
            {
                var server = Instances.ComponentServer;
                if (server == null) return null;

                Guid targetGuid = component.ComponentGuid;
                string targetName = component.Name;

                var nameMatches = new List<IGH_ObjectProxy>();
                IGH_ObjectProxy firstGuidMatch = null;

                // The whole list is scanned without stopping early, because name matches must be
                // collected before choosing among them.
                foreach (var proxy in server.ObjectProxies)
                {
                    if (proxy == null) continue;
                    try
                    {
                        if (!string.IsNullOrEmpty(targetName) &&
                            string.Equals(proxy.Desc?.Name, targetName, StringComparison.Ordinal))
                        {
                            nameMatches.Add(proxy);
                        }

                        // An empty target GUID never matches, so components without a GUID depend
                        // on the name alone.
                        if (firstGuidMatch == null && targetGuid != Guid.Empty && proxy.Guid == targetGuid)
                        {
                            firstGuidMatch = proxy;
                        }
                    }
                    catch
                    {
                        // Skip a proxy we can't introspect rather than abort the whole lookup.
                    }
                }

                // A single name match wins even if its GUID differs from the component's.
                if (nameMatches.Count == 1)
                {
                    return nameMatches[0];
                }

                if (nameMatches.Count > 1)
                {
                    // Disambiguate same-named proxies by preferring an exact GUID match.
                    var exactGuid = nameMatches.FirstOrDefault(p => p.Guid == targetGuid);
                    if (exactGuid != null) return exactGuid;
                    // If no same-named proxy has the GUID, a GUID match under a different name is
                    // preferred over the first name match. Example: two "Area" proxies with other
                    // GUIDs plus one GUID match named differently returns that GUID match.
                    return firstGuidMatch ?? nameMatches[0];
                }

                // No name match: fall back to the GUID match alone.
                return firstGuidMatch;
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogWarning(
                    "ComponentDatabaseBuilder",
                    $"[{nameof(FindProxyForComponent)}] Lookup failed for {component?.GetType().Name}: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Fills Assembly and AssemblyLocation. User objects take them from the library registered
        /// under the proxy's LibraryGuid; other components take them from the assembly defining the
        /// instance's type. Any failure leaves both empty.
        /// </summary>
        private static void GetAssemblyInfo(IGH_DocumentObject component, IGH_ObjectProxy proxy, ComponentInfo info)
        {
            try
            {
                if (proxy.GetType().Name == "GH_UserObjectProxy")
                {
                    var assemblyInfo = Grasshopper.Instances.ComponentServer.FindAssembly(proxy.LibraryGuid);
                    // Prefers the name recorded by the component server and falls back to the
                    // loaded assembly's simple name.
                    info.Assembly = assemblyInfo?.Name ?? assemblyInfo?.Assembly?.GetName().Name ?? "";
                    info.AssemblyLocation = assemblyInfo?.Assembly?.Location ?? "";
                }
                else if (component != null)
                {
                    var assembly = component.GetType().Assembly;
                    info.Assembly = assembly.GetName().Name;
                    info.AssemblyLocation = assembly.Location;
                }
                else
                {
                    info.Assembly = "";
                    info.AssemblyLocation = "";
                }
            }
            catch
            {
                info.Assembly = "";
                info.AssemblyLocation = "";
            }
        }

        /// <summary>
        /// User objects take author and version from the registered library. Other components try
        /// named properties in a fixed priority order, and for the version the defining assembly's
        /// version comes last. On any exception both fields are blanked.
        /// </summary>
        private static void GetAuthorAndVersion(IGH_DocumentObject component, IGH_ObjectProxy proxy, ComponentInfo info)
        {
            try
            {
                if (proxy.GetType().Name == "GH_UserObjectProxy")
                {
                    var assemblyInfo = Grasshopper.Instances.ComponentServer.FindAssembly(proxy.LibraryGuid);
                    if (assemblyInfo != null)
                    {
                        info.Author = assemblyInfo.AuthorName ?? "";
                        info.Version = assemblyInfo.Version ?? assemblyInfo.Assembly?.GetName().Version?.ToString() ?? "";
                    }
                    // A user object whose library isn't found keeps Author and Version null, so
                    // UpdateMetadata skips them.
                    return;
                }

                if (component == null) return;

                // The first property that exists and gives non-empty text wins. Example: an empty
                // AuthorName followed by Author "Studio" yields "Studio".
                string[] authorProps = { "AuthorName", "Author", "ComponentAuthor" };
                foreach (var prop in authorProps)
                {
                    if (HasProperty(component, prop))
                    {
                        var value = GetProperty(component, prop)?.ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            info.Author = value;
                            break;
                        }
                    }
                }

                string[] versionProps = { "ComponentVersion", "Version", "AssemblyVersion" };
                foreach (var prop in versionProps)
                {
                    if (HasProperty(component, prop))
                    {
                        var value = GetProperty(component, prop)?.ToString();
                        if (!string.IsNullOrEmpty(value))
                        {
                            info.Version = value;
                            break;
                        }
                    }
                }

                // Used only when no listed property produced a version; the assembly version
                // string is then recorded.
                if (string.IsNullOrEmpty(info.Version))
                {
                    var assembly = component.GetType().Assembly;
                    info.Version = assembly.GetName().Version?.ToString() ?? "";
                }
            }
            catch
            {
                info.Author = "";
                info.Version = "";
            }
        }

        /// <summary>
        /// Only IGH_Component instances have parameter lists; other document objects keep empty
        /// Inputs and Outputs. An exception stops collection silently, and parameters already added
        /// stay in the lists.
        /// </summary>
        private static void GetParameterInfo(IGH_DocumentObject component, ComponentInfo info)
        {
            try
            {
                if (component is IGH_Component gh_component)
                {
                    if (gh_component.Params?.Input != null)
                    {
                        for (int i = 0; i < gh_component.Params.Input.Count; i++)
                        {
                            var input = gh_component.Params.Input[i];
                            info.Inputs.Add(CreateParameterInfo(input, false));
                        }
                    }

                    if (gh_component.Params?.Output != null)
                    {
                        for (int i = 0; i < gh_component.Params.Output.Count; i++)
                        {
                            var output = gh_component.Params.Output[i];
                            info.Outputs.Add(CreateParameterInfo(output, true));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static ParameterInfo CreateParameterInfo(IGH_Param param, bool isOutput)
        {
            // Type falls back to the parameter's runtime class name when Type is null.
            // IsPersistent only says the class declares PersistentData, not that it holds any
            // data.
            var paramInfo = new ParameterInfo
            {
                Name = param.Name ?? "Unknown",
                Nickname = param.NickName ?? "",
                Description = param.Description ?? "",
                Type = param.Type?.ToString() ?? param.GetType().Name,
                Access = param.Access.ToString(),
                Optional = GetParameterOptionalStatus(param),
                DataMapping = param.DataMapping.ToString(),
                IsPersistent = HasProperty(param, "PersistentData")
            };

            GetParameterDefaultValue(param, isOutput, paramInfo);
            return paramInfo;
        }

        /// <summary>
        /// Looks for an input default in two places: first the item stored in persistent data, then
        /// a typed property picked by the parameter's class name. Outputs always end with
        /// HasDefault false. Any exception clears all three fields.
        /// </summary>
        private static void GetParameterDefaultValue(IGH_Param param, bool isOutput, ParameterInfo paramInfo)
        {
            try
            {
                object defaultValue = null;
                bool hasDefault = false;
                string valueType = null;

                if (!isOutput)
                {
                    if (HasProperty(param, "PersistentData"))
                    {
                        var persistentData = GetProperty(param, "PersistentData");
                        if (persistentData != null && HasProperty(persistentData, "DataCount"))
                        {
                            var dataCount = GetProperty(persistentData, "DataCount");
                            // DataCount must be a positive int. A zero count, or a value of
                            // another type, skips to the fallback check by class name.
                            if (dataCount is int count && count > 0)
                            {
                                // FirstItem is invoked through its getter method, passing true as
                                // its single argument. If the method isn't found, the fallback
                                // check still runs.
                                var getFirstItemMethod = persistentData.GetType().GetMethod("get_FirstItem");
                                if (getFirstItemMethod != null)
                                {
                                    var firstItem = getFirstItemMethod.Invoke(persistentData, new object[] { true });
                                    if (firstItem != null)
                                    {
                                        // GetValue unwraps a Value property when the item has one,
                                        // so the stored default is the inner value rather than the
                                        // wrapper object.
                                        defaultValue = ConvertToSerializableValue(GetValue(firstItem));
                                        hasDefault = true;
                                        valueType = firstItem.GetType().Name;
                                    }
                                }
                            }
                        }
                    }

                    // Checked in this order, first match wins. Example: a class name containing
                    // "Number" with a Number property gives ValueType "Double". Text-named classes
                    // need a String property.
                    if (!hasDefault)
                    {
                        var paramType = param.GetType().Name;
                        if (paramType.Contains("Number") && HasProperty(param, "Number"))
                        {
                            defaultValue = ConvertToSerializableValue(GetProperty(param, "Number"));
                            hasDefault = true;
                            valueType = "Double";
                        }
                        else if (paramType.Contains("Integer") && HasProperty(param, "Integer"))
                        {
                            defaultValue = ConvertToSerializableValue(GetProperty(param, "Integer"));
                            hasDefault = true;
                            valueType = "Int32";
                        }
                        else if (paramType.Contains("Boolean") && HasProperty(param, "Boolean"))
                        {
                            defaultValue = ConvertToSerializableValue(GetProperty(param, "Boolean"));
                            hasDefault = true;
                            valueType = "Boolean";
                        }
                        else if ((paramType.Contains("String") || paramType.Contains("Text")) && HasProperty(param, "String"))
                        {
                            defaultValue = ConvertToSerializableValue(GetProperty(param, "String"));
                            hasDefault = true;
                            valueType = "String";
                        }
                    }
                }

                paramInfo.HasDefault = hasDefault;
                paramInfo.DefaultValue = defaultValue;
                paramInfo.ValueType = valueType;
            }
            catch
            {
                paramInfo.HasDefault = false;
                paramInfo.DefaultValue = null;
                paramInfo.ValueType = null;
            }
        }

        /// <summary>
        /// Reading Optional can throw for some parameter implementations, and a throw reports the
        /// parameter as required.
        /// </summary>
        private static bool GetParameterOptionalStatus(IGH_Param param)
        {
            try
            {
                return param.Optional;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Files one entry's name into each index. Category is always set by GetComponentInfo
        /// through Coalesce, so it is never null as a key. Empty Assembly, Author or Version values
        /// are skipped.
        /// </summary>
        private static void UpdateMetadata(DatabaseMetadata metadata, ComponentInfo info)
        {
            if (!metadata.Categories.ContainsKey(info.Category))
            {
                metadata.Categories[info.Category] = new Dictionary<string, List<string>>();
            }

            // If the slot holds something other than the expected dictionary, it is replaced with
            // a new one, which drops the old contents.
            var categoryDict = metadata.Categories[info.Category] as Dictionary<string, List<string>>;
            if (categoryDict == null)
            {
                categoryDict = new Dictionary<string, List<string>>();
                metadata.Categories[info.Category] = categoryDict;
            }

            // Example: Category "Maths", Subcategory "Operators", Name "Addition" adds "Addition"
            // to Categories["Maths"]["Operators"]; with no subcategory it goes under the
            // "_components" key.
            if (!string.IsNullOrEmpty(info.Subcategory))
            {
                if (!categoryDict.ContainsKey(info.Subcategory))
                {
                    categoryDict[info.Subcategory] = new List<string>();
                }
                categoryDict[info.Subcategory].Add(info.Name);
            }
            else
            {
                if (!categoryDict.ContainsKey("_components"))
                {
                    categoryDict["_components"] = new List<string>();
                }
                categoryDict["_components"].Add(info.Name);
            }

            if (!string.IsNullOrEmpty(info.Assembly))
            {
                if (!metadata.Assemblies.ContainsKey(info.Assembly))
                {
                    metadata.Assemblies[info.Assembly] = new List<string>();
                }
                metadata.Assemblies[info.Assembly].Add(info.Name);
            }

            if (!string.IsNullOrEmpty(info.Author))
            {
                if (!metadata.Authors.ContainsKey(info.Author))
                {
                    metadata.Authors[info.Author] = new List<string>();
                }
                metadata.Authors[info.Author].Add(info.Name);
            }

            if (!string.IsNullOrEmpty(info.Version))
            {
                if (!metadata.Versions.ContainsKey(info.Version))
                {
                    metadata.Versions[info.Version] = new List<string>();
                }
                metadata.Versions[info.Version].Add(info.Name);
            }
        }

        /// <summary>
        /// Sorts every name list in place with the default string comparer. Dictionary key order is
        /// left as inserted.
        /// </summary>
        private static void SortMetadata(DatabaseMetadata metadata)
        {
            foreach (var category in metadata.Categories.Values)
            {
                if (category is Dictionary<string, List<string>> categoryDict)
                {
                    foreach (var list in categoryDict.Values)
                    {
                        list.Sort();
                    }
                }
            }
            foreach (var list in metadata.Assemblies.Values) list.Sort();
            foreach (var list in metadata.Authors.Values) list.Sort();
            foreach (var list in metadata.Versions.Values) list.Sort();
        }

        /// <summary>
        /// Reads only the full database file, not the separate metadata file, and publishes it as
        /// Database. Returns null when the root can't be found, the file is missing, or reading or
        /// parsing fails; the last case is logged.
        /// </summary>
        public static ComponentDatabase LoadFromComponentDatabaseFolder()
        {
            try
            {
                // Load from the project's components_database folder
                string baseDirectory = GetProjectBaseDirectory();

                if (string.IsNullOrEmpty(baseDirectory))
                {
                    global::InlineChat.Logging.DevelopmentLogger.LogWarning(
                        "ComponentDatabaseBuilder",
                        nameof(LoadFromComponentDatabaseFolder),
                        "Unable to determine base directory for loading database");
                    return null;
                }

                var folderPath = Path.Combine(baseDirectory, "components_database");
                var databasePath = Path.Combine(folderPath, "gh_components_database.json");

                // A missing file is a quiet null return, with no log, so callers can fall back to
                // building.
                if (File.Exists(databasePath))
                {
                    var databaseJson = File.ReadAllText(databasePath);
                    var database = JsonConvert.DeserializeObject<ComponentDatabase>(databaseJson);
                    // Overwrites whatever a build produced earlier, and sets IsInitialized even if
                    // the JSON holds the literal null.
                    Database = database;
                    IsInitialized = true;
                    global::InlineChat.Logging.DevelopmentLogger.LogInfo(
                        "ComponentDatabaseBuilder",
                        nameof(LoadFromComponentDatabaseFolder),
                        $"Database loaded from: {databasePath} ({database?.Metadata?.TotalComponents ?? 0} components)");
                    return database;
                }

                return null;
            }
            catch (Exception ex)
            {
                global::InlineChat.Logging.DevelopmentLogger.LogError(
                    "ComponentDatabaseBuilder",
                    ex,
                    $"Failed to load database: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Searches a list of candidate folders and returns the first one that holds a
        /// components_database folder or the named project file, checking each candidate and then
        /// up to five of its parents. Returns null when none qualify or when the search itself
        /// throws.
        /// </summary>
        internal static string GetProjectBaseDirectory()
        {
            try
            {
                // Priority 1: Try platform-specific absolute paths for development
                var candidatePaths = new List<string>();

                // Fixed development locations are tried first, ahead of the working and assembly
                // folders, so a matching folder on those paths wins even when running elsewhere.
                if (Utils.PlatformHelper.IsWindows)
                {
                    candidatePaths.Add(@"D:\Workspace\sample-client-fe\SampleStudioFrontend");
                    candidatePaths.Add(@"D:\Grasshopper Plugin\sample-studio-frontend\SampleStudioFrontend");
                    candidatePaths.Add(System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Documents", "ant"));
                }
                else if (Utils.PlatformHelper.IsMacOS || Utils.PlatformHelper.IsLinux)
                {
                    var home = Environment.GetEnvironmentVariable("HOME");
                    if (!string.IsNullOrEmpty(home))
                    {
                        candidatePaths.Add(System.IO.Path.Combine(home, "Documents", "ant"));
                        candidatePaths.Add(System.IO.Path.Combine(home, "Projects", "ant"));
                        candidatePaths.Add(System.IO.Path.Combine(home, "ant"));
                    }
                }

                // Priority 2: Check current working and base directories
                candidatePaths.Add(Environment.CurrentDirectory);
                // Environment.CurrentDirectory and Directory.GetCurrentDirectory give the same
                // folder, so one of these checks repeats the other.
                candidatePaths.Add(AppDomain.CurrentDomain.BaseDirectory);
                candidatePaths.Add(Directory.GetCurrentDirectory());

                // Priority 3: Check assembly location
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(assemblyLocation))
                {
                    candidatePaths.Add(Path.GetDirectoryName(assemblyLocation));
                }

                // Candidates are tried in insertion order, so the first qualifying folder wins.
                foreach (var candidate in candidatePaths.Where(p => !string.IsNullOrEmpty(p)))
                {
                    try
                    {
                        // A candidate that doesn't exist skips the self-check but still walks its
                        // parent path, since GetParent only parses the string.
                        if (Directory.Exists(candidate))
                        {
                            // If candidate itself is the project root
                            if (Directory.Exists(Path.Combine(candidate, "components_database")) ||
                                File.Exists(Path.Combine(candidate, "Ant.csproj")))
                            {
                                return candidate;
                            }
                        }

                        // Otherwise, go up the tree to find the project root (up to 5 levels)
                        var currentPath = candidate;
                        // Example: a candidate X/a/bin/Debug with the marker folder in X/a checks
                        // X/a/bin, then X/a, and returns X/a. Deeper roots are not found.
                        for (int i = 0; i < 5; i++)
                        {
                            var parent = Directory.GetParent(currentPath)?.FullName;
                            if (string.IsNullOrEmpty(parent)) break;

                            if (Directory.Exists(Path.Combine(parent, "components_database")) ||
                                File.Exists(Path.Combine(parent, "Ant.csproj")))
                            {
                                return parent;
                            }
                            currentPath = parent;
                        }
                    }
                    catch { /* Skip invalid paths */ }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first non-empty string from <paramref name="values"/>, or
        /// <paramref name="fallback"/> when they are all empty. Used to guarantee the
        /// extractor always emits a usable Name/Category even for components whose
        /// CreateInstance/Desc happen to be partially populated.
        /// </summary>
        internal static string Coalesce(string fallback, params string[] values)
        {
            if (values != null)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Whitespace-only strings are skipped too. Example: Coalesce("Unknown", null,
                    // "  ", "Maths") returns "Maths".
                    if (!string.IsNullOrWhiteSpace(values[i])) return values[i];
                }
            }
            return fallback;
        }

        /// <summary>
        /// Returns fixed edit rows for a few special component types, and null for anything else so
        /// the JSON field is omitted. Checks run in order and the first matching type wins.
        /// </summary>
        private static List<EditableProperty> GetEditableProperties(IGH_DocumentObject component)
        {
            // Placeholder entries from failed instantiation pass null here and get no rows.
            if (component == null) return null;

            // GraphMapper: one choice mutation over the built-in graph types
            if (component is Grasshopper.Kernel.Special.GH_GraphMapper)
            {
                return new List<EditableProperty>
                {
                    new EditableProperty
                    {
                        Name = "graphType",
                        Kind = "choice",
                        Options = new List<string> { "Bezier", "Conic", "Gaussian", "Linear", "Parabola", "Perlin", "Power", "Sine", "SineSummation", "SquareRoot" },
                        Operation = "setGraphMapper",
                        Field = "graphType",
                    },
                };
            }

            // GradientControl: one choice mutation for the 6 GH-supplied gradient presets
            if (component is Grasshopper.Kernel.Special.GH_GradientControl)
            {
                return new List<EditableProperty>
                {
                    new EditableProperty
                    {
                        Name = "preset",
                        Kind = "choice",
                        Options = new List<string> { "Spectrum", "Earth", "Heat", "Forest", "Grayscale", "Traffic Light" },
                        Operation = "setGradientControl",
                        Field = "gradientPreset",
                    },
                };
            }

            // ImageSampler: image path, domain bounds and sampling choices.
            if (component is Grasshopper.Kernel.Special.GH_ImageSampler)
            {
                return new List<EditableProperty>
                {
                    new EditableProperty { Name = "imagePath", Kind = "string", Operation = "setImageSampler", Field = "imagePath" },
                    new EditableProperty { Name = "xMin", Kind = "number", Operation = "setImageSampler", Field = "imageSamplerXMin" },
                    new EditableProperty { Name = "xMax", Kind = "number", Operation = "setImageSampler", Field = "imageSamplerXMax" },
                    new EditableProperty { Name = "yMin", Kind = "number", Operation = "setImageSampler", Field = "imageSamplerYMin" },
                    new EditableProperty { Name = "yMax", Kind = "number", Operation = "setImageSampler", Field = "imageSamplerYMax" },
                    new EditableProperty { Name = "channel", Kind = "choice", Operation = "setImageSampler", Field = "imageSamplerChannel", Options = new List<string> { "none", "col", "R", "G", "B", "A", "hue", "sat", "val" } },
                    new EditableProperty { Name = "interpolate", Kind = "choice", Operation = "setImageSampler", Field = "imageSamplerInterpolate", Options = new List<string> { "true", "false" } },
                    new EditableProperty { Name = "wrapMode", Kind = "choice", Operation = "setImageSampler", Field = "imageSamplerWrapMode", Options = new List<string> { "Tile", "TileFlipX", "TileFlipY", "TileFlipXY", "Clamp" } },
                };
            }

            // Expression components: one string row for the expression
            if (SDK.Mappers.ComponentMapper.IsExpression(component))
            {
                return new List<EditableProperty>
                {
                    new EditableProperty { Name = "expression", Kind = "string", Operation = "setExpression", Field = "expressionValue" },
                };
            }

            // Ordinary components return null, not an empty list, which keeps the property out of
            // the serialized entry.
            return null;
        }

        /// <summary>
        /// Public instance or static properties only. Type.GetProperty throws
        /// AmbiguousMatchException when several public properties share the name, and since this
        /// method doesn't catch, the caller's catch handles it.
        /// </summary>
        private static bool HasProperty(object obj, string propertyName)
        {
            return obj.GetType().GetProperty(propertyName) != null;
        }

        /// <summary>
        /// Returns null both when the property is absent and when reading it throws, so callers
        /// can't tell those cases apart.
        /// </summary>
        private static object GetProperty(object obj, string propertyName)
        {
            try
            {
                return obj.GetType().GetProperty(propertyName)?.GetValue(obj);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unwraps an object's Value property if present. A null Value, a missing property or a
        /// failing getter all return the object itself.
        /// </summary>
        private static object GetValue(object item)
        {
            try
            {
                return item.GetType().GetProperty("Value")?.GetValue(item) ?? item;
            }
            catch
            {
                return item;
            }
        }

        /// <summary>
        /// Reduces a default value to something JSON can write directly: common primitives pass
        /// through, other numeric or boolean types are converted by type-name match, and anything
        /// else becomes its ToString text.
        /// </summary>
        private static object ConvertToSerializableValue(object value)
        {
            if (value == null)
                return null;

            // Only these primitive types pass through unchanged; others such as byte or UInt64 go
            // through the name checks below.
            if (value is string || value is int || value is double || value is float || 
                value is bool || value is decimal || value is long || value is short)
            {
                return value;
            }

            var valueType = value.GetType().Name;

            try
            {
                // The matches use substrings of the type name. Example: "UInt64" contains "Int64"
                // and goes to Convert.ToInt32; a value too large for Int32 makes Convert throw,
                // and the catch returns its text instead.
                if (valueType.Contains("Double") || valueType.Contains("Single"))
                    return Convert.ToDouble(value);
                if (valueType.Contains("Int32") || valueType.Contains("Int64") || valueType.Contains("Int16"))
                    return Convert.ToInt32(value);
                if (valueType.Contains("Boolean"))
                    return Convert.ToBoolean(value);
                if (valueType.Contains("String"))
                    return Convert.ToString(value);

                // Geometry or other structured values end up as their ToString text, not as
                // structured JSON.
                return value.ToString();
            }
            catch
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Builds a one-line label for failure logs. If reading the description throws, it falls
        /// back to GUID and proxy type only.
        /// </summary>
        private static string GetProxyDescription(IGH_ObjectProxy proxy)
        {
            try
            {
                var name = proxy.Desc?.Name ?? "Unknown";
                var category = proxy.Desc?.Category ?? "Unknown";
                var guid = proxy.Guid.ToString();
                var proxyType = proxy.GetType().Name;
                return $"Name: {name}, Category: {category}, GUID: {guid}, ProxyType: {proxyType}";
            }
            catch
            {
                return $"GUID: {proxy.Guid}, ProxyType: {proxy.GetType().Name}";
            }
        }
    }
}
