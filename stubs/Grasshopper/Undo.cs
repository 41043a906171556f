// Stand-in for the host library Grasshopper: undo records and actions
// (Grasshopper.Kernel.Undo, Grasshopper.Kernel.Undo.Actions). Own plain code: the plug-in records
// actions and pushes records, and the host program has no undo command, so the stand-in keeps
// the records but nothing replays them and an action keeps nothing of its object.
namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
    }

    public abstract class GH_UndoAction : IGH_UndoAction
    {
    }

    public class GH_UndoRecord
    {
        readonly List<IGH_UndoAction> _actions = new List<IGH_UndoAction>();

        public GH_UndoRecord(string name) { Name = name; }

        public string Name { get; set; }

        public void AddAction(IGH_UndoAction action)
        {
            if (action != null) _actions.Add(action);
        }
    }

    public class GH_UndoServer
    {
        readonly List<GH_UndoRecord> _undo = new List<GH_UndoRecord>();

        public void PushUndoRecord(GH_UndoRecord record)
        {
            if (record == null) return;
            _undo.Add(record);
        }

        public void Clear() => _undo.Clear();
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    public class GH_AddObjectAction : GH_UndoAction
    {
        public GH_AddObjectAction(IGH_DocumentObject obj) { }
    }

    public class GH_RemoveObjectAction : GH_UndoAction
    {
        public GH_RemoveObjectAction(IGH_DocumentObject obj) { }
    }

    public class GH_WireAction : GH_UndoAction
    {
        public GH_WireAction(IGH_Param param) { }
    }

    public class GH_GenericObjectAction : GH_UndoAction
    {
        public GH_GenericObjectAction(IGH_DocumentObject obj) { }
    }
}
