/*
 * Exercises ComponentDatabaseBuilder.Coalesce, whose first argument is the fallback and whose
 * remaining arguments are candidates. Together the cases pin down the rules: null, empty and
 * whitespace-only candidates are skipped, the first remaining candidate wins, and with none left
 * (including an empty candidate array) the fallback is returned. Run collects a line per mismatch
 * instead of throwing and returns a short text report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GH_Plugin.InlineChat.Database;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Unit tests for ComponentDatabaseBuilder.Coalesce helper.
    /// </summary>
    public static class CoalesceHelperTests
    {
        /// <summary>
        /// Every case runs even after an earlier one fails, so one call reports all mismatches at
        /// once.
        /// </summary>
        public static string Run()
        {
            // Shared accumulator that Check appends to; its count decides which report branch is
            // taken.
            var failures = new List<string>();

            // Case 1: all-null inputs -> fallback
            Check(failures,
                "all-null returns fallback",
                expected: "FALLBACK",
                actual: ComponentDatabaseBuilder.Coalesce("FALLBACK", (string)null, null, null));

            // Case 2: all-empty -> fallback
            Check(failures,
                "all-empty returns fallback",
                expected: "FALLBACK",
                actual: ComponentDatabaseBuilder.Coalesce("FALLBACK", "", "", ""));

            // Case 3: all-whitespace -> fallback
            Check(failures,
                "all-whitespace returns fallback",
                expected: "FALLBACK",
                actual: ComponentDatabaseBuilder.Coalesce("FALLBACK", "  ", "\t", "\n"));

            // Case 4: skip null/empty/whitespace, return first real
            Check(failures,
                "skips null/empty/whitespace, returns first real value",
                expected: "real",
                actual: ComponentDatabaseBuilder.Coalesce("FALLBACK", null, "", "  ", "real"));

            // Case 5: multiple valid values -> first wins
            Check(failures,
                "multiple valid returns the first",
                expected: "first",
                actual: ComponentDatabaseBuilder.Coalesce("FALLBACK", "first", "second", "third"));

            // Case 6: zero candidates -> fallback (defensive)
            Check(failures,
                "empty params returns fallback",
                expected: "FALLBACK",
                actual: ComponentDatabaseBuilder.Coalesce("FALLBACK", Array.Empty<string>()));

            // Case 7: empty Name falls through to GUID placeholder.
            Check(failures,
                "production repro: empty Name falls through to GUID placeholder",
                expected: "Unknown (43f0e4e9-3dc4-4965-ab80-07e28e203a91)",
                actual: ComponentDatabaseBuilder.Coalesce(
                    "Unknown (43f0e4e9-3dc4-4965-ab80-07e28e203a91)",
                    "",   // name
                    "",   // nickname
                    null, // typeName
                    null  // fullName
                ));

            // Report assembly starts only after all seven Check calls have run.
            var sb = new StringBuilder();
            // An empty list means every expected string matched exactly.
            if (failures.Count == 0)
            {
                // The case count in this message is written by hand and must be changed when a
                // Check call is added or removed.
                sb.AppendLine("Coalesce helper: all 7 cases passed.");
            }
            else
            {
                // For example, if two cases fail this prints "2 failure(s):" followed by one
                // indented line per failure.
                sb.AppendLine($"Coalesce helper: {failures.Count} failure(s):");
                // Failures are listed in the order the cases ran.
                foreach (var f in failures)
                    sb.AppendLine("  - " + f);
            }
            // Returned as text, not thrown, so the caller decides how a failure is shown.
            return sb.ToString();
        }

        /// <summary>
        /// Records a failure line instead of asserting, so one bad case does not stop the rest.
        /// </summary>
        private static void Check(List<string> failures, string label, string expected, string actual)
        {
            // string.Equals is an ordinal, case-sensitive comparison, and two nulls compare equal;
            // "Real" would not match "real".
            if (!string.Equals(expected, actual))
            {
                // Quotes both values so whitespace-only or empty results stay visible; a null
                // actual shows as ''.
                failures.Add($"{label}: expected '{expected}', got '{actual}'");
            }
        }
    }
}
