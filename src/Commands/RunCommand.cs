/*
 * Implements the dev-only "/run" chat command. ExecuteAsync splits the argument string into a verb
 * and a remainder and sends the verb to one handler. Each editing handler turns the canvas
 * selection plus key=value flags into EditOperation objects. RunOperations sends those as a single
 * request to DefinitionEditor, and RenderResponse prints the result in a chat panel. The read-only
 * verbs (schema, graph, sample, dbinfo, organizer phase=topological) build graph networks, samples
 * or database entries and print them as JSON. Static fields hold an organizer pivot snapshot
 * across calls, so chained organizer phases on one selection share the same starting positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GH_Plugin.InlineChat.GraphNetwork;
using GH_Plugin.InlineChat.GraphNetwork.Core;
using GH_Plugin.InlineChat.GraphNetwork.Schema;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.Database;
using GH_Plugin.InlineChat.SDK.Mappers;
using GH_Plugin.InlineChat.Tools;
using GH_Plugin.InlineChat.Tools.DefinitionEditor;
using GH_Plugin.InlineChat.Tools.Organizer;
using GH_Plugin.InlineChat.Tools.ParameterDataSampler;
using Grasshopper.Kernel;
using Grasshopper.GUI.Canvas;
using InlineChat.Logging;
using Newtonsoft.Json;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Dev-only "/run" command for manual component addition. Gated on
    /// DevelopmentLogger.IsDevelopmentLoggingEnabled so it does not surface
    /// in consumer builds.
    ///
    /// Usage:
    ///   /run add slider [min=<n>] [max=<n>] [value=<n>] [decimals=<n>]
    ///   /run add toggle [value=<true|false>]
    ///   /run add panel [content="text"]
    ///   /run add valuelist [items="A=1,B=2"]
    ///   /run add component <name> | component guid=<typeGuid>
    ///
    ///   /run connect <srcRef>[.<param>] -> <tgtRef>[.<param>]
    ///     refs are selection refs (s1, s2, …);
    ///     param is nickname/name (A, B, X) or 0-based integer
    /// </summary>
    public class RunCommand : ICommand
    {
        /// <summary>
        /// Source tag passed to every DevelopmentLogger call in this class, so its warnings and
        /// errors are grouped under the class name in the development log.
        /// </summary>
        private const string CLASS_NAME = nameof(RunCommand);

        /// <summary>
        /// Stores the shared command context. Of all the handlers, only the clarify verb receives
        /// it; every other handler works only from the canvas, the argument text and the chat
        /// location.
        /// </summary>
        public RunCommand(CommandContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Used as the session name when the logging session opens, and as the source tag on every
        /// panel this command creates through CommandUtilities.CreatePanelWithMessage.
        /// </summary>
        public string CommandName => "run";

        /// <summary>Dev-only inline tool — no LLM call, runs locally.</summary>
        public bool RequiresBackend => false;

        /// <summary>Only available in dev builds.</summary>
        public bool IsEnabled => DevelopmentLogger.IsDevelopmentLoggingEnabled;

        /// <summary>
        /// Modifies the active definition (ADD/CONNECT/REMOVE via DefinitionEditor,
        /// or organise/sample dry-runs).
        /// </summary>
        public bool ModifiesDefinition => true;

        /// <summary>
        /// Set once in the constructor and read only when the clarify verb is dispatched.
        /// </summary>
        private readonly CommandContext _context;

        // Organizer phase chaining: when an `/run organizer phase=<x>` intermediate call
        // runs on a selection, snapshot each candidate's pre-organize pivot. A subsequent
        // organizer call on the SAME selection reuses that snapshot as inputPositions
        // (recovering the original canvas spread) instead of the current pivots (which
        // are already collapsed after a prior phase).
        // Cleared by `phase=all`, by other /run subcommands, or by selection mismatch.
        private static Dictionary<Guid, PointF> _organizerOriginalPivots = new Dictionary<Guid, PointF>();
        /// <summary>
        /// Marks whether _organizerOriginalPivots holds a usable snapshot. ClearOrganizerSnapshot
        /// and OrganizerSnapshotMatches test it before touching the dictionary. Both fields are
        /// static, so the snapshot outlives any one RunCommand instance and is shared by all of
        /// them until it is cleared.
        /// </summary>
        private static bool _organizerSnapshotValid;

        /// <summary>
        /// Opens a development logging session, parses the verb, and drops the organizer snapshot
        /// when the verb is not one of the organizer or read-only verbs. It then awaits exactly one
        /// handler. Handlers report their own problems in panels and return normally, so the
        /// session ends as "failed" only when an exception escapes a handler.
        /// </summary>
        public async Task ExecuteAsync(GH_Canvas? canvas, string arguments, PointF? chatLocation = null)
        {
            // Opened before any parsing, so a help request or an unknown verb still gets a
            // matching start and end entry; the finally block below closes it on every path.
            DevelopmentLogger.StartCommandSession(CommandName, CommandName, arguments, arguments);
            string completionStatus = "completed";
            try
            {
                // For example, "organizer phase=x" gives subcommand "organizer" and rest
                // "phase=x". Null or blank arguments give two empty strings, and the switch treats
                // that as a request for help.
                ParseSubcommand(arguments, out string subcommand, out string rest);

                /* Drop the organizer snapshot when leaving the organizer family so a
                 * later `/run organizer phase=barycenter` doesn't silently reuse stale
                 * pivots from a previous organize call. Skip for the introspection verbs
                 * (schema/sample/dbinfo) which don't move components themselves but
                 * may be used between chained phases and would otherwise break the
                 * snapshot reuse. Empty args (`/run` alone) falls through to ShowHelp
                 * and is treated as no-op. */
                if (subcommand != "organizer"
                    && subcommand != "schema"
                    && subcommand != "graph"
                    && subcommand != "sample"
                    && subcommand != "dbinfo"
                    && subcommand != "rag-comp"
                    && subcommand != "rag-plug"
                    && subcommand != "clarify"
                    && subcommand != "ui"
                    && subcommand != "help"
                    && subcommand != "--help"
                    && subcommand != "-h"
                    && subcommand != string.Empty)
                {
                    // Reached for add, connect, disconnect, remove, set, ops, group, group-add,
                    // group-remove, script, param and any unrecognised verb. A mistyped verb
                    // therefore drops the snapshot before its error panel appears, and a later
                    // intermediate organizer phase starts a fresh chain.
                    ClearOrganizerSnapshot();
                }

                // The subcommand is already lowercased by ParseSubcommand, so "/run ADD slider"
                // lands on the "add" case; rest keeps its original case for names, content and
                // paths.
                switch (subcommand)
                {
                    case "help":
                    case "--help":
                    case "-h":
                    // The empty string is what ParseSubcommand yields for "/run" with no
                    // arguments, so a bare "/run" shows the help text.
                    case "":
                        ShowHelp(canvas, chatLocation);
                        return;

                    case "add":
                        await ExecuteAdd(canvas, rest, chatLocation);
                        return;

                    case "connect":
                        await ExecuteConnectOrDisconnect(canvas, rest, chatLocation, disconnect: false);
                        return;

                    case "disconnect":
                        await ExecuteConnectOrDisconnect(canvas, rest, chatLocation, disconnect: true);
                        return;

                    case "remove":
                        await ExecuteRemove(canvas, chatLocation);
                        return;

                    case "set":
                        await ExecuteSet(canvas, rest, chatLocation);
                        return;

                    case "ops":
                        await ExecuteOps(canvas, rest, chatLocation);
                        return;

                    case "group":
                        await ExecuteGroup(canvas, rest, chatLocation);
                        return;

                    case "group-add":
                        await ExecuteGroupAdd(canvas, rest, chatLocation);
                        return;

                    case "group-remove":
                        await ExecuteGroupRemove(canvas, rest, chatLocation);
                        return;

                    case "script":
                        await ExecuteScript(canvas, rest, chatLocation);
                        return;

                    case "param":
                        await ExecuteParam(canvas, rest, chatLocation);
                        return;

                    case "organizer":
                        await ExecuteOrganizer(canvas, rest, chatLocation);
                        return;

                    case "schema":
                        await ExecuteSchema(canvas, rest, chatLocation);
                        return;

                    case "graph":
                        await ExecuteGraph(canvas, rest, chatLocation);
                        return;

                    case "sample":
                        await ExecuteSample(canvas, rest, chatLocation);
                        return;

                    case "dbinfo":
                        await ExecuteDbInfo(canvas, chatLocation);
                        return;

                    case "rag-comp":
                        // The rag, clarify and ui verbs are handled by static handlers outside
                        // this class. They receive the unparsed remainder and parse their own
                        // options; clarify additionally gets the command context.
                        await Run.RagCommandHandlers.ExecuteRagCompAsync(canvas, rest, chatLocation);
                        return;

                    case "rag-plug":
                        await Run.RagCommandHandlers.ExecuteRagPlugAsync(canvas, rest, chatLocation);
                        return;

                    case "clarify":
                        await Run.ClarifyCommandHandler.ExecuteAsync(canvas, rest, chatLocation, _context);
                        return;

                    case "ui":
                        await Run.UiDemoCommandHandler.ExecuteAsync(canvas, rest, chatLocation);
                        return;

                    default:
                        // Unknown verbs are reported in a panel rather than thrown, so the logging
                        // session still closes with status "completed".
                        CommandUtilities.CreatePanelWithMessage(canvas,
                            $"Unknown /run subcommand: '{subcommand}'.\nType `/run help` for usage.",
                            "Run", chatLocation, CommandName);
                        return;
                }
            }
            catch
            {
                // Only an exception that escapes a handler reaches here. The status is changed
                // before rethrowing so the finally block records the failure, and the bare throw
                // keeps the original stack trace for the caller.
                completionStatus = "failed";
                throw;
            }
            finally
            {
                // Runs on every path, including the early returns inside the switch, so each
                // session started above is ended exactly once.
                DevelopmentLogger.EndCommandSession(completionStatus);
            }
        }

        /// <summary>
        /// Splits off the first whitespace-delimited word as a lowercased verb and returns the
        /// trimmed remainder. It is used for the top-level verb and reused for the script and param
        /// sub-verbs and the schema prefix. Example: "  Script add-input  r " is trimmed at the
        /// start to "Script add-input  r ". The first whitespace is at index 6, so subcommand is
        /// "script" and rest is "add-input  r".
        /// </summary>
        private static void ParseSubcommand(string? arguments, out string subcommand, out string rest)
        {
            subcommand = string.Empty;
            rest = string.Empty;

            // Null, empty or whitespace-only input leaves both outputs empty, which every caller
            // treats as "no verb given".
            if (string.IsNullOrWhiteSpace(arguments))
                return;

            string trimmed = arguments!.TrimStart();

            // Scans with char.IsWhiteSpace, so a tab or newline after the verb ends it just as a
            // space does.
            int spaceIndex = -1;
            for (int i = 0; i < trimmed.Length; i++)
            {
                if (char.IsWhiteSpace(trimmed[i]))
                {
                    spaceIndex = i;
                    break;
                }
            }

            // A single word with no whitespace is the whole verb and leaves rest empty, e.g.
            // "dbinfo".
            if (spaceIndex < 0)
            {
                subcommand = trimmed.ToLowerInvariant();
                return;
            }

            subcommand = trimmed.Substring(0, spaceIndex).ToLowerInvariant();
            // Only the remainder is trimmed at both ends; its inner spacing and letter case are
            // kept for FlagParser and for prompts.
            rest = trimmed.Substring(spaceIndex + 1).Trim();
        }

        /// <summary>
        /// Builds the full usage text and shows it in one panel. The text is fixed and does not
        /// depend on the document, the selection or the arguments.
        /// </summary>
        private void ShowHelp(GH_Canvas? canvas, PointF? chatLocation)
        {
            var lines = new[]
            {
                "Dev-only tool runner. One operation at a time, against the current canvas selection.",
                "",
                "Selection refs: s1, s2, s3 … = 1st, 2nd, 3rd selected component (in selection order).",
                "Endpoint refs (for connect/disconnect): s1, s1.X, s1.0  (X = param nickname/name; 0 = param index)",
                "",
                "Verbs:",
                "",
                "/run add <kind> [flags]",
                "  Creates a component. Position auto-laid by the editor.",
                "  Any kind also accepts the editComponent property flags applied atomically",
                "  with the create:",
                "      nickname=<n>, locked=<bool>, enabled=<bool>, preview=<bool>,",
                "      hidden=<bool>, selected=<bool>",
                "    /run add slider min=0 max=10 value=5 [decimals=2]",
                "    /run add toggle value=true",
                "    /run add panel content=\"hello world\"",
                "    /run add valuelist items=\"A=1, B=2\"",
                "    /run add component \"Construct Point\"       (or:  /run add component guid=<typeGuid>)",
                "    /run add component \"Construct Point\" nickname=Origin",
                "    /run add colourswatch [colour=#RRGGBB[AA]]",
                "    /run add csharp                              (alias: csharp-script, c#)",
                "    /run add python                              (alias: python3, python3-script)",
                "",
                "/run connect [<endpoint> -> <endpoint>]",
                "  Wires two components. Bare form needs exactly 2 selected (s1 -> s2).",
                "    /run connect",
                "    /run connect s1 -> s2",
                "    /run connect s1.X -> s2.A",
                "    /run connect s1.0 -> s2.1",
                "",
                "/run disconnect [<endpoint> -> <endpoint>]",
                "  Same syntax as connect; removes the wire instead.",
                "",
                "/run remove",
                "  Deletes every currently-selected component (single atomic undo).",
                "",
                "/run group [name=<n>] [description=<d>] [colour=#RRGGBB[AA]]",
                "  Groups every currently-selected component into one named group (single undo).",
                "",
                "/run group-add",
                "  Select exactly one group + ≥1 components. Adds the components to the group.",
                "  Members already in the group are silently skipped — the success message reports",
                "  the count.",
                "",
                "/run group-remove",
                "  Select exactly one group + ≥1 components. Removes the components from the",
                "  group. Members not in the group are silently skipped — the success message",
                "  reports the count.",
                "",
                "/run organizer [phase=x|barycenter|overlap|all|topological]",
                "  Re-lays out every currently-selected component using the layered-barycentric",
                "  algorithm. Single atomic undo. Default phase = all (full algorithm).",
                "  Use phase=x|barycenter|overlap to inspect intermediate stages visually.",
                "  Chaining: the original pivots are snapshotted on the first intermediate",
                "  phase call and reused as input for subsequent calls on the same selection,",
                "  so phase=x -> phase=barycenter -> phase=overlap -> phase=all reaches the",
                "  same final state as a single /run organizer pass. The snapshot is cleared",
                "  by phase=all, by any other /run subcommand, or by changing the selection.",
                "  phase=topological is a pure-read diagnostic: prints the {guid → layerIndex}",
                "  map from the longest-path topological sort without moving anything and",
                "  without disturbing the phase-chain snapshot.",
                "    /run organizer",
                "    /run organizer phase=x",
                "    /run organizer phase=barycenter",
                "    /run organizer phase=overlap",
                "    /run organizer phase=topological",
                "",
                "/run schema [prompt…]",
                "  Dry-run: builds the single CompressedSchema that the real /ask and /build",
                "  commands extract (Ask, Edit, and Script all share one schema) for the",
                "  current selection + optional prompt, and prints the resulting JSON in the",
                "  chat. Does NOT call the backend. Prompt is optional; defaults to empty.",
                "  Builds for the selected components; an empty selection yields an empty schema.",
                "  A leading ask|edit|script token is still accepted (and ignored) for",
                "  backwards compatibility.",
                "    /run schema",
                "    /run schema what does this do?",
                "    /run schema add a plane",
                "",
                "/run graph",
                "  Dry-run: builds the full DefinitionGraphNetwork (the intermediate data",
                "  structure that every schema extractor consumes) and prints it as JSON",
                "  in the chat. Does NOT call the backend.",
                "  Selection semantics match /run schema: builds for the selected",
                "  components when there is a selection, otherwise the whole definition.",
                "    /run graph",
                "",
                "/run sample",
                "  Dry-run: samples data from every input and output parameter of every",
                "  selected component using ParameterDataSampler (top-N / middle-N /",
                "  bottom-N at both the path and item axes), and prints the resulting",
                "  JSON in the chat. Requires at least one selected component. Does NOT",
                "  call the backend.",
                "    /run sample",
                "",
                "/run dbinfo",
                "  Dry-run: for each selected component, prints the canonical ComponentInfo",
                "  JSON entry (same shape as gh_components_database.json) keyed by component-",
                "  type GUID. With no selection, forces a fresh full ComponentServer database",
                "  build and writes the resulting Components dict to a gitignored file under",
                "  components_database/dev-dumps/dbinfo-<timestamp>.json, printing the path",
                "  in chat. Pure-read; does NOT call the backend.",
                "    /run dbinfo",
                "",
                "/run rag-comp --q \"<query>\" [--q \"<query>\"…] [--category <cat>] [--plugin <name>]",
                "  Hits the backend's POST /api/dev/search-components — same component-search",
                "  RAG the LLM `search_components` tool uses. UserId comes from auth, so results",
                "  are scoped to YOUR component database. Top-K is hardcoded to 3 (the LLM",
                "  tool's behaviour). Prints the raw JSON response. Backend must have",
                "  DEV_DEBUG_ENABLED=true (404 otherwise).",
                "    /run rag-comp --q \"lay out points\"",
                "    /run rag-comp --q \"merge curves\" --q \"extrude\" --plugin Kangaroo2",
                "    /run rag-comp --q \"project to terrain\" --category \"Curve/Primitive\"",
                "",
                "/run rag-plug --q \"<query>\" [--plugin <name>] [--sub-plugin <name>] [--kind <kind>]",
                "              [--q \"<query>\"…] [--mode ask|edit|script]",
                "  Hits POST /api/dev/search-plugin-knowledge — same plugin-knowledge RAG the",
                "  LLM `search_plugin_knowledge` tool uses (cosine kNN over PluginKnowledgeChunks).",
                "  Each --q starts a new query in the batch; per-query --plugin / --sub-plugin /",
                "  --kind attach to the most recent --q (matches the LLM tool's per-query filter",
                "  shape). --mode is global (default: edit). Batch capped at 5 queries.",
                "    /run rag-plug --q \"annual daylight simulation\" --plugin ladybug-tools",
                "    /run rag-plug --q \"mesh boolean\" --kind code_recipe --mode ask",
                "    /run rag-plug --q \"solar\" --plugin ladybug-tools --sub-plugin honeybee \\",
                "                  --q \"structural analysis\" --plugin Karamba",
                "",
                "/run clarify --clipboard | --file <path>",
                "  Dry-run: reads a JSON description of a clarification request (the same shape",
                "  the backend sends as `EditPausedState.Questions`), shows the real",
                "  clarification UI inline in chat (or as a standalone dialog when no chat",
                "  window is open), and after the user submits prints the exact",
                "  Dictionary<questionId, ClarificationAnswer> the frontend would have POSTed",
                "  to /api/commands/{ask|build}/resume — i.e. what the LLM will see in its next",
                "  `tool_result`. Pure-read; does NOT call the backend.",
                "  See docs/run/CLARIFY.md for the input schema and copy-paste JSON examples.",
                "    /run clarify --clipboard",
                "    /run clarify --file clarify-samples/multi.json",
                "",
                "/run script <sub> [s<N>] [name|index positional] [flags]",
                "  Adds, removes, or edits a script parameter on a C#/Python script component.",
                "    /run script add-input  <name> [type=<hint>] [access=item|list|tree] [index=<n>]",
                "    /run script add-output <name> [type=<hint>] [index=<n>]",
                "    /run script remove-input  <name|index>",
                "    /run script remove-output <name|index>",
                "    /run script set-input  <name|index> [rename=<newName>] [type=<hint>] [access=item|list|tree]",
                "    /run script set-output <name|index> [rename=<newName>] [type=<hint>] [access=item|list|tree]",
                "    /run script set-body   [s<N>] [file=<path>] [<code...>]",
                "        Injects code into the selected script component. Use `file=<path>` for",
                "        multi-line code; remaining positionals are joined with spaces otherwise.",
                "        Markdown code-fences (```python …```) in the input are auto-stripped,",
                "        mirroring the cleaning the /script LLM path applies.",
                "",
                "/run param <sub> [s<N>] [index for remove] [flags]",
                "  Adds/removes a parameter on any variable-param component (Merge, Entwine, …).",
                "  Auto-names via VariableParameterMaintenance; no name/type/access knobs.",
                "  Add always appends (variable-param components don't support mid-list insertion).",
                "  (For C#/Python scripts, use /run script — it gives type, access, and real insertion.)",
                "    /run param add-input",
                "    /run param add-output",
                "    /run param remove-input  <index>",
                "    /run param remove-output <index>",
                "",
                "/run set [s<N>] <flag>=<value> [<flag>=<value> …]",
                "  Modifies the selected component (or s<N>). Flags route by component type:",
                "    Any component:",
                "      nickname, locked, enabled, preview, hidden, selected  → editComponent",
                "      mapping=none|flatten|graft, simplify, reverse,",
                "        param=<name> | paramindex=<int>,",
                "        side=input|output                                   → setDataMapping",
                "          (standalone params: no target needed; real components:",
                "           param/paramindex AND side=input|output required)",
                "    Number slider:     value, min, max, decimals             → setSliderValue",
                "    Boolean toggle:    value                                  → setToggleValue",
                "    Panel:             content                                → setPanelContent",
                "    Value list:        items=\"A=1,B=2\"                      → setValueListItems",
                "                       selection=<name> | selectionIndex=<i>  → setValueListSelection",
                "    MD slider:         x, y, z                                → setMDSliderValues",
                "    Colour swatch:     colour=#RRGGBB[AA] | r=,g=,b=[,a=]    → setColourValue",
                "    Graph Mapper:      graph=<Bezier|Linear|Parabola|…>      → setGraphMapper",
                "    Gradient Control:  gradient=<Spectrum|Heat|…>            → setGradientControl",
                "    Image Sampler:     image=<path>, xmin, xmax, ymin, ymax,",
                "                       channel=<none|col|R|G|B|A|hue|sat|val>,",
                "                       interpolate=<bool>, wrap=<Tile|Clamp|…>  → setImageSampler",
                "    Expression:        expression=<formula>                     → setExpression",
                "  Examples:",
                "    /run set value=7",
                "    /run set min=0 max=20 value=10 decimals=2",
                "    /run set nickname=Foo",
                "    /run set s2 content=\"hello\"",
                "    /run set colour=#ff8800",
                "    /run set graph=Bezier",
                "    /run set image=C:\\path\\to\\img.png channel=R",
                "    /run set expression=\"x*2 + sin(y)\"",
                "    /run set mapping=flatten param=Curves side=input",
                "",
                "/run ops",
                "  Reads the operations JSON from the currently selected Panel and executes it",
                "  via DefinitionEditor.ExecuteFromJson. Useful for replaying or hand-crafting",
                "  the JSON shape the LLM produces, without going through the backend.",
                "  Requires exactly one Panel selected, with non-empty UserText.",
                "  Malformed JSON surfaces the DefinitionEditor's own parse error in chat.",
                "    /run ops",
                "",
                "/run ui <prompt|resize|files|messages|all|help>",
                "  Dev UI demos: drive the live chat window into extreme states for visual",
                "  inspection. No backend calls, no canvas changes. Requires the chat window open.",
                "    /run ui prompt [N]   Inject a huge prompt (~N chars, default 4000) into the",
                "                         input box and render it as a sent user bubble.",
                "    /run ui resize wide|narrow|default",
                "                         Resize the window to that extreme and leave it there",
                "                         (wide=max, narrow=min, default=reset).",
                "    /run ui files [N]    Populate N fake file chips (default 12, max 200) across",
                "                         all chip states (uploading/uploaded/error/in-context).",
                "    /run ui messages     Render one of every message type: user, assistant",
                "                         (markdown), a long code block, a JSON block, system, error,",
                "                         file badges, plugin badges, and a live clarification form.",
                "    /run ui all          Run messages -> files -> prompt -> resize in sequence.",
                "",
                "/run help",
                "  Shows this help.",
            };

            // The lines are joined with CR LF before being handed to the panel helper; empty
            // strings in the array become blank separator lines.
            CommandUtilities.CreatePanelWithMessage(canvas, string.Join("\r\n", lines),
                "/run", chatLocation, CommandName);
        }

        /// <summary>
        /// Turns "/run add &lt;kind&gt; [flags]" into a single create operation. The first
        /// positional picks the operation type and any kind-specific fields. The shared
        /// editComponent property flags are then attached to the same operation, so creation and
        /// property edits travel in one request. Example: "slider min=0 max=10 value=5" gives one
        /// addNumberSlider op with Minimum 0, Maximum 10 and Value 5.
        /// </summary>
        private async Task ExecuteAdd(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run add", "No active document.", loc);
                return;
            }

            // FlagParser separates key=value pairs from bare tokens. The kind is the first bare
            // token and, for "component", the display name is the second.
            var parsed = FlagParser.Parse(args);
            var flags = parsed.Flags;
            var positionals = parsed.Positionals;

            if (positionals.Count == 0)
            {
                Error(canvas, "/run add", "Usage: /run add <slider|toggle|panel|valuelist|component> [flags]", loc);
                return;
            }

            // Lowercased so "Slider" and "SLIDER" select the same case; the lowercased form also
            // appears in the result label.
            string kind = positionals[0].ToLowerInvariant();
            // One operation per call, so its id is always "op1"; the type and fields are filled in
            // by the switch below.
            var op = new EditOperation { OperationId = "op1" };

            switch (kind)
            {
                case "slider":
                    op.Type = "addNumberSlider";
                    // Each flag is applied only when it parses. A value such as "min=abc" fails
                    // decimal parsing and leaves Minimum unset instead of raising an error.
                    if (TryGetDecimal(flags, "min", out var min)) op.Minimum = min;
                    if (TryGetDecimal(flags, "max", out var max)) op.Maximum = max;
                    if (TryGetDecimal(flags, "value", out var v)) op.Value = v;
                    if (TryGetInt(flags, "decimals", out var dec)) op.DecimalPlaces = dec;
                    break;

                case "toggle":
                    op.Type = "addBooleanToggle";
                    if (TryGetBool(flags, "value", out var boolVal)) op.BoolValue = boolVal;
                    break;

                case "panel":
                    op.Type = "addPanel";
                    // Content is copied as given, with no parsing; with no content flag the panel
                    // is created without Content.
                    if (flags.TryGetValue("content", out var content)) op.Content = content;
                    break;

                case "valuelist":
                    op.Type = "addValueList";
                    // Items use the "Name=Expression" comma list handled by ParseValueListItems;
                    // without the flag, Items stays unset.
                    if (flags.TryGetValue("items", out var itemsRaw)) op.Items = ParseValueListItems(itemsRaw);
                    break;

                case "component":
                    op.Type = "addComponent";
                    // A positional name, as in /run add component "Construct Point", takes
                    // precedence, and name= is read only when no positional was given. guid= is
                    // set independently, so a name and a type GUID may both reach the editor.
                    if (positionals.Count > 1) op.ComponentName = positionals[1];
                    if (flags.TryGetValue("guid", out var typeGuid)) op.ComponentGuid = typeGuid;
                    if (flags.TryGetValue("name", out var name) && string.IsNullOrEmpty(op.ComponentName))
                        op.ComponentName = name;
                    // At least one identifier must be present. With neither, an error is shown and
                    // nothing is sent to the editor.
                    if (string.IsNullOrEmpty(op.ComponentName) && string.IsNullOrEmpty(op.ComponentGuid))
                    {
                        Error(canvas, "/run add",
                            "add component needs a name (positional) or guid=<typeGuid>.", loc);
                        return;
                    }
                    break;

                case "colourswatch":
                case "colorswatch":
                    op.Type = "addColourSwatch";
                    // Accepts colour=/color= hex or r=/g=/b=[/a=] channels. With no colour flags
                    // the swatch is created without a ColourValue.
                    var colourSwatchColor = ExtractColorFromFlags(flags);
                    if (colourSwatchColor != null)
                        op.ColourValue = colourSwatchColor;
                    break;

                // Script kinds take no flags of their own; only the shared property flags below
                // can be attached to them.
                case "csharp":
                case "csharp-script":
                case "c#":
                    op.Type = "addCSharpScript";
                    break;

                case "python":
                case "python3":
                case "python3-script":
                    op.Type = "addPython3Script";
                    break;

                default:
                    Error(canvas, "/run add",
                        $"Unknown kind '{kind}'. Try: slider, toggle, panel, valuelist, component, colourswatch, csharp, python.",
                        loc);
                    return;
            }

            // Optional editComponent properties rolled into the create.
            var compProps = new ComponentProperties();
            // Tracks whether any property flag was applied, so Properties stays unset rather than
            // holding an empty object. Boolean flags go through bool.TryParse: "locked=true" and
            // "locked=False" count, while "locked=1" is skipped.
            bool hasCompProps = false;
            if (flags.TryGetValue("nickname", out var npNickname)) { compProps.Nickname = npNickname; hasCompProps = true; }
            if (TryGetBool(flags, "locked", out var npLocked)) { compProps.Locked = npLocked; hasCompProps = true; }
            if (TryGetBool(flags, "enabled", out var npEnabled)) { compProps.Enabled = npEnabled; hasCompProps = true; }
            if (TryGetBool(flags, "preview", out var npPreview)) { compProps.PreviewEnabled = npPreview; hasCompProps = true; }
            if (TryGetBool(flags, "hidden", out var npHidden)) { compProps.Hidden = npHidden; hasCompProps = true; }
            if (TryGetBool(flags, "selected", out var npSelected)) { compProps.Selected = npSelected; hasCompProps = true; }
            if (hasCompProps) op.Properties = compProps;

            // The result label joins the verb with the lowercased kind, e.g. "add slider", and is
            // used both for the panel title and for logging if the editor throws.
            await RunOperations(canvas, doc, new List<EditOperation> { op }, "add " + kind, loc);
        }

        /// <summary>
        /// Parses "A=1, B=2" (commas, comma-space) into entries. Items without
        /// a name before '=' are skipped.
        /// </summary>
        private static List<ValueListEntry> ParseValueListItems(string? s)
        {
            // The result is never null. Blank input yields an empty list, which callers pass on
            // unchanged.
            var list = new List<ValueListEntry>();
            if (string.IsNullOrWhiteSpace(s)) return list;

            // Splits on every comma, so an expression that itself contains a comma is split across
            // entries. Example: "A=1, B=2" gives parts "A=1" and " B=2", which become entries (A,
            // "1") and (B, "2").
            var parts = s.Split(',');
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                int eq = trimmed.IndexOf('=');
                // eq is -1 when there is no '=' (e.g. "C") and 0 when the name is missing (e.g.
                // "=5"); either way the part is skipped.
                if (eq <= 0)
                {
                    continue;
                }
                string itemName = trimmed.Substring(0, eq).Trim();
                // The expression may be empty, so "A=" still produces an entry named A with an
                // empty expression.
                string expr = trimmed.Substring(eq + 1).Trim();
                // Catches names that are only whitespace, such as "  =3", which pass the eq check
                // but trim to an empty string.
                if (!string.IsNullOrEmpty(itemName))
                {
                    list.Add(new ValueListEntry { Name = itemName, Expression = expr });
                }
            }
            return list;
        }

        /// <summary>
        /// Shared by connect and disconnect; the two differ only in the operation type. The bare
        /// form wires the first selected object to the second. The explicit form parses
        /// "&lt;endpoint&gt; -&gt; &lt;endpoint&gt;" against the selection through EndpointParser.
        /// </summary>
        private async Task ExecuteConnectOrDisconnect(GH_Canvas? canvas, string? args, PointF? loc, bool disconnect)
        {
            string verb = disconnect ? "disconnect" : "connect";
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run " + verb, "No active document.", loc);
                return;
            }

            // Fetched up front because both the bare form and EndpointParser resolve s1, s2…
            // against this list. A null result becomes an empty list, so the counts below never
            // dereference null.
            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();

            // Bare form: exactly two selected components, default to first→second by selection order.
            if (string.IsNullOrWhiteSpace(args))
            {
                // Exactly two objects are required: with one there is no target, and with three or
                // more the pairing would be ambiguous. The message reports the actual count.
                if (selection.Count != 2)
                {
                    Error(canvas, "/run " + verb,
                        $"Bare /run {verb} needs exactly 2 selected components (got {selection.Count}). " +
                        $"Or use: /run {verb} s1[.p] -> s2[.p]", loc);
                    return;
                }
                // Only instance GUIDs are set, taken from selection indexes 0 and 1. No parameter
                // is named, so the choice of parameters is left to DefinitionEditor.
                var bareSrc = new ConnectionEndpoint
                {
                    InstanceGuid = selection[0].InstanceGuid.ToString()
                };
                var bareTgt = new ConnectionEndpoint
                {
                    InstanceGuid = selection[1].InstanceGuid.ToString()
                };
                var bareOp = new EditOperation
                {
                    Type = disconnect ? "removeConnection" : "addConnection",
                    OperationId = "op1",
                    Source = bareSrc,
                    Target = bareTgt,
                };
                await RunOperations(canvas, doc, new List<EditOperation> { bareOp }, verb, loc);
                return;
            }

            // Explicit form: <endpoint> -> <endpoint>
            int arrow = args!.IndexOf("->", StringComparison.Ordinal);
            // The first "->" splits the text; for example, "s1.X -> s2.A" gives lhs "s1.X" and rhs
            // "s2.A". Without an arrow nothing else is parsed.
            if (arrow < 0)
            {
                Error(canvas, "/run " + verb,
                    $"Missing '->'. Usage: /run {verb} <endpoint> -> <endpoint>  (or bare /run {verb} with 2 selected)",
                    loc);
                return;
            }

            // Both sides are trimmed, so spaces around the arrow are optional ("s1->s2" works as
            // well).
            string lhs = args.Substring(0, arrow).Trim();
            string rhs = args.Substring(arrow + 2).Trim();

            // The source is parsed first, and a source error returns before the target is
            // examined, so at most one endpoint error appears per run.
            if (!EndpointParser.TryParse(lhs, selection, out var src, out var srcError))
            {
                Error(canvas, "/run " + verb, "Source endpoint: " + srcError, loc);
                return;
            }
            if (!EndpointParser.TryParse(rhs, selection, out var tgt, out var tgtError))
            {
                Error(canvas, "/run " + verb, "Target endpoint: " + tgtError, loc);
                return;
            }

            var op = new EditOperation
            {
                Type = disconnect ? "removeConnection" : "addConnection",
                OperationId = "op1",
                Source = src,
                Target = tgt,
            };

            await RunOperations(canvas, doc, new List<EditOperation> { op }, verb, loc);
        }

        /// <summary>
        /// Deletes every selected object by queuing one removeComponent op per object in a single
        /// request. Ids run op1..opN in selection order; for example, three selected objects give
        /// op1, op2 and op3.
        /// </summary>
        private async Task ExecuteRemove(GH_Canvas? canvas, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run remove", "No active document.", loc);
                return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            // An empty selection is rejected before anything is built, so this verb never sends an
            // empty operation list to the editor.
            if (selection.Count == 0)
            {
                Error(canvas, "/run remove", "No components selected. Select one or more components, then re-run `/run remove`.", loc);
                return;
            }

            var ops = new List<EditOperation>();
            for (int i = 0; i < selection.Count; i++)
            {
                ops.Add(new EditOperation
                {
                    Type = "removeComponent",
                    OperationId = $"op{i + 1}",
                    InstanceGuid = selection[i].InstanceGuid.ToString(),
                });
            }

            await RunOperations(canvas, doc, ops, "remove", loc);
        }

        /// <summary>
        /// Builds one createGroup op whose members are all the selected objects, in selection
        /// order. Name, description and colour come from the flags.
        /// </summary>
        private async Task ExecuteGroup(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run group", "No active document.", loc);
                return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            if (selection.Count == 0)
            {
                Error(canvas, "/run group", "No components selected. Select one or more components, then re-run `/run group`.", loc);
                return;
            }

            var flags = FlagParser.Parse(args).Flags;
            var op = new EditOperation
            {
                Type = "createGroup",
                OperationId = "op1",
                Members = selection.Select(o => new MemberReference
                {
                    InstanceGuid = o.InstanceGuid.ToString()
                }).ToList(),
            };

            if (flags.TryGetValue("name", out var nameVal)) op.Name = nameVal;
            if (flags.TryGetValue("description", out var descVal)) op.Description = descVal;
            // Assigned unconditionally, so with no colour flags Color is set explicitly to null.
            // colour= takes precedence over r/g/b when its hex parses.
            op.Color = ExtractColorFromFlags(flags);

            await RunOperations(canvas, doc, new List<EditOperation> { op }, "group", loc);
        }

        /// <summary>
        /// group-add and group-remove both route to ExecuteGroupMembership and differ only in the
        /// add flag.
        /// </summary>
        private async Task ExecuteGroupAdd(GH_Canvas? canvas, string? args, PointF? loc) =>
            await ExecuteGroupMembership(canvas, loc, add: true);

        private async Task ExecuteGroupRemove(GH_Canvas? canvas, string? args, PointF? loc) =>
            await ExecuteGroupMembership(canvas, loc, add: false);

        /// <summary>
        /// Splits the selection into groups and other objects. Exactly one group is the target, and
        /// every other selected object is a member to add or remove. All of this goes in one op
        /// keyed by the group's instance GUID.
        /// </summary>
        private async Task ExecuteGroupMembership(GH_Canvas? canvas, PointF? loc, bool add)
        {
            string verb = add ? "/run group-add" : "/run group-remove";
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, verb, "No active document.", loc);
                return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            // GH_Group is the only type treated as a group, so every other selected object,
            // including standalone parameters and panels, counts as a member.
            var groups = selection.OfType<Grasshopper.Kernel.Special.GH_Group>().ToList();
            var members = selection.Where(o => !(o is Grasshopper.Kernel.Special.GH_Group)).ToList();

            // Checked before the member count, so a selection of two groups and no components
            // reports the group problem first, with both counts in the message.
            if (groups.Count != 1)
            {
                Error(canvas, verb,
                    $"Select exactly one group and ≥1 components. Found {groups.Count} groups and {members.Count} components in selection.",
                    loc);
                return;
            }
            if (members.Count == 0)
            {
                Error(canvas, verb, "No components selected alongside the group. Shift-select components together with the target group, then re-run.", loc);
                return;
            }

            var op = new EditOperation
            {
                Type = add ? "addToGroup" : "removeFromGroup",
                OperationId = "op1",
                InstanceGuid = groups[0].InstanceGuid.ToString(),
                Members = members.Select(o => new MemberReference
                {
                    InstanceGuid = o.InstanceGuid.ToString()
                }).ToList(),
            };

            await RunOperations(canvas, doc, new List<EditOperation> { op }, add ? "group-add" : "group-remove", loc);
        }

        /// <summary>
        /// Handles "/run script &lt;action&gt; …". set-body goes to its own method. The other six
        /// actions map to a side and an add, remove or set kind. The target script component and
        /// the parameter are then resolved from the selection and the positionals.
        /// </summary>
        private async Task ExecuteScript(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run script", "No active document.", loc);
                return;
            }

            // The sub-verb is split with the same helper as the top-level verb, so it is
            // lowercased, and rest carries the remaining positionals and flags.
            ParseSubcommand(args, out string action, out string rest);
            if (string.IsNullOrEmpty(action))
            {
                Error(canvas, "/run script",
                    "Usage: /run script <add-input|add-output|remove-input|remove-output|set-input|set-output|set-body> <name|index|code> [flags]", loc);
                return;
            }

            // Dispatched before the side/kind mapping because set-body changes the component's
            // code rather than a parameter.
            if (action == "set-body")
            {
                await ExecuteScriptSetBody(canvas, doc, rest, loc);
                return;
            }

            // Map sub-verb → (parameterSide, opType)
            string side;
            string opType;
            // Each action maps to one side and one kind; for example, "remove-output" gives side
            // "output" and kind "remove".
            switch (action)
            {
                case "add-input":    side = "input";  opType = "add";    break;
                case "add-output":   side = "output"; opType = "add";    break;
                case "remove-input": side = "input";  opType = "remove"; break;
                case "remove-output":side = "output"; opType = "remove"; break;
                case "set-input":    side = "input";  opType = "set";    break;
                case "set-output":   side = "output"; opType = "set";    break;
                default:
                    Error(canvas, "/run script", $"Unknown script subcommand '{action}'. Try: add-input, add-output, remove-input, remove-output, set-input, set-output.", loc);
                    return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            if (selection.Count == 0)
            {
                Error(canvas, "/run script", "No components selected. Select a script component, then re-run.", loc);
                return;
            }

            // Tokenise the post-verb string. First positional may be a selection ref (s1, s2…);
            // otherwise auto-resolve uses the sole selected component.
            var parsed = FlagParser.Parse(rest);
            var flags = parsed.Flags;
            var positionals = parsed.Positionals;

            IGH_DocumentObject target;
            int consumed = 0;
            // If the first positional has the s<N> form, it picks the target and is consumed;
            // otherwise the selection must hold exactly one object. Example: "add-input s2 radius"
            // with three objects selected targets the second one and leaves "radius" as the name.
            if (positionals.Count > 0 && LooksLikeSelectionRef(positionals[0]))
            {
                // The resolver's own error text, such as for a ref beyond the selection, is shown
                // unchanged.
                if (!SelectionResolver.TryResolve(positionals[0], selection, out target!, out var selErr))
                {
                    Error(canvas, "/run script", selErr, loc);
                    return;
                }
                consumed = 1;
            }
            else if (selection.Count == 1)
            {
                target = selection[0];
            }
            else
            {
                Error(canvas, "/run script", $"{selection.Count} components selected — disambiguate with s1/s2/… as the first token.", loc);
                return;
            }

            // Rejects targets that are not script components here, so the editor only receives
            // script-parameter ops for script components.
            if (!ScriptMapper.IsScriptComponent(target))
            {
                Error(canvas, "/run script",
                    $"Selected component is a {target.GetType().Name}, not a script component.", loc);
                return;
            }

            // At this point opType can only be "add", "remove" or "set", so the default arm stands
            // for set.
            string editOpType = opType switch
            {
                "add"    => "addScriptParameter",
                "remove" => "removeScriptParameter",
                _        => "setScriptParameter",
            };

            var op = new EditOperation
            {
                Type = editOpType,
                OperationId = "op1",
                InstanceGuid = target.InstanceGuid.ToString(),
                ParameterSide = side,
            };

            // The positional after any s<N> ref identifies the parameter. An integer is read as an
            // index, so "remove-input 0" removes by position while "remove-input x" removes by
            // name.
            if (positionals.Count > consumed)
            {
                string posName = positionals[consumed];
                // Invariant-culture integer parsing, so "-1" counts as an index, while "1.0" is
                // kept as a name.
                if (int.TryParse(posName, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out int posIndex))
                {
                    /* An integer positional targets by index. */
                    op.ScriptParameterIndex = posIndex;
                }
                else
                {
                    op.ParameterName = posName;
                }
            }

            // For add, a positional name beats name=, and index= sets the insertion position,
            // overriding a positional integer. A name is mandatory, so "add-input 2" on its own
            // fails: the 2 was taken as an index, not a name.
            if (opType == "add")
            {
                if (flags.TryGetValue("name", out var nameVal) && string.IsNullOrEmpty(op.ParameterName))
                    op.ParameterName = nameVal;
                if (flags.TryGetValue("type", out var typeVal))
                    op.ParameterTypeHint = typeVal;
                if (flags.TryGetValue("access", out var accessVal))
                    op.ParameterAccess = accessVal;
                if (TryGetInt(flags, "index", out var idxVal))
                    op.ScriptParameterIndex = idxVal;

                if (string.IsNullOrEmpty(op.ParameterName))
                {
                    Error(canvas, "/run script", $"add-{side} needs a name (positional or `name=<n>`).", loc);
                    return;
                }
            }
            else if (opType == "remove")
            {
                if (flags.TryGetValue("name", out var nameVal) && string.IsNullOrEmpty(op.ParameterName))
                    op.ParameterName = nameVal;
                if (TryGetInt(flags, "index", out var idxVal))
                    op.ScriptParameterIndex = idxVal;

                // For remove, either identifier is enough; when both a name and an index are
                // given, both are sent to the editor.
                if (string.IsNullOrEmpty(op.ParameterName) && op.ScriptParameterIndex == null)
                {
                    Error(canvas, "/run script", $"remove-{side} needs a name or index (positional, `name=<n>`, or `index=<n>`).", loc);
                    return;
                }
            }
            else /* set */
            {
                if (flags.TryGetValue("name", out var nameVal) && string.IsNullOrEmpty(op.ParameterName))
                    op.ParameterName = nameVal;
                if (TryGetInt(flags, "index", out var idxVal))
                    op.ScriptParameterIndex = idxVal;
                if (flags.TryGetValue("rename", out var renameVal))
                    op.ParameterNewName = renameVal;
                if (flags.TryGetValue("type", out var typeVal))
                    op.ParameterTypeHint = typeVal;
                if (flags.TryGetValue("access", out var accessVal))
                    op.ParameterAccess = accessVal;

                // For set, a target (name or index) and at least one change (rename, type or
                // access) are both required. Failing either check sends nothing.
                if (string.IsNullOrEmpty(op.ParameterName) && op.ScriptParameterIndex == null)
                {
                    Error(canvas, "/run script", $"set-{side} needs a name or index (positional, `name=<n>`, or `index=<n>`).", loc);
                    return;
                }
                if (string.IsNullOrEmpty(op.ParameterNewName)
                    && string.IsNullOrEmpty(op.ParameterTypeHint)
                    && string.IsNullOrEmpty(op.ParameterAccess))
                {
                    Error(canvas, "/run script", $"set-{side} needs at least one of `rename=<newName>`, `type=<hint>`, or `access=<item|list|tree>`.", loc);
                    return;
                }
            }

            // Label such as "script add-input" or "script set-output", used for the panel title.
            await RunOperations(canvas, doc, new List<EditOperation> { op }, "script " + action, loc);
        }

        /// <summary>
        /// Replaces the code of a script component. Target resolution mirrors ExecuteScript. The
        /// code comes from file= when it is present and non-blank, otherwise from the remaining
        /// positionals joined with single spaces.
        /// </summary>
        private async Task ExecuteScriptSetBody(GH_Canvas? canvas, GH_Document document, string? rest, PointF? loc)
        {
            var selection = DocumentMapper.GetSelectedObjects(document) ?? new List<IGH_DocumentObject>();
            if (selection.Count == 0)
            {
                Error(canvas, "/run script set-body", "No components selected. Select a script component, then re-run.", loc);
                return;
            }

            var parsed = FlagParser.Parse(rest);
            var flags = parsed.Flags;
            var positionals = parsed.Positionals;

            IGH_DocumentObject target;
            int consumed = 0;
            if (positionals.Count > 0 && LooksLikeSelectionRef(positionals[0]))
            {
                if (!SelectionResolver.TryResolve(positionals[0], selection, out target!, out var selErr))
                {
                    Error(canvas, "/run script set-body", selErr, loc);
                    return;
                }
                consumed = 1;
            }
            else if (selection.Count == 1)
            {
                target = selection[0];
            }
            else
            {
                Error(canvas, "/run script set-body", $"{selection.Count} components selected — disambiguate with s1/s2/… as the first token.", loc);
                return;
            }

            if (!ScriptMapper.IsScriptComponent(target))
            {
                Error(canvas, "/run script set-body",
                    $"Selected component is a {target.GetType().Name}, not a script component.", loc);
                return;
            }

            string? code = null;
            // file= takes precedence over inline code. A blank file= value falls through to the
            // positionals instead of being treated as a path.
            if (flags.TryGetValue("file", out var filePath) && !string.IsNullOrWhiteSpace(filePath))
            {
                try
                {
                    // Any read failure, such as a missing file or denied access, is shown in a
                    // panel and stops the command. An existing empty file yields an empty string
                    // rather than null, so it passes the check below and empty code is sent.
                    code = System.IO.File.ReadAllText(filePath);
                }
                catch (Exception ex)
                {
                    Error(canvas, "/run script set-body", $"Failed to read file '{filePath}': {ex.Message}", loc);
                    return;
                }
            }
            else if (positionals.Count > consumed)
            {
                /* Join remaining tokens with single spaces — lossy w.r.t. multi-space
                 * runs, but the typical case is a single quoted token. */
                code = string.Join(" ", positionals.Skip(consumed));
            }

            // null here means neither a usable file= nor any leftover positional supplied code.
            if (code == null)
            {
                Error(canvas, "/run script set-body",
                    "Provide code inline or via `file=<path>`. Example: /run script set-body file=hello.py", loc);
                return;
            }

            var op = new EditOperation
            {
                Type = "setScriptCode",
                OperationId = "op1",
                InstanceGuid = target.InstanceGuid.ToString(),
                ScriptCode = code,
            };

            await RunOperations(canvas, document, new List<EditOperation> { op }, "script set-body", loc);
        }

        /// <summary>
        /// Handles "/run param" on variable-parameter components. Add appends a parameter and must
        /// not carry an index; remove needs an index, given either as a positional or as index=.
        /// </summary>
        private async Task ExecuteParam(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run param", "No active document.", loc);
                return;
            }

            ParseSubcommand(args, out string action, out string rest);
            if (string.IsNullOrEmpty(action))
            {
                Error(canvas, "/run param",
                    "Usage: /run param <add-input|add-output|remove-input|remove-output> [s<N>] [index for remove]", loc);
                return;
            }

            string side;
            string opType;
            switch (action)
            {
                case "add-input":    side = "input";  opType = "add";    break;
                case "add-output":   side = "output"; opType = "add";    break;
                case "remove-input": side = "input";  opType = "remove"; break;
                case "remove-output":side = "output"; opType = "remove"; break;
                default:
                    Error(canvas, "/run param", $"Unknown param subcommand '{action}'. Try: add-input, add-output, remove-input, remove-output.", loc);
                    return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            if (selection.Count == 0)
            {
                Error(canvas, "/run param", "No components selected. Select a variable-param component (Merge, Entwine, …), then re-run.", loc);
                return;
            }

            var parsed = FlagParser.Parse(rest);
            var flags = parsed.Flags;
            var positionals = parsed.Positionals;

            IGH_DocumentObject target;
            int consumed = 0;
            if (positionals.Count > 0 && LooksLikeSelectionRef(positionals[0]))
            {
                if (!SelectionResolver.TryResolve(positionals[0], selection, out target!, out var selErr))
                {
                    Error(canvas, "/run param", selErr, loc);
                    return;
                }
                consumed = 1;
            }
            else if (selection.Count == 1)
            {
                target = selection[0];
            }
            else
            {
                Error(canvas, "/run param", $"{selection.Count} components selected — disambiguate with s1/s2/… as the first token.", loc);
                return;
            }

            // VariableParameterMapper decides which components qualify; the message names the
            // component so the user can see what was rejected.
            if (!VariableParameterMapper.IsVariableParameterComponent(target))
            {
                Error(canvas, "/run param",
                    $"Selected component '{target.Name}' does not support variable parameters.", loc);
                return;
            }

            // Only two op types exist here; ParameterSide decides between the input and output
            // lists.
            string editOpType = opType == "add" ? "addComponentParameter" : "removeComponentParameter";

            var op = new EditOperation
            {
                Type = editOpType,
                OperationId = "op1",
                InstanceGuid = target.InstanceGuid.ToString(),
                ParameterSide = side,
            };

            if (opType == "remove")
            {
                // The positional must be an integer. A name is rejected outright, because removal
                // on these components is by index only.
                if (positionals.Count > consumed)
                {
                    string posIndex = positionals[consumed];
                    if (int.TryParse(posIndex, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out int posIdx))
                    {
                        op.ScriptParameterIndex = posIdx;
                    }
                    else
                    {
                        Error(canvas, "/run param",
                            $"Positional argument '{posIndex}' is not an integer. /run param remove-* targets by index.", loc);
                        return;
                    }
                }
                // index= is applied after the positional, so "remove-input 0 index=2" removes
                // index 2. A non-integer index= is skipped, which leaves the positional value in
                // place.
                if (TryGetInt(flags, "index", out var idx))
                    op.ScriptParameterIndex = idx;

                if (op.ScriptParameterIndex == null)
                {
                    Error(canvas, "/run param", $"remove-{side} needs an index (positional or `index=<n>`).", loc);
                    return;
                }
            }
            else
            {
                // Any leftover positional or any index key, even a malformed one, is rejected for
                // add, because these components can only append.
                if (positionals.Count > consumed || flags.ContainsKey("index"))
                {
                    Error(canvas, "/run param",
                        $"add-{side} takes no index — variable-param components always append. " +
                        $"Use /run script add-{side} for true mid-list insertion on script components.", loc);
                    return;
                }
            }

            await RunOperations(canvas, doc, new List<EditOperation> { op }, "param " + action, loc);
        }

        /// <summary>
        /// Builds up to three kinds of op against one target: editComponent properties, data
        /// mapping, and one type-specific value op chosen by the target's type. Ops are numbered in
        /// that order as they are added and all go in one request. Example on a slider:
        /// "nickname=Foo value=7" gives op1 editComponent and op2 setSliderValue.
        /// </summary>
        private async Task ExecuteSet(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run set", "No active document.", loc);
                return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            if (selection.Count == 0)
            {
                Error(canvas, "/run set", "No components selected. Select one component, then re-run with flags (e.g. /run set value=5).", loc);
                return;
            }

            // Tokenise args: optional leading s<N> ref + key=value flags. We delegate s<N>
            // resolution to SelectionResolver so stale/out-of-range refs surface as actionable
            // hints instead of silently falling back to "selection.Count == 1 only".
            var parsed = FlagParser.Parse(args);
            var flags = parsed.Flags;
            var positionals = parsed.Positionals;

            IGH_DocumentObject target;
            // Only a label for the result panel. When the target comes from the single-selection
            // rule, it still reads "s1".
            string selectionRef = "s1"; // default label for the verb below

            if (positionals.Count > 0 && LooksLikeSelectionRef(positionals[0]))
            {
                // Kept as typed, e.g. "S2", so the result label reflects the user's own token.
                selectionRef = positionals[0];
                if (!SelectionResolver.TryResolve(selectionRef, selection, out target!, out var selErr))
                {
                    Error(canvas, "/run set", selErr, loc);
                    return;
                }
            }
            else if (selection.Count == 1)
            {
                target = selection[0];
            }
            else
            {
                Error(canvas, "/run set",
                    $"{selection.Count} components selected — disambiguate with s1/s2/… as the first token (e.g. /run set s1 value=5).", loc);
                return;
            }

            // Checked after the target is resolved, so a bare "/run set s2" first validates s2 and
            // then fails here.
            if (flags.Count == 0)
            {
                Error(canvas, "/run set", "No flags given. See `/run help` for the supported flags per component type.", loc);
                return;
            }

            var ops = new List<EditOperation>();
            int opCounter = 1;
            // Computed once and reused, so every op in this request addresses the same object.
            string targetGuid = target.InstanceGuid.ToString();

            // 1) editComponent properties — only added if at least one is present.
            ComponentProperties? compProps = null;
            // compProps is created on the first property flag that parses, so a flag that fails
            // bool parsing, such as "locked=yes", creates nothing by itself.
            if (flags.TryGetValue("nickname", out var nick)) { compProps ??= new ComponentProperties(); compProps.Nickname = nick; }
            if (TryGetBool(flags, "locked",  out var lockedVal))  { compProps ??= new ComponentProperties(); compProps.Locked = lockedVal; }
            if (TryGetBool(flags, "enabled", out var enabledVal)) { compProps ??= new ComponentProperties(); compProps.Enabled = enabledVal; }
            if (TryGetBool(flags, "preview", out var previewVal)) { compProps ??= new ComponentProperties(); compProps.PreviewEnabled = previewVal; }
            if (TryGetBool(flags, "hidden",  out var hiddenVal))  { compProps ??= new ComponentProperties(); compProps.Hidden = hiddenVal; }
            if (TryGetBool(flags, "selected", out var selectedVal)) { compProps ??= new ComponentProperties(); compProps.Selected = selectedVal; }

            if (compProps != null)
            {
                ops.Add(new EditOperation
                {
                    Type = "editComponent",
                    OperationId = $"op{opCounter++}",
                    InstanceGuid = targetGuid,
                    Properties = compProps,
                });
            }

            // 2) setDataMapping — applies to any component / standalone param.
            if (flags.ContainsKey("mapping") || flags.ContainsKey("simplify") || flags.ContainsKey("reverse"))
            {
                // The presence of a key triggers this op even if its value later fails to parse.
                // For example, "simplify=maybe" alone still adds a setDataMapping op that carries
                // only the target GUID. param, paramindex and side are copied through for the
                // editor to check.
                var dm = new EditOperation
                {
                    Type = "setDataMapping",
                    OperationId = $"op{opCounter++}",
                    InstanceGuid = targetGuid,
                };
                if (flags.TryGetValue("mapping", out var mapping)) dm.DataMapping = mapping;
                if (TryGetBool(flags, "simplify", out var simplify)) dm.DataSimplify = simplify;
                if (TryGetBool(flags, "reverse",  out var reverse))  dm.DataReverse  = reverse;
                if (flags.TryGetValue("param", out var paramName)) dm.TargetParameterName = paramName;
                if (TryGetInt(flags, "paramindex", out var paramIndex)) dm.TargetParameterIndex = paramIndex;
                if (flags.TryGetValue("side", out var side)) dm.ParameterSide = side;
                ops.Add(dm);
            }

            // 3) Type-specific value flags.
            bool valueFlagPresent = flags.ContainsKey("value") || flags.ContainsKey("min") || flags.ContainsKey("max")
                || flags.ContainsKey("decimals") || flags.ContainsKey("content")
                || flags.ContainsKey("selection") || flags.ContainsKey("selectionindex")
                || flags.ContainsKey("items")
                || flags.ContainsKey("x") || flags.ContainsKey("y") || flags.ContainsKey("z")
                || flags.ContainsKey("colour") || flags.ContainsKey("color")
                || flags.ContainsKey("r") || flags.ContainsKey("g") || flags.ContainsKey("b") || flags.ContainsKey("a")
                || flags.ContainsKey("graph")
                || flags.ContainsKey("gradient")
                || flags.ContainsKey("image") || flags.ContainsKey("xmin") || flags.ContainsKey("xmax")
                || flags.ContainsKey("ymin") || flags.ContainsKey("ymax") || flags.ContainsKey("channel")
                || flags.ContainsKey("interpolate") || flags.ContainsKey("wrap")
                || flags.ContainsKey("expression");

            // valueFlagPresent gates the whole block, so flags meant for another type still enter
            // it and are routed by the target's type. The type checks run in order and the first
            // match wins. For example, "content=hi" on a slider adds a setSliderValue op with no
            // fields.
            if (valueFlagPresent)
            {
                if (ComponentMapper.IsNumberSlider(target))
                {
                    // Each slider field is optional; the op is added even when none of value, min,
                    // max or decimals parsed.
                    var op = new EditOperation { Type = "setSliderValue", OperationId = $"op{opCounter++}", InstanceGuid = targetGuid };
                    if (TryGetDecimal(flags, "value", out var sv)) op.SliderValue = sv;
                    if (TryGetDecimal(flags, "min",   out var sm)) op.SliderMinimum = sm;
                    if (TryGetDecimal(flags, "max",   out var sx)) op.SliderMaximum = sx;
                    if (TryGetInt(flags, "decimals", out var sd)) op.SliderDecimalPlaces = sd;
                    ops.Add(op);
                }
                else if (ComponentMapper.IsBooleanToggle(target))
                {
                    // A toggle needs a value that parses. Any failing branch returns before
                    // RunOperations, so ops already queued, such as an editComponent op, are
                    // dropped as well.
                    if (!TryGetBool(flags, "value", out var tv))
                    {
                        Error(canvas, "/run set", "Toggle: `value=true|false` is required.", loc);
                        return;
                    }
                    ops.Add(new EditOperation
                    {
                        Type = "setToggleValue",
                        OperationId = $"op{opCounter++}",
                        InstanceGuid = targetGuid,
                        ToggleValue = tv,
                    });
                }
                else if (ComponentMapper.IsPanel(target))
                {
                    if (!flags.TryGetValue("content", out var pc))
                    {
                        Error(canvas, "/run set", "Panel: `content=\"…\"` is required.", loc);
                        return;
                    }
                    ops.Add(new EditOperation
                    {
                        Type = "setPanelContent",
                        OperationId = $"op{opCounter++}",
                        InstanceGuid = targetGuid,
                        PanelContent = pc,
                    });
                }
                else if (ComponentMapper.IsValueList(target))
                {
                    // A value list accepts items, a selection, or both, each as its own op;
                    // anyValueFlag makes sure at least one of them was produced.
                    bool anyValueFlag = false;
                    if (flags.TryGetValue("items", out var itemsRaw))
                    {
                        ops.Add(new EditOperation
                        {
                            Type = "setValueListItems",
                            OperationId = $"op{opCounter++}",
                            InstanceGuid = targetGuid,
                            ValueListItems = ParseValueListItems(itemsRaw),
                        });
                        anyValueFlag = true;
                    }
                    if (flags.ContainsKey("selection") || flags.ContainsKey("selectionindex"))
                    {
                        // Created before validation; the checks below decide whether it is queued
                        // or the whole command is abandoned.
                        var op = new EditOperation { Type = "setValueListSelection", OperationId = $"op{opCounter++}", InstanceGuid = targetGuid };
                        if (flags.TryGetValue("selection", out var sel)) op.ValueListSelectionName = sel;
                        if (TryGetInt(flags, "selectionindex", out var selIdx)) op.ValueListSelectionIndex = selIdx;
                        // Catches "selection=" with an empty value, and "selectionindex=abc",
                        // which fails int parsing and leaves the index null.
                        if (string.IsNullOrEmpty(op.ValueListSelectionName) && op.ValueListSelectionIndex == null)
                        {
                            Error(canvas, "/run set", "Value list: `selection=<name>` or `selectionIndex=<int>` is required.", loc);
                            return;
                        }
                        ops.Add(op);
                        anyValueFlag = true;
                    }
                    if (!anyValueFlag)
                    {
                        Error(canvas, "/run set", "Value list: `items=<…>`, `selection=<name>`, or `selectionIndex=<int>` is required.", loc);
                        return;
                    }
                }
                else if (ComponentMapper.IsMDSlider(target))
                {
                    var op = new EditOperation { Type = "setMDSliderValues", OperationId = $"op{opCounter++}", InstanceGuid = targetGuid };
                    bool any = false;
                    // Each axis is optional. TryGetDouble uses NumberStyles.Float, so a value such
                    // as "x=1e-2" parses to 0.01.
                    if (TryGetDouble(flags, "x", out var mdx)) { op.MDSliderX = mdx; any = true; }
                    if (TryGetDouble(flags, "y", out var mdy)) { op.MDSliderY = mdy; any = true; }
                    if (TryGetDouble(flags, "z", out var mdz)) { op.MDSliderZ = mdz; any = true; }
                    if (!any)
                    {
                        Error(canvas, "/run set", "MD slider: at least one of `x=`/`y=`/`z=` is required.", loc);
                        return;
                    }
                    ops.Add(op);
                }
                else if (ComponentMapper.IsColourComponent(target))
                {
                    // Returns null when there are no colour flags, or when colour= fails to parse
                    // and none of r, g or b is given; a lone a= does not count.
                    var color = ExtractColorFromFlags(flags);
                    if (color == null)
                    {
                        Error(canvas, "/run set", "Colour component: `colour=#RRGGBB[AA]` or `r=`/`g=`/`b=`/`a=` is required.", loc);
                        return;
                    }
                    ops.Add(new EditOperation
                    {
                        Type = "setColourValue",
                        OperationId = $"op{opCounter++}",
                        InstanceGuid = targetGuid,
                        ColourValue = color,
                    });
                }
                else if (ComponentMapper.IsGraphMapper(target))
                {
                    if (!flags.TryGetValue("graph", out var graphName))
                    {
                        Error(canvas, "/run set", "Graph mapper: `graph=<Bezier|Linear|Parabola|…>` is required.", loc);
                        return;
                    }
                    ops.Add(new EditOperation
                    {
                        Type = "setGraphMapper",
                        OperationId = $"op{opCounter++}",
                        InstanceGuid = targetGuid,
                        GraphType = graphName,
                    });
                }
                else if (ComponentMapper.IsGradientControl(target))
                {
                    if (!flags.TryGetValue("gradient", out var gName))
                    {
                        Error(canvas, "/run set", "Gradient control: `gradient=<Spectrum|Heat|…>` is required.", loc);
                        return;
                    }
                    ops.Add(new EditOperation
                    {
                        Type = "setGradientControl",
                        OperationId = $"op{opCounter++}",
                        InstanceGuid = targetGuid,
                        GradientPreset = gName,
                    });
                }
                else if (ComponentMapper.IsImageSampler(target))
                {
                    // Any single image-sampler flag is enough to send the op; the fields that are
                    // not given stay unset.
                    var op = new EditOperation
                    {
                        Type = "setImageSampler",
                        OperationId = $"op{opCounter++}",
                        InstanceGuid = targetGuid,
                    };
                    bool any = false;
                    if (flags.TryGetValue("image", out var p)) { op.ImagePath = p; any = true; }
                    if (TryGetDouble(flags, "xmin", out var xmin)) { op.ImageSamplerXMin = xmin; any = true; }
                    if (TryGetDouble(flags, "xmax", out var xmax)) { op.ImageSamplerXMax = xmax; any = true; }
                    if (TryGetDouble(flags, "ymin", out var ymin)) { op.ImageSamplerYMin = ymin; any = true; }
                    if (TryGetDouble(flags, "ymax", out var ymax)) { op.ImageSamplerYMax = ymax; any = true; }
                    if (flags.TryGetValue("channel", out var ch)) { op.ImageSamplerChannel = ch; any = true; }
                    if (TryGetBool(flags, "interpolate", out var ip)) { op.ImageSamplerInterpolate = ip; any = true; }
                    if (flags.TryGetValue("wrap", out var wm)) { op.ImageSamplerWrapMode = wm; any = true; }
                    if (!any)
                    {
                        Error(canvas, "/run set", "Image sampler: at least one of `image=`/`xmin=`/`xmax=`/`ymin=`/`ymax=`/`channel=`/`interpolate=`/`wrap=` is required.", loc);
                        return;
                    }
                    ops.Add(op);
                }
                else if (ComponentMapper.IsExpression(target))
                {
                    if (!flags.TryGetValue("expression", out var expr))
                    {
                        Error(canvas, "/run set", "Expression: `expression=<formula>` is required.", loc);
                        return;
                    }
                    ops.Add(new EditOperation
                    {
                        Type = "setExpression",
                        OperationId = $"op{opCounter++}",
                        InstanceGuid = targetGuid,
                        ExpressionValue = expr,
                    });
                }
                else
                {
                    // Reached when value flags were given but the target matches none of the types
                    // above. Property or mapping ops already queued are discarded along with it.
                    Error(canvas, "/run set",
                        $"Selected component is a {target.GetType().Name}; the supplied value flags don't apply to this component type. Use editComponent flags (nickname/locked/…) or see `/run help`.", loc);
                    return;
                }
            }

            // Empty when no flag was recognised, e.g. "/run set foo=1": no property parsed, no
            // mapping keys, no value keys.
            if (ops.Count == 0)
            {
                Error(canvas, "/run set", "No recognized flags. See `/run help`.", loc);
                return;
            }

            // Label such as "set on s2", or "set on s1" for a single-selection target.
            await RunOperations(canvas, doc, ops, "set on " + selectionRef, loc);
        }

        /// <summary>
        /// True iff the token syntactically refers to a selection slot
        /// (`s1`, `s2`, …). Case-insensitive on the leading 's'.
        /// </summary>
        private static bool LooksLikeSelectionRef(string token)
        {
            // Requires an 's' or 'S' followed by at least one digit and nothing else: "s12" and
            // "S3" qualify, while "s", "sx" and "s-1" do not. Range checks are left to
            // SelectionResolver. A parameter literally named "s1" given as the first positional is
            // therefore read as a ref.
            if (string.IsNullOrEmpty(token) || token.Length < 2) return false;
            if (token[0] != 's' && token[0] != 'S') return false;
            for (int i = 1; i < token.Length; i++)
            {
                if (!char.IsDigit(token[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a Minimal graph network for the selection and prompt, extracts the compressed
        /// schema, and prints it with node and edge counts. Nothing is sent to the backend.
        /// </summary>
        private Task ExecuteSchema(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run schema", "No active document.", loc);
                return Task.CompletedTask;
            }

            // Used only to detect a leading ask, edit or script word. "ask what is this" gives the
            // prompt "what is this", while "add a plane" keeps the whole trimmed text, in its
            // original case.
            ParseSubcommand(args, out string first, out string rest);
            string prompt = first switch
            {
                /* A leading ask/edit/script token is accepted and ignored. */
                "ask" or "edit" or "script" => rest ?? string.Empty,
                _ => (args ?? string.Empty).Trim()
            };

            var components = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();

            string schemaJson;
            int nodeCount;
            int edgeCount;
            try
            {
                // The same builder and Minimal configuration are used by ExecuteGraph, so the two
                // dry runs describe the same network for the same selection.
                var builder = new GraphNetworkBuilder(doc, GraphNetworkBuildConfig.Minimal);
                var network = builder.Build(prompt, components);
                nodeCount = network.Nodes?.Count ?? 0;
                edgeCount = network.Edges?.Count ?? 0;

                // With an empty selection the network is still built and its counts printed, but
                // the schema is a fresh empty CompressedSchema.
                var schema = components.Count > 0 ? GraphNetworkSchemaExtractor.ExtractSchema(network) : CompressedSchema.Create();
                schemaJson = GraphNetworkSchemaExtractor.ToJson(schema);
            }
            catch (Exception ex)
            {
                // Build or extraction errors are logged with the exception and shown in a panel,
                // and the method returns normally without rethrowing.
                DevelopmentLogger.LogError(CLASS_NAME, ex, $"/run schema failed");
                Error(canvas, "/run schema", $"Failed to build schema: {ex.GetType().Name}: {ex.Message}", loc);
                return Task.CompletedTask;
            }

            var sb = new StringBuilder();
            sb.AppendLine($"Profile: CompressedSchema");
            sb.AppendLine($"Selected: {components.Count}  Nodes: {nodeCount}  Edges: {edgeCount}");
            sb.AppendLine($"Prompt: \"{prompt}\"");
            sb.AppendLine();
            sb.AppendLine("```json");
            sb.AppendLine(schemaJson);
            sb.AppendLine("```");

            CommandUtilities.CreatePanelWithMessage(canvas, sb.ToString().TrimEnd(), "/run schema", loc, CommandName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Like ExecuteSchema, but with an empty prompt; it prints the whole network as indented
        /// JSON along with a group (super-node) count.
        /// </summary>
        private Task ExecuteGraph(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run graph", "No active document.", loc);
                return Task.CompletedTask;
            }

            var components = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();

            string networkJson;
            int nodeCount;
            int edgeCount;
            int superNodeCount;
            try
            {
                // Built with an empty prompt, so the output depends only on the document and the
                // selection.
                var builder = new GraphNetworkBuilder(doc, GraphNetworkBuildConfig.Minimal);
                var network = builder.Build(string.Empty, components);
                nodeCount = network.Nodes?.Count ?? 0;
                edgeCount = network.Edges?.Count ?? 0;
                superNodeCount = network.SuperNodes?.Count ?? 0;
                // Ignoring nulls and default values drops fields such as 0 and false from the
                // dump, which keeps large networks shorter.
                networkJson = JsonConvert.SerializeObject(network, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                });
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CLASS_NAME, ex, $"/run graph failed");
                Error(canvas, "/run graph", $"Failed to build graph network: {ex.GetType().Name}: {ex.Message}", loc);
                return Task.CompletedTask;
            }

            // An empty selection is labelled "whole definition", matching what the help text says
            // the builder does in that case.
            string scopeLabel = components.Any() ? $"selection ({components.Count})" : "whole definition";

            var sb = new StringBuilder();
            sb.AppendLine($"Scope: {scopeLabel}  Nodes: {nodeCount}  Edges: {edgeCount}  Groups: {superNodeCount}");
            sb.AppendLine();
            sb.AppendLine("```json");
            sb.AppendLine(networkJson);
            sb.AppendLine("```");

            CommandUtilities.CreatePanelWithMessage(canvas, sb.ToString().TrimEnd(), "/run graph", loc, CommandName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds one sample query per input and output of each selected component, plus one per
        /// selected standalone parameter. It runs ParameterDataSampler once over all of them and
        /// prints the response.
        /// </summary>
        private Task ExecuteSample(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run sample", "No active document.", loc);
                return Task.CompletedTask;
            }

            var components = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            if (components.Count == 0)
            {
                Error(canvas, "/run sample", "Select at least one component on the canvas, then run /run sample.", loc);
                return Task.CompletedTask;
            }

            /* Build a request covering every input and output param of every selected
             * component, plus a param-scoped request for each standalone parameter. */
            var request = new ParameterDataSampleRequest();
            // These counters feed only the header line; the number of queries comes from the
            // sampler's own response totals.
            int componentCount = 0;
            int paramCount = 0;
            foreach (var obj in components)
            {
                // Components are checked first. A selected object that is neither a component nor
                // a parameter adds no queries. Example: a component with two inputs and one output
                // gives the ids "<guid>#input#0", "<guid>#input#1" and "<guid>#output#0".
                if (obj is IGH_Component component)
                {
                    componentCount++;
                    var guidStr = component.InstanceGuid.ToString();

                    var inputs = ComponentMapper.GetInputParameters(component) ?? new List<IGH_Param>();
                    for (int i = 0; i < inputs.Count; i++)
                    {
                        request.Requests.Add(new ParameterSampleQuery
                        {
                            RequestId = $"{guidStr}#input#{i}",
                            ComponentInstanceGuid = guidStr,
                            ParameterIndex = i,
                            IsOutput = false
                        });
                    }

                    var outputs = ComponentMapper.GetOutputParameters(component) ?? new List<IGH_Param>();
                    for (int i = 0; i < outputs.Count; i++)
                    {
                        request.Requests.Add(new ParameterSampleQuery
                        {
                            RequestId = $"{guidStr}#output#{i}",
                            ComponentInstanceGuid = guidStr,
                            ParameterIndex = i,
                            IsOutput = true
                        });
                    }
                }
                else if (ComponentMapper.IsParameter(obj))
                {
                    // A standalone parameter gets one query with id "<guid>#param", no
                    // ParameterIndex, and IsOutput false.
                    paramCount++;
                    var guidStr = obj.InstanceGuid.ToString();
                    request.Requests.Add(new ParameterSampleQuery
                    {
                        RequestId = $"{guidStr}#param",
                        ComponentInstanceGuid = guidStr,
                        IsOutput = false
                    });
                }
            }

            // Happens when the selection holds only objects that are neither components nor
            // parameters, or components with no parameters. It is shown as a plain message, not
            // through Error.
            if (request.Requests.Count == 0)
            {
                CommandUtilities.CreatePanelWithMessage(canvas,
                    "Selection contains no components or parameters with sampleable data.",
                    "/run sample", loc, CommandName);
                return Task.CompletedTask;
            }

            ParameterDataSampleResponse sample;
            try
            {
                // One call covers all queries; an exception here is logged, shown, and ends the
                // command.
                sample = ParameterDataSampler.Sample(doc, request);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CLASS_NAME, ex, "/run sample failed");
                Error(canvas, "/run sample", $"Sampling failed: {ex.GetType().Name}: {ex.Message}", loc);
                return Task.CompletedTask;
            }

            // Unlike the graph dump, default values are included here, so zero counts and false
            // flags stay visible in the sample output.
            string sampleJson = JsonConvert.SerializeObject(sample, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Include
            });

            var sb = new StringBuilder();
            sb.AppendLine($"Components: {componentCount}  " +
                          $"Params: {paramCount}  " +
                          $"Requests: {sample.TotalRequests}  " +
                          $"OK: {sample.SuccessfulRequests}  Failed: {sample.FailedRequests}  " +
                          "(sample N = 1)");
            sb.AppendLine();
            sb.AppendLine("```json");
            sb.AppendLine(sampleJson);
            sb.AppendLine("```");

            CommandUtilities.CreatePanelWithMessage(canvas, sb.ToString().TrimEnd(), "/run sample", loc, CommandName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Chooses between two modes. With active objects selected, it prints database entries for
        /// them. Otherwise, including when there is no document, it builds the whole component
        /// database and writes it to a file.
        /// </summary>
        private async Task ExecuteDbInfo(GH_Canvas? canvas, PointF? loc)
        {
            GH_Document? doc = canvas?.Document;
            // With no document the selection is an empty list, which leads to the whole-database
            // path below.
            IReadOnlyList<IGH_DocumentObject>? selection = doc != null
                ? DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>()
                : new List<IGH_DocumentObject>();

            // Only IGH_ActiveObject entries are kept; any selected object that does not implement
            // it is dropped before the mode is chosen.
            var activeComponents = selection
                .OfType<IGH_ActiveObject>()
                .Cast<IGH_DocumentObject>()
                .ToList();

            if (activeComponents.Count == 0)
            {
                await ExecuteDbInfoWholeDatabase(canvas, loc);
                return;
            }

            await ExecuteDbInfoSelection(canvas, activeComponents, loc);
        }

        private Task ExecuteDbInfoSelection(
            GH_Canvas? canvas,
            List<IGH_DocumentObject> components,
            PointF? loc)
        {
            // Keyed by component-type GUID, so two selected instances of the same type collapse
            // into one entry while the header still counts both.
            var entries = new Dictionary<string, ComponentDatabaseBuilder.ComponentInfo>();
            int errorCount = 0;

            foreach (var component in components)
            {
                try
                {
                    // The type GUID, not the instance GUID, identifies the entry, matching the
                    // database's own keying.
                    var typeGuid = component.ComponentGuid.ToString();
                    // When no proxy is found, an error entry is recorded under the type GUID so
                    // the failure shows up in the JSON, and the error count goes up.
                    var proxy = ComponentDatabaseBuilder.FindProxyForComponent(component);
                    if (proxy == null)
                    {
                        entries[typeGuid] = new ComponentDatabaseBuilder.ComponentInfo
                        {
                            Guid = typeGuid,
                            Name = component.Name ?? component.GetType().Name,
                            Error = $"No proxy found for componentGuid {typeGuid}"
                        };
                        errorCount++;
                        continue;
                    }

                    var info = ComponentDatabaseBuilder.GetComponentInfoByProxy(proxy);
                    // An info that carries its own Error text is still included in the output, but
                    // it is counted as an error.
                    if (info != null && !string.IsNullOrEmpty(info.Error))
                        errorCount++;

                    // Entries are keyed by info.Guid when it is present, falling back to the
                    // instance's type GUID.
                    if (info != null)
                        entries[info.Guid ?? typeGuid] = info;
                }
                catch (Exception ex)
                {
                    // An exception for one component is logged and counted, but it adds no entry
                    // and does not stop the loop over the rest.
                    DevelopmentLogger.LogWarning(CLASS_NAME, $"[ExecuteDbInfoSelection] Failed for {component?.GetType().Name}: {ex.GetType().Name}: {ex.Message}");
                    errorCount++;
                }
            }

            // ReferenceLoopHandling.Ignore skips self-referencing members instead of throwing, and
            // nulls are omitted from the printed entries.
            string json = JsonConvert.SerializeObject(entries, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            });

            var sb = new StringBuilder();
            sb.AppendLine($"DbInfo: {components.Count} component(s)  Errors: {errorCount}");
            sb.AppendLine();
            sb.AppendLine("```json");
            sb.AppendLine(json);
            sb.AppendLine("```");

            CommandUtilities.CreatePanelWithMessage(canvas, sb.ToString().TrimEnd(),
                "/run dbinfo", loc, CommandName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Forces a full in-memory database build, writes its Components dictionary to a
        /// timestamped JSON file, and prints summary counts plus the path. A build failure stops
        /// the command; a write failure is reported next to the counts.
        /// </summary>
        private async Task ExecuteDbInfoWholeDatabase(GH_Canvas? canvas, PointF? loc)
        {
            ComponentDatabaseBuilder.ComponentDatabase database;
            Exception? buildError = null;
            try
            {
                // persistToFile: false keeps the build in memory, as the header line states; the
                // dump written below is a separate file.
                database = await ComponentDatabaseBuilder.BuildDatabaseAsync(persistToFile: false);
            }
            catch (Exception ex)
            {
                buildError = ex;
                // Assigned only so the variable is definitely assigned; the check below handles
                // the failure.
                database = null!;
            }

            // Covers both a thrown exception and a build that returns null. When nothing was
            // thrown, a new InvalidOperationException is logged, so the log entry still carries an
            // exception.
            if (buildError != null || database == null)
            {
                string msg = buildError != null
                    ? $"Failed to build component database: {buildError.GetType().Name}: {buildError.Message}"
                    : "Failed to build component database: build returned null.";
                DevelopmentLogger.LogError(CLASS_NAME, buildError ?? new System.InvalidOperationException(msg), msg);
                Error(canvas, "/run dbinfo", msg, loc);
                return;
            }

            string? dumpPath = null;
            Exception? writeError = null;
            try
            {
                // Any failure from here on, including an unresolved base directory, is caught and
                // kept, so the counts can still be shown.
                string? projectBase = ComponentDatabaseBuilder.GetProjectBaseDirectory();
                if (string.IsNullOrEmpty(projectBase))
                    throw new System.InvalidOperationException("Could not resolve project base directory.");

                // The dev-dumps folder is created on first use, under the resolved project base
                // directory.
                string dumpDir = System.IO.Path.Combine(projectBase, "components_database", "dev-dumps");
                if (!System.IO.Directory.Exists(dumpDir))
                    System.IO.Directory.CreateDirectory(dumpDir);

                // Local time to the second, so two runs in the same second produce the same path;
                // File.WriteAllText then replaces the earlier file.
                string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                dumpPath = System.IO.Path.Combine(dumpDir, $"dbinfo-{timestamp}.json");

                string json = JsonConvert.SerializeObject(database.Components, Formatting.Indented, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                });
                System.IO.File.WriteAllText(dumpPath, json);
            }
            catch (Exception ex)
            {
                writeError = ex;
            }

            var sb = new StringBuilder();
            sb.AppendLine("DbInfo: built component database (in-memory only, persistToFile=false)");
            // Falls back to counting the Components dictionary when Metadata is null; the other
            // two metadata counts fall back to 0.
            sb.AppendLine($"  Total components: {database.Metadata?.TotalComponents ?? database.Components.Count}");
            sb.AppendLine($"  Errors:           {database.Metadata?.ErrorsEncountered ?? 0}");
            sb.AppendLine($"  Default values:   {database.Metadata?.DefaultValuesFound ?? 0}");
            if (writeError != null)
            {
                string writeMsg = $"Failed to write dump file: {writeError.GetType().Name}: {writeError.Message}";
                DevelopmentLogger.LogError(CLASS_NAME, writeError, writeMsg);
                sb.AppendLine(writeMsg);
            }
            else
            {
                sb.AppendLine($"Wrote components dict to:");
                sb.AppendLine($"  {dumpPath}");
            }

            CommandUtilities.CreatePanelWithMessage(canvas, sb.ToString().TrimEnd(),
                "/run dbinfo", loc, CommandName);
        }

        /// <summary>
        /// Does nothing when no snapshot is valid; otherwise it empties the shared dictionary and
        /// marks it invalid.
        /// </summary>
        private static void ClearOrganizerSnapshot()
        {
            if (!_organizerSnapshotValid)
                return;
            _organizerOriginalPivots.Clear();
            _organizerSnapshotValid = false;
        }

        /// <summary>
        /// True only when a valid snapshot holds exactly the selected GUIDs, in any order: the same
        /// count, and every selected GUID present. Example: a snapshot of {A,B,C} matches a
        /// selection of {C,A,B}, but not {A,B} or {A,B,D}.
        /// </summary>
        private static bool OrganizerSnapshotMatches(IList<IGH_DocumentObject> selected)
        {
            if (!_organizerSnapshotValid)
                return false;
            if (_organizerOriginalPivots.Count != selected.Count)
                return false;
            foreach (var obj in selected)
            {
                if (!_organizerOriginalPivots.ContainsKey(obj.InstanceGuid))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the snapshot with each selected object's current pivot from GeometryMapper,
        /// marks it valid, and logs how many pivots were captured.
        /// </summary>
        private static void StoreOrganizerSnapshot(IList<IGH_DocumentObject> selected)
        {
            _organizerOriginalPivots.Clear();
            foreach (var obj in selected)
            {
                // Uses the indexer rather than Add, so a GUID seen twice overwrites its entry
                // instead of throwing.
                _organizerOriginalPivots[obj.InstanceGuid] =
                    GeometryMapper.GetPivot(obj);
            }
            _organizerSnapshotValid = true;
            DevelopmentLogger.LogInfo(CLASS_NAME,
                $"organizer pivot snapshot captured for {_organizerOriginalPivots.Count} components");
        }

        /// <summary>
        /// Re-lays out the selection with LayeredBarycentricOrganizer and applies the new positions
        /// as editComponent ops in one request. phase=topological only prints layer indices. Other
        /// phases take their input positions from the pivot snapshot, so chained phase calls all
        /// start from the original layout.
        /// </summary>
        private async Task ExecuteOrganizer(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run organizer", "No active document.", loc);
                return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc) ?? new List<IGH_DocumentObject>();
            if (selection.Count == 0)
            {
                Error(canvas, "/run organizer", "Select at least one component on the canvas, then run /run organizer.", loc);
                return;
            }

            var parsed = FlagParser.Parse(args);

            // phase=topological is a pure-read diagnostic: run the longest-path sort,
            // dump layer index per component, do NOT touch the phase-chain snapshot,
            // do NOT move anything.
            if (parsed.Flags.TryGetValue("phase", out var phaseFlagEarly)
                && !string.IsNullOrWhiteSpace(phaseFlagEarly)
                && string.Equals(phaseFlagEarly.Trim(), "topological", StringComparison.OrdinalIgnoreCase))
            {
                // Checked before TryParsePhase, which does not accept "topological". This branch
                // returns without reading or changing the snapshot and without sending any edit.
                var topoGuids = selection.Select(s => s.InstanceGuid).ToList();
                var topoOrganizer = new LayeredBarycentricOrganizer();
                var layers = topoOrganizer.ComputeTopologicalLayers(topoGuids, doc);

                var sb = new System.Text.StringBuilder();
                // An empty result reports a max layer of 0, so Max is never called on an empty
                // sequence.
                sb.AppendLine($"Topological layers: {layers.Count} component(s), max layer = " +
                              $"{(layers.Count == 0 ? 0 : layers.Max(l => l.LayerIndex))}");
                sb.AppendLine();
                sb.AppendLine("```json");

                // Sorted by layer, then by nickname ignoring case, then by GUID, so the listing is
                // stable from run to run for the same graph.
                var ordered = layers
                    .OrderBy(l => l.LayerIndex)
                    .ThenBy(l => l.NickName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(l => l.InstanceGuid.ToString(), StringComparer.Ordinal)
                    .Select(l => new { layerIndex = l.LayerIndex, nickName = l.NickName, instanceGuid = l.InstanceGuid.ToString() })
                    .ToList();
                sb.AppendLine(JsonConvert.SerializeObject(ordered, Formatting.Indented));
                sb.AppendLine("```");

                CommandUtilities.CreatePanelWithMessage(canvas, sb.ToString().TrimEnd(),
                    "/run organizer phase=topological", loc, CommandName);
                return;
            }

            // An absent or blank phase means the full pipeline. An unknown value stops here,
            // before the snapshot is touched.
            if (!TryParsePhase(parsed.Flags, out var phase, out var phaseError))
            {
                Error(canvas, "/run organizer", phaseError!, loc);
                return;
            }

            bool isFullPass = phase == OrganizePhase.GlobalNormalize;

            /* Decide the inputPositions source:
             *   - Snapshot for the same selection exists → reuse it (chained call).
             *   - No snapshot, intermediate phase → capture current pivots as the new snapshot.
             *   - No snapshot, phase=all → clear snapshot, no input positions. */
            Dictionary<Guid, PointF>? inputPositions;
            // Trace: phase=x on {A,B,C} with no snapshot stores the current pivots and uses them.
            // phase=barycenter on the same set matches and reuses them. phase=all then matches,
            // reuses them, and clears them after applying. phase=all with no match clears and
            // passes null.
            bool snapshotMatched = OrganizerSnapshotMatches(selection);

            if (snapshotMatched)
            {
                // This is the static dictionary itself, not a copy, so it must not be cleared
                // before Organize has read it.
                inputPositions = _organizerOriginalPivots;
            }
            else if (!isFullPass)
            {
                // Also replaces a snapshot taken for a different selection, which starts a new
                // chain from the current pivots.
                StoreOrganizerSnapshot(selection);
                inputPositions = _organizerOriginalPivots;
            }
            else
            {
                ClearOrganizerSnapshot();
                inputPositions = null;
            }

            var guids = selection.Select(s => s.InstanceGuid).ToList();
            var organizer = new LayeredBarycentricOrganizer();
            var result = organizer.Organize(guids, doc, string.Empty, phase, inputPositions);

            // Shown as an informational panel rather than an error; the snapshot state set above
            // is left as it is.
            if (result.Positions.Count == 0)
            {
                CommandUtilities.CreatePanelWithMessage(canvas,
                    "Organizer produced no positions (single-node selection, empty bounds, or all skipped).",
                    "/run organizer", loc, CommandName);
                return;
            }

            // Each returned position becomes one editComponent op that sets only Position; these
            // ops carry no OperationId.
            var ops = new List<EditOperation>(result.Positions.Count);
            foreach (var kvp in result.Positions)
            {
                ops.Add(new EditOperation
                {
                    Type = "editComponent",
                    InstanceGuid = kvp.Key.ToString(),
                    Properties = new ComponentProperties
                    {
                        Position = new PositionInfo { X = kvp.Value.X, Y = kvp.Value.Y },
                    },
                });
            }

            // Gives "organizer phase=barycenter" for intermediate runs and plain "organizer" for a
            // full pass.
            string verbLabel = isFullPass ? "organizer" : $"organizer phase={PhaseName(phase)}";
            await RunOperations(canvas, doc, ops, verbLabel, loc);

            // Cleared only after Organize and RunOperations have run, because inputPositions may
            // be this same dictionary. The next intermediate phase call then captures fresh
            // pivots.
            if (isFullPass)
                ClearOrganizerSnapshot();
        }

        /// <summary>
        /// Maps the phase flag to an OrganizePhase, accepting names, short aliases and the numbers
        /// 1 to 4. For example, " Barycenter " is trimmed and lowercased to "barycenter", giving
        /// BarycenterY.
        /// </summary>
        private static bool TryParsePhase(
            IDictionary<string, string> flags,
            out OrganizePhase phase,
            out string? error)
        {
            phase = OrganizePhase.GlobalNormalize; // default = full pipeline
            error = null;
            if (!flags.TryGetValue("phase", out var v) || string.IsNullOrWhiteSpace(v))
                return true;

            switch (v.Trim().ToLowerInvariant())
            {
                case "x":
                case "xassignment":
                case "1":
                    phase = OrganizePhase.XAssignment;
                    return true;
                case "barycenter":
                case "y":
                case "2":
                    phase = OrganizePhase.BarycenterY;
                    return true;
                case "overlap":
                case "3":
                    phase = OrganizePhase.OverlapResolution;
                    return true;
                case "all":
                case "normalize":
                case "full":
                case "4":
                    phase = OrganizePhase.GlobalNormalize;
                    return true;
                default:
                    // The message lists the main names; topological never reaches this switch
                    // because ExecuteOrganizer handles it first.
                    error = $"Unknown phase '{v}'. Use one of: x, barycenter, overlap, all.";
                    return false;
            }
        }

        /// <summary>
        /// The reverse of TryParsePhase's main names, used only for the result label;
        /// GlobalNormalize and any other value map to "all".
        /// </summary>
        private static string PhaseName(OrganizePhase p) => p switch
        {
            OrganizePhase.XAssignment => "x",
            OrganizePhase.BarycenterY => "barycenter",
            OrganizePhase.OverlapResolution => "overlap",
            _ => "all",
        };

        /// <summary>
        /// Replays operations JSON held in exactly one selected Panel.
        /// DefinitionEditor.ExecuteFromJson parses and runs the text, and the response is rendered
        /// like any other verb.
        /// </summary>
        private async Task ExecuteOps(GH_Canvas? canvas, string? args, PointF? loc)
        {
            var doc = canvas?.Document;
            if (doc == null)
            {
                Error(canvas, "/run ops", "No active document.", loc);
                return;
            }

            var selection = DocumentMapper.GetSelectedObjects(doc);
            // A null selection and an empty one both get the same "select a panel" message.
            if (selection == null || selection.Count == 0)
            {
                Error(canvas, "/run ops", "Select exactly one panel containing the operations JSON, then run `/run ops`.", loc);
                return;
            }
            if (selection.Count > 1)
            {
                Error(canvas, "/run ops", $"Select exactly one panel (currently {selection.Count} objects selected).", loc);
                return;
            }

            var selectedObject = selection[0];
            if (!ComponentMapper.IsPanel(selectedObject))
            {
                Error(canvas, "/run ops", "The selected component is not a panel. Place the operations JSON in a Panel component and select it.", loc);
                return;
            }

            // Reads the panel's user text through SourceMapper; text that is only whitespace
            // counts as empty.
            string userText = SourceMapper.GetPanelUserText(selectedObject);
            if (string.IsNullOrWhiteSpace(userText))
            {
                Error(canvas, "/run ops", "The selected panel is empty. Paste the operations JSON into it first.", loc);
                return;
            }

            var editor = new DefinitionEditor();
            DefinitionEditResponse response;
            try
            {
                // Failures that the editor returns in its response are shown by RenderResponse;
                // only exceptions thrown from the call take the catch path.
                response = editor.ExecuteFromJson(userText, doc);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CLASS_NAME, ex, "DefinitionEditor.ExecuteFromJson threw for /run ops");
                Error(canvas, "/run ops", $"DefinitionEditor threw {ex.GetType().Name}:\n{ex.Message}", loc);
                return;
            }

            RenderResponse(canvas, response, "ops", loc);
            // Keeps the method async so it matches the other handlers; all the work above is
            // synchronous.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Sends a list of ops to DefinitionEditor as a single request with default EditOptions and
        /// renders the response. It runs synchronously and returns a completed task. An editor
        /// exception is logged and shown in a panel instead of propagating, so ExecuteAsync still
        /// ends the session as completed.
        /// </summary>
        private Task RunOperations(GH_Canvas? canvas, GH_Document document,
                                   List<EditOperation> ops, string verbLabel, PointF? loc)
        {
            var request = new DefinitionEditRequest
            {
                Operations = ops,
                Options = new EditOptions()
            };

            DefinitionEditResponse response;
            try
            {
                // A new DefinitionEditor per call, so no editor instance is shared between /run
                // invocations.
                response = new DefinitionEditor().Execute(request, document);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CLASS_NAME, ex, $"DefinitionEditor.Execute threw for /run {verbLabel}");
                Error(canvas, "/run " + verbLabel, $"DefinitionEditor threw {ex.GetType().Name}:\n{ex.Message}", loc);
                return Task.CompletedTask;
            }

            RenderResponse(canvas, response, verbLabel, loc);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Formats an edit response into one panel: a headline with success counts, then Created,
        /// Details and Errors sections, each left out when empty. Example headline: "remove: 2/3
        /// succeeded, 1 failed".
        /// </summary>
        private void RenderResponse(GH_Canvas? canvas, DefinitionEditResponse response,
                                    string verbLabel, PointF? loc)
        {
            var sb = new StringBuilder();
            // The failed count is appended only when it is nonzero, so a fully successful run
            // shows just "n/n succeeded".
            string headline = $"{verbLabel}: {response.SuccessfulOperations}/{response.TotalOperations} succeeded";
            if (response.FailedOperations > 0)
                headline += $", {response.FailedOperations} failed";
            sb.AppendLine(headline);

            // A successful result with a created GUID is listed only under Created, even if it
            // also carries a message. Details lists successful results that have no GUID but do
            // have a message.
            var created = response.Results?
                .Where(r => r != null && r.Success && !string.IsNullOrEmpty(r.CreatedInstanceGuid))
                .ToList();
            if (created != null && created.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Created:");
                foreach (var r in created)
                    sb.AppendLine($"  {r.Type}: {r.CreatedInstanceGuid}");
            }

            var detailsOnly = response.Results?
                .Where(r => r != null && r.Success && string.IsNullOrEmpty(r.CreatedInstanceGuid)
                            && !string.IsNullOrEmpty(r.Message))
                .ToList();
            if (detailsOnly != null && detailsOnly.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Details:");
                foreach (var r in detailsOnly)
                    sb.AppendLine($"  [{r.Type}] {r.Message}");
            }

            // Failed results list their type, error code and message. Null entries in Results are
            // skipped in every section, and a null Results list leaves only the headline.
            var errors = response.Results?.Where(r => r != null && !r.Success).ToList();
            if (errors != null && errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Errors:");
                foreach (var r in errors)
                    sb.AppendLine($"  [{r.Type}] {r.ErrorCode}: {r.ErrorMessage}");
            }

            CommandUtilities.CreatePanelWithMessage(canvas, sb.ToString().TrimEnd(),
                "/run " + verbLabel, loc, CommandName);
        }

        // ---------- Helpers ----------

        private static bool TryGetBool(IDictionary<string, string> flags, string key, out bool value)
        {
            // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
            // whitespace, but not "1" or "yes". A missing or unparsable value returns false, so
            // callers treat it like an absent flag.
            value = false;
            if (!flags.TryGetValue(key, out var raw)) return false;
            return bool.TryParse(raw, out value);
        }

        private static bool TryGetInt(IDictionary<string, string> flags, string key, out int value)
        {
            // Invariant culture with NumberStyles.Integer: "-3" parses, while "1,000" and "2.0" do
            // not.
            value = 0;
            if (!flags.TryGetValue(key, out var raw)) return false;
            return int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetDecimal(IDictionary<string, string> flags, string key, out decimal value)
        {
            // NumberStyles.Number allows a sign, a decimal point and thousands separators under
            // invariant culture, so "1,000.5" gives 1000.5; exponents such as "1e3" are rejected.
            value = 0m;
            if (!flags.TryGetValue(key, out var raw)) return false;
            return decimal.TryParse(raw, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetDouble(IDictionary<string, string> flags, string key, out double value)
        {
            // NumberStyles.Float allows exponents, so "1e3" gives 1000, but rejects thousands
            // separators.
            value = 0.0;
            if (!flags.TryGetValue(key, out var raw)) return false;
            return double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Parses a hex colour string (#RRGGBB or #RRGGBBAA) into a ColorInfo.
        /// Returns false if the string is not a valid hex colour.
        /// </summary>
        private static bool TryParseColor(string? s, out ColorInfo? color)
        {
            // Strips one leading '#' and then needs exactly 6 or 8 hex digits. Example: "#FF8800"
            // gives R 255, G 136, B 0 and A 255. A short form such as "#F80" fails both length
            // checks.
            color = null;
            if (string.IsNullOrWhiteSpace(s)) return false;

            string hex = s.Trim();
            if (hex.StartsWith("#", System.StringComparison.Ordinal))
                hex = hex.Substring(1);

            // a starts at 255, but the 6-digit branch sets A to 255 explicitly, and only the
            // 8-digit branch reads a parsed alpha.
            int r, g, b, a = 255;
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            /* Try #RRGGBB first, then #RRGGBBAA */
            if (hex.Length == 6
                && int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, inv, out r)
                && int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, inv, out g)
                && int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, inv, out b))
            {
                color = new ColorInfo { R = r, G = g, B = b, A = 255 };
                return true;
            }

            // Eight digits add alpha as the last pair; for example, "FF880080" gives A 128.
            if (hex.Length == 8
                && int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, inv, out r)
                && int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, inv, out g)
                && int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, inv, out b)
                && int.TryParse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber, inv, out a))
            {
                color = new ColorInfo { R = r, G = g, B = b, A = a };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Extracts a colour from the unified /run add / /run set flag dictionary.
        /// Supports `colour=#RRGGBB[AA]` or `r=,g=,b=[,a=]`.
        /// </summary>
        private static ColorInfo? ExtractColorFromFlags(IDictionary<string, string> flags)
        {
            // colour takes precedence over color when both are present. If the hex does not parse,
            // the method falls through to the r, g and b channels instead of returning null.
            if (flags.TryGetValue("colour", out var hex) || flags.TryGetValue("color", out hex))
            {
                if (TryParseColor(hex, out var parsed) && parsed != null)
                    return parsed;
            }

            // At least one of r, g or b must be present; a lone a= is not enough to build a
            // colour.
            bool anyPartial = flags.ContainsKey("r") || flags.ContainsKey("g") || flags.ContainsKey("b");
            if (!anyPartial) return null;

            // Alpha defaults to 255. Channels that are absent or fail integer parsing keep
            // ColorInfo's own defaults. Values are not range-checked here, so "r=300" is passed on
            // as 300.
            var result = new ColorInfo { A = 255 };
            if (TryGetInt(flags, "r", out var rr)) result.R = rr;
            if (TryGetInt(flags, "g", out var gg)) result.G = gg;
            if (TryGetInt(flags, "b", out var bb)) result.B = bb;
            if (TryGetInt(flags, "a", out var aa)) result.A = aa;
            return result;
        }

        /// <summary>
        /// Logs every user-facing error as a warning before showing it; the title serves both as
        /// the log detail and as the panel heading.
        /// </summary>
        private void Error(GH_Canvas? canvas, string title, string message, PointF? loc)
        {
            DevelopmentLogger.LogWarning(CLASS_NAME, title, message);
            CommandUtilities.CreatePanelWithMessage(canvas, message, title, loc, CommandName);
        }
    }
}
