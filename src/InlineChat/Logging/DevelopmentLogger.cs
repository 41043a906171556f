using GH_Plugin.InlineChat.Authentication;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace InlineChat.Logging
{
    /// <summary>
    /// Diagnostic logger for Ant development with enhanced features.
    ///
    /// Writes `.log` files — one per command invocation plus a general daemon log —
    /// that are readable both by humans (tailing the file) and by LLM agents
    /// running diagnostics.
    ///
    /// Activated only for admin users with development logging enabled.
    /// </summary>
    public static class DevelopmentLogger
    {
        /// <summary>
        /// Every field below is read and written under this one lock, so session state, counters
        /// and the pending API map change together across threads.
        /// </summary>
        private static readonly object _lock = new object();

        private static string _logDirectory;
        /// <summary>
        /// Built once in the static constructor and reused in every session header and
        /// plugin-loaded banner, so the reflection cost is paid only once.
        /// </summary>
        private static string _envLine;

        // Command session (log-per-command-invocation) state, all guarded by _lock.
        private static string _sessionFilePath;
        private static string _sessionCommand;
        private static DateTime _sessionStart;
        private static int _sessionErrors;
        private static int _sessionWarnings;

        // API call correlation for the general log.
        private static int _apiSeq;
        private static readonly Dictionary<string, DateTime> _pendingApiStarts = new Dictionary<string, DateTime>();

        // Operation correlation (LogOperation/CompleteOperation).
        private static int _opSeq;
        private static readonly Dictionary<string, OperationLog> _pendingOperations = new Dictionary<string, OperationLog>();

        // Header flag for the standalone (non-session) general log.
        private static bool _pluginHeaderWritten = false;

        /// <summary>
        /// Runs on first touch of the class, before any settings change takes effect, so the
        /// directory and retention window come from whatever settings hold at that moment.
        /// </summary>
        static DevelopmentLogger()
        {
            // Always create log directory for state persistence
            InitializeLogDirectory();
            // Must run after the directory is resolved but does not depend on it; a failure here
            // only leaves the environment line as a placeholder.
            BuildEnvLine();

            // Clean up old logs (fast — timestamps only) on startup
            CleanupOldLogs();
        }

        /// <summary>
        /// Check if development logging should be enabled.
        /// </summary>
        public static bool IsDevelopmentLoggingEnabled
        {
            get
            {
                // Both conditions are checked on every call rather than cached, so an admin login
                // or a settings toggle takes effect immediately without a restart.
                return AuthenticationManager.CurrentUserIsAdmin && DevelopmentSettings.Instance.IsDevelopmentLoggingEnabled;
            }
        }

        /// <summary>
        /// Get the development log directory path
        /// </summary>
        /// <returns>Full path to log directory</returns>
        public static string GetLogDirectory()
        {
            return _logDirectory;
        }

        /// <summary>
        /// Whether a command session is currently open.
        /// </summary>
        public static bool IsInCommandSession()
        {
            lock (_lock)
            {
                return _sessionFilePath != null;
            }
        }

        /// <summary>
        /// Open a new log file for a command invocation. Until the matching
        /// EndCommandSession call, every LogError/LogWarning/LogInfo/LogDebug
        /// and API tick is also appended to that file.
        /// </summary>
        /// <param name="commandName">Command keyword without the leading slash (e.g. "ask")</param>
        /// <param name="rawInput">The command's full input line, when the caller has it raw</param>
        /// <param name="parsedArguments">Parsed/joined arguments, used when userPrompt isn't supplied</param>
        /// <param name="userPrompt">The user's prompt, preferred over the other inputs when supplied</param>
        public static void StartCommandSession(string commandName, string rawInput = null, string parsedArguments = null, string userPrompt = null)
        {
            // A session opened while logging is disabled is never recorded, and EndCommandSession
            // then finds no file path and writes nothing.
            if (!IsDevelopmentLoggingEnabled) return;
            try
            {
                lock (_lock)
                {
                    DateTime now = DateTime.Now;
                    // Starting a session while another is open overwrites it without an END
                    // footer, so the earlier file is left unterminated.
                    _sessionCommand = commandName;
                    _sessionStart = now;
                    _sessionErrors = 0;
                    _sessionWarnings = 0;
                    // The millisecond timestamp keeps two invocations of the same command in one
                    // second from sharing a file, for example ask_20240101_093005_123.log.
                    _sessionFilePath = Path.Combine(_logDirectory, $"{commandName}_{now:yyyyMMdd_HHmmss_fff}.log");

                    var header = new StringBuilder();
                    header.AppendLine($"=== SESSION {commandName} {now:yyyy-MM-dd HH:mm:ss.fff} ===");
                    // The order is user prompt, then parsed arguments, then raw input;
                    // whitespace-only values are skipped, so a blank prompt falls through to the
                    // arguments.
                    string prompt = FirstNonEmpty(userPrompt, parsedArguments, rawInput);
                    if (prompt != null)
                        header.AppendLine($"prompt: {Flatten(prompt)}");
                    header.AppendLine($"env: {_envLine}");
                    header.AppendLine();
                    AppendRaw(_sessionFilePath, header.ToString());
                }
            }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Close the current command session: write the END footer (counts,
        /// duration, status) and detach so subsequent lines go to the general log.
        /// </summary>
        /// <param name="completionStatus">"success", "error", "cancelled" or "async"</param>
        public static void EndCommandSession(string completionStatus = "success")
        {
            if (!IsDevelopmentLoggingEnabled) return;
            try
            {
                lock (_lock)
                {
                    // A second End call, or an End with no Start, returns here without writing a
                    // footer.
                    if (_sessionFilePath == null) return;
                    // With secs = 2.3456 the footer shows "2.35s", using the F2 format.
                    double secs = (DateTime.Now - _sessionStart).TotalSeconds;
                    AppendRaw(_sessionFilePath,
                        $"{Environment.NewLine}=== END {_sessionCommand} | status={completionStatus} | {secs:F2}s | errors={_sessionErrors} warnings={_sessionWarnings} ==={Environment.NewLine}");
                }
            }
            catch { /* swallow */ }
            finally
            {
                // The reset runs in finally, so a failed footer write still detaches the session
                // and later lines go to the general log instead of a half-closed file.
                lock (_lock)
                {
                    _sessionFilePath = null;
                    _sessionCommand = null;
                }
            }
        }

        /// <summary>
        /// Log an error with exception details. Routed to the active command
        /// session when one is open, otherwise to the general daemon log.
        /// </summary>
        public static void LogError(string source, Exception ex, string operationContext = null)
        {
            // A null exception is dropped silently rather than logged as an empty error.
            if (!IsDevelopmentLoggingEnabled || ex == null) return;
            WriteLine("ERROR", source, ex.GetType().Name + ": " + ex.Message, operationContext, FormatException(ex));
        }

        /// <summary>
        /// Log an error message without exception
        /// </summary>
        public static void LogError(string source, string message, string operationContext = null)
        {
            if (!IsDevelopmentLoggingEnabled) return;
            WriteLine("ERROR", source, message, operationContext);
        }

        /// <summary>
        /// Log a warning message
        /// </summary>
        public static void LogWarning(string source, string message, string operationContext = null)
        {
            if (!IsDevelopmentLoggingEnabled) return;
            WriteLine("WARN", source, message, operationContext);
        }

        /// <summary>
        /// Log an info message about normal operations
        /// </summary>
        public static void LogInfo(string source, string message, string operationContext = null)
        {
            if (!IsDevelopmentLoggingEnabled) return;
            WriteLine("INFO", source, message, operationContext);
        }

        /// <summary>
        /// Log a debug message for detailed troubleshooting
        /// </summary>
        public static void LogDebug(string source, string message, string operationContext = null)
        {
            if (!IsDevelopmentLoggingEnabled) return;
            WriteLine("DEBUG", source, message, operationContext);
        }

        /// <summary>
        /// Log a line tagged with the operation it belongs to, plus optional key/value data.
        /// Lines are appended to the file as they are written.
        /// </summary>
        public static void LogImmediate(string category, string level, string operation, string message, Dictionary<string, object> data = null)
        {
            if (!IsDevelopmentLoggingEnabled) return;
            // "WARNING" is written as "WARN" so it counts toward the session's warning total.
            string tag = (level ?? "INFO").ToUpperInvariant();
            if (tag == "WARNING") tag = "WARN";
            WriteLine(tag, category, message, FormatData(operation, data));
        }

        public static void LogImmediateInfo(string category, string operation, string message, Dictionary<string, object> data = null)
        {
            LogImmediate(category, "INFO", operation, message, data);
        }

        public static void LogImmediateWarning(string category, string operation, string message, Dictionary<string, object> data = null)
        {
            LogImmediate(category, "WARN", operation, message, data);
        }

        public static void LogImmediateError(string category, string operation, string message, Dictionary<string, object> data = null)
        {
            LogImmediate(category, "ERROR", operation, message, data);
        }

        public static void LogImmediateDebug(string category, string operation, string message, Dictionary<string, object> data = null)
        {
            LogImmediate(category, "DEBUG", operation, message, data);
        }

        /// <summary>
        /// Record the start of a named operation. Returns an id to pass to CompleteOperation,
        /// which logs the status and duration.
        /// </summary>
        public static string LogOperation(string category, string operation, Dictionary<string, object> metadata = null)
        {
            if (!IsDevelopmentLoggingEnabled) return null;
            var log = new OperationLog
            {
                OperationId = $"op#{Interlocked.Increment(ref _opSeq)}",
                Name = category,
                Description = operation,
                StartTime = DateTime.Now,
                Details = metadata ?? new Dictionary<string, object>()
            };
            lock (_lock)
            {
                _pendingOperations[log.OperationId] = log;
            }
            WriteLine("OP", log.OperationId, $"-> {category}: {operation}", FormatData(null, metadata));
            return log.OperationId;
        }

        /// <summary>
        /// Record the end of an operation started with LogOperation.
        /// </summary>
        public static void CompleteOperation(string operationId, string status, Dictionary<string, object> details = null, string error = null)
        {
            if (!IsDevelopmentLoggingEnabled || operationId == null) return;
            OperationLog log;
            lock (_lock)
            {
                if (_pendingOperations.TryGetValue(operationId, out log))
                    _pendingOperations.Remove(operationId);
            }

            var sb = new StringBuilder($"<- {status}");
            if (log != null)
            {
                log.EndTime = DateTime.Now;
                log.DurationMs = (long)(log.EndTime.Value - log.StartTime).TotalMilliseconds;
                log.Status = status;
                log.Error = error;
                sb.Append($" {log.Name} in {log.DurationMs}ms");
            }
            if (!string.IsNullOrEmpty(error))
                sb.Append($" error={error}");
            WriteLine("OP", operationId, sb.ToString(), FormatData(null, details));
        }

        /// <summary>
        /// Log the size of a schema sent to the backend (components/groups form).
        /// </summary>
        public static void LogSchemaInfo(int componentsCount, int selectedComponentsCount, int groupsCount, int selectedGroupsCount,
            int schemaSize, string schemaType, int nodesCount, int edgesCount, int errorComponents, int warningComponents,
            long? schemaExtractionTimeMs, long? graphBuildTimeMs, Dictionary<string, int> componentTypes, object fullSchemaJson)
        {
            if (!IsDevelopmentLoggingEnabled) return;
            var info = new SchemaInfo
            {
                TotalComponents = componentsCount,
                SelectedComponents = selectedComponentsCount,
                TotalGroups = groupsCount,
                SchemaJsonLength = schemaSize,
                ExtractionProfile = schemaType,
                NodesCount = nodesCount,
                EdgesCount = edgesCount,
                ErrorComponents = errorComponents,
                WarningComponents = warningComponents,
                SchemaExtractionTimeMs = schemaExtractionTimeMs,
                GraphBuildTimeMs = graphBuildTimeMs,
                ComponentTypes = componentTypes ?? new Dictionary<string, int>(),
                FullSchemaJson = fullSchemaJson
            };
            WriteLine("INFO", "Schema",
                $"{info.ExtractionProfile}: components={info.TotalComponents} selected={info.SelectedComponents} groups={info.TotalGroups} selectedGroups={selectedGroupsCount} " +
                $"nodes={info.NodesCount} edges={info.EdgesCount} errors={info.ErrorComponents} warnings={info.WarningComponents} size={info.SchemaJsonLength} " +
                $"extract={info.SchemaExtractionTimeMs?.ToString() ?? "?"}ms", null);
        }

        /// <summary>
        /// Log the size of a schema sent to the backend (graph-network form).
        /// </summary>
        public static void LogSchemaInfo(int totalNodes, int selectedNodes, int totalEdges, int relevantNodes, int schemaSize,
            string schemaType, int nodesInSchema, int edgesInSchema, long processingTimeMs, string graphNetworkJson)
        {
            if (!IsDevelopmentLoggingEnabled) return;
            WriteLine("INFO", "Schema",
                $"{schemaType}: nodes={totalNodes} selected={selectedNodes} edges={totalEdges} relevant={relevantNodes} " +
                $"inSchema={nodesInSchema}/{edgesInSchema} size={schemaSize} processing={processingTimeMs}ms", null);
        }

        /// <summary>
        /// "operation | key=value, ..." for the context column of a log line.
        /// </summary>
        private static string FormatData(string operation, Dictionary<string, object> data)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(operation))
                parts.Add(operation);
            if (data != null && data.Count > 0)
                parts.Add(string.Join(", ", data.Select(kv => $"{kv.Key}={kv.Value}")));
            return parts.Count > 0 ? string.Join(" | ", parts) : null;
        }

        /// <summary>
        /// Record the start of an HTTP call to the Ant backend.
        /// Returns a correlation id to pass to CompleteApiCall on response or cancellation.
        /// </summary>
        /// <param name="endpoint">API endpoint category, e.g. "Agent" or "Auth"</param>
        /// <param name="method">HTTP method (GET/POST/...)</param>
        /// <param name="path">Full endpoint URL</param>
        public static string LogApiCall(string endpoint, string method, string path)
        {
            if (!IsDevelopmentLoggingEnabled) return null;
            try
            {
                string correlationId;
                lock (_lock)
                {
                    // The sequence is per process and is never reset, so ids keep counting across
                    // sessions: api#1, api#2 and so on.
                    correlationId = $"api#{++_apiSeq}";
                    _pendingApiStarts[correlationId] = DateTime.Now;
                }
                // This is written outside the lock on purpose, because WriteLine takes the same
                // non-reentrant path itself; the id is already reserved at this point.
                WriteLine("API", correlationId, $"-> {method} {path}", null);
                return correlationId;
            }
            catch { return null; }
        }

        /// <summary>
        /// Record the HTTP response from an API call and compute latency.
        /// If the correlation id is unknown (e.g. the call was never started
        /// via LogApiCall), latency will simply be omitted.
        /// </summary>
        public static void CompleteApiCall(string correlationId, bool success, int? httpStatus = null, long? latencyMs = null, string errorMessage = null,
            long? requestSize = null, long? responseSize = null)
        {
            if (!IsDevelopmentLoggingEnabled || correlationId == null) return;
            try
            {
                // Compute latency from the start timestamp if the caller didn't supply one.
                long? resolvedLatency = latencyMs;
                lock (_lock)
                {
                    // Completing an id removes it, so a second completion for the same id logs
                    // without a computed latency. Ids that never complete stay in the map.
                    if (_pendingApiStarts.TryGetValue(correlationId, out DateTime start))
                    {
                        // Latency supplied by the caller wins over the measured value, and the
                        // start entry is still removed.
                        if (resolvedLatency == null)
                            resolvedLatency = (long)(DateTime.Now - start).TotalMilliseconds;
                        _pendingApiStarts.Remove(correlationId);
                    }
                }

                var sb = new StringBuilder("<- ");
                if (!success)
                    sb.Append("FAILED ");
                // The status text falls back in this order: HTTP code, then "OK" on success, then
                // "no-response" on failure. For example, a failed 500 reads "<- FAILED 500".
                sb.Append(httpStatus.HasValue
                    ? httpStatus.Value.ToString()
                    : (success ? "OK" : "no-response"));
                if (resolvedLatency != null)
                    sb.Append($" in {resolvedLatency}ms");
                var sizeParts = new List<string>();
                if (requestSize != null)
                    sizeParts.Add("req " + FormatSize(requestSize.Value));
                if (responseSize != null)
                    sizeParts.Add("resp " + FormatSize(responseSize.Value));
                if (sizeParts.Count > 0)
                    sb.Append($" ({string.Join(", ", sizeParts)})");

                WriteLine("API", correlationId, sb.ToString(), string.IsNullOrEmpty(errorMessage) ? null : Flatten(errorMessage));
            }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Append one line to the active command session file, or to the daemon
        /// general log when no session is open.
        /// </summary>
        private static void WriteLine(string level, string source, string message, string context, string exceptionBlock = null)
        {
            try
            {
                // The level is padded to 5 characters so the columns line up, and the two spaces
                // after source separate it from the message.
                string line = $"{DateTime.Now:HH:mm:ss.fff} {level,-5} {source}  {Flatten(message)}";
                if (!string.IsNullOrEmpty(context))
                    line += " — " + Flatten(context);

                if (exceptionBlock != null)
                    line += Environment.NewLine + exceptionBlock;

                lock (_lock)
                {
                    // Errors and warnings are counted only while a session is open; lines sent to
                    // the general log do not change the footer totals.
                    if (level == "ERROR" && _sessionFilePath != null) _sessionErrors++;
                    if (level == "WARN" && _sessionFilePath != null) _sessionWarnings++;

                    string targetFile = _sessionFilePath;
                    if (targetFile == null)
                    {
                        // The general log is split by day, and the file name is chosen at write
                        // time, so a process running past midnight starts a new file.
                        targetFile = Path.Combine(_logDirectory, $"general_{DateTime.Now:yyyy-MM-dd}.log");
                        // The banner is written once per process, not once per file, so the next
                        // day's general file has no PLUGIN LOADED header.
                        if (!_pluginHeaderWritten)
                        {
                            _pluginHeaderWritten = true;
                            AppendRaw(targetFile, $"{Environment.NewLine}=== PLUGIN LOADED {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {_envLine} ==={Environment.NewLine}");
                        }
                    }

                    AppendRaw(targetFile, line + Environment.NewLine);
                }
            }
            catch { /* swallow — logging must never break the plugin */ }
        }

        /// <summary>
        /// Low-level append. Callers must hold _lock.
        /// </summary>
        private static void AppendRaw(string path, string text)
        {
            // The directory is recreated on each append because the constructor creates it only if
            // logging was enabled at load time.
            if (!Directory.Exists(_logDirectory))
                Directory.CreateDirectory(_logDirectory);
            File.AppendAllText(path, text);
        }

        /// <summary>
        /// Collapse a possibly multi-line string onto a single line so that every
        /// record in the log stays one grep-able line.
        /// </summary>
        private static string Flatten(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // The CRLF pair is replaced first so that it becomes one space, not two.
            return text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ').Trim();
        }

        /// <summary>
        /// Render an exception as an indented header + stack trace block, walking
        /// inner exceptions. These lines are prefixed with four spaces so a parser
        /// can tell which record a trace belongs to.
        /// </summary>
        private static string FormatException(Exception ex)
        {
            var sb = new StringBuilder();
            AppendStack(sb, ex.StackTrace);
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
            {
                sb.AppendLine($"    caused by: {inner.GetType().Name}: {Flatten(inner.Message)}");
                AppendStack(sb, inner.StackTrace);
            }
            // Only the trailing newline is trimmed, so WriteLine can append the block without
            // leaving a blank line after the record.
            return sb.ToString().TrimEnd('\r', '\n');
        }

        private static void AppendStack(StringBuilder sb, string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace)) return;
            foreach (string stackLine in stackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                sb.AppendLine("    " + stackLine.Trim());
            }
        }

        private static string FormatSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes}B";
            // 1536 bytes prints as "1.5KB" and 1048576 bytes as "1.0MB"; anything under 1024 stays
            // in plain bytes.
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1}KB";
            return $"{bytes / (1024.0 * 1024.0):F1}MB";
        }

        private static string FirstNonEmpty(params string[] values)
        {
            foreach (string value in values)
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            return null;
        }

        /// <summary>
        /// Build the environment fingerprint line embedded in each log file:
        /// plugin version + build config, Rhino/GH versions and OS.
        /// </summary>
        private static void BuildEnvLine()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string pluginVersion = asm.GetName().Version?.ToString() ?? "?";
                // When the assembly carries no configuration attribute, the build is reported as
                // "Release".
                string config = asm.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Release";
                string rhinoVersion = Rhino.RhinoApp.Version?.ToString() ?? "?";
                string ghVersion = typeof(Grasshopper.Kernel.GH_Component).Assembly.GetName().Version?.ToString() ?? "?";
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                _envLine = $"{DevelopmentSettings.Instance.PluginName} {pluginVersion} {config} | Rhino {rhinoVersion} | GH {ghVersion} | {GetOsName()} {arch}";
            }
            catch
            {
                _envLine = "env unavailable";
            }
        }

        /// <summary>
        /// Get the operating system name without version
        /// </summary>
        private static string GetOsName()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                return "Windows";
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                return "MacOS";
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                return "Linux";
            return "Unknown";
        }

        /// <summary>
        /// Delete log files whose last write is older than LogRetentionDays.
        /// Runs once from the static constructor so per-command session
        /// headers never trigger a directory walk.
        /// </summary>
        private static void CleanupOldLogs()
        {
            try
            {
                if (string.IsNullOrEmpty(_logDirectory) || !Directory.Exists(_logDirectory)) return;

                // The retention is clamped to at least one day, so a zero or negative setting
                // cannot delete every file, including today's.
                int keepDays = Math.Max(1, DevelopmentSettings.Instance.LogRetentionDays);
                DateTime cutoff = DateTime.Now.AddDays(-keepDays);
                foreach (string file in Directory.GetFiles(_logDirectory))
                {
                    string ext = Path.GetExtension(file);
                    // Only .log and .json files are removed; any other file in the directory is
                    // left alone.
                    if (!string.Equals(ext, ".log", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(ext, ".json", StringComparison.OrdinalIgnoreCase))
                        continue;
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                            File.Delete(file);
                    }
                    catch { /* ignore individual failures */ }
                }
            }
            catch { /* ignore */ }
        }

        private static void InitializeLogDirectory()
        {
            try
            {
                // Check if a custom directory is configured
                string configuredDir = DevelopmentSettings.Instance.LogDirectory;
                if (!string.IsNullOrWhiteSpace(configuredDir))
                {
                    // Validate the configured directory's parent exists
                    string parentDir = Path.GetDirectoryName(configuredDir);
                    // Only the parent has to exist; the configured folder itself is created on
                    // demand by AppendRaw.
                    if (string.IsNullOrWhiteSpace(parentDir) || !Directory.Exists(parentDir))
                    {
                        _logDirectory = ResolveFallbackLogDirectory();
                    }
                    else
                    {
                        _logDirectory = configuredDir;
                    }
                }
                else
                {
                    _logDirectory = ResolveFallbackLogDirectory();
                }

                // Ensure directory exists only if dev logging is enabled
                // This prevents access denied errors for non-admin users
                if (IsDevelopmentLoggingEnabled && !Directory.Exists(_logDirectory))
                {
                    Directory.CreateDirectory(_logDirectory);
                }
            }
            catch
            {
                // Last resort - use temp directory
                _logDirectory = Path.GetTempPath();
            }
        }

        /// <summary>
        /// Resolve fallback log directory by walking up from current directory
        /// to find project root (contains .csproj file)
        /// </summary>
        private static string ResolveFallbackLogDirectory()
        {
            string projectRoot = FindProjectRoot(Directory.GetCurrentDirectory());
            if (string.IsNullOrEmpty(projectRoot))
            {
                return Path.Combine(PlatformHelper.GetPluginDataDirectory(), "Logs");
            }
            return Path.Combine(projectRoot, "Logs");
        }
        
        /// <summary>
        /// Find project root by walking up from startPath looking for .csproj files
        /// OR check if a configured project path exists
        /// </summary>
        /// <param name="startPath">Directory to start searching from</param>
        /// <returns>Path to project root directory or null</returns>
        private static string FindProjectRoot(string startPath)
        {
            // First, check if any known project paths exist
            DevelopmentSettings settings = DevelopmentSettings.Instance;
            // The user-profile "ant" folder is appended last, so configured paths take priority
            // over it.
            string[] allPaths = new string[settings.KnownProjectPaths.Length + 1];
            Array.Copy(settings.KnownProjectPaths, allPaths, settings.KnownProjectPaths.Length);
            allPaths[allPaths.Length - 1] = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "ant"
            );
            
            // Check each known project path for the project file
            foreach (string projectPath in allPaths)
            {
                if (Directory.Exists(projectPath) && File.Exists(Path.Combine(projectPath, "Ant.csproj")))
                {
                    return projectPath;
                }
            }
            
            // Fall back to walking up from startPath
            var dir = new DirectoryInfo(startPath);
            
            // The walk stops at the filesystem root, where Parent returns null.
            while (dir != null)
            {
                // Check for project files
                if (File.Exists(Path.Combine(dir.FullName, "Ant.csproj")))
                {
                    return dir.FullName;
                }
                
                // Move up to parent directory
                dir = dir.Parent;
            }
            
            return null; // No project root found
        }
    }
}
