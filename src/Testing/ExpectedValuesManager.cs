/*
 * Writes and reads the JSON expected-values files used by three kinds of tests: SDK mapper and
 * schema-profile results, graph networks, and command payloads. Each Generate method picks an
 * output folder, then writes a file named "<name>_output_<yyyyMMdd_HHmmss>.json". That folder sits
 * under DevelopmentSettings.Instance.LogDirectory when that setting is non-empty, and otherwise is
 * a fixed folder under the application base directory. Each Load method always reads an exact
 * "<name>.json" from the fixed base-directory folder. A generated file is therefore only picked up
 * once it has been given that name in that folder. Most methods catch every exception, log it
 * through DevelopmentLogger and return null, so callers must treat null as "failed or not found".
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Configuration;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Manages expected values JSON files for SDK test validation.
    /// </summary>
    public class ExpectedValuesManager
    {
        /// <summary>
        /// Relative folder joined to AppDomain.CurrentDomain.BaseDirectory. Mapper and
        /// schema-profile loads always read from here, and generation writes here only when no
        /// LogDirectory is configured.
        /// </summary>
        private const string EXPECTED_VALUES_DIR = "Tests/SDK/ExpectedValues";

        /// <summary>
        /// Generate expected values JSON file for a mapper
        /// </summary>
        /// <param name="mapperName">Name of the mapper (e.g., "NumberMapper")</param>
        /// <param name="componentResults">Dictionary of component GUID to test results</param>
        public static string GenerateExpectedValues(string mapperName, Dictionary<string, Dictionary<string, object>> componentResults)
        {
            // Any exception is logged and turned into a null return, so a null path means nothing
            // usable was written. This includes an I/O failure, a serialization error, or a null
            // componentResults reaching the foreach.
            try
            {
                // Ensure directory exists
                var settings = DevelopmentSettings.Instance;
                string expectedValuesDir;

                // With a log directory set, output goes to
                // LogDirectory/TestResults/ExpectedValues, which is not the folder
                // LoadExpectedValues reads from.
                if (!string.IsNullOrEmpty(settings.LogDirectory))
                {
                    expectedValuesDir = Path.Combine(settings.LogDirectory, "TestResults", "ExpectedValues");
                }
                else
                {
                    expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXPECTED_VALUES_DIR);
                }

                // Directory.CreateDirectory also creates any missing parent folders, so a fresh
                // LogDirectory works without extra setup.
                if (!Directory.Exists(expectedValuesDir))
                {
                    Directory.CreateDirectory(expectedValuesDir);
                }

                // Create filename with timestamp
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // For example, "NumberMapper" becomes
                // "NumberMapper_output_<yyyyMMdd_HHmmss>.json". The timestamp has one-second
                // resolution, so two calls for the same mapper within one second produce the same
                // path, and File.WriteAllText replaces the earlier file.
                string filename = $"{mapperName}_output_{timestamp}.json";
                string filePath = Path.Combine(expectedValuesDir, filename);
                
                var root = new JObject();
                root["mapper"] = mapperName;
                // The round-trip "o" format keeps the local time together with its UTC offset.
                root["generated_at"] = DateTime.Now.ToString("o"); // ISO 8601 format
                
                // Build components array
                var componentsArray = new JArray();
                
                // Only the dictionary values are written; the outer keys are dropped.
                // LoadExpectedValues rebuilds its dictionary from "component_guid" and "tests"
                // inside each element, so each inner dictionary must carry those keys itself for
                // the file to load back.
                foreach (var testResults in componentResults.Values)
                {
                    // JObject.FromObject serializes the inner dictionary with the default
                    // serializer. Each key becomes a JSON property and each value is converted by
                    // its runtime type.
                    componentsArray.Add(JObject.FromObject(testResults));
                }
                
                // An empty componentResults still produces a valid file, with "components" as an
                // empty array.
                root["components"] = componentsArray;
                
                // Serialize to JSON
                string jsonString = root.ToString(Formatting.Indented);
                
                // Write to file
                File.WriteAllText(filePath, jsonString);
                
                // The returned value is the full path of the written file, which callers can log
                // or copy into the expected-values folder.
                return filePath;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to generate expected values");
                return null;
            }
        }

        /// <summary>
        /// Generate expected values with nested component/test structure
        /// </summary>
        public static string GenerateExpectedValuesNested(string mapperName, Dictionary<string, object> outputData)
        {
            // Failures are handled the same way as in GenerateExpectedValues: the error is logged
            // and null is returned.
            try
            {
                // Ensure directory exists
                var settings = DevelopmentSettings.Instance;
                string expectedValuesDir;

                // Uses the same folder choice and file naming as GenerateExpectedValues, so both
                // methods can overwrite each other's output for the same name within one second.
                if (!string.IsNullOrEmpty(settings.LogDirectory))
                {
                    expectedValuesDir = Path.Combine(settings.LogDirectory, "TestResults", "ExpectedValues");
                }
                else
                {
                    expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXPECTED_VALUES_DIR);
                }

                if (!Directory.Exists(expectedValuesDir))
                {
                    Directory.CreateDirectory(expectedValuesDir);
                }

                // Create filename with timestamp
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Unlike GenerateExpectedValues, no "mapper"/"generated_at" wrapper is added; the
                // file's shape is whatever outputData contains.
                string filename = $"{mapperName}_output_{timestamp}.json";
                string filePath = Path.Combine(expectedValuesDir, filename);
                
                // Convert to JSON with nested structure
                string jsonString = JsonConvert.SerializeObject(outputData, Formatting.Indented);
                
                // Write to file
                File.WriteAllText(filePath, jsonString);
                
                return filePath;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to generate nested expected values");
                return null;
            }
        }

        /// <summary>
        /// Load expected values for a specific mapper from JSON file
        /// </summary>
        public static Dictionary<string, Dictionary<string, object>> LoadExpectedValues(string mapperName)
        {
            try
            {
                // Reading ignores LogDirectory entirely and always uses the base-directory folder.
                string expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXPECTED_VALUES_DIR);
                // The name has no timestamp: "NumberMapper" is looked up as "NumberMapper.json".
                string jsonFileName = $"{mapperName}.json";
                string jsonFilePath = Path.Combine(expectedValuesDir, jsonFileName);
                
                // A missing file gives a warning and null. Parse and read errors also give null
                // (logged as errors), so the caller cannot tell the two apart from the return
                // value.
                if (!File.Exists(jsonFilePath))
                {
                    DevelopmentLogger.LogWarning("ExpectedValuesManager", "LoadExpectedValues", 
                        $"Expected values file not found: {jsonFileName}");
                    return null;
                }
                
                string jsonContent = File.ReadAllText(jsonFilePath);
                // JObject.Parse throws when the text is not JSON or its root is not an object;
                // that lands in the catch and yields null.
                JObject jsonData = JObject.Parse(jsonContent);
                
                // Convert JSON structure to Dictionary
                var expectedValues = new Dictionary<string, Dictionary<string, object>>();
                
                // If "components" is absent or not an array, the method returns an empty
                // dictionary, not null.
                var componentsArray = jsonData["components"] as JArray;
                if (componentsArray != null)
                {
                    foreach (var componentToken in componentsArray)
                    {
                        var componentObj = componentToken as JObject;
                        if (componentObj != null)
                        {
                            // Elements with no "component_guid", an empty one, or a "tests" value
                            // that is not an object are skipped silently. A repeated GUID
                            // overwrites the earlier entry.
                            string componentGuid = componentObj["component_guid"]?.ToString();
                            if (!string.IsNullOrEmpty(componentGuid))
                            {
                                var testsObj = componentObj["tests"] as JObject;
                                if (testsObj != null)
                                {
                                    var testResults = new Dictionary<string, object>();
                                    foreach (var testProperty in testsObj.Properties())
                                    {
                                        // Example:
                                        // {"component_guid":"abc","tests":{"Add":3,"Label":"x"}}
                                        // yields expectedValues["abc"] = { "Add": 3L, "Label": "x"
                                        // }. Each test value passes through ConvertJTokenToObject.
                                        testResults[testProperty.Name] = ConvertJTokenToObject(testProperty.Value);
                                    }
                                    expectedValues[componentGuid] = testResults;
                                }
                            }
                        }
                    }
                }
                
                return expectedValues;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to load expected values");
                return null;
            }
        }

        /// <summary>
        /// Get expected value for a specific component and test method
        /// </summary>
        public static object GetExpectedValue(Dictionary<string, Dictionary<string, object>> expectedValues, string componentGuid, string testMethod)
        {
            // Null is returned for a null dictionary, an unknown component, or an unknown test. A
            // test whose stored value is null also returns null, so the caller cannot separate
            // "missing" from "expected null". A null componentGuid or testMethod reaching
            // ContainsKey throws ArgumentNullException, which is not caught here.
            if (expectedValues == null || !expectedValues.ContainsKey(componentGuid))
            {
                return null;
            }
            
            var componentValues = expectedValues[componentGuid];
            if (componentValues.ContainsKey(testMethod))
            {
                return componentValues[testMethod];
            }
            
            return null;
        }

        /// <summary>
        /// Convert JToken to CLR object for proper comparison
        /// </summary>
        private static object ConvertJTokenToObject(JToken token)
        {
            // Both a missing token and an explicit JSON null map to C# null.
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }
            
            switch (token.Type)
            {
                case JTokenType.String:
                    return token.ToString();
                    
                case JTokenType.Integer:
                    // Every JSON integer becomes a boxed long, even small values. An actual value
                    // boxed as int therefore does not Equals the loaded value; for example,
                    // ((object)3).Equals((object)3L) is false.
                    return token.Value<long>();
                    
                case JTokenType.Float:
                    // Every JSON number with a fraction or exponent becomes a double.
                    return token.Value<double>();
                    
                case JTokenType.Boolean:
                    return token.Value<bool>();
                    
                // Arrays and objects are converted recursively, so nested data ends up as
                // List<object> and Dictionary<string, object> all the way down.
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (var item in (JArray)token)
                    {
                        list.Add(ConvertJTokenToObject(item));
                    }
                    return list;
                    
                case JTokenType.Object:
                    var dict = new Dictionary<string, object>();
                    foreach (var prop in ((JObject)token).Properties())
                    {
                        dict[prop.Name] = ConvertJTokenToObject(prop.Value);
                    }
                    return dict;
                    
                default:
                    // Any remaining token type becomes its string form, for example Date, Guid,
                    // Uri, TimeSpan or Bytes. JObject.Parse turns ISO-looking date strings into
                    // Date tokens by default, so such a value may come back formatted differently
                    // from the text in the file.
                    return token.ToString();
            }
        }

        /// <summary>
        /// Get the expected values directory path
        /// </summary>
        public static string GetExpectedValuesDirectory()
        {
            // Returns the fixed folder the loaders read from; it does not reflect LogDirectory, so
            // it may differ from where Generate methods write.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXPECTED_VALUES_DIR);
        }

        // ================================================================
        // SCHEMA PROFILE EXPECTED VALUES
        // ================================================================

        /// <summary>
        /// Generate expected values JSON for a schema profile test.
        /// Unlike GenerateExpectedValues (which takes a Dictionary), this accepts a pre-serialized JSON string.
        /// </summary>
        /// <param name="profileName">Profile name (used as filename, e.g., "Math.Number.Addition")</param>
        /// <param name="schemaJson">Pre-serialized schema JSON string</param>
        public static string GenerateSchemaProfileExpectedValues(string profileName, string schemaJson)
        {
            // Failures are logged and reported as a null return, as in the other Generate methods.
            try
            {
                var settings = DevelopmentSettings.Instance;
                string expectedValuesDir;

                // Uses the same output folder as the mapper methods, so schema-profile and mapper
                // files share one directory.
                if (!string.IsNullOrEmpty(settings.LogDirectory))
                {
                    expectedValuesDir = Path.Combine(settings.LogDirectory, "TestResults", "ExpectedValues");
                }
                else
                {
                    expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXPECTED_VALUES_DIR);
                }

                if (!Directory.Exists(expectedValuesDir))
                {
                    Directory.CreateDirectory(expectedValuesDir);
                }

                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Dots in the profile name are kept: "Math.Number.Addition" becomes
                // "Math.Number.Addition_output_<timestamp>.json".
                string filename = $"{profileName}_output_{timestamp}.json";
                string filePath = Path.Combine(expectedValuesDir, filename);

                // schemaJson is written verbatim with no parsing, so the file holds exactly what
                // the caller serialized.
                File.WriteAllText(filePath, schemaJson);
                return filePath;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to generate schema profile expected values");
                return null;
            }
        }

        /// <summary>
        /// Load expected values JSON string for a schema profile test.
        /// </summary>
        /// <param name="profileName">Profile name (used to look up {profileName}.json)</param>
        /// <returns>Raw JSON string, or null if not found</returns>
        public static string LoadSchemaProfileExpectedValues(string profileName)
        {
            try
            {
                // The lookup mirrors LoadExpectedValues: base-directory folder, exact
                // "<profileName>.json", no timestamp.
                string expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, EXPECTED_VALUES_DIR);
                string jsonFileName = $"{profileName}.json";
                string jsonFilePath = Path.Combine(expectedValuesDir, jsonFileName);

                if (!File.Exists(jsonFilePath))
                {
                    DevelopmentLogger.LogWarning("ExpectedValuesManager", "LoadSchemaProfileExpectedValues",
                        $"Schema profile expected values file not found: {jsonFileName}");
                    return null;
                }

                // The raw text is returned unparsed; parsing and comparison are left to the
                // caller.
                return File.ReadAllText(jsonFilePath);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to load schema profile expected values");
                return null;
            }
        }

        // ================================================================
        // GRAPH NETWORK EXPECTED VALUES
        // ================================================================

        private const string GRAPH_NETWORK_EXPECTED_VALUES_DIR = "Tests/GraphNetwork/ExpectedValues";

        /// <summary>
        /// Generate expected values JSON file for a graph network
        /// </summary>
        /// <param name="network">The graph network to serialize</param>
        /// <param name="testName">Optional test name for filename (e.g., "linear_chain")</param>
        public static string GenerateGraphNetworkExpectedValues(GraphNetwork.Core.DefinitionGraphNetwork network, string testName = null)
        {
            // Failures are logged and reported as a null return, as in the other Generate methods.
            try
            {
                // Ensure directory exists
                var settings = DevelopmentSettings.Instance;
                string expectedValuesDir;

                if (!string.IsNullOrEmpty(settings.LogDirectory))
                {
                    // Graph networks go to LogDirectory/TestResults/GraphNetwork, separate from
                    // the SDK output folder.
                    expectedValuesDir = Path.Combine(settings.LogDirectory, "TestResults", "GraphNetwork");
                }
                else
                {
                    expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GRAPH_NETWORK_EXPECTED_VALUES_DIR);
                }

                if (!Directory.Exists(expectedValuesDir))
                {
                    Directory.CreateDirectory(expectedValuesDir);
                }

                // Create filename with timestamp
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // A null or empty testName falls back to the fixed prefix "graph_network_output_".
                // For example, "linear_chain" gives "linear_chain_output_<timestamp>.json".
                string filename = string.IsNullOrEmpty(testName)
                    ? $"graph_network_output_{timestamp}.json"
                    : $"{testName}_output_{timestamp}.json";
                string filePath = Path.Combine(expectedValuesDir, filename);

                // Serialize to JSON with formatting
                var settingsSerialization = new Newtonsoft.Json.JsonSerializerSettings
                {
                    ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                    Formatting = Formatting.Indented,
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Include
                };

                // ReferenceLoopHandling.Ignore skips a back-reference instead of throwing on it.
                // NullValueHandling.Include writes null properties explicitly, so the JSON keeps
                // the same set of keys whether or not values are set.
                string jsonString = JsonConvert.SerializeObject(network, settingsSerialization);

                // Write to file
                File.WriteAllText(filePath, jsonString);

                return filePath;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to generate graph network expected values");
                return null;
            }
        }

        /// <summary>
        /// Load expected values for a graph network from JSON file
        /// </summary>
        /// <param name="testName">Optional test name for filename (e.g., "linear_chain")</param>
        public static GraphNetwork.Core.DefinitionGraphNetwork LoadGraphNetworkExpectedValues(string testName = null)
        {
            // Every failure path returns null, with either a warning (not found) or a logged error
            // (read or parse failure).
            try
            {
                string expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GRAPH_NETWORK_EXPECTED_VALUES_DIR);
                string jsonFilePath;

                // Without a test name, a .json file in the graph-network folder is chosen. Unlike
                // the named case, a missing folder is checked for first.
                if (string.IsNullOrEmpty(testName))
                {
                    // No test name: use any file in the directory
                    if (!Directory.Exists(expectedValuesDir))
                    {
                        DevelopmentLogger.LogWarning("ExpectedValuesManager", "LoadGraphNetworkExpectedValues",
                            $"Graph network expected values directory not found: {expectedValuesDir}");
                        return null;
                    }

                    // Directory.GetFiles makes no ordering promise, so when several files exist,
                    // files[0] is whichever the file system lists first. Only a warning records
                    // the choice.
                    var files = Directory.GetFiles(expectedValuesDir, "*.json");
                    if (files.Length == 0)
                    {
                        DevelopmentLogger.LogWarning("ExpectedValuesManager", "LoadGraphNetworkExpectedValues",
                            "No graph network expected values files found");
                        return null;
                    }

                    if (files.Length > 1)
                    {
                        DevelopmentLogger.LogWarning("ExpectedValuesManager", "LoadGraphNetworkExpectedValues",
                            $"Multiple graph network expected values files found. Using: {Path.GetFileName(files[0])}");
                    }

                    jsonFilePath = files[0];
                }
                else
                {
                    string jsonFileName = $"{testName}.json";
                    // With a test name, only the exact "<testName>.json" is used; timestamped
                    // outputs are not matched.
                    jsonFilePath = Path.Combine(expectedValuesDir, jsonFileName);

                    if (!File.Exists(jsonFilePath))
                    {
                        DevelopmentLogger.LogWarning("ExpectedValuesManager", "LoadGraphNetworkExpectedValues",
                            $"Graph network expected values file not found: {jsonFileName}");
                        return null;
                    }
                }

                string jsonContent = File.ReadAllText(jsonFilePath);
                // Deserialization uses default settings, unlike the Ignore/Include settings used
                // when generating. A file containing only null yields a null network with no
                // warning.
                var network = JsonConvert.DeserializeObject<GraphNetwork.Core.DefinitionGraphNetwork>(jsonContent);

                return network;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to load graph network expected values");
                return null;
            }
        }

        /// <summary>
        /// Get the graph network expected values directory path
        /// </summary>
        public static string GetGraphNetworkExpectedValuesDirectory()
        {
            // This is the fixed folder LoadGraphNetworkExpectedValues reads from; generation may
            // write elsewhere when LogDirectory is set.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GRAPH_NETWORK_EXPECTED_VALUES_DIR);
        }

        // ================================================================
        // COMMAND PAYLOAD EXPECTED VALUES
        // ================================================================

        private const string COMMAND_PAYLOAD_EXPECTED_VALUES_DIR = "Tests/CommandPayloads/ExpectedValues";

        /// <summary>
        /// Generate expected values JSON for a command payload test.
        /// </summary>
        /// <param name="commandName">Command name (used as filename, e.g., "matrix.create")</param>
        /// <param name="payloadJson">Pre-serialized payload JSON string</param>
        /// <returns>Path to the generated file, or null on error</returns>
        public static string GenerateCommandPayloadExpectedValues(string commandName, string payloadJson)
        {
            // Failures are logged and reported as a null return, as in the other Generate methods.
            try
            {
                var settings = DevelopmentSettings.Instance;
                string expectedValuesDir;

                if (!string.IsNullOrEmpty(settings.LogDirectory))
                {
                    // Command payloads get their own LogDirectory/TestResults/CommandPayloads
                    // folder.
                    expectedValuesDir = Path.Combine(settings.LogDirectory, "TestResults", "CommandPayloads");
                }
                else
                {
                    expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, COMMAND_PAYLOAD_EXPECTED_VALUES_DIR);
                }

                if (!Directory.Exists(expectedValuesDir))
                {
                    Directory.CreateDirectory(expectedValuesDir);
                }

                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // For example, "matrix.create" gives "matrix.create_output_<timestamp>.json".
                // payloadJson is written verbatim below.
                string filename = $"{commandName}_output_{timestamp}.json";
                string filePath = Path.Combine(expectedValuesDir, filename);

                File.WriteAllText(filePath, payloadJson);
                return filePath;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to generate command payload expected values");
                return null;
            }
        }

        /// <summary>
        /// Load expected values JSON string for a command payload test.
        /// </summary>
        /// <param name="commandName">Command name (used to look up {commandName}.json)</param>
        /// <returns>Raw JSON string, or null if not found</returns>
        public static string LoadCommandPayloadExpectedValues(string commandName)
        {
            try
            {
                // Reads from the fixed command-payload folder, whatever LogDirectory is set to,
                // using the exact name "<commandName>.json".
                string expectedValuesDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, COMMAND_PAYLOAD_EXPECTED_VALUES_DIR);
                string jsonFileName = $"{commandName}.json";
                string jsonFilePath = Path.Combine(expectedValuesDir, jsonFileName);

                if (!File.Exists(jsonFilePath))
                {
                    DevelopmentLogger.LogWarning("ExpectedValuesManager", "LoadCommandPayloadExpectedValues",
                        $"Command payload expected values file not found: {jsonFileName}");
                    return null;
                }

                // The payload text is returned as stored, without parsing or normalization.
                return File.ReadAllText(jsonFilePath);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("ExpectedValuesManager", ex, "Failed to load command payload expected values");
                return null;
            }
        }

        /// <summary>
        /// Get the command payload expected values directory path.
        /// </summary>
        public static string GetCommandPayloadExpectedValuesDirectory()
        {
            // This matches the folder LoadCommandPayloadExpectedValues reads from, not the
            // LogDirectory output folder.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, COMMAND_PAYLOAD_EXPECTED_VALUES_DIR);
        }
    }
}
