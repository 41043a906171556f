/*
 * Runs two diagnostic search commands that share one path. Each parses its arguments with
 * RagArgsParser, maps them into a request object, sends it through a BackendApiClient that is
 * disposed after the single call, and renders a request summary plus the response JSON in a canvas
 * panel. A parse failure or an unsuccessful response goes to EmitError, which logs a warning and
 * shows a panel titled with the command name. Exceptions thrown by the client call are not caught
 * here.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Grasshopper.GUI.Canvas;
using InlineChat.Logging;
using global::GH_Plugin.InlineChat.Commands.Utilities;
using global::GH_Plugin.InlineChat.Services;

namespace GH_Plugin.InlineChat.Commands.Run
{
    /// <summary>
    /// Handlers for the `/run rag-comp` and `/run rag-plug` diagnostic commands.
    ///
    /// Both commands POST a JSON request to the matching backend DEV endpoint and
    /// render the JSON response inside a panel component.
    ///
    /// These handlers are reachable only via the /run prefix.
    /// </summary>
    internal static class RagCommandHandlers
    {
        private const string CLASS_NAME = "RagCommandHandlers";
        private const string OWNER_COMMAND = "run";

        /// <summary>
        ///     /run rag-comp "&lt;query&gt;" [--alt "&lt;query&gt;"]*
        ///                   [--category &lt;name&gt;] [--plugin &lt;name&gt;]
        /// </summary>
        public static async Task ExecuteRagCompAsync(GH_Canvas canvas, string args, System.Drawing.PointF? loc)
        {
            // On failure the parser's message is shown as is and no request is sent.
            if (!RagArgsParser.TryParseRagComp(args, out var parsed, out string error))
            {
                EmitError(canvas, "/run rag-comp", error, loc);
                return;
            }

            var request = new DevSearchComponentsRequest
            {
                Queries = parsed.Queries,
                Category = parsed.Category,
                PluginName = parsed.PluginName
            };

            RagSearchBackendResponse response;
            // A new client is created and disposed for each command run.
            using (var client = new BackendApiClient(null))
            {
                response = await client.DevSearchComponentsAsync(request);
            }

            // The summary is built from the parsed arguments rather than from the request object,
            // so it matches what the user typed.
            RenderRagResponse(canvas, "/run rag-comp", loc, BuildRagCompSummary(parsed), response);
        }

        /// <summary>
        /// Unset filters print as "&lt;any&gt;", e.g. "category=&lt;any&gt;  plugin=Kangaroo".
        /// </summary>
        private static string BuildRagCompSummary(RagCompArgs parsed)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Endpoint: POST /api/dev/search-components");
            sb.AppendLine($"Queries  ({parsed.Queries.Count}):");
            foreach (var q in parsed.Queries) sb.AppendLine($"  - \"{q}\"");
            sb.AppendLine($"Filters:  category={parsed.Category ?? "<any>"}  plugin={parsed.PluginName ?? "<any>"}");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        ///     /run rag-plug "&lt;query&gt;" [--plugin &lt;name&gt;] [--sub-plugin &lt;name&gt;]
        ///                   [--kind &lt;kind&gt;[,&lt;kind&gt;...]] [--mode edit|component-selection|script-|general]
        ///                   [--alt "&lt;query&gt;" [--plugin &lt;name&gt;] [--sub-plugin &lt;name&gt;] [--kind &lt;kind&gt;[,&lt;kind&gt;...]]]*
        /// </summary>
        public static async Task ExecuteRagPlugAsync(GH_Canvas canvas, string args, System.Drawing.PointF? loc)
        {
            if (!RagArgsParser.TryParseRagPlug(args, out var parsed, out string error))
            {
                EmitError(canvas, "/run rag-plug", error, loc);
                return;
            }

            // Each parsed query carries its own filters. An empty kind list is sent as null rather
            // than an empty array; a non-empty one is copied into an array.
            var request = new DevSearchPluginKnowledgeRequest
            {
                Mode = parsed.Mode,
                Queries = parsed.Queries.Select(q => new DevPluginKnowledgeQuery
                {
                    Query = q.Query,
                    PluginFilter = q.PluginFilter,
                    SubPluginFilter = q.SubPluginFilter,
                    KindFilter = q.KindFilter.Count == 0 ? null : q.KindFilter.ToArray()
                }).ToList()
            };

            RagSearchBackendResponse response;
            using (var client = new BackendApiClient(null))
            {
                response = await client.DevSearchPluginKnowledgeAsync(request);
            }

            RenderRagResponse(canvas, "/run rag-plug", loc, BuildRagPlugSummary(parsed), response);
        }

        private static string BuildRagPlugSummary(RagPlugArgs parsed)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Endpoint: POST /api/dev/search-plugin-knowledge");
            // A null mode is labelled "edit (default)" in the summary; the request itself still
            // carries null.
            sb.AppendLine($"Mode:     {parsed.Mode ?? "edit (default)"}");
            sb.AppendLine($"Queries  ({parsed.Queries.Count}):");
            // Filter lines are printed only for filters that are set, so a bare query appears as a
            // single line.
            foreach (var q in parsed.Queries)
            {
                sb.AppendLine($"  - \"{q.Query}\"");
                if (!string.IsNullOrEmpty(q.PluginFilter)) sb.AppendLine($"      plugin={q.PluginFilter}");
                if (!string.IsNullOrEmpty(q.SubPluginFilter)) sb.AppendLine($"      sub-plugin={q.SubPluginFilter}");
                if (q.KindFilter.Count > 0) sb.AppendLine($"      kind={string.Join(",", q.KindFilter)}");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Both branches start with the request summary. On failure the raw body is appended only
        /// when it is non-blank, so error panels show whatever the backend returned.
        /// </summary>
        private static void RenderRagResponse(GH_Canvas canvas, string title, System.Drawing.PointF? loc, string requestSummary, RagSearchBackendResponse response)
        {
            if (!response.Success)
            {
                var errBody = new StringBuilder();
                errBody.AppendLine(requestSummary);
                errBody.AppendLine();
                errBody.AppendLine($"Failed: {response.ErrorMessage}");
                if (!string.IsNullOrWhiteSpace(response.RawJson))
                {
                    errBody.AppendLine();
                    errBody.AppendLine("```json");
                    errBody.AppendLine(TryPrettify(response.RawJson));
                    errBody.AppendLine("```");
                }
                EmitError(canvas, title, errBody.ToString().TrimEnd(), loc);
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine(requestSummary);
            sb.AppendLine();
            sb.AppendLine("```json");
            sb.AppendLine(TryPrettify(response.RawJson));
            sb.AppendLine("```");

            CommandUtilities.CreatePanelWithMessage(
                canvas,
                sb.ToString().TrimEnd(),
                title,
                loc,
                OWNER_COMMAND);
        }

        /// <summary>
        /// Re-indents any valid JSON value, e.g. {"a":1} becomes a multi-line object. Text that
        /// fails to parse is returned unchanged, and blank input becomes an empty string.
        /// </summary>
        private static string TryPrettify(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return string.Empty;
            try
            {
                var token = Newtonsoft.Json.Linq.JToken.Parse(json);
                return token.ToString(Newtonsoft.Json.Formatting.Indented);
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Takes the title as a parameter so both commands label their panels and log lines with
        /// their own names.
        /// </summary>
        private static void EmitError(GH_Canvas canvas, string title, string message, System.Drawing.PointF? loc)
        {
            DevelopmentLogger.LogWarning(CLASS_NAME, title, message);
            CommandUtilities.CreatePanelWithMessage(canvas, message, title, loc, OWNER_COMMAND);
        }
    }
}
