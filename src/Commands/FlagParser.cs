using System;
using System.Collections.Generic;
using System.Text;

namespace GH_Plugin.InlineChat.Commands
{
    /// <summary>
    /// Tokenization result shared by the command parsers.
    ///
    /// Shape: quoted strings preserve spaces; WITHIN a quoted string the
    /// escape sequence `\"` is recognised (embedded quote character).
    /// Everywhere else a backslash is a regular character — `C:\path\file.gh`
    /// stays intact on unquoted args. `key=value` tokens land in the Flags
    /// dictionary; everything else lands in Positionals.
    /// </summary>
    internal sealed class FlagParseResult
    {
        public Dictionary<string, string> Flags { get; set; }
        public List<string> Positionals { get; set; }
    }

    internal static class FlagParser
    {
        /// <summary>
        /// Tokenizes first, then splits each token at its first '=' only, so `a=b=c` yields key `a`
        /// with value `b=c`. Keys are lowercased and the dictionary is case-insensitive; a repeated
        /// key keeps the last value.
        /// </summary>
        public static FlagParseResult Parse(string input)
        {
            var tokens = Tokenize(input ?? string.Empty);
            var flags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var positionals = new List<string>();
            foreach (var tok in tokens)
            {
                int eq = tok.IndexOf('=');
                // Requiring eq > 0 means a token starting with '=' (such as `=x`) is a positional,
                // not a flag with an empty key.
                if (eq > 0)
                {
                    string key = tok.Substring(0, eq).ToLowerInvariant();
                    // Double quotes are already dropped by the tokenizer. This mainly strips
                    // single quotes, which the tokenizer does not group, so `k='a'` gives `a` but
                    // `k='a b'` is split at the space.
                    string val = StripSurroundingQuotes(tok.Substring(eq + 1));
                    flags[key] = val;
                }
                else
                {
                    positionals.Add(StripSurroundingQuotes(tok));
                }
            }
            return new FlagParseResult { Flags = flags, Positionals = positionals };
        }

        private static string StripSurroundingQuotes(string value)
        {
            // A single character cannot be wrapped in a matching pair, so it is returned
            // unchanged.
            if (string.IsNullOrEmpty(value) || value.Length < 2) return value;
            char first = value[0], last = value[value.Length - 1];
            if ((first == '"' && last == '"') || (first == '\'' && last == '\''))
                return value.Substring(1, value.Length - 2);
            return value;
        }

        /// <summary>
        /// Quote-aware tokenizer that models file-shell semantics.
        ///
        /// Escape handling belongs *inside* quotes only. Unquoted text passes
        /// backslashes through unchanged so Windows paths (`C:\path\file.gh`)
        /// survive untouched. The only recognised escape sequence inside
        /// quotes is `\"` (the embedded quote character). Any other `\x` is
        /// left as-is so user content like `"C:\Temp"` is not mangled.
        /// </summary>
        private static List<string> Tokenize(string input)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            bool escapeNext = false;
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (escapeNext)
                {
                    // Escape was consumed: append the escaped quote char
                    // literally. This branch only fires inside quotes.
                    current.Append(c);
                    escapeNext = false;
                    continue;
                }
                // The lookahead keeps a trailing backslash literal. For example, `"a\"b"` produces
                // the token `a"b`.
                if (inQuotes && c == '\\' && i + 1 < input.Length && input[i + 1] == '"')
                {
                    // Only `\"` participates in backslash-escaping, and only
                    // inside a quoted run. `\\` is deliberately NOT collapsed
                    // so a path like "C:\\file.gh" keeps its backslashes.
                    // Everything else stays literal.
                    escapeNext = true;
                    continue;
                }
                // Quote characters toggle the mode and are never emitted. So `x="a b"` becomes the
                // single token `x=a b`, and `""` on its own yields no token because the buffer
                // stays empty.
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }
                // Runs of whitespace collapse, and leading or trailing whitespace never creates
                // empty tokens.
                if (!inQuotes && char.IsWhiteSpace(c))
                {
                    if (current.Length > 0)
                    {
                        result.Add(current.ToString());
                        current.Clear();
                    }
                    continue;
                }
                current.Append(c);
            }
            // An unterminated quote is not an error. The rest of the input, spaces included,
            // becomes the final token.
            if (current.Length > 0) result.Add(current.ToString());
            return result;
        }
    }
}
