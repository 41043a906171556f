/*
 * Parses the argument strings of the rag-comp and rag-plug run commands into typed argument
 * objects. A quote-aware tokenizer first splits the raw text, then each parser walks the tokens,
 * requiring every token to be a "--name value" pair read through a shared helper. The parsers fill
 * RagCompArgs or RagPlugArgs and stop at the first stray token, unknown flag, missing value or
 * missing query, leaving the reason in error. In rag-plug the filter flags attach to whichever
 * query came before them, so flag order matters there.
 */
using System;
using System.Collections.Generic;
using Grasshopper.GUI.Canvas;
using GH_Plugin.InlineChat.Commands.Utilities;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Commands.Run
{
    /// <summary>
    /// Each --q value is appended in order, while a repeated --category or --plugin overwrites the
    /// earlier value.
    /// </summary>
    internal sealed class RagCompArgs
    {
        public List<string> Queries { get; set; } = new List<string>();
        public string Category { get; set; }
        public string PluginName { get; set; }
    }

    /// <summary>
    /// One rag-plug query with its own filters: every --kind after it is collected in KindFilter,
    /// while a repeated --plugin or --sub-plugin keeps only the last value.
    /// </summary>
    internal sealed class RagPlugQuery
    {
        public string Query { get; set; }
        public string PluginFilter { get; set; }
        public string SubPluginFilter { get; set; }
        public List<string> KindFilter { get; set; } = new List<string>();
    }

    /// <summary>
    /// Mode stays null unless --mode was given; when set it is always lowercase.
    /// </summary>
    internal sealed class RagPlugArgs
    {
        public List<RagPlugQuery> Queries { get; set; } = new List<RagPlugQuery>();
        public string Mode { get; set; }
    }

    /// <summary>
    /// Shared arg parser for the paired rag-comp / rag-plug commands.
    /// </summary>
    internal static class RagArgsParser
    {
        /// <summary>
        /// Matched case-insensitively, so "--mode ASK" is accepted and then stored as "ask".
        /// </summary>
        private static readonly HashSet<string> ValidModes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ask", "edit", "script" };

        /// <summary>
        /// parsed is non-null even on failure and may be partly filled; error is null only on
        /// success.
        /// </summary>
        public static bool TryParseRagComp(string args, out RagCompArgs parsed, out string error)
        {
            parsed = new RagCompArgs();
            error = null;

            var tokens = Tokenize(args);
            for (var i = 0; i < tokens.Count; i++)
            {
                var tok = tokens[i];
                if (!IsFlag(tok))
                {
                    error = $"Unexpected token '{tok}'. All input must be passed via flags.";
                    return false;
                }

                // The helper moves i onto the value, so the loop's own increment lands on the next
                // flag. For "--q points --cat Vector" the tokens are [--q, points, --cat, Vector]:
                // at i=0 it reads "points" and sets i=1, and the loop continues at i=2.
                if (!TryGetFlagValue(tokens, ref i, out var flagName, out var value, out error))
                    return false;

                // Flag names arrive lowercased, so "--Q" and "--Category" match here.
                switch (flagName)
                {
                    case "q":
                    case "query":
                        parsed.Queries.Add(value);
                        break;
                    case "category":
                    case "cat":
                        parsed.Category = value;
                        break;
                    case "plugin":
                    case "plugin-name":
                        parsed.PluginName = value;
                        break;
                    default:
                        error = $"Unknown flag '--{flagName}'. Supported: --q, --category, --plugin.";
                        return false;
                }
            }

            // Empty or all-whitespace args yield no tokens and fail at this check.
            if (parsed.Queries.Count == 0)
            {
                error = "At least one --q \"<query>\" is required.\n" +
                        "Usage: /run rag-comp --q \"lay out points\" [--q \"...\"] [--category <cat>] [--plugin <name>]";
                return false;
            }

            return true;
        }

        public static bool TryParseRagPlug(string args, out RagPlugArgs parsed, out string error)
        {
            parsed = new RagPlugArgs();
            error = null;

            // The most recent query; filter flags seen before any --q are rejected because this is
            // still null.
            RagPlugQuery current = null;

            var tokens = Tokenize(args);
            for (var i = 0; i < tokens.Count; i++)
            {
                var tok = tokens[i];
                if (!IsFlag(tok))
                {
                    error = $"Unexpected token '{tok}'. All input must be passed via flags.";
                    return false;
                }

                if (!TryGetFlagValue(tokens, ref i, out var flagName, out var value, out error))
                    return false;

                switch (flagName)
                {
                    case "q":
                    case "query":
                        // For "--q daylight --plugin ladybug --q wind --kind x" the result is two
                        // queries: "daylight" with plugin "ladybug", and "wind" with kind "x".
                        current = new RagPlugQuery { Query = value };
                        parsed.Queries.Add(current);
                        break;
                    case "mode":
                        if (!ValidModes.Contains(value))
                        {
                            error = $"Invalid --mode '{value}'. Must be one of: ask, edit, script.";
                            return false;
                        }
                        parsed.Mode = value.ToLowerInvariant();
                        break;
                    case "plugin":
                    case "plugin-filter":
                        if (current == null) { error = "--plugin must follow a --q flag (it attaches per-query)."; return false; }
                        current.PluginFilter = value;
                        break;
                    case "sub-plugin":
                    case "sub":
                    case "sub-plugin-filter":
                        if (current == null) { error = "--sub-plugin must follow a --q flag (it attaches per-query)."; return false; }
                        current.SubPluginFilter = value;
                        break;
                    case "kind":
                    case "kind-filter":
                        if (current == null) { error = "--kind must follow a --q flag (it attaches per-query)."; return false; }
                        current.KindFilter.Add(value);
                        break;
                    default:
                        error = $"Unknown flag '--{flagName}'. Supported: --q, --mode, --plugin, --sub-plugin, --kind.";
                        return false;
                }
            }

            if (parsed.Queries.Count == 0)
            {
                error = "At least one --q \"<query>\" is required.\n" +
                        "Usage: /run rag-plug --q \"annual daylight\" [--plugin ladybug-tools] [--sub-plugin honeybee] " +
                        "[--kind workflow_example] [--mode ask|edit|script]";
                return false;
            }

            // This count is checked only after the whole string parses, so six queries fail even
            // when every flag is valid.
            if (parsed.Queries.Count > 5)
            {
                error = $"Too many --q flags ({parsed.Queries.Count}). The LLM tool caps batches at 5 — split into multiple calls.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A bare "--" is not a flag, so it can be taken as a value. A value that itself starts
        /// with "--x" can never be passed, even in quotes, because the tokenizer drops the quotes.
        /// </summary>
        private static bool IsFlag(string token)
        {
            return !string.IsNullOrEmpty(token) && token.StartsWith("--", StringComparison.Ordinal) && token.Length > 2;
        }

        /// <summary>
        /// Assumes tokens[i] is a flag, so the Substring(2) call always has at least one character
        /// to keep.
        /// </summary>
        private static bool TryGetFlagValue(List<string> tokens, ref int i, out string flagName, out string value, out string error)
        {
            var tok = tokens[i];
            flagName = tok.Substring(2).ToLowerInvariant();
            value = null;
            error = null;

            if (i + 1 >= tokens.Count || IsFlag(tokens[i + 1]))
            {
                error = $"--{flagName} requires a value (e.g. --{flagName} <value> or --{flagName} \"value with spaces\").";
                return false;
            }

            value = tokens[++i];
            return true;
        }

        /// <summary>
        /// Splits on whitespace outside double quotes and drops the quote characters, so `--q "a b"
        /// --cat x` gives [--q, a b, --cat, x]. An empty pair "" adds no token, an unclosed quote
        /// runs to the end of the input, and a quote inside a word joins the pieces, as ab"c d"
        /// becomes "abc d".
        /// </summary>
        private static List<string> Tokenize(string input)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(input)) return tokens;

            var sb = new System.Text.StringBuilder();
            var inQuote = false;
            var inEscape = false;

            for (var i = 0; i < input.Length; i++)
            {
                var ch = input[i];

                if (inEscape)
                {
                    sb.Append(ch);
                    inEscape = false;
                    continue;
                }

                // Only a backslash inside quotes that is directly followed by a quote counts as an
                // escape; the backslash is dropped and the quote is kept as text. A backslash
                // anywhere else is kept as it is.
                if (inQuote && ch == '\\' && i + 1 < input.Length && input[i + 1] == '"')
                {
                    inEscape = true;
                    continue;
                }

                if (ch == '"')
                {
                    inQuote = !inQuote;
                    continue;
                }

                if (!inQuote && char.IsWhiteSpace(ch))
                {
                    if (sb.Length > 0)
                    {
                        tokens.Add(sb.ToString());
                        sb.Clear();
                    }
                    continue;
                }

                sb.Append(ch);
            }

            if (sb.Length > 0)
                tokens.Add(sb.ToString());

            return tokens;
        }
    }
}
