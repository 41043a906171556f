/*
 * Wraps GH_Document operations behind a validation gate. Each public method first calls
 * MapperValidation.Validate with the mapper name, its own method name and the single allowed type,
 * and returns a fallback value or does nothing when that check fails. Most methods then guard
 * against a null document before forwarding to the matching GH_Document member. SolveAndWaitAsync
 * waits on the SolutionEnd event with a timeout, and MergeDocument compares instance GUIDs before
 * and after a merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.SDK.Mappers
{
    public class DocumentMapper
    {
        private const string MAPPER_NAME = "DocumentMapper";
        /// <summary>
        /// Passed to every Validate call, so GH_Document is the only type these methods accept.
        /// </summary>
        private static readonly Type[] VALID_TYPES = new Type[] { typeof(GH_Document) };

        public static string GetFilePath(GH_Document document)
        {
            // A failed check returns "N/A", while a null document that passes returns an empty
            // string, so callers can tell the two cases apart.
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(GetFilePath), VALID_TYPES)) return "N/A";
            return document?.FilePath ?? string.Empty;
        }

        public static List<IGH_DocumentObject> GetAllObjects(GH_Document document)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(GetAllObjects), VALID_TYPES)) return new List<IGH_DocumentObject>();
            if (document?.Objects == null) return new List<IGH_DocumentObject>();
            return document.Objects.ToList();
        }

        public static List<IGH_DocumentObject> GetSelectedObjects(GH_Document document)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(GetSelectedObjects), VALID_TYPES)) return new List<IGH_DocumentObject>();
            if (document == null) return new List<IGH_DocumentObject>();
            return document.SelectedObjects()?.ToList() ?? new List<IGH_DocumentObject>();
        }

        public static IGH_DocumentObject FindObject(GH_Document document, Guid instanceGuid)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(FindObject), VALID_TYPES)) return null;
            if (document == null) return null;
            return document.FindObject(instanceGuid, false);
        }

        public static void ScheduleSolution(GH_Document document, int delay = 0)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(ScheduleSolution), VALID_TYPES)) return;
            if (document == null) return;
            document.ScheduleSolution(delay);
        }

        /// <summary>
        /// Triggers a solution and waits for the SolutionEnd event.
        /// Uses GH solution events — no polling. Times out after timeoutMs (default 5s).
        /// </summary>
        public static async Task SolveAndWaitAsync(GH_Document document, int timeoutMs = 5000)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(SolveAndWaitAsync), VALID_TYPES)) return;
            if (document == null) return;

            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the SolutionEnd handler when TrySetResult is called.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            // The handler unsubscribes itself, so it reacts to one SolutionEnd only, and
            // TrySetResult ignores any later call.
            void onDone(object sender, GH_SolutionEventArgs e)
            {
                document.SolutionEnd -= onDone;
                tcs.TrySetResult(true);
            }

            // Subscribing before NewSolution means a SolutionEnd raised while NewSolution is still
            // running is not missed.
            document.SolutionEnd += onDone;
            try
            {
                document.NewSolution(true);
            }
            catch
            {
                // Detaches the handler if starting the solution throws, so no handler stays
                // attached after the exception propagates.
                document.SolutionEnd -= onDone;
                throw;
            }

            // On a timeout nothing is thrown. The handler is removed and a warning is logged, and
            // the method returns normally just as it does on success.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs));
            if (completed != tcs.Task)
            {
                document.SolutionEnd -= onDone;
                DevelopmentLogger.LogWarning(
                    MAPPER_NAME, nameof(SolveAndWaitAsync),
                    $"Timed out waiting for SolutionEnd after {timeoutMs}ms (state={document.SolutionState}).");
            }
        }

        public static void DeselectAll(GH_Document document)
        {
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(DeselectAll), VALID_TYPES)) return;
            if (document == null) return;
            document.DeselectAll();
        }

        /// <summary>
        /// Merges source document into target. Returns the Instance GUIDs of all objects
        /// that are in target after the merge but were not there before (i.e., the added objects).
        /// </summary>
        public static List<Guid> MergeDocument(GH_Document target, GH_Document source)
        {
            // Only the target is validated, while the source is checked only for null.
            if (!MapperValidation.Validate(target, MAPPER_NAME, nameof(MergeDocument), VALID_TYPES))
                return new List<Guid>();
            if (target == null || source == null) return new List<Guid>();

            // Takes a snapshot of the GUIDs before the merge. For example, if the target holds
            // {A,B} before and {A,B,C,D} after, the result is [C,D].
            var before = new HashSet<Guid>(target.Objects.Select(o => o.InstanceGuid));
            target.MergeDocument(source);
            return target.Objects.Select(o => o.InstanceGuid).Where(g => !before.Contains(g)).ToList();
        }

        public static int GetObjectCount(GH_Document document)
        {
            // Returns -1 when validation fails, but 0 for a null document that passes, which keeps
            // the two outcomes distinct.
            if (!MapperValidation.Validate(document, MAPPER_NAME, nameof(GetObjectCount), VALID_TYPES)) return -1;
            return document?.ObjectCount ?? 0;
        }
    }
}
