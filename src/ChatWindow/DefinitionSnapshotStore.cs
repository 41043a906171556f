/*
 * Keeps encrypted copies of a Grasshopper document so it can be returned to an earlier captured
 * state, either before a user message or before a step of a run. CaptureSnapshot and
 * CaptureStepSnapshot both pass the document to WriteSnapshot, which writes one file per key. The
 * metadata lives only in the in-memory dictionary, so a store tracks only what it wrote itself.
 * Restoring takes two calls: LoadSnapshotBytes or LoadStepSnapshotBytes decrypts the stored bytes,
 * then the static RestoreDocument replaces the live document's contents. The removal methods and
 * eviction delete the file and the dictionary entry together.
 */
using Grasshopper;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using GH_Plugin.InlineChat.Utils;
using InlineChat.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GH_Plugin.InlineChat.ChatWindow
{
    /// <summary>
    /// Metadata for one snapshot file on disk.
    /// </summary>
    public class DefinitionSnapshot
    {
        public string FilePath { get; set; }
        public string UserMessageId { get; set; }
        public string ConversationId { get; set; }
        public int MessageIndex { get; set; }
        public DateTime Timestamp { get; set; }
        public string RunId { get; set; }
        /// <summary>
        /// -1 marks a message-level snapshot: CaptureSnapshot sets it together with a null RunId,
        /// while step snapshots carry their real index.
        /// </summary>
        public int StepIndex { get; set; } = -1;
    }

    /// <summary>
    /// Per-conversation, file-backed snapshot store. Snapshots are encrypted and written
    /// under the plugin data directory.
    /// </summary>
    public class DefinitionSnapshotStore
    {
        /// <summary>
        /// Once this many entries exist, WriteSnapshot evicts before adding a new key; overwriting
        /// an existing key never evicts.
        /// </summary>
        const int MaxSnapshots = 60;
        const string SnapshotExtension = ".snapshot.enc";

        /// <summary>
        /// Keys are either user message ids or StepKey strings in this one dictionary, so every
        /// lookup and removal method below works for both kinds.
        /// </summary>
        readonly Dictionary<string, DefinitionSnapshot> _snapshots = new Dictionary<string, DefinitionSnapshot>();
        readonly string _snapshotsDirectory;
        /// <summary>
        /// Derived once per instance and used both for encrypting in WriteSnapshot and for
        /// decrypting in LoadSnapshotBytes.
        /// </summary>
        readonly byte[] _encryptionKey;

        /// <summary>
        /// Builds the dictionary key for a run step. For example, StepKey("r1", 2) gives
        /// "r1::step2", which SafeFileName later turns into the file name "r1__step2.snapshot.enc".
        /// </summary>
        public static string StepKey(string runId, int stepIndex)
        {
            return runId + "::step" + stepIndex;
        }

        /// <summary>Number of snapshots currently tracked (all in-memory metadata).</summary>
        public int Count => _snapshots.Count;

        public DefinitionSnapshotStore(string sessionId)
        {
            // Each session gets its own folder under "Snapshots", so Clear can delete it wholesale
            // without touching other sessions.
            _snapshotsDirectory = Path.Combine(PlatformHelper.GetPluginDataDirectory(), "Snapshots", sessionId);
            _encryptionKey = EncryptionHelper.GenerateEncryptionKey("_Snapshot_Salt");
            // Runs on every construction and may delete any session folder, this one included,
            // whose last write is more than 24 hours old.
            CleanupOrphanedSnapshots();
        }

        /// <summary>
        /// Returns false without writing for an empty id or a null document; capturing the same id
        /// again replaces the earlier file and metadata.
        /// </summary>
        public bool CaptureSnapshot(string userMessageId, GH_Document document, string conversationId, int messageIndex)
        {
            if (string.IsNullOrEmpty(userMessageId) || document == null)
                return false;

            // The metadata is built by the factory only after the file is written, so a failed
            // capture adds no entry and the Timestamp reflects the write time.
            return WriteSnapshot(userMessageId, document, () => new DefinitionSnapshot
            {
                UserMessageId = userMessageId,
                ConversationId = conversationId,
                MessageIndex = messageIndex,
                RunId = null,
                StepIndex = -1,
                Timestamp = DateTime.Now,
            });
        }

        /// <summary>
        /// Captures a snapshot for a specific step of a run. Keyed on
        /// <c>{runId}::step{stepIndex}</c>; duplicate keys overwrite the on-disk file.
        /// </summary>
        public bool CaptureStepSnapshot(string runId, int stepIndex, GH_Document document,
            string conversationId, string userMessageId, int messageIndex)
        {
            // Unlike CaptureSnapshot, this does not check userMessageId; the id is stored so that
            // EvictOldest can drop the message snapshot along with the run.
            if (string.IsNullOrEmpty(runId) || document == null)
                return false;

            var key = StepKey(runId, stepIndex);
            return WriteSnapshot(key, document, () => new DefinitionSnapshot
            {
                UserMessageId = userMessageId,
                ConversationId = conversationId,
                MessageIndex = messageIndex,
                RunId = runId,
                StepIndex = stepIndex,
                Timestamp = DateTime.Now,
            });
        }

        /// <summary>
        /// Serializes the document into a binary GH_Archive under the name "Definition", encrypts
        /// it, makes room under the cap, writes the file and then records the metadata; any failure
        /// returns false.
        /// </summary>
        bool WriteSnapshot(string key, GH_Document document, Func<DefinitionSnapshot> metaFactory)
        {
            try
            {
                var archive = new GH_Archive();
                if (!archive.AppendObject(document, "Definition"))
                {
                    LogError("WriteSnapshot", "GH_Archive.AppendObject returned false");
                    return false;
                }
                var plain = archive.Serialize_Binary();
                if (plain == null || plain.Length == 0)
                {
                    LogError("WriteSnapshot", "Serialization produced empty bytes");
                    return false;
                }
                var cipher = EncryptionHelper.EncryptBytes(plain, _encryptionKey);

                // Created on demand because Clear deletes the whole folder and later captures must
                // still succeed.
                if (!Directory.Exists(_snapshotsDirectory))
                    Directory.CreateDirectory(_snapshotsDirectory);

                // Evict the oldest snapshots (with their run group) until under the cap
                while (_snapshots.Count >= MaxSnapshots && !_snapshots.ContainsKey(key))
                    EvictOldest();

                // Colons are replaced because they are not valid in Windows file names. The same
                // key always maps to the same path, so a repeat capture overwrites the file in
                // place.
                var filePath = Path.Combine(_snapshotsDirectory, SafeFileName(key) + SnapshotExtension);
                File.WriteAllBytes(filePath, cipher);

                var meta = metaFactory();
                meta.FilePath = filePath;
                // The entry is recorded only after the write has succeeded.
                _snapshots[key] = meta;
                return true;
            }
            catch (Exception ex)
            {
                LogError("WriteSnapshot", "Failed to capture snapshot: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Picks the entry with the earliest Timestamp. If that entry belongs to a run, every
        /// snapshot of the run goes with it, plus the snapshot keyed by its UserMessageId, so one
        /// call can free several slots. For example, if the oldest entry is step 0 of run R for
        /// message M, all of R's steps and M's snapshot are removed. A message-level snapshot is
        /// evicted alone.
        /// </summary>
        void EvictOldest()
        {
            if (_snapshots.Count == 0)
                return;

            var oldest = _snapshots.OrderBy(kvp => kvp.Value.Timestamp).First();
            var runId = oldest.Value.RunId;
            List<string> keysToEvict;
            if (!string.IsNullOrEmpty(runId))
            {
                keysToEvict = _snapshots
                    .Where(kvp => kvp.Value.RunId == runId
                                  || kvp.Key == oldest.Value.UserMessageId)
                    .Select(kvp => kvp.Key)
                    .ToList();
            }
            else
            {
                keysToEvict = new List<string> { oldest.Key };
            }
            foreach (var k in keysToEvict)
            {
                if (_snapshots.TryGetValue(k, out var meta))
                {
                    DeleteSnapshotFile(meta.FilePath);
                    _snapshots.Remove(k);
                }
            }
        }

        static string SafeFileName(string key)
        {
            return key.Replace(':', '_');
        }

        /// <summary>Loads and decrypts a snapshot for restore. Returns null if missing/invalid.</summary>
        public byte[] LoadSnapshotBytes(string userMessageId)
        {
            // Works for any key, including StepKey strings; a tracked entry whose file has
            // vanished also returns null.
            if (!_snapshots.TryGetValue(userMessageId, out var meta))
                return null;
            if (string.IsNullOrEmpty(meta.FilePath) || !File.Exists(meta.FilePath))
                return null;

            try
            {
                var cipher = File.ReadAllBytes(meta.FilePath);
                return EncryptionHelper.DecryptBytes(cipher, _encryptionKey);
            }
            catch (Exception ex)
            {
                LogError("LoadSnapshotBytes", "Failed to load/decrypt snapshot: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Restores the supplied document to a previously serialized byte state.
        /// </summary>
        public static bool RestoreDocument(byte[] documentBytes, GH_Document document)
        {
            // Returns false for null or empty bytes or a null document, without touching the
            // document.
            if (documentBytes == null || documentBytes.Length == 0 || document == null)
                return false;

            try
            {
                var archive = new GH_Archive();
                if (!archive.Deserialize_Binary(documentBytes))
                {
                    LogError("RestoreDocument", "Failed to deserialize snapshot bytes");
                    return false;
                }

                // Solutions are turned off so that removing and re-adding objects does not start a
                // recomputation midway; the finally block puts the prior setting back even on
                // failure.
                var prior = GH_Document.EnableSolutions;
                GH_Document.EnableSolutions = false;
                try
                {
                    // The archive is first extracted into a scratch document so a snapshot that
                    // cannot be read leaves the live document untouched.
                    if (!archive.ExtractObject(new GH_Document(), "Definition"))
                    {
                        LogError("RestoreDocument", "GH_Archive.ExtractObject returned false");
                        return false;
                    }

                    // The objects are copied to a list first, because removing them while
                    // enumerating the live collection would invalidate it.
                    foreach (var obj in document.Objects.ToList())
                        document.RemoveObject(obj, false);

                    // The undo history is cleared, so the restore cannot be stepped back with
                    // Undo.
                    document.UndoServer.Clear();

                    if (!archive.ExtractObject(document, "Definition"))
                    {
                        LogError("RestoreDocument", "GH_Archive.ExtractObject returned false");
                        return false;
                    }
                }
                finally
                {
                    GH_Document.EnableSolutions = prior;
                }

                // A full new solution runs on the restored definition only when solutions were
                // enabled beforehand.
                if (prior)
                    document.NewSolution(true);

                return true;
            }
            catch (Exception ex)
            {
                LogError("RestoreDocument", "Failed to restore document: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Null or empty ids return null instead of throwing.
        /// </summary>
        public DefinitionSnapshot GetSnapshot(string userMessageId)
        {
            if (string.IsNullOrEmpty(userMessageId))
                return null;
            _snapshots.TryGetValue(userMessageId, out var snapshot);
            return snapshot;
        }

        public bool HasSnapshot(string userMessageId)
        {
            return !string.IsNullOrEmpty(userMessageId) && _snapshots.ContainsKey(userMessageId);
        }

        /// <summary>
        /// Drops every entry, step snapshots included, whose MessageIndex is greater than the
        /// target's; the target and entries with an equal index stay. For example, a target at
        /// index 3 keeps 0 to 3 and removes 4 and 5. An unknown id does nothing.
        /// </summary>
        public void RemoveSnapshotsAfter(string userMessageId)
        {
            if (!_snapshots.TryGetValue(userMessageId, out var targetSnapshot))
                return;

            var toRemove = _snapshots
                .Where(kvp => kvp.Value.MessageIndex > targetSnapshot.MessageIndex)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in toRemove)
            {
                DeleteSnapshotFile(_snapshots[key].FilePath);
                _snapshots.Remove(key);
            }
        }

        public DefinitionSnapshot GetStepSnapshot(string runId, int stepIndex)
        {
            return GetSnapshot(StepKey(runId, stepIndex));
        }

        /// <summary>Loads and decrypts a step snapshot for run-scoped restore. Returns null if missing/invalid.</summary>
        public byte[] LoadStepSnapshotBytes(string runId, int stepIndex)
        {
            return LoadSnapshotBytes(StepKey(runId, stepIndex));
        }

        public bool HasStepSnapshot(string runId, int stepIndex)
        {
            return HasSnapshot(StepKey(runId, stepIndex));
        }

        /// <summary>
        /// Drops step snapshots for the given run whose step index is &gt;= fromStepIndex.
        /// </summary>
        public void RemoveSnapshotsForRunFrom(string runId, int fromStepIndex)
        {
            // Only entries of this run match, so message-level snapshots, whose RunId is null,
            // survive. With fromStepIndex 2, steps 2, 3 and later are removed while 0 and 1 are
            // kept.
            if (string.IsNullOrEmpty(runId))
                return;

            var toRemove = _snapshots
                .Where(kvp => kvp.Value.RunId == runId && kvp.Value.StepIndex >= fromStepIndex)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in toRemove)
            {
                DeleteSnapshotFile(_snapshots[key].FilePath);
                _snapshots.Remove(key);
            }
        }

        /// <summary>
        /// Removes a run's step snapshots and its user-message snapshot.
        /// </summary>
        public void RemoveRun(string runId, string userMessageId)
        {
            // Either argument may be null or empty, which simply turns off that half of the match.
            var toRemove = _snapshots
                .Where(kvp =>
                    (!string.IsNullOrEmpty(runId) && kvp.Value.RunId == runId)
                    || (!string.IsNullOrEmpty(userMessageId) && kvp.Key == userMessageId))
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in toRemove)
            {
                DeleteSnapshotFile(_snapshots[key].FilePath);
                _snapshots.Remove(key);
            }
        }

        /// <summary>
        /// Memory is cleared before the folder is deleted, so even if the deletion fails no entry
        /// is left pointing at a file.
        /// </summary>
        public void Clear()
        {
            _snapshots.Clear();
            try
            {
                if (Directory.Exists(_snapshotsDirectory))
                {
                    Directory.Delete(_snapshotsDirectory, true);
                }
            }
            catch (Exception ex)
            {
                LogError("Clear", "Failed to delete snapshot directory: " + ex.Message);
            }
        }

        /// <summary>
        /// Static and independent of the session: it scans every folder under the shared Snapshots
        /// root and deletes those whose LastWriteTime is more than 24 hours old. Failures are
        /// swallowed per folder, so one locked folder does not stop the rest.
        /// </summary>
        static void CleanupOrphanedSnapshots()
        {
            try
            {
                var snapshotsRoot = Path.Combine(PlatformHelper.GetPluginDataDirectory(), "Snapshots");
                if (!Directory.Exists(snapshotsRoot))
                    return;

                foreach (var sessionDir in Directory.GetDirectories(snapshotsRoot))
                {
                    try
                    {
                        var info = new DirectoryInfo(sessionDir);
                        if (info.LastWriteTime < DateTime.Now.AddHours(-24))
                            Directory.Delete(sessionDir, true);
                    }
                    catch
                    {
                        // best-effort per-session cleanup
                    }
                }
            }
            catch
            {
                // best-effort root cleanup
            }
        }

        /// <summary>
        /// Errors are logged rather than thrown, so callers still remove the metadata entry and
        /// continue their loops.
        /// </summary>
        static void DeleteSnapshotFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    File.Delete(filePath);
            }
            catch (Exception ex)
            {
                LogError("DeleteSnapshotFile", "Failed to delete snapshot file: " + ex.Message);
            }
        }

        static void LogError(string source, string message)
        {
            DevelopmentLogger.LogError("DefinitionSnapshotStore", $"{source}: {message}", null);
        }
    }
}
