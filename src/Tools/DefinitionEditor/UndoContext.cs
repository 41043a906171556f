using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Tools.DefinitionEditor
{
    /// <summary>
    /// Context manager for batching Grasshopper document edits into a single undoable operation.
    /// Implements proper undo/redo integration with IDisposable pattern for resource cleanup.
    /// </summary>
    public class UndoContext : IDisposable
    {
        private const string CLASS_NAME = "UndoContext";
        
        private readonly GH_Document _document;
        private readonly GH_UndoRecord _undoRecord;
        private readonly List<GH_UndoAction> _actions;
        private bool _isCommitted;
        private bool _isDisposed;

        /// <summary>
        /// Creates a new undo context for batching document modifications.
        /// </summary>
        /// <param name="document">Target Grasshopper document</param>
        /// <param name="undoName">Human-readable name for this operation (shown in Edit > Undo menu)</param>
        public UndoContext(GH_Document document, string undoName)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // A null name falls back to a fixed label so the undo menu entry always has text.
            _undoRecord = new GH_UndoRecord(undoName ?? "Edit Command");
            _actions = new List<GH_UndoAction>();
            _isCommitted = false;
            _isDisposed = false;
        }

        /// <summary>
        /// Records the addition of an object to the document.
        /// </summary>
        /// <param name="obj">The object that was added</param>
        public void RecordObjectAddition(IGH_DocumentObject obj)
        {
            // Calls after Commit or Dispose are ignored silently, so edits made after committing
            // never join this undo step.
            if (_isDisposed || _isCommitted || obj == null)
                return;

            try
            {
                var action = new GH_AddObjectAction(obj);
                // The action goes into the record before the list; if AddAction throws, the list
                // count stays unchanged and Commit can skip an empty record.
                _undoRecord.AddAction(action);
                // The list only counts actions for Commit and Dispose; the record held by the undo
                // server is what undo replays.
                _actions.Add(action);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(CLASS_NAME, "RecordObjectAddition", 
                    $"Failed to record addition: {ex.Message}");
            }
        }

        /// <summary>
        /// Records the removal of an object from the document.
        /// </summary>
        /// <param name="obj">The object that was removed</param>
        public void RecordObjectRemoval(IGH_DocumentObject obj)
        {
            if (_isDisposed || _isCommitted || obj == null)
                return;

            try
            {
                var action = new GH_RemoveObjectAction(obj);
                _undoRecord.AddAction(action);
                _actions.Add(action);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(CLASS_NAME, "RecordObjectRemoval", 
                    $"Failed to record removal: {ex.Message}");
            }
        }

        /// <summary>
        /// Records a wire connection action.
        /// </summary>
        /// <param name="targetParam">Target parameter that had wires modified</param>
        public void RecordWireAction(IGH_Param targetParam)
        {
            if (_isDisposed || _isCommitted || targetParam == null)
                return;

            try
            {
                // One wire action covers the wires of a single target parameter, so each changed
                // parameter needs its own call.
                var action = new GH_WireAction(targetParam);
                _undoRecord.AddAction(action);
                _actions.Add(action);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(CLASS_NAME, "RecordWireAction", 
                    $"Failed to record wire action: {ex.Message}");
            }
        }

        /// <summary>
        /// Records a generic object state change.
        /// Use this for complex modifications that don't fit add/remove/wire categories.
        /// </summary>
        /// <param name="obj">Object whose state changed</param>
        public void RecordGenericObjectState(IGH_DocumentObject obj)
        {
            if (_isDisposed || _isCommitted || obj == null)
                return;

            try
            {
                // Use this for property or layout edits that the add, remove and wire actions do
                // not capture.
                var action = new GH_GenericObjectAction(obj);
                _undoRecord.AddAction(action);
                _actions.Add(action);
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning(CLASS_NAME, "RecordGenericObjectState", 
                    $"Failed to record generic state: {ex.Message}");
            }
        }

        /// <summary>
        /// Commits the undo record to the document's undo history.
        /// Once committed, the undo operation becomes available in Edit > Undo menu.
        /// </summary>
        public void Commit()
        {
            if (_isDisposed || _isCommitted)
                return;

            // An empty context pushes nothing, so a command that changed nothing leaves no blank
            // entry in the undo history, yet the context is still marked committed below.
            if (_actions.Count > 0)
            {
                try
                {
                    _document.UndoServer.PushUndoRecord(_undoRecord);
                    DevelopmentLogger.LogInfo(CLASS_NAME, 
                        $"undo committed: '{_undoRecord.Name}' ({_actions.Count} actions)");
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogWarning(CLASS_NAME, "Commit", 
                        $"Failed to commit undo record: {ex.Message}");
                }
            }

            // Set even when the push threw, so a failed commit is not retried; a second Commit
            // call and any later Record calls become no-ops.
            _isCommitted = true;
        }

        /// <summary>
        /// Gets the number of recorded actions in this context.
        /// </summary>
        public int ActionCount => _actions.Count;

        /// <summary>
        /// Gets whether this context has been committed.
        /// </summary>
        public bool IsCommitted => _isCommitted;

        /// <summary>
        /// Gets the name of the undo operation.
        /// </summary>
        public string UndoName => _undoRecord.Name;

        /// <summary>
        /// Disposes the undo context.
        /// IMPORTANT: Does NOT automatically commit - you must call Commit() explicitly.
        /// This ensures controlled commit timing and allows cancellation if needed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            // Only a context that recorded actions and was never committed warns here; an empty
            // context or a committed one disposes silently, and nothing is pushed to the undo
            // server from this path.
            if (!_isCommitted && _actions.Count > 0)
            {
                DevelopmentLogger.LogWarning(CLASS_NAME, "Dispose", 
                    $"Undo context disposed without commit - {_actions.Count} actions lost");
            }

            _isDisposed = true;
        }
    }
}
