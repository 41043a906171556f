/*
 * Saves, loads, lists and deletes graph networks as indented JSON files with a .gngraph extension,
 * each paired with a smaller .meta.json sidecar that holds counts and error flags. Saving copies
 * the live network into plain serializable node, edge and network classes, writes the JSON, then
 * writes the sidecar. Loading resolves a name or path, reads the JSON with the same serializer
 * settings and copies it back into a live network. Every path comes from one directory resolver,
 * which prefers a directory from the development settings and otherwise searches candidate
 * locations for a base folder. Listing reads sidecars where they exist and skips any that fail to
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Utils;

namespace GH_Plugin.InlineChat.GraphNetwork.Persistence
{
    /// <summary>
    /// Holds only static members and no mutable state. A load or delete by bare file name looks in
    /// the same directory that a save by bare name writes to, so both sides depend on the resolver
    /// returning the same folder between calls.
    /// </summary>
    public class GraphNetworkPersistence
    {
        /// <summary>
        /// Appended under the components_database folder when no directory from the settings is
        /// used, giving &lt;base&gt;/components_database/graph_networks.
        /// </summary>
        private const string GRAPH_NETWORK_FOLDER = "graph_networks";
        /// <summary>
        /// Also used to derive the sidecar name by string replacement, so every place that finds a
        /// sidecar depends on this exact extension text.
        /// </summary>
        private const string FILE_EXTENSION = ".gngraph";

        /// <summary>
        /// Save and load must share these settings: PreserveReferencesHandling.Objects writes
        /// $id/$ref markers that only a reader with the same option resolves back into shared
        /// objects. FloatFormatHandling.String writes NaN and Infinity as quoted strings, enums are
        /// written by name through StringEnumConverter, and no type names are embedded.
        /// </summary>
        private static JsonSerializerSettings GetSerializerSettings()
        {
            return new JsonSerializerSettings
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                TypeNameHandling = TypeNameHandling.None,
                Formatting = Formatting.Indented,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                NullValueHandling = NullValueHandling.Include,
                DefaultValueHandling = DefaultValueHandling.Include,
                FloatFormatHandling = FloatFormatHandling.String,
                FloatParseHandling = FloatParseHandling.Double,
                ContractResolver = new DefaultContractResolver
                {
                    NamingStrategy = null
                },
                Converters = new List<JsonConverter>
                {
                    new StringEnumConverter()
                }
            };
        }

        /// <summary>
        /// Returns the full path written. Any exception from serialization, directory creation or
        /// the data-file write reaches the caller. A failure while writing the sidecar is swallowed
        /// inside SaveMetadata, so a data file can exist without a sidecar.
        /// </summary>
        public static string SaveGraphNetwork(DefinitionGraphNetwork network, string fileName = null)
        {
            try
            {
                // Prepare serializable version
                var serializable = PrepareForSerialization(network);

                // Generate filename if not provided
                if (string.IsNullOrEmpty(fileName))
                {
                    // The timestamp uses local time to the second, so two unnamed saves within the
                    // same second map to the same path, and the second save overwrites the first.
                    fileName = $"graph_network_{DateTime.Now:yyyyMMdd_HHmmss}";
                }

                // The check is case-sensitive: "bridge" becomes "bridge.gngraph", but
                // "bridge.GNGRAPH" becomes "bridge.GNGRAPH.gngraph".
                if (!fileName.EndsWith(FILE_EXTENSION))
                {
                    fileName += FILE_EXTENSION;
                }

                // Get full path
                var settings = DevelopmentSettings.Instance;
                // A directory taken from the settings only needs an existing parent, so the folder
                // itself may be missing and is created below.
                var directory = GetGraphNetworkDirectory();
                
                if (string.IsNullOrEmpty(directory))
                {
                    throw new InvalidOperationException("Unable to determine graph network directory for saving");
                }

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // If fileName is an absolute path, Path.Combine returns it unchanged and the
                // resolved directory is ignored for the write. That directory was still created
                // above.
                var fullPath = Path.Combine(directory, fileName);

                // Serialize to JSON
                var json = JsonConvert.SerializeObject(serializable, GetSerializerSettings());
                
                // Write to file
                File.WriteAllText(fullPath, json);

                // Also save metadata separately for quick listing
                SaveMetadata(network, fullPath);

                // The data file is written before the sidecar, so a returned path always points at
                // a complete data file even when the sidecar is missing.
                return fullPath;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Accepts either an existing path or a bare name, which ResolveFilePath completes. The
        /// file is deserialized with the same settings used to save it, then copied into live node
        /// and edge objects.
        /// </summary>
        public static DefinitionGraphNetwork LoadGraphNetwork(string filePathOrName)
        {
            try
            {
                // Determine full path
                string fullPath = ResolveFilePath(filePathOrName);

                // Reached when the resolved path does not exist, for example a bare name with no
                // matching file in the graph network directory. The message includes the resolved
                // path.
                if (!File.Exists(fullPath))
                {
                    throw new FileNotFoundException($"Graph network file not found: {fullPath}");
                }

                // Read file
                var json = File.ReadAllText(fullPath);

                // Deserialize
                var serializable = JsonConvert.DeserializeObject<SerializableGraphNetwork>(json, GetSerializerSettings());

                // Reconstruct network
                var network = ReconstructFromSerialization(serializable);

                return network;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Never throws: a missing directory, an unresolvable directory or any error while scanning
        /// yields an empty list.
        /// </summary>
        public static List<GraphNetworkFileInfo> ListAvailableGraphNetworks()
        {
            try
            {
                var directory = GetGraphNetworkDirectory();
                if (string.IsNullOrEmpty(directory))
                {
                    return new List<GraphNetworkFileInfo>();
                }

                if (!Directory.Exists(directory))
                {
                    return new List<GraphNetworkFileInfo>();
                }

                // Each entry takes its size and dates from the file system. The list is sorted by
                // last write time, newest first. Sidecars end in .meta.json, so the *.gngraph
                // pattern does not pick them up.
                var files = Directory.GetFiles(directory, $"*{FILE_EXTENSION}")
                    .Select(filePath =>
                    {
                        var fileInfo = new GraphNetworkFileInfo
                        {
                            FileName = Path.GetFileName(filePath),
                            FilePath = filePath,
                            FileSize = new FileInfo(filePath).Length,
                            CreatedDate = File.GetCreationTime(filePath),
                            ModifiedDate = File.GetLastWriteTime(filePath)
                        };

                        // Try to load metadata if available
                        var metadataPath = filePath.Replace(FILE_EXTENSION, ".meta.json");
                        // Without a sidecar, Metadata stays null. The sidecar name comes from
                        // replacing the extension text, so "a.gngraph" pairs with "a.meta.json".
                        if (File.Exists(metadataPath))
                        {
                            try
                            {
                                var metadataJson = File.ReadAllText(metadataPath);
                                // Read with default settings, which matches SaveMetadata writing
                                // the sidecar without the shared serializer settings.
                                var metadata = JsonConvert.DeserializeObject<GraphNetworkMetadata>(metadataJson);
                                fileInfo.Metadata = metadata;
                            }
                            catch
                            {
                                // Ignore metadata loading errors
                            }
                        }

                        return fileInfo;
                    })
                    .OrderByDescending(f => f.ModifiedDate)
                    .ToList();

                return files;
            }
            catch (Exception)
            {
                return new List<GraphNetworkFileInfo>();
            }
        }

        /// <summary>
        /// Copies each node field by field under its original dictionary key. Each edge gets
        /// SourceNodeId and TargetNodeId by looking up the node whose SimpleId equals the edge's
        /// component id and taking its InstanceGuid. The edge also keeps the string ids, so the
        /// file carries both forms.
        /// </summary>
        private static SerializableGraphNetwork PrepareForSerialization(DefinitionGraphNetwork network)
        {
            // Convert nodes - they're already serializable
            var serializableNodes = network.Nodes.ToDictionary(
                kvp => kvp.Key,
                kvp => new SerializableGraphNode
                {
                    ComponentId = kvp.Value.ComponentId,
                    ComponentGuid = kvp.Value.ComponentGuid,
                    InstanceGuid = kvp.Value.InstanceGuid,
                    Name = kvp.Value.Name,
                    NickName = kvp.Value.NickName,
                    Category = kvp.Value.Category,
                    Subcategory = kvp.Value.Subcategory,
                    Description = kvp.Value.Description,
                    SimpleId = kvp.Value.SimpleId,
                    Position = kvp.Value.Position,
                    Size = kvp.Value.Size,
                    IsEnabled = kvp.Value.IsEnabled,
                    IsExpired = kvp.Value.IsExpired,
                    IsLocked = kvp.Value.IsLocked,
                    HasErrors = kvp.Value.HasErrors,
                    HasWarnings = kvp.Value.HasWarnings,
                    PreviewEnabled = kvp.Value.PreviewEnabled,
                    IsSelected = kvp.Value.IsSelected,
                    ErrorMessages = kvp.Value.ErrorMessages,
                    WarningMessages = kvp.Value.WarningMessages,
                    SolutionDuration = kvp.Value.SolutionDuration,
                    IsBakeCapable = kvp.Value.IsBakeCapable,
                    HasBakedGeometry = kvp.Value.HasBakedGeometry,
                    BakedObjectIds = kvp.Value.BakedObjectIds,
                    InputParameters = kvp.Value.InputParameters,
                    OutputParameters = kvp.Value.OutputParameters,
                    NodeType = kvp.Value.NodeType,
                    ParentGroupId = kvp.Value.ParentGroupId,
                    // Source content fields
                    SourceContent = kvp.Value.SourceContent,
                    ScriptCode = kvp.Value.ScriptCode,
                    ScriptLanguage = kvp.Value.ScriptLanguage,
                    IncomingEdges = kvp.Value.IncomingEdges,
                    OutgoingEdges = kvp.Value.OutgoingEdges
                }
            );

            // Convert edges - replace object references with IDs
            var serializableEdges = network.Edges.Select(edge => new SerializableGraphEdge
            {
                Id = edge.Id,
                SourceNodeId = network.GetNodeBySimpleId(edge.SourceComponentId).InstanceGuid,
                TargetNodeId = network.GetNodeBySimpleId(edge.TargetComponentId).InstanceGuid,
                SourceParamName = edge.SourceParamName,
                TargetParamName = edge.TargetParamName,
                SourceComponentId = edge.SourceComponentId,
                TargetComponentId = edge.TargetComponentId,
                ConnectionString = edge.ConnectionString
            }).ToList();

            // SuperNodes and Overview are stored as the live objects. Their shape in the file
            // therefore depends on how those types serialize under the shared settings.
            return new SerializableGraphNetwork
            {
                Id = network.Id,
                CreatedAt = network.CreatedAt,
                UserPrompt = network.UserPrompt,
                SelectedComponentIds = network.SelectedComponentIds,
                Nodes = serializableNodes,
                Edges = serializableEdges,
                SuperNodes = network.SuperNodes,
                Overview = network.Overview
            };
        }

        /// <summary>
        /// Mirrors PrepareForSerialization field by field. Edges are rebuilt only from their id,
        /// parameter names, string component ids and connection string. The Guid node ids stored in
        /// the file are not read back.
        /// </summary>
        private static DefinitionGraphNetwork ReconstructFromSerialization(SerializableGraphNetwork serializable)
        {
            // Null IncomingEdges or OutgoingEdges, for example from a file written without those
            // keys, become empty lists. Other list fields stay null if absent.
            var network = new DefinitionGraphNetwork
            {
                Id = serializable.Id,
                CreatedAt = serializable.CreatedAt,
                UserPrompt = serializable.UserPrompt,
                SelectedComponentIds = serializable.SelectedComponentIds,
                SuperNodes = serializable.SuperNodes,
                Overview = serializable.Overview,
                Nodes = serializable.Nodes.ToDictionary(
                    kvp => kvp.Key,
                    kvp => new GraphNode
                    {
                        ComponentId = kvp.Value.ComponentId,
                        ComponentGuid = kvp.Value.ComponentGuid,
                        InstanceGuid = kvp.Value.InstanceGuid,
                        Name = kvp.Value.Name,
                        NickName = kvp.Value.NickName,
                        Category = kvp.Value.Category,
                        Subcategory = kvp.Value.Subcategory,
                        Description = kvp.Value.Description,
                        SimpleId = kvp.Value.SimpleId,
                        Position = kvp.Value.Position,
                        Size = kvp.Value.Size,
                        IsEnabled = kvp.Value.IsEnabled,
                        IsExpired = kvp.Value.IsExpired,
                        IsLocked = kvp.Value.IsLocked,
                        HasErrors = kvp.Value.HasErrors,
                        HasWarnings = kvp.Value.HasWarnings,
                        PreviewEnabled = kvp.Value.PreviewEnabled,
                        IsSelected = kvp.Value.IsSelected,
                        ErrorMessages = kvp.Value.ErrorMessages,
                        WarningMessages = kvp.Value.WarningMessages,
                        SolutionDuration = kvp.Value.SolutionDuration,
                        IsBakeCapable = kvp.Value.IsBakeCapable,
                        HasBakedGeometry = kvp.Value.HasBakedGeometry,
                        BakedObjectIds = kvp.Value.BakedObjectIds,
                        InputParameters = kvp.Value.InputParameters,
                        OutputParameters = kvp.Value.OutputParameters,
                        NodeType = kvp.Value.NodeType,
                        ParentGroupId = kvp.Value.ParentGroupId,
                        // Source content fields
                        SourceContent = kvp.Value.SourceContent,
                        ScriptCode = kvp.Value.ScriptCode,
                        ScriptLanguage = kvp.Value.ScriptLanguage,
                        // Edge lists
                        IncomingEdges = kvp.Value.IncomingEdges ?? new List<string>(),
                        OutgoingEdges = kvp.Value.OutgoingEdges ?? new List<string>()
                    }
                ),
                Edges = serializable.Edges.Select(sedge => new GraphEdge
                {
                    Id = sedge.Id,
                    SourceParamName = sedge.SourceParamName,
                    TargetParamName = sedge.TargetParamName,
                    SourceComponentId = sedge.SourceComponentId,
                    TargetComponentId = sedge.TargetComponentId,
                    ConnectionString = sedge.ConnectionString
                }).ToList()
            };

            return network;
        }

        /// <summary>
        /// Builds a summary for fast listing and writes it next to the data file. Any failure,
        /// including a null collection on the network, is swallowed so the main save still
        /// succeeds.
        /// </summary>
        private static void SaveMetadata(DefinitionGraphNetwork network, string filePath)
        {
            try
            {
                // HasErrors and HasWarnings are true if at least one node carries the flag. An
                // empty network gives false for both and zero for every count.
                var metadata = new GraphNetworkMetadata
                {
                    Id = network.Id,
                    CreatedAt = network.CreatedAt,
                    UserPrompt = network.UserPrompt,
                    NodeCount = network.Nodes.Count,
                    EdgeCount = network.Edges.Count,
                    GroupCount = network.SuperNodes.Count,
                    // Quick validation check based on node states
                    HasErrors = network.Nodes.Values.Any(n => n.HasErrors),
                    HasWarnings = network.Nodes.Values.Any(n => n.HasWarnings),
                    SelectedComponentCount = network.SelectedComponentIds.Count
                };

                // Replaces every occurrence of the extension text, so "x.gngraph" becomes
                // "x.meta.json".
                var metadataPath = filePath.Replace(FILE_EXTENSION, ".meta.json");
                // Uses plain default JSON settings, unlike the data file, so enums are written as
                // numbers and no $id markers appear.
                var json = JsonConvert.SerializeObject(metadata, Formatting.Indented);
                File.WriteAllText(metadataPath, json);
            }
            catch (Exception)
            {
                // Don't fail the main save if metadata save fails
            }
        }

        /// <summary>
        /// An existing file path, absolute or relative to the current directory, is returned as
        /// given. Otherwise the argument gets the extension if needed and is placed under the graph
        /// network directory, so "bridge" becomes "&lt;dir&gt;/bridge.gngraph".
        /// </summary>
        private static string ResolveFilePath(string filePathOrName)
        {
            // If it's already a full path and exists, use it
            if (File.Exists(filePathOrName))
            {
                // Takes precedence over the graph network directory, so a relative name that
                // happens to exist in the current working directory is used instead.
                return filePathOrName;
            }

            // Otherwise, assume it's a filename and look in the graph network directory
            var directory = GetGraphNetworkDirectory();
            if (string.IsNullOrEmpty(directory))
            {
                throw new InvalidOperationException("Unable to determine graph network directory");
            }
            
            // The extension is appended only on this fallback path. An existing file passed above
            // keeps whatever extension it has.
            if (!filePathOrName.EndsWith(FILE_EXTENSION))
            {
                filePathOrName += FILE_EXTENSION;
            }

            // The result may not exist. Callers check File.Exists themselves.
            return Path.Combine(directory, filePathOrName);
        }

        /// <summary>
        /// Exposes the same resolved directory used for saving, loading and deleting. It may return
        /// null when no base directory can be found.
        /// </summary>
        public static string GetGraphNetworkFolderPath()
        {
            return GetGraphNetworkDirectory();
        }

        /// <summary>
        /// Gets the single source of truth for graph network storage directory
        /// </summary>
        private static string GetGraphNetworkDirectory()
        {
            // Returns null instead of throwing on any failure, and callers treat null or empty as
            // "no directory".
            try
            {
                // First check if user has set a custom directory in settings
                var settings = DevelopmentSettings.Instance;
                var settingsDir = settings.GraphNetworkDirectory;
                
                // If settings has a valid custom directory, use it
                if (!string.IsNullOrWhiteSpace(settingsDir))
                {
                    // Example: a setting of C:\data\graphs is accepted when C:\data exists, even
                    // if graphs does not. A root such as C:\ has no parent, so it falls through to
                    // the default path.
                    var parentDir = Path.GetDirectoryName(settingsDir);
                    if (!string.IsNullOrWhiteSpace(parentDir) && Directory.Exists(parentDir))
                    {
                        return settingsDir;
                    }
                }
                
                // Otherwise, construct default path
                var baseDir = GetBaseDirectory();
                // Null from the base search means no candidate and no fallback could be resolved,
                // so no default path is built.
                if (string.IsNullOrEmpty(baseDir))
                {
                    return null;
                }
                
                // The default layout nests the graph folder inside components_database under the
                // base directory found by the search.
                var componentsDir = Path.Combine(baseDir, "components_database");
                return Path.Combine(componentsDir, GRAPH_NETWORK_FOLDER);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the main file existed and was deleted. A missing file, an
        /// unresolvable directory or any I/O error gives false.
        /// </summary>
        public static bool DeleteGraphNetwork(string fileNameOrPath)
        {
            try
            {
                string fullPath = ResolveFilePath(fileNameOrPath);
                
                // The sidecar is only touched after the data file is found, so a sidecar with no
                // data file is never removed here.
                if (File.Exists(fullPath))
                {
                    // Delete main file
                    File.Delete(fullPath);
                    
                    // Delete metadata file if it exists
                    var metadataPath = fullPath.Replace(FILE_EXTENSION, ".meta.json");
                    if (File.Exists(metadataPath))
                    {
                        File.Delete(metadataPath);
                    }
                    
                    // Returns true even when no sidecar existed.
                    return true;
                }
                
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds an ordered list of candidate folders and returns the first one that matches.
        /// Candidates are platform folders first, then the current directory, the application base
        /// directory and the executing assembly's folder. If nothing matches, it falls back to the
        /// platform plugin data directory. It returns null only if an exception escapes the whole
        /// search.
        /// </summary>
        private static string GetBaseDirectory()
        {
            try
            {
                // Try multiple locations to find the base directory
                var candidatePaths = new List<string>();
                
                // Platform-specific paths
                if (PlatformHelper.IsWindows)
                {
                    // Specific Windows paths
                    candidatePaths.Add(@"D:\Grasshopper Plugin\vallarex-labs-frontend\VallarexLabsFrontend");
                    // Built from the current user name under C:\Users. It points at a Documents
                    // subfolder of that profile.
                    candidatePaths.Add(@"C:\Users\" + Environment.UserName + @"\Documents\ant");
                }
                else if (PlatformHelper.IsMacOS || PlatformHelper.IsLinux)
                {
                    // Unix-style paths
                    var homeDir = Environment.GetEnvironmentVariable("HOME");
                    // If HOME is unset, none of the Unix-style candidates are added, and the
                    // search starts at the environment-relative paths.
                    if (!string.IsNullOrEmpty(homeDir))
                    {
                        candidatePaths.Add(Path.Combine(homeDir, "Documents", "ant"));
                        candidatePaths.Add(Path.Combine(homeDir, "Projects", "ant"));
                        candidatePaths.Add(Path.Combine(homeDir, "ant"));
                    }
                }
                
                // Environment-relative paths (cross-platform)
                candidatePaths.Add(Environment.CurrentDirectory);
                // Environment.CurrentDirectory and Directory.GetCurrentDirectory return the same
                // folder, so that folder is checked twice. The first match returns before the
                // duplicate is reached.
                candidatePaths.Add(AppDomain.CurrentDomain.BaseDirectory);
                candidatePaths.Add(Directory.GetCurrentDirectory());
                
                // Assembly location based paths
                var assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Location can be empty for assemblies loaded from memory, so that candidate is
                // skipped rather than passing an empty string to GetDirectoryName.
                if (!string.IsNullOrEmpty(assemblyPath))
                {
                    candidatePaths.Add(Path.GetDirectoryName(assemblyPath));
                }

                // Check each candidate path
                foreach (var candidatePath in candidatePaths.Where(p => !string.IsNullOrEmpty(p)))
                {
                    try
                    {
                        // Per-candidate exceptions, such as access denied during the recursive
                        // search, move on to the next candidate instead of ending the search.
                        if (Directory.Exists(candidatePath))
                        {
                            // Check if this directory or its parent contains our target structure
                            var testPath = Path.Combine(candidatePath, "components_database");
                            var alternativeTestPath = Path.Combine(candidatePath, "Ant.csproj");
                            
                            // If this path has components_database, use it
                            if (Directory.Exists(testPath) || File.Exists(alternativeTestPath))
                            {
                                // Matches when the folder contains either a components_database
                                // directory or the project file directly.
                                return candidatePath;
                            }

                            // Try to find Ant.csproj in subdirectories
                            var foundFiles = Directory.GetFiles(candidatePath, "Ant.csproj", SearchOption.AllDirectories);
                            if (foundFiles.Length > 0)
                            {
                                // The recursive search covers the whole subtree of the candidate,
                                // so broad candidates such as a home or current directory can be
                                // slow. If several project files are found, the first one returned
                                // wins.
                                return Path.GetDirectoryName(foundFiles[0]);
                            }
                        }
                    }
                    catch
                    {
                        // Continue to next candidate
                        continue;
                    }
                }

                // Fallback to platform-appropriate plugin data directory
                return PlatformHelper.GetPluginDataDirectory();
            }
            catch (Exception)
            {
                // Reached only for exceptions outside the per-candidate try, such as a failing
                // platform check or fallback lookup.
                return null;
            }
        }
    }

    // Serializable versions that avoid circular references
    public class SerializableGraphNode
    {
        /// <summary>
        /// Nodes are stored under their Guid key in SerializableGraphNetwork.Nodes; this is a
        /// separate field copied from the node itself.
        /// </summary>
        public Guid ComponentId { get; set; }
        public string ComponentGuid { get; set; }
        public Guid InstanceGuid { get; set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public string Description { get; set; }
        public string SimpleId { get; set; }
        public PointF Position { get; set; }
        public SizeF Size { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsExpired { get; set; }
        public bool IsLocked { get; set; }
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        public bool PreviewEnabled { get; set; }
        public bool IsSelected { get; set; }
        public List<string> ErrorMessages { get; set; }
        public List<string> WarningMessages { get; set; }
        public TimeSpan? SolutionDuration { get; set; }
        public bool IsBakeCapable { get; set; }
        public bool HasBakedGeometry { get; set; }
        public List<string> BakedObjectIds { get; set; }
        /// <summary>
        /// ParameterInfo objects are written as whole objects under the shared settings, so
        /// repeated references may appear as $ref markers.
        /// </summary>
        public List<ParameterInfo> InputParameters { get; set; }
        public List<ParameterInfo> OutputParameters { get; set; }
        public string NodeType { get; set; }
        public string ParentGroupId { get; set; }
        
        // Source content for editor extraction
        public string SourceContent { get; set; }
        public string ScriptCode { get; set; }
        public string ScriptLanguage { get; set; }
        
        // Edge lists for surgical modifications
        public List<string> IncomingEdges { get; set; }
        /// <summary>
        /// Holds edge identifiers as strings. Loading replaces a null list with an empty one.
        /// </summary>
        public List<string> OutgoingEdges { get; set; }
    }

    /// <summary>
    /// Flat edge record with no object references, so an edge can be written without pulling its
    /// nodes into the JSON.
    /// </summary>
    public class SerializableGraphEdge
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Filled on save from the InstanceGuid of the node whose SimpleId matches the string
        /// component id.
        /// </summary>
        public Guid SourceNodeId { get; set; }
        public Guid TargetNodeId { get; set; }
        public string SourceParamName { get; set; }
        public string TargetParamName { get; set; }
        public string SourceComponentId { get; set; }
        public string TargetComponentId { get; set; }
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// Root object of a .gngraph file. Load deserializes straight into this type before copying it
    /// into a live network.
    /// </summary>
    public class SerializableGraphNetwork
    {
        public Guid Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string UserPrompt { get; set; }
        /// <summary>
        /// Keys are the same Guids as the live network's node dictionary, so lookups by key give
        /// the same results after a round trip.
        /// </summary>
        public Dictionary<Guid, SerializableGraphNode> Nodes { get; set; }
        public List<SerializableGraphEdge> Edges { get; set; }
        /// <summary>
        /// Stored as live SuperNode objects, so their JSON shape follows that type's public
        /// members.
        /// </summary>
        public Dictionary<Guid, SuperNode> SuperNodes { get; set; }
        public GraphOverview Overview { get; set; }
        
        public List<Guid> SelectedComponentIds { get; set; }
    }

    // Lightweight metadata for quick listing
    public class GraphNetworkMetadata
    {
        public Guid Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string UserPrompt { get; set; }
        /// <summary>
        /// Counts are taken at save time and are not refreshed if the data file is later changed by
        /// other means.
        /// </summary>
        public int NodeCount { get; set; }
        public int EdgeCount { get; set; }
        public int GroupCount { get; set; }
        
        /// <summary>
        /// True when any node had errors at save time, not the result of re-validating the graph.
        /// </summary>
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        public int SelectedComponentCount { get; set; }
    }

    // File information for listing
    public class GraphNetworkFileInfo
    {
        /// <summary>
        /// Name including the extension, as returned by Path.GetFileName.
        /// </summary>
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long FileSize { get; set; }
        /// <summary>
        /// Both dates are in local time, as returned by File.GetCreationTime and
        /// File.GetLastWriteTime. ModifiedDate is the sort key for listing.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public DateTime ModifiedDate { get; set; }
        /// <summary>
        /// Null when the sidecar is missing or could not be read or parsed.
        /// </summary>
        public GraphNetworkMetadata Metadata { get; set; }
    }
}
