using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GH_Plugin.InlineChat.Commands.Utilities
{
    /// <summary>
    /// Utility methods for script generation commands
    /// </summary>
    public static class ScriptUtilities
    {
        /// <summary>
        /// Removes Markdown code blocks from generated code
        /// </summary>
        /// <param name="rawCode">Raw code that may contain Markdown blocks</param>
        /// <returns>Cleaned code without Markdown blocks</returns>
        public static string CleanGeneratedCode(string rawCode)
        {
            // Null, empty and whitespace input are returned unchanged, not normalised to an empty
            // string.
            if (string.IsNullOrWhiteSpace(rawCode))
                return rawCode;

            string cleaned = rawCode;

            try
            {
                // Remove Markdown code blocks - handle various formats
                // Pattern matches: ```language ... ``` or ``` ... ``` or ```python ... ``` etc.
                string[] codeBlockPatterns = {
                    @"```python\s*\n?",           // ```python at start of block
                    @"```csharp\s*\n?",           // ```csharp at start of block  
                    @"```c#\s*\n?",               // ```c# at start of block
                    @"```javascript\s*\n?",       // ```javascript at start of block
                    @"```js\s*\n?",               // ```js at start of block
                    @"```\s*\n?",                 // Generic ``` at start of block
                };

                // Remove starting code block markers
                foreach (string pattern in codeBlockPatterns)
                {
                    // The bare ``` pattern runs last so it cannot strip a fence before a
                    // language-specific pattern has removed the language tag too, which would
                    // leave the tag behind as a stray line.
                    cleaned = Regex.Replace(cleaned, pattern, "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                }

                // Remove ending ``` markers - more robust pattern for variable whitespace
                cleaned = Regex.Replace(cleaned, @"\n?\s*```\s*$", "", RegexOptions.Multiline);

                // Trim any remaining whitespace
                cleaned = cleaned.Trim();

                // Handle triple quotes that some code generation might include
                // Only strip them when they wrap the whole text and no other triple quotes occur inside
                if (cleaned.Length >= 6 && cleaned.StartsWith("'''") && cleaned.EndsWith("'''")
                    && cleaned.IndexOf("'''", 3, cleaned.Length - 6, StringComparison.Ordinal) < 0)
                    cleaned = cleaned.Substring(3, cleaned.Length - 6);

                // Final trim
                cleaned = cleaned.Trim();

                // If we accidentally removed everything, return the original
                if (string.IsNullOrWhiteSpace(cleaned))
                {
                    return rawCode; // Return original if cleaning failed
                }

                return cleaned;
            }
            catch (Exception)
            {
                // If cleaning fails, return original
                return rawCode;
            }
        }

        /// <summary>
        /// Removes the default C# Script component output line (<c>a = null;</c>) left by C# script parse.
        /// Apply only when the parse target type is C# script; do not apply to other script types.
        /// </summary>
        /// <param name="code">Parsed code that may contain the line <c>a = null;</c></param>
        /// <returns>Code with that line removed, or <paramref name="code"/> unchanged if empty or no match</returns>
        public static string RemoveDefaultCSharpOutputLine(string code)
        {
            if (string.IsNullOrEmpty(code))
                return code;

            try
            {
                // Splitting on '\n' alone leaves a '\r' on CRLF lines, which Trim removes before
                // the comparison.
                var lines = code.Split(new[] { '\n' }, StringSplitOptions.None);
                var result = new System.Collections.Generic.List<string>(lines.Length);
                bool removed = false;
                foreach (var line in lines)
                {
                    // Every line matching exactly, wherever it sits, is dropped, not just the
                    // first or last one.
                    if (line.Trim() == "a = null;")
                    {
                        removed = true;
                        continue;
                    }
                    result.Add(line);
                }
                // Text with no match is returned as the same instance, untouched.
                return removed ? string.Join("\n", result) : code;
            }
            catch (Exception)
            {
                return code;
            }
        }
    }
}
