/*
 * Handles "/run ui" by splitting off the first word as a subcommand and driving the active
 * ChatWindowForm into demo states built only from local sample data: a long prompt, fake file
 * chips, one of each message type, a clarification form, or a resized window. ExecuteAsync first
 * requires the active chat output to be a ChatWindowForm, and if it isn't, it explains this in a
 * canvas panel instead. Help and error text goes to canvas panels, while the demos write into the
 * form, and every demo path reports success through OnCommandComplete(true, null). DemoAll chains
 * four demos in a fixed order and ends with the resize, so the window is left wide.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Eto.Drawing;
using Grasshopper.GUI.Canvas;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.UI;
using InlineChat.Logging;
using PointF = System.Drawing.PointF;
using PluginInfo = GH_Plugin.InlineChat.ChatWindow.PluginInfo;

namespace GH_Plugin.InlineChat.Commands.Run
{
    /// <summary>
    /// /run ui &lt;subcommand&gt; — dev-only demo command that drives the LIVE chat window into
    /// extreme states so they can be inspected visually. Unlike the other /run subcommands
    /// (which call the backend), this runs entirely against the in-process chat form: no
    /// network calls, no canvas changes. It mutates only chat transcript / UI state.
    ///
    /// Subcommands: prompt, resize, files, messages, all, help.
    /// </summary>
    internal static class UiDemoCommandHandler
    {
        private const string CLASS_NAME = "UiDemoCommandHandler";
        /// <summary>
        /// Passed as currentCommand whenever this handler creates a canvas panel.
        /// </summary>
        private const string OWNER_COMMAND = "run";

        // Defaults / caps for the demo knobs.
        private const int DefaultPromptChars = 4000;
        /// <summary>
        /// Chip count used when "/run ui files" has no number or an unparseable one.
        /// </summary>
        private const int DefaultFileCount = 12;
        /// <summary>
        /// Upper clamp for a requested chip count, so "files 999" builds 200 chips.
        /// </summary>
        private const int MaxFileCount = 200;

        /// <summary>
        /// The subcommand is matched lowercased and the remainder is trimmed before it reaches the
        /// demo methods.
        /// </summary>
        public static async Task ExecuteAsync(GH_Canvas canvas, string args, PointF? loc)
        {
            SplitFirstToken(args, out var sub, out var rest);

            // All subcommands need the chat form as the active output window.
            var form = CommandUtilities.ActiveChatOutput as ChatWindowForm;
            // This check runs before the switch, so even help needs an open chat window.
            if (form == null)
            {
                EmitText(canvas, loc, "/run ui demos drive the live chat window, but no chat window is the active output right now. Open the Ant chat window and re-run the command.");
                return;
            }

            // For "Files 30" the subcommand is "files" and rest is "30". Empty args give "" and
            // show help.
            switch (sub)
            {
                case "help":
                case "--help":
                case "-h":
                case "":
                    ShowUiHelp(canvas, loc);
                    break;

                case "prompt":
                    DemoPrompt(form, rest);
                    break;

                case "resize":
                    DemoResize(form, rest);
                    break;

                case "files":
                    DemoFiles(form, rest);
                    break;

                case "messages":
                    DemoMessages(form);
                    break;

                case "all":
                    // The only awaited demo, but DemoAll runs its steps synchronously and awaits
                    // an already finished task.
                    await DemoAll(form);
                    break;

                default:
                    EmitText(canvas, loc, $"Unknown /run ui subcommand: '{sub}'.\nType `/run ui help` for usage.");
                    break;
            }

            await Task.CompletedTask;
        }

        // ------------------------------------------------------------------
        // Subcommands
        // ------------------------------------------------------------------

        /// <summary>
        /// Injects a very long prompt into the chat input box and submits it as a user
        /// message, so both the input box (auto-grow cap + internal scroll) and the sent
        /// user bubble (word-wrap + capped render) are exercised.
        /// Usage: /run ui prompt [charCount]   (default ~4000)
        /// </summary>
        private static void DemoPrompt(ChatWindowForm form, string rest)
        {
            // Clamped and defaulted: "abc" or no argument gives 4000, "0" gives 1, and "500000"
            // gives 100000.
            var targetChars = ParsePositiveInt(rest, DefaultPromptChars, min: 1, max: 100_000);
            var hugePrompt = BuildHugePrompt(targetChars);

            // Drop it into the input box (so the auto-grow + inner scroll can be seen),
            // then submit it; the same text also lands as a sent user message.
            form.DemoSetInputText(hugePrompt);
            // The same text is added as a user bubble directly, without going through a send path.
            form.AddMessage(new ChatMessage(MessageRole.User, hugePrompt));
            // Reports success to the form, as each demo here does when it finishes.
            form.OnCommandComplete(true, null);

            DevelopmentLogger.LogInfo(CLASS_NAME, $"/run ui prompt: injected {hugePrompt.Length} chars");
        }

        /// <summary>
        /// Appends whole paragraphs until the length reaches targetChars, so the result always
        /// overshoots by up to one paragraph plus the three trailing lines. A target of 1 still
        /// produces one full paragraph.
        /// </summary>
        private static string BuildHugePrompt(int targetChars)
        {
            // Lots of words + a few forced line breaks so we exercise both horizontal
            // wrapping and vertical scrolling in the input box.
            var sb = new StringBuilder(targetChars + 256);
            var paragraph = 1;
            while (sb.Length < targetChars)
            {
                sb.Append("Paragraph ").Append(paragraph++).Append(": ");
                sb.Append("This is a deliberately oversized prompt used to inspect how the chat input box and ");
                sb.Append("the rendered user message bubble handle very long content — word wrapping, ");
                sb.Append("auto-grow up to the height cap, and inner scrolling. ");
                sb.Append("This is a deliberately oversized prompt used to inspect how the chat input box and ");
                sb.Append("the rendered user message bubble handle very long content — word wrapping, ");
                sb.Append("auto-grow up to the height cap, and inner scrolling. ");
                sb.Append("\n\n");
            }
            sb.Append("- A bullet line to mix in some structure.\n");
            sb.Append("- Another bullet line so wrapping is exercised on short lines too.\n");
            sb.Append("End of huge prompt.");
            return sb.ToString();
        }

        /// <summary>
        /// Flips the window between demo sizes. Unlike the other subcommands this leaves
        /// the window resized, so you can interact with it at the extreme size.
        /// Usage: /run ui resize wide|narrow|default
        /// </summary>
        private static void DemoResize(ChatWindowForm form, string rest)
        {
            // Null is accepted here because DemoAll passes a fixed value and other callers may
            // pass nothing.
            var size = (rest ?? "").Trim().ToLowerInvariant();
            string demoSize;
            string label;
            switch (size)
            {
                case "wide":
                case "widen":
                case "max":
                    demoSize = "wide";
                    label = "widened to the maximum size";
                    break;
                case "min":
                case "narrow":
                    demoSize = "narrow";
                    label = "narrowed to the minimum size";
                    break;
                case "reset":
                case "default":
                case "":
                    demoSize = "default";
                    label = "set to the default size";
                    break;
                // An unknown size leaves the window untouched and still reports success after
                // posting the usage hint.
                default:
                    form.AddMessage(new ChatMessage(MessageRole.System,
                        "Resize demo: unknown size. Use `/run ui resize wide|narrow|default`."));
                    form.OnCommandComplete(true, null);
                    return;
            }

            // The notice is posted before the resize, so it appears in the transcript at the old
            // size.
            form.AddMessage(new ChatMessage(MessageRole.System, $"Resize demo: window {label} (stays here)."));
            form.DemoResizeWindow(demoSize);
            form.OnCommandComplete(true, null);

            DevelopmentLogger.LogInfo(CLASS_NAME, $"/run ui resize: {demoSize}");
        }

        /// <summary>
        /// Populates the pending-file chip row with N fake chips cycling through all
        /// states: uploading, uploaded, error, and "in context".
        /// Usage: /run ui files [N]   (default 12, max 200)
        /// </summary>
        private static void DemoFiles(ChatWindowForm form, string rest)
        {
            // Clamped to 1..200, so "files 0" builds one chip and a missing count builds 12.
            var count = ParsePositiveInt(rest, DefaultFileCount, min: 1, max: MaxFileCount);
            var files = BuildFakeFiles(count);
            form.DemoSetFileChips(files);
            form.OnCommandComplete(true, null);

            DevelopmentLogger.LogInfo(CLASS_NAME, $"/run ui files: populated {count} fake chips");
        }

        /// <summary>
        /// Cycles the extension list every 8 files and the chip state every 4, so the two patterns
        /// shift against each other.
        /// </summary>
        private static List<AttachedFileInfo> BuildFakeFiles(int count)
        {
            var exts = new[] { "txt", "csv", "json", "png", "ghx", "py", "cs", "md" };
            var list = new List<AttachedFileInfo>(count);
            for (var i = 0; i < count; i++)
            {
                // For i=9 this picks exts[1], giving "demo-file-010.csv" of 10 240 bytes, and
                // since 9 % 4 is 1 the chip shows as uploaded with id "fake-10".
                var ext = exts[i % exts.Length];
                // Sizes run from 1 KB to 50 KB and repeat every 50 files.
                var file = new AttachedFileInfo
                {
                    FileName = $"demo-file-{i + 1:D3}.{ext}",
                    SizeBytes = 1024L * ((i % 50) + 1),
                };
                // Cycle states 0..3.
                switch (i % 4)
                {
                    case 0: // uploading — spinner
                        file.IsUploading = true;
                        break;
                    case 1: // uploaded — awaiting refresh
                        file.IsUploaded = true;
                        file.FileId = $"fake-{i + 1}";
                        break;
                    case 2: // error — X + red dot
                        file.ErrorMessage = "Upload rejected (demo).";
                        break;
                    default: // uploaded + in context — check + green dot
                        file.IsUploaded = true;
                        file.IsInContext = true;
                        file.FileId = $"fake-{i + 1}";
                        break;
                }
                // States are set on separate flags, so only the last case combines IsUploaded and
                // IsInContext.
                list.Add(file);
            }
            return list;
        }

        /// <summary>
        /// Renders one of every message type, with markdown content, long code blocks,
        /// file-attachment badges, plugin badges, and an interactive clarification question form.
        /// Usage: /run ui messages
        /// </summary>
        private static void DemoMessages(ChatWindowForm form)
        {
            // User message — plain text
            form.AddMessage(new ChatMessage(MessageRole.User,
                "Here's a plain user message. Whitespace and    spacing are preserved verbatim."));

            // Assistant message — markdown with bold / italic / inline code
            form.AddMessage(new ChatMessage(MessageRole.Assistant,
                "## Assistant markdown sample\n\n" +
                "Here's an assistant reply demonstrating **bold**, *italic*, and `inline code`.\n\n" +
                "### A list\n" +
                "- First item\n" +
                "- Second item with `code`\n" +
                "- Third item\n\n" +
                "1. Ordered one\n" +
                "2. Ordered two\n",
                ChatMode.Ask));

            // Assistant message — long code block
            form.AddMessage(new ChatMessage(MessageRole.Assistant,
                "Here's a long fenced code block — long enough to exercise the code block's internal scrolling:\n\n" +
                "```csharp\n" + BuildLongCodeSample() + "\n```",
                ChatMode.Build));

            // Assistant message — JSON code block
            form.AddMessage(new ChatMessage(MessageRole.Assistant,
                "And here's an example JSON file:\n\n" +
                "```json\n" + BuildJsonSample() + "\n```",
                ChatMode.Build));

            // System message — context notice style
            form.AddMessage(new ChatMessage(MessageRole.System,
                "This is a system message — used for context notices and status."));

            // Error message
            form.AddMessage(new ChatMessage(MessageRole.Error,
                "This is an error message — shown when something fails."));

            // User message with file attachments (badges shown below the bubble)
            form.AddMessage(new ChatMessage(MessageRole.User,
                "This user message carries file attachments (badges below).")
            {
                Attachments = new List<AttachedFileInfo>
                {
                    new AttachedFileInfo { FileName = "reference.png", FileId = "demo-att-1", IsUploaded = true },
                    new AttachedFileInfo { FileName = "data.csv",      FileId = "demo-att-2", IsUploaded = true },
                }
            });

            // User message with plugin badges (named/colored) — offline-friendly synthetic plugins
            form.AddMessage(new ChatMessage(MessageRole.User,
                "This user message was scoped to third-party plugins (badges below).")
            {
                SelectedPlugins = BuildFakePlugins()
            });

            // Interactive clarification question form, rendered live without any backend
            // call. Submit/Skip land as ordinary chat replies.
            form.ShowClarificationQuestions(
                BuildSampleClarification(),
                "Demo clarification — exercising the interactive question form.",
                onSubmit: answers =>
                {
                    // A null answer list is reported as zero answers.
                    var count = answers?.Count ?? 0;
                    form.AddMessage(new ChatMessage(MessageRole.System,
                        $"Clarification demo: received {count} answer(s). (No backend call — this is a demo.)"));
                    // Each callback reports completion again once the user acts on the form.
                    form.OnCommandComplete(true, null);
                },
                onSkip: () =>
                {
                    form.AddMessage(new ChatMessage(MessageRole.System,
                        "Clarification demo: skipped. (No backend call — this is a demo.)"));
                    form.OnCommandComplete(true, null);
                },
                document: null);

            // Reached as soon as the form is shown, before any answer, so a later Submit or Skip
            // produces a second completion call.
            form.OnCommandComplete(true, null);

            DevelopmentLogger.LogInfo(CLASS_NAME, "/run ui messages: rendered sample message set");
        }

        private static string BuildLongCodeSample()
        {
            // Verbatim string, so each doubled quote becomes a single quote in the rendered code
            // block.
            return
@"using System;
using System.Collections.Generic;
using System.Linq;

namespace Demo
{
    // A deliberately long C# sample so the code block has to scroll internally.
    public class GridGenerator
    {
        private readonly int _columns;
        private readonly int _rows;
        private readonly double _spacing;

        public GridGenerator(int columns, int rows, double spacing)
        {
            if (columns <= 0) throw new ArgumentOutOfRangeException(nameof(columns));
            if (rows <= 0) throw new ArgumentOutOfRangeException(nameof(rows));
            _columns = columns;
            _rows = rows;
            _spacing = spacing;
        }

        public IEnumerable<(double X, double Y)> GeneratePoints()
        {
            for (int c = 0; c < _columns; c++)
            {
                for (int r = 0; r < _rows; r++)
                {
                    yield return (c * _spacing, r * _spacing);
                }
            }
        }

        public (double X, double Y) Center()
        {
            var pts = GeneratePoints().ToList();
            var cx = pts.Average(p => p.X);
            var cy = pts.Average(p => p.Y);
            return (cx, cy);
        }

        public double Diagonal()
        {
            var w = (_columns - 1) * _spacing;
            var h = (_rows - 1) * _spacing;
            return Math.Sqrt(w * w + h * h);
        }

        public static void Main()
        {
            var grid = new GridGenerator(10, 8, 2.5);
            foreach (var (x, y) in grid.GeneratePoints())
            {
                Console.WriteLine($""Point at ({x:F2}, {y:F2})"");
            }
            var center = grid.Center();
            Console.WriteLine($""Center: ({center.X:F2}, {center.Y:F2})"");
            Console.WriteLine($""Diagonal: {grid.Diagonal():F2}"");
        }
    }
}";
        }

        private static string BuildJsonSample()
        {
            // Same verbatim quoting as the code sample, and the nesting gives the JSON block
            // several indentation levels to render.
            return
@"{
  ""name"": ""grid-definition"",
  ""version"": 3,
  ""settings"": {
    ""columns"": 10,
    ""rows"": 8,
    ""spacing"": 2.5,
    ""units"": ""millimeters""
  },
  ""components"": [
    { ""id"": ""slider-1"", ""type"": ""NumberSlider"", ""value"": 10, ""min"": 1, ""max"": 50 },
    { ""id"": ""slider-2"", ""type"": ""NumberSlider"", ""value"": 8,  ""min"": 1, ""max"": 50 },
    { ""id"": ""grid-1"",   ""type"": ""SquareGrid"",   ""inputs"": [""slider-1"", ""slider-2""] }
  ],
  ""connections"": [
    { ""from"": ""slider-1"", ""to"": ""grid-1.X"" },
    { ""from"": ""slider-2"", ""to"": ""grid-1.Y"" }
  ],
  ""metadata"": {
    ""author"": ""demo"",
    ""tags"": [""grid"", ""points"", ""example""],
    ""nested"": { ""a"": { ""b"": { ""c"": ""deeply nested value"" } } }
  }
}";
        }

        // Synthetic plugins for the plugin-badge demo.
        private static List<PluginInfo> BuildFakePlugins()
        {
            // Color here is Eto.Drawing.Color, because only PointF is aliased to System.Drawing.
            return new List<PluginInfo>
            {
                new PluginInfo { Id = "ladybug", DisplayName = "Ladybug", Description = "Environmental analysis", DotColor = Color.FromArgb(0xF2, 0xC0, 0x3D, 0xFF) },
                new PluginInfo { Id = "kangaroo", DisplayName = "Kangaroo", Description = "Physics / form-finding", DotColor = Color.FromArgb(0x5B, 0x9B, 0xD5, 0xFF) },
            };
        }

        /// <summary>
        /// Covers three question types: a choice with three options, a yes_no with no options, and
        /// an optional text field. The first two leave Required at whatever ClarificationQuestion
        /// defaults to.
        /// </summary>
        private static List<ClarificationQuestion> BuildSampleClarification()
        {
            return new List<ClarificationQuestion>
            {
                new ClarificationQuestion
                {
                    // These ids are the keys under which answers come back to the onSubmit
                    // callback.
                    Id = "q-choice",
                    Text = "Which layout do you want?",
                    Type = "choice",
                    Options = new List<ClarificationOption>
                    {
                        new ClarificationOption { Value = "grid", Label = "Grid", Description = "Rectangular grid layout" },
                        new ClarificationOption { Value = "radial", Label = "Radial", Description = "Points around a circle" },
                        new ClarificationOption { Value = "random", Label = "Random", Description = "Scattered points" },
                    },
                },
                new ClarificationQuestion
                {
                    Id = "q-yesno",
                    Text = "Should the result be grouped on the canvas?",
                    Type = "yes_no",
                },
                new ClarificationQuestion
                {
                    Id = "q-text",
                    Text = "Any extra notes for the build?",
                    Type = "text",
                    Required = false,
                },
            };
        }

        /// <summary>
        /// Runs the message, file, prompt and resize demos together for a one-shot visual check.
        /// Usage: /run ui all
        /// </summary>
        private static async Task DemoAll(ChatWindowForm form)
        {
            // Each demo reports completion on its own, so OnCommandComplete fires several times in
            // one run. The resize comes last so the window stays wide for inspection.
            DemoMessages(form);
            // Null rest falls back to the defaults: 12 chips and a prompt of about 4000
            // characters.
            DemoFiles(form, rest: null);
            DemoPrompt(form, rest: null);
            DemoResize(form, "wide");
            await Task.CompletedTask;
        }

        private static void ShowUiHelp(GH_Canvas canvas, PointF? loc)
        {
            // Help appears as a canvas panel titled "Run UI", not in the chat transcript.
            CommandUtilities.CreatePanelWithMessage(
                canvas,
                "Dev UI demos — drive the live chat window into extreme states for visual inspection.\r\n" +
                "No backend calls, no canvas changes.\r\n" +
                "\r\n" +
                "  /run ui prompt [N]          Inject a huge prompt (~N chars, default 4000) into the\r\n" +
                "                              input box and render it as a sent user bubble.\r\n" +
                "  /run ui resize wide|narrow|default\r\n" +
                "                              Resize the window to that extreme and leave it there\r\n" +
                "                              (wide = max, narrow = min, default = reset).\r\n" +
                "  /run ui files [N]           Populate N fake file chips (default 12, max 200) across\r\n" +
                "                              all chip states (uploading / uploaded / error / in-context).\r\n" +
                "  /run ui messages            Render one of every message type: user, assistant\r\n" +
                "                              (markdown), a long code block, a JSON block, system, error,\r\n" +
                "                              file badges, plugin badges, and a live clarification form.\r\n" +
                "  /run ui all                 Run messages -> files -> prompt -> resize in sequence.\r\n" +
                "  /run ui help                Show this help.",
                "Run UI",
                loc,
                currentCommand: OWNER_COMMAND);
        }

        // ------------------------------------------------------------------
        // Shared helpers
        // ------------------------------------------------------------------

        private static void EmitText(GH_Canvas canvas, PointF? loc, string message)
        {
            // Logged as well as shown, so failures can be traced even after the panel is gone.
            DevelopmentLogger.LogInfo(CLASS_NAME, message);
            CommandUtilities.CreatePanelWithMessage(canvas, message, "Run UI", loc, currentCommand: OWNER_COMMAND);
        }

        /// <summary>
        /// Lowercases the first word and trims the rest: "  Prompt   2000 " gives first "prompt"
        /// and rest "2000". Null or whitespace input leaves both empty.
        /// </summary>
        private static void SplitFirstToken(string input, out string first, out string rest)
        {
            first = string.Empty;
            rest = string.Empty;
            if (string.IsNullOrWhiteSpace(input)) return;

            var trimmed = input.TrimStart();
            var ws = -1;
            for (var i = 0; i < trimmed.Length; i++)
            {
                if (char.IsWhiteSpace(trimmed[i])) { ws = i; break; }
            }
            if (ws < 0)
            {
                first = trimmed.ToLowerInvariant();
                return;
            }
            first = trimmed.Substring(0, ws).ToLowerInvariant();
            // Skips the single separator found above, and Trim then removes any further spaces
            // between the two parts.
            rest = trimmed.Substring(ws + 1).Trim();
        }

        /// <summary>
        /// Parses an optional integer argument, clamped to [min,max]; falls back when
        /// missing/unparseable.
        /// </summary>
        private static int ParsePositiveInt(string text, int fallback, int min, int max)
        {
            // Surrounding whitespace is ignored. "-5" with min 1 returns 1, while text that isn't
            // an int, including values beyond the int range, returns the fallback.
            if (!string.IsNullOrWhiteSpace(text) && int.TryParse(text.Trim(), out var n))
            {
                if (n < min) return min;
                if (n > max) return max;
                return n;
            }
            return fallback;
        }
    }
}
