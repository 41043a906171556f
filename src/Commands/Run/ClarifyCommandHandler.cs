/*
 * Runs a simulated clarification round for the frontend: it reads a JSON question set from the
 * clipboard or a file, validates it into UI question objects, shows them, waits for the user, and
 * then renders the resulting answers dictionary as JSON in a canvas panel. ExecuteAsync drives the
 * steps in order. Flag, read, parse and validation failures stop the run at the first problem and
 * go through EmitError, which logs a warning and opens a panel. The clipboard read and the
 * standalone dialog both run on the Eto UI thread through Application.Instance.Invoke. A
 * TaskCompletionSource turns the callback-based UI into the Task that ExecuteAsync awaits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Eto.Forms;
using Grasshopper.GUI.Canvas;
using InlineChat.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using GH_Plugin.InlineChat.Commands.Utilities;
using GH_Plugin.InlineChat.UI;
using InlineChatUiClarificationAnswer = global::GH_Plugin.InlineChat.UI.ClarificationAnswer;
using InlineChatUiClarificationDialog = global::GH_Plugin.InlineChat.UI.ClarificationDialog;
using InlineChatUiClarificationOption = global::GH_Plugin.InlineChat.UI.ClarificationOption;
using InlineChatUiClarificationQuestion = global::GH_Plugin.InlineChat.UI.ClarificationQuestion;

namespace GH_Plugin.InlineChat.Commands.Run
{
    /// <summary>
    /// /run clarify &lt;--clipboard | --file &lt;path&gt;&gt;
    ///
    /// SIMULATED command. The LLM's `request_user_clarification` tool-use
    /// mechanism lives only in the backend, so this command only exercises the
    /// frontend's side of the flow.
    ///
    /// What this command demonstrates:
    ///   1. JSON-shaped payloads loaded from the OS clipboard or a file.
    ///   2. The frontend's side of the clarification flow (inline chat questions
    ///      or a standalone ClarificationDialog).
    ///   3. The exact `ClarificationAnswer` shape that would be sent to the
    ///      backend's resume endpoints.
    ///
    /// Flow:
    ///   read JSON → validate → clarification UI → Submit /
    ///       Skip → payload panel rendered.
    ///
    /// See docs/run/CLARIFY.md for the input schema and copy-paste examples.
    /// </summary>
    internal static class ClarifyCommandHandler
    {
        /// <summary>
        /// Source name passed to every DevelopmentLogger call in this class.
        /// </summary>
        private const string CLASS_NAME = "ClarifyCommandHandler";
        /// <summary>
        /// Owning command name that CreatePanelWithMessage receives for every panel this handler
        /// creates, whether it reports an error or a result.
        /// </summary>
        private const string OWNER_COMMAND = "run";
        /// <summary>
        /// Title for error panels and submitted-result panels, and the method label in EmitError's
        /// log line; skipped results use their own title instead.
        /// </summary>
        private const string TITLE = "/run clarify";

        /// <summary>
        /// Outcome of one clarification round. Each place that builds one sets Answers to a
        /// non-null dictionary, and Skipped is true for both Skip and dialog Cancel.
        /// </summary>
        private sealed class ClarifyResult
        {
            public Dictionary<string, InlineChatUiClarificationAnswer> Answers { get; set; }
            public bool Skipped { get; set; }
        }

        /// <summary>
        /// Case-insensitive, so "Choice" or "YES_NO" pass validation; TryBuildQuestions then
        /// lowercases the accepted value before storing it.
        /// </summary>
        private static readonly HashSet<string> ValidTypes = new HashSet<string>(
            new[] { "choice", "yes_no", "text", "component_selection" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shapes the rendered payload: property names become camelCase, null members such as an
        /// unanswered field are written as explicit nulls rather than dropped, and the output is
        /// indented for reading in the panel.
        /// </summary>
        private static readonly JsonSerializerSettings PayloadSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// Each early return leaves an error panel behind, so the user always sees why the command
        /// stopped. Exceptions raised while showing the clarification UI are not caught here; they
        /// surface from the await.
        /// </summary>
        public static async System.Threading.Tasks.Task ExecuteAsync(
            GH_Canvas canvas, string args, System.Drawing.PointF? loc, CommandContext context)
        {
            // Fails on unknown tokens, on a missing or duplicate source, or when args is empty; in
            // that last case the error is the usage text.
            if (!TryParseFlags(args, out string source, out string sourceValue, out string error))
            {
                EmitError(canvas, error, loc);
                return;
            }

            string rawJson;
            try
            {
                // LoadSource reports a missing file or a clipboard failure by throwing; the
                // message is prefixed with the source name, e.g. "Failed to read JSON from file:
                // File not found: x.json".
                rawJson = LoadSource(source, sourceValue);
            }
            catch (Exception ex)
            {
                EmitError(canvas, "Failed to read JSON from " + source + ": " + ex.Message, loc);
                return;
            }

            // Whitespace-only content counts as empty. The clipboard case gets a hint pointing at
            // the examples, because LoadSource turns a null clipboard text into an empty string.
            if (string.IsNullOrWhiteSpace(rawJson))
            {
                EmitError(canvas,
                    string.Equals(source, "clipboard", StringComparison.Ordinal)
                        ? "Clipboard is empty. Copy a JSON example from docs/run/CLARIFY.md and try again."
                        : "Source file is empty.",
                    loc);
                return;
            }

            ClarifyInputModel model;
            try
            {
                // Malformed JSON throws JsonException; a literal null document yields a null
                // model, which the next check catches.
                model = JsonConvert.DeserializeObject<ClarifyInputModel>(rawJson);
            }
            catch (JsonException jex)
            {
                EmitError(canvas, "Invalid JSON: " + jex.Message, loc);
                return;
            }

            // Rejects a null model, a missing "questions" key and an empty array with the same
            // message.
            if (model == null || model.Questions == null || model.Questions.Count == 0)
            {
                EmitError(canvas,
                    "JSON must have a non-empty 'questions' array.\nSee docs/run/CLARIFY.md for the input schema.",
                    loc);
                return;
            }

            // Validation stops at the first bad question, so only one error is reported per run.
            if (!TryBuildQuestions(model.Questions, out var questions, out var buildError))
            {
                EmitError(canvas, buildError, loc);
                return;
            }

            DevelopmentLogger.LogInfo(CLASS_NAME, nameof(ExecuteAsync),
                $"Showing simulated clarification with {questions.Count} question(s) " +
                $"(source={source}, chatOutput={(context?.ChatOutput != null ? "yes" : "no")}).");

            // Completes only when the user submits, skips or cancels; nothing here imposes a
            // timeout.
            var resolved = await ShowClarificationAndAwait(canvas, questions, model.Context, context);

            // Rendered for both outcomes; a skip produces an empty answers object.
            RenderPayloadPanel(canvas, questions, resolved.Answers, resolved.Skipped, loc);
        }

        /// <summary>
        /// Every token must be a flag, and exactly one of --clipboard or --file must appear. For
        /// example `--file "my dir/a.json"` tokenizes to ["--file", "my dir/a.json"], giving source
        /// "file" and sourceValue "my dir/a.json". Flag names are case-insensitive, so
        /// "--CLIPBOARD" is accepted.
        /// </summary>
        private static bool TryParseFlags(string args, out string source, out string sourceValue, out string error)
        {
            source = null;
            sourceValue = null;
            error = null;

            var tokens = Tokenize(args);
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i];
                // A bare "--" fails IsFlag, so it is reported here as an unexpected token rather
                // than as an unknown flag.
                if (!IsFlag(token))
                {
                    error = "Unexpected token '" + token + "'. " + UsageBlock();
                    return false;
                }

                // Strips the leading "--" and lowercases the rest to pick the case.
                switch (token.Substring(2).ToLowerInvariant())
                {
                    case "clipboard":
                        if (source != null)
                        {
                            error = "Specify only one of --clipboard or --file.";
                            return false;
                        }
                        source = "clipboard";
                        break;

                    case "file":
                        if (source != null)
                        {
                            error = "Specify only one of --clipboard or --file.";
                            return false;
                        }
                        // The path must be a following token that is not itself a flag, so a path
                        // starting with "--x" would be read as a missing path.
                        if (i + 1 >= tokens.Count || IsFlag(tokens[i + 1]))
                        {
                            error = "--file requires a path (e.g. --file clarify-samples/multi.json).";
                            return false;
                        }
                        source = "file";
                        // Pre-increment consumes the path token so the loop does not reject it as
                        // unexpected on the next pass.
                        sourceValue = tokens[++i];
                        break;

                    default:
                        error = "Unknown flag '--" + token.Substring(2).ToLowerInvariant() + "'. " + UsageBlock();
                        return false;
                }
            }

            // Reached with no flags at all, e.g. an empty args string; the usage text alone
            // becomes the error.
            if (source == null)
            {
                error = UsageBlock();
                return false;
            }
            return true;
        }

        private static string UsageBlock()
        {
            return
                "Usage:\n" +
                "  /run clarify --clipboard            (read JSON from the OS clipboard)\n" +
                "  /run clarify --file <path>          (read JSON from a file)\n" +
                "See docs/run/CLARIFY.md for the input schema and copy-paste examples.";
        }

        /// <summary>
        /// Files are read whole as text; a relative path is resolved against the process's current
        /// directory. Any exception thrown here is caught and reported by ExecuteAsync.
        /// </summary>
        private static string LoadSource(string source, string sourceValue)
        {
            if (string.Equals(source, "file", StringComparison.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(sourceValue))
                    throw new InvalidOperationException("--file path is empty.");
                if (!File.Exists(sourceValue))
                    throw new FileNotFoundException("File not found: " + sourceValue, sourceValue);
                return File.ReadAllText(sourceValue);
            }

            // clipboard — Eto.Forms.Clipboard must be constructed on the Eto thread.
            string text = null;
            // Carries an exception out of the UI-thread delegate so it can be rethrown on the
            // calling thread, where ExecuteAsync's catch turns it into a panel.
            Exception readError = null;
            // Invoke runs the delegate synchronously on the Eto thread, so text and readError are
            // set by the time it returns.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                try
                {
                    using (var clipboard = new Eto.Forms.Clipboard())
                        text = clipboard.Text;
                }
                catch (Exception ex)
                {
                    readError = ex;
                }
            });
            if (readError != null) throw readError;
            // A clipboard with no text yields null; mapping it to empty makes ExecuteAsync show
            // the clipboard-empty hint.
            return text ?? string.Empty;
        }

        /// <summary>
        /// Checks run in a fixed order for each question: null entry, id, duplicate id, text, type,
        /// then options. The first failure names its position, e.g. "questions[2] ('q3'): 'text' is
        /// required."
        /// </summary>
        private static bool TryBuildQuestions(
            List<ClarifyQuestionModel> models,
            out List<InlineChatUiClarificationQuestion> questions,
            out string error)
        {
            questions = new List<InlineChatUiClarificationQuestion>();
            error = null;

            // Ordinal, so ids differing only in case ("q1" and "Q1") count as distinct.
            var seenIds = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < models.Count; i++)
            {
                var m = models[i];
                string where = $"questions[{i}]";

                if (m == null)
                {
                    error = $"{where} is null.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(m.Id))
                {
                    error = $"{where}: 'id' is required.";
                    return false;
                }
                // Runs before the text and type checks, so a repeated id is reported even when its
                // other fields are also missing.
                if (!seenIds.Add(m.Id))
                {
                    error = $"{where}: duplicate id '" + m.Id + "'. Every question id must be unique.";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(m.Text))
                {
                    error = $"{where} ('" + m.Id + "'): 'text' is required.";
                    return false;
                }

                // A null or blank type fails the first test and is shown as '<missing>' in the
                // message.
                if (string.IsNullOrWhiteSpace(m.Type) || !ValidTypes.Contains(m.Type))
                {
                    error =
                        $"{where} ('{m.Id}'): 'type' must be one of choice, yes_no, text, " +
                        $"component_selection (got '{m.Type ?? "<missing>"}').";
                    return false;
                }

                string normalizedType = m.Type.ToLowerInvariant();
                // Required defaults to true when the JSON omits it; DefaultValue and
                // ComponentSelectionHint are copied as given, including null.
                var q = new InlineChatUiClarificationQuestion
                {
                    Id = m.Id,
                    Text = m.Text,
                    Type = normalizedType,
                    DefaultValue = m.DefaultValue,
                    Required = m.Required ?? true,
                    ComponentSelectionHint = m.ComponentSelectionHint
                };

                if (normalizedType == "choice")
                {
                    // A missing options list and an empty one are rejected alike for choice
                    // questions.
                    if (m.Options == null || m.Options.Count == 0)
                    {
                        error = $"{where} ('" + m.Id + "'): choice questions must have at least one entry in 'options'.";
                        return false;
                    }
                    q.Options = new List<InlineChatUiClarificationOption>();
                    for (int j = 0; j < m.Options.Count; j++)
                    {
                        var o = m.Options[j];
                        // Each option needs a non-blank value and label; Description may be null.
                        if (o == null || string.IsNullOrWhiteSpace(o.Value) || string.IsNullOrWhiteSpace(o.Label))
                        {
                            error = $"{where} ('{m.Id}').options[{j}]: 'value' and 'label' are required.";
                            return false;
                        }
                        q.Options.Add(new InlineChatUiClarificationOption
                        {
                            Value = o.Value,
                            Label = o.Label,
                            Description = o.Description
                        });
                    }
                }
                else if (m.Options != null && m.Options.Count > 0)
                {
                    // Non-choice types reject only a non-empty options list; a null or empty array
                    // is accepted.
                    error = $"{where} ('" + m.Id + "'): 'options' is only valid for type=choice.";
                    return false;
                }

                questions.Add(q);
            }

            return true;
        }

        /// <summary>
        /// Bridges the callback UI to a Task. Every callback completes it with TrySetResult, so
        /// only the first outcome counts and a later call, such as Cancel after Submit, is ignored.
        /// The inline chat path is used when a ChatOutput is available; otherwise a standalone
        /// dialog is used.
        /// </summary>
        private static System.Threading.Tasks.Task<ClarifyResult> ShowClarificationAndAwait(
            GH_Canvas canvas,
            List<InlineChatUiClarificationQuestion> questions,
            string contextText,
            CommandContext context)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<ClarifyResult>();
            // Null when canvas is null; it is passed only to the inline chat view.
            var document = canvas?.Document;
            try
            {
                // Prefer the inline chat-window path when a ChatOutput is plumbed through.
                if (context?.ChatOutput != null)
                {
                    context.ChatOutput.ShowClarificationQuestions(
                        questions,
                        contextText,
                        answers => tcs.TrySetResult(new ClarifyResult
                        {
                            Answers = answers ?? new Dictionary<string, InlineChatUiClarificationAnswer>(),
                            Skipped = false
                        }),
                        onSkip: () => tcs.TrySetResult(new ClarifyResult
                        {
                            Answers = new Dictionary<string, InlineChatUiClarificationAnswer>(),
                            Skipped = true
                        }),
                        document: document);
                    // Returns the still-pending task at once; the inline view completes it later
                    // through the callbacks.
                    return tcs.Task;
                }

                // Fallback: standalone dialog when the command is invoked outside
                // the inline chat window.
                Eto.Forms.Application.Instance.Invoke(() =>
                {
                    try
                    {
                        // The dialog is built inside Invoke so its controls are created on the Eto
                        // thread; Cancel is treated the same as Skip.
                        var dialog = new InlineChatUiClarificationDialog(
                            canvas,
                            questions,
                            contextText,
                            answers => tcs.TrySetResult(new ClarifyResult
                            {
                                Answers = answers ?? new Dictionary<string, InlineChatUiClarificationAnswer>(),
                                Skipped = false
                            }),
                            onSkip: () => tcs.TrySetResult(new ClarifyResult
                            {
                                Answers = new Dictionary<string, InlineChatUiClarificationAnswer>(),
                                Skipped = true
                            }),
                            onCancel: () => tcs.TrySetResult(new ClarifyResult
                            {
                                Answers = new Dictionary<string, InlineChatUiClarificationAnswer>(),
                                Skipped = true
                            }));
                        // Centres only on a canvas with a positive client size, e.g. 800×600 gives
                        // (400, 300); otherwise the dialog opens with its default placement.
                        if (canvas != null
                            && canvas.ClientSize.Width > 0
                            && canvas.ClientSize.Height > 0)
                        {
                            dialog.ShowAtCenter(new System.Drawing.Point(
                                canvas.ClientSize.Width / 2,
                                canvas.ClientSize.Height / 2));
                        }
                        else
                        {
                            dialog.Show();
                        }
                    }
                    catch (Exception ex)
                    {
                        DevelopmentLogger.LogError(CLASS_NAME, ex, "Failed to show standalone clarification dialog");
                        // A failure inside the UI-thread delegate faults the task, so
                        // ExecuteAsync's await rethrows it.
                        tcs.TrySetException(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError(CLASS_NAME, ex, "Failed to show clarification UI");
                // Covers exceptions from the inline call or from Invoke itself.
                tcs.TrySetException(ex);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Builds a fixed header of endpoint, pause type, question count and status, then a fenced
        /// JSON block of the answers dictionary. TrimEnd drops the trailing newline added by the
        /// last AppendLine.
        /// </summary>
        private static void RenderPayloadPanel(
            GH_Canvas canvas,
            List<InlineChatUiClarificationQuestion> questions,
            Dictionary<string, InlineChatUiClarificationAnswer> answers,
            bool skipped,
            System.Drawing.PointF? loc)
        {
            string status = skipped ? "skipped" : "submitted";

            var sb = new StringBuilder();
            sb.AppendLine("Endpoint (simulated): POST /api/commands/{ask|build}/resume");
            sb.AppendLine("Pause type:           clarification");
            sb.AppendLine($"Questions:            {questions.Count}");
            sb.AppendLine($"Status:               {status}");
            sb.AppendLine();
            sb.AppendLine("Below is the exact `Answers` payload the frontend would have shipped");
            sb.AppendLine("to the backend. After the backend substitutes these into the paused");
            sb.AppendLine("`request_user_clarification` tool-use, the LLM sees them inside its");
            sb.AppendLine("next `tool_result` block — i.e. this IS the data the LLM will receive.");
            sb.AppendLine();
            sb.AppendLine("```json");
            // A skip or a null dictionary serializes as "{}".
            var payload = answers ?? new Dictionary<string, InlineChatUiClarificationAnswer>();
            sb.AppendLine(JsonConvert.SerializeObject(payload, PayloadSerializerSettings));
            sb.AppendLine("```");

            // Skipped runs get a distinct title so they can be told apart from submissions on the
            // canvas.
            string panelTitle = skipped ? "/run clarify (skipped)" : TITLE;
            CommandUtilities.CreatePanelWithMessage(
                canvas,
                sb.ToString().TrimEnd(),
                panelTitle,
                loc,
                OWNER_COMMAND);
        }

        /// <summary>
        /// Logs with TITLE as the method label, then shows the same message text in a panel.
        /// </summary>
        private static void EmitError(GH_Canvas canvas, string message, System.Drawing.PointF? loc)
        {
            DevelopmentLogger.LogWarning(CLASS_NAME, TITLE, message);
            CommandUtilities.CreatePanelWithMessage(canvas, message, TITLE, loc, OWNER_COMMAND);
        }

        private static bool IsFlag(string token)
        {
            // True only for "--" followed by at least one character: "--file" qualifies, while
            // "--" and "-f" do not.
            return !string.IsNullOrEmpty(token) && token.StartsWith("--", StringComparison.Ordinal) && token.Length > 2;
        }

        /// <summary>
        /// Tokenizes a raw arg string into whitespace-separated tokens, preserving
        /// double-quoted segments as single tokens with their quotes stripped.
        /// </summary>
        private static List<string> Tokenize(string input)
        {
            // Outside quotes a backslash is kept as a literal character. An unterminated quote
            // swallows the rest of the input, whitespace included, into one token. An empty pair
            // "" adds nothing on its own. Quoted and unquoted text next to each other merge, e.g.
            // ab"c d" becomes "abc d".
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(input)) return tokens;

            var sb = new StringBuilder();
            bool inQuotes = false;
            bool escaped = false;

            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (escaped)
                {
                    sb.Append(c);
                    escaped = false;
                    continue;
                }
                // A backslash is treated as an escape only inside quotes and only before a double
                // quote, so "a \"b\"" yields a "b".
                if (inQuotes && c == '\\' && i + 1 < input.Length && input[i + 1] == '"')
                {
                    escaped = true;
                    continue;
                }
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                // Runs of whitespace outside quotes end the current token; consecutive spaces
                // produce no empty tokens.
                if (!inQuotes && char.IsWhiteSpace(c))
                {
                    if (sb.Length > 0)
                    {
                        tokens.Add(sb.ToString());
                        sb.Clear();
                    }
                    continue;
                }
                sb.Append(c);
            }
            // Flushes the final token, which has no trailing whitespace to end it.
            if (sb.Length > 0) tokens.Add(sb.ToString());
            return tokens;
        }
    }
}
