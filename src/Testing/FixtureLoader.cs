using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using GH_IO.Serialization;
using InlineChat.Logging;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing
{
    /// <summary>
    /// Loads .ghx fixtures into a live Grasshopper canvas and returns the instance GUIDs of
    /// the objects that were authored by the fixture (so the caller may later remove exactly those).
    /// </summary>
    public static class FixtureLoader
    {
        private const string CATEGORY = "FixtureLoader";

        /// <summary>
        /// Loads a .ghx into a temp GH_Document, then merges it into the live canvas.
        /// </summary>
        /// <param name="fixturePath">Absolute path to a .ghx fixture file.</param>
        /// <param name="activeDoc">The live Grasshopper canvas as GH_Document.</param>
        /// <param name="error">Populated with a human-readable error string on failure.</param>
        /// <returns>The instance GUIDs of all objects that were merged, or null on failure.</returns>
        public static List<Guid> LoadIntoLiveCanvas(string fixturePath, GH_Document activeDoc, out string error)
        {
            // Stays null on success. Callers should test the returned list, not the error text.
            error = null;

            if (string.IsNullOrEmpty(fixturePath))
            {
                error = "Fixture path is empty.";
                return null;
            }

            if (!File.Exists(fixturePath))
            {
                error = "Fixture not found: " + fixturePath;
                return null;
            }

            if (activeDoc == null)
            {
                error = "Active document is null.";
                return null;
            }

            GH_Document tempDoc;
            try
            {
                var archive = new GH_Archive();
                if (!archive.ReadFromFile(fixturePath))
                {
                    error = "GH_Archive.ReadFromFile returned false for: " + fixturePath;
                    return null;
                }

                tempDoc = new GH_Document();
                // The definition is stored in the archive under the "Definition" chunk. Extracting
                // into a separate document keeps a half-read fixture off the live canvas.
                if (!archive.ExtractObject(tempDoc, "Definition"))
                {
                    error = "GH_Archive.ExtractObject returned false for: " + fixturePath;
                    return null;
                }
            }
            catch (Exception ex)
            {
                error = $"Failed to load fixture {fixturePath}: {ex.GetType().Name}: {ex.Message}";
                DevelopmentLogger.LogError(CATEGORY, ex, "Failed to load fixture: " + fixturePath);
                return null;
            }

            // The merge returns the instance GUIDs of the objects it added to the live canvas.
            var loadedInstanceGuids = new List<Guid>();

            try
            {
                loadedInstanceGuids = DocumentMapper.MergeDocument(activeDoc, tempDoc);
                // Only objects already expired recompute. The rest of the canvas keeps its
                // solution.
                activeDoc.NewSolution(expireAllObjects: false);
            }
            catch (Exception ex)
            {
                error = "Failed to merge fixture into active doc: " + ex.GetType().Name + ": " + ex.Message;
                DevelopmentLogger.LogError(CATEGORY, ex, "Failed to merge fixture into active doc");

                // Best-effort: clean up whatever did land before returning so the caller's
                // error path does not leak fixture objects.
                RemoveLoadedObjects(activeDoc, loadedInstanceGuids);
                return null;
            }

            return loadedInstanceGuids;
        }

        /// <summary>
        /// Removes objects from the live canvas whose instance GUIDs match the supplied list.
        /// </summary>
        public static void RemoveLoadedObjects(GH_Document activeDoc, IEnumerable<Guid> instanceGuids)
        {
            if (activeDoc == null || instanceGuids == null)
            {
                return;
            }

            // The set removes duplicate GUIDs and makes the membership test cheap while scanning
            // the canvas.
            var targetSet = new HashSet<Guid>(instanceGuids);
            if (targetSet.Count == 0)
            {
                return;
            }

            // Snapshot the full list first, then mutate; iterating while mutating raises in GH.
            var toRemove = activeDoc.Objects.Where(o => o != null && targetSet.Contains(o.InstanceGuid)).ToList();

            var failures = new List<string>();
            foreach (var obj in toRemove)
            {
                try
                {
                    // The second argument is false, and a single NewSolution runs after the loop
                    // instead.
                    activeDoc.RemoveObject(obj, false);
                }
                catch (Exception ex)
                {
                    // One failing object does not stop the others from being removed.
                    failures.Add($"{obj.InstanceGuid}: {ex.Message}");
                }
            }

            if (failures.Count > 0)
            {
                DevelopmentLogger.LogWarning(CATEGORY, "RemoveLoadedObjects",
                    $"Failed to remove {failures.Count} fixture object(s), e.g. {string.Join("; ", failures.Take(3))}");
            }

            // Runs even when some removals failed, so the canvas recomputes over whatever remains.
            activeDoc.NewSolution(expireAllObjects: false);
        }
    }
}
