/*
 * Holds fixed lookup data for recognizing script components and reaching their source text:
 * language labels, sets of component GUID strings for each language, ordered GUID lists with
 * fallback display names, and lists of member names to try. Everything is static and read-only at
 * the field level, so any code can share it without setup.
 */
using System;
using System.Collections.Generic;

namespace GH_Plugin.InlineChat.SDK.Constants
{
    public static class ScriptConstants
    {
        public const string LanguagePython = "Python";
        public const string LanguageCSharp = "C#";
        public const string LanguageVB = "VB.NET";
        public const string LanguageJavaScript = "JavaScript";
        public const string LanguageScript = "Script";
        public const string LanguageUnknown = "Unknown";

        /// <summary>
        /// Lookups in these sets compare whole strings with the default case-sensitive ordinal
        /// comparer, so a GUID written in upper case or with braces will not match.
        /// </summary>
        public static readonly HashSet<string> PythonGuids = new HashSet<string>
        {
            "410755b1-224a-4c1e-a407-bf32fb45ea7e",
            "57e8b6de-0ee5-4aba-8c5d-2dd4b7b48e9d",
            "414755b1-224a-4c1e-a407-bf32fb45ea7e",
            "719467e6-7cf5-4848-99b0-c5dd57e5442c",
            "97aa26ef-88ae-4ba6-98a6-ed6ddeca11d1"
        };

        public static readonly HashSet<string> CSharpGuids = new HashSet<string>
        {
            "c388b643-1846-4500-9c52-42ba5cf23f21",
            "975e0a2a-6c2f-4f12-8f0a-fa0d88dc2b13",
            "b6ba1144-02d6-4a2d-b53c-ec62e290eeb7",
            "a9a8ebd2-fff5-4c44-a8f5-739736d129ba"
        };

        public static readonly HashSet<string> VBGuids = new HashSet<string>
        {
            "079bd9bd-54a0-41d4-98af-db999015f63d"
        };

        public static readonly HashSet<string> JavaScriptGuids = new HashSet<string>
        {
            "c9b2d725-6f87-4b07-af90-bd9aefef68eb"
        };

        /// <summary>
        /// Holds the same 11 strings as the Python (5), C# (4), VB (1) and JavaScript (1) sets
        /// together, so a GUID added to a language set has to be added here too.
        /// </summary>
        public static readonly HashSet<string> AllScriptGuids = new HashSet<string>
        {
            "410755b1-224a-4c1e-a407-bf32fb45ea7e",
            "57e8b6de-0ee5-4aba-8c5d-2dd4b7b48e9d",
            "414755b1-224a-4c1e-a407-bf32fb45ea7e",
            "719467e6-7cf5-4848-99b0-c5dd57e5442c",
            "97aa26ef-88ae-4ba6-98a6-ed6ddeca11d1",
            "c388b643-1846-4500-9c52-42ba5cf23f21",
            "975e0a2a-6c2f-4f12-8f0a-fa0d88dc2b13",
            "b6ba1144-02d6-4a2d-b53c-ec62e290eeb7",
            "a9a8ebd2-fff5-4c44-a8f5-739736d129ba",
            "079bd9bd-54a0-41d4-98af-db999015f63d",
            "c9b2d725-6f87-4b07-af90-bd9aefef68eb"
        };

        /// <summary>
        /// Holds the same four GUIDs as CSharpGuids, but as an array, so this order is kept, while
        /// a HashSet has no defined order.
        /// </summary>
        public static readonly IReadOnlyList<string> CSharpGuidsOrdered = new[]
        {
            "c388b643-1846-4500-9c52-42ba5cf23f21",
            "b6ba1144-02d6-4a2d-b53c-ec62e290eeb7",
            "a9a8ebd2-fff5-4c44-a8f5-739736d129ba",
            "975e0a2a-6c2f-4f12-8f0a-fa0d88dc2b13"
        };

        /// <summary>
        /// Holds only two of the five Python GUIDs, with the later-listed one of those two first.
        /// </summary>
        public static readonly IReadOnlyList<string> Python3GuidsOrdered = new[]
        {
            "719467e6-7cf5-4848-99b0-c5dd57e5442c",
            "414755b1-224a-4c1e-a407-bf32fb45ea7e"
        };

        /// <summary>
        /// Display name paired with CSharpGuidsOrdered.
        /// </summary>
        public static readonly IReadOnlyList<string> CSharpNamesFallback = new[] { "C# Script" };

        public static readonly IReadOnlyList<string> Python3NamesFallback = new[] { "Python 3 Script" };

        /// <summary>
        /// Member names kept in a fixed array order.
        /// </summary>
        public static readonly string[] ScriptPropertyPaths = new[]
        {
            "TryGetSource", "ScriptSource", "Script", "Code", "Source",
            "SourceCode", "Text", "ScriptText", "CodeText", "Body", "Content",
            "ScriptContent", "ProgramCode", "ScriptCode", "RunScript"
        };

        public static readonly string[] TextPropertyNames = new[]
        {
            "Text", "Code", "Source", "Value", "Script", "Body", "Content",
            "String", "ScriptCode", "SourceCode", "ScriptText"
        };

        /// <summary>
        /// Unlike the other name lists, some entries here are dotted paths of two names, such as
        /// "ScriptSource.Text".
        /// </summary>
        public static readonly string[] ScriptInjectionPaths = new[]
        {
            "SetSource", "ScriptSource.Script", "ScriptSource.ScriptCode", "ScriptSource.Text",
            "Script.Text", "Code", "Source", "Text", "ScriptText"
        };
    }
}
