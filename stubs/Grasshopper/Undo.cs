// Stand-in for the host library Grasshopper: undo records and actions
// (Grasshopper.Kernel.Undo, Grasshopper.Kernel.Undo.Actions). Own plain code: actions keep the
// object, its wires by instance id and (for generic state) an archive chunk of it.
using GH_IO.Serialization;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
        bool ExpiresSolution { get; }
        void Undo(GH_Document doc);
        void Redo(GH_Document doc);
    }

    public abstract class GH_UndoAction : IGH_UndoAction
    {
        public virtual bool ExpiresSolution => true;
        public void Undo(GH_Document doc) => Internal_Undo(doc);
        public void Redo(GH_Document doc) => Internal_Redo(doc);
        protected abstract void Internal_Undo(GH_Document doc);
        protected abstract void Internal_Redo(GH_Document doc);
    }

    public class GH_UndoRecord
    {
        readonly List<IGH_UndoAction> _actions = new List<IGH_UndoAction>();

        public GH_UndoRecord() : this("Undo") { }
        public GH_UndoRecord(string name) { Name = name; Guid = Guid.NewGuid(); Time = DateTime.Now; }
        public GH_UndoRecord(string name, IGH_UndoAction action) : this(name) { AddAction(action); }

        public string Name { get; set; }
        public Guid Guid { get; }
        public DateTime Time { get; }
        public IList<IGH_UndoAction> Actions => _actions.AsReadOnly();
        public int ActionCount => _actions.Count;

        public void AddAction(IGH_UndoAction action)
        {
            if (action != null) _actions.Add(action);
        }

        /// <summary>Undoes the actions last to first.</summary>
        public void Undo(GH_Document doc)
        {
            for (int i = _actions.Count - 1; i >= 0; i--) _actions[i].Undo(doc);
        }

        public void Redo(GH_Document doc)
        {
            foreach (var a in _actions) a.Redo(doc);
        }
    }

    public class GH_UndoServer
    {
        readonly GH_Document _document;
        readonly List<GH_UndoRecord> _undo = new List<GH_UndoRecord>();
        readonly List<GH_UndoRecord> _redo = new List<GH_UndoRecord>();

        public GH_UndoServer(GH_Document document) { _document = document; }

        public int UndoCount => _undo.Count;
        public int RedoCount => _redo.Count;
        public string FirstUndoName => _undo.Count == 0 ? null : _undo[_undo.Count - 1].Name;
        public string FirstRedoName => _redo.Count == 0 ? null : _redo[_redo.Count - 1].Name;

        public void PushUndoRecord(GH_UndoRecord record)
        {
            if (record == null) return;
            _undo.Add(record);
            _redo.Clear();
        }

        public Guid PushUndoRecord(string name, IGH_UndoAction action)
        {
            var record = new GH_UndoRecord(name, action);
            PushUndoRecord(record);
            return record.Guid;
        }

        public void Undo()
        {
            if (_undo.Count == 0) return;
            var record = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            record.Undo(_document);
            _redo.Add(record);
            _document.NewSolution(false);
        }

        public void Redo()
        {
            if (_redo.Count == 0) return;
            var record = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            record.Redo(_document);
            _undo.Add(record);
            _document.NewSolution(false);
        }

        public void Clear()
        {
            _undo.Clear();
            _redo.Clear();
        }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    /// <summary>The wires of an object's parameters (by instance id) and the groups holding it.</summary>
    internal class GH_ObjectLinks
    {
        readonly List<KeyValuePair<IGH_Param, List<Guid>>> _sources = new List<KeyValuePair<IGH_Param, List<Guid>>>();
        readonly List<KeyValuePair<IGH_Param, List<Guid>>> _recipients = new List<KeyValuePair<IGH_Param, List<Guid>>>();
        readonly List<Guid> _groups = new List<Guid>();

        public static GH_ObjectLinks Capture(IGH_DocumentObject obj)
        {
            var links = new GH_ObjectLinks();
            foreach (var p in GH_Document.ParamsOf(obj))
            {
                links._sources.Add(new KeyValuePair<IGH_Param, List<Guid>>(p, p.Sources.Select(s => s.InstanceGuid).ToList()));
                links._recipients.Add(new KeyValuePair<IGH_Param, List<Guid>>(p, p.Recipients.Select(r => r.InstanceGuid).ToList()));
            }
            var doc = obj.OnPingDocument();
            if (doc != null)
                links._groups.AddRange(doc.Objects.OfType<GH_Group>().Where(g => g.ObjectIDs.Contains(obj.InstanceGuid)).Select(g => g.InstanceGuid));
            return links;
        }

        public void Restore(GH_Document doc, IGH_DocumentObject obj)
        {
            foreach (var kv in _sources)
                foreach (var id in kv.Value)
                    if (doc.FindObject(id, false) is IGH_Param source) kv.Key.AddSource(source);
            foreach (var kv in _recipients)
                foreach (var id in kv.Value)
                    if (doc.FindObject(id, false) is IGH_Param recipient) recipient.AddSource(kv.Key);
            foreach (var id in _groups)
                (doc.FindObject(id, true) as GH_Group)?.AddObject(obj.InstanceGuid);
        }
    }

    public class GH_AddObjectAction : GH_UndoAction
    {
        readonly IGH_DocumentObject _object;
        GH_ObjectLinks _links;

        public GH_AddObjectAction(IGH_DocumentObject obj) { _object = obj; }

        protected override void Internal_Undo(GH_Document doc)
        {
            _links = GH_ObjectLinks.Capture(_object);
            doc.RemoveObject(_object, false);
        }

        protected override void Internal_Redo(GH_Document doc)
        {
            doc.AddObject(_object, false);
            _links?.Restore(doc, _object);
        }
    }

    public class GH_RemoveObjectAction : GH_UndoAction
    {
        readonly IGH_DocumentObject _object;
        GH_ObjectLinks _links;

        /// <summary>Made before the object is removed, so its wires and groups can be put back.</summary>
        public GH_RemoveObjectAction(IGH_DocumentObject obj)
        {
            _object = obj;
            _links = GH_ObjectLinks.Capture(obj);
        }

        protected override void Internal_Undo(GH_Document doc)
        {
            doc.AddObject(_object, false);
            _links.Restore(doc, _object);
        }

        protected override void Internal_Redo(GH_Document doc)
        {
            _links = GH_ObjectLinks.Capture(_object);
            doc.RemoveObject(_object, false);
        }
    }

    public class GH_WireAction : GH_UndoAction
    {
        readonly IGH_Param _param;
        List<Guid> _sources;

        /// <summary>Made before the parameter's wires change; undo and redo swap its sources with the recorded ones.</summary>
        public GH_WireAction(IGH_Param param)
        {
            _param = param;
            _sources = param.Sources.Select(s => s.InstanceGuid).ToList();
        }

        protected override void Internal_Undo(GH_Document doc) => Swap(doc);
        protected override void Internal_Redo(GH_Document doc) => Swap(doc);

        void Swap(GH_Document doc)
        {
            var current = _param.Sources.Select(s => s.InstanceGuid).ToList();
            _param.RemoveAllSources();
            foreach (var id in _sources)
                if (doc.FindObject(id, false) is IGH_Param source) _param.AddSource(source);
            _sources = current;
        }
    }

    public class GH_GenericObjectAction : GH_UndoAction
    {
        readonly IGH_DocumentObject _object;
        GH_Chunk _state;

        /// <summary>Made before the object changes; undo and redo swap its state with the recorded one (wires excepted).</summary>
        public GH_GenericObjectAction(IGH_DocumentObject obj)
        {
            _object = obj;
            _state = Capture(obj);
        }

        static GH_Chunk Capture(IGH_DocumentObject obj)
        {
            var chunk = new GH_Chunk("Object");
            obj.Write(chunk);
            return chunk;
        }

        protected override void Internal_Undo(GH_Document doc) => Swap();
        protected override void Internal_Redo(GH_Document doc) => Swap();

        void Swap()
        {
            var current = Capture(_object);
            _object.Read(_state);
            foreach (var p in GH_Document.ParamsOf(_object))
                if (p is IGH_ParamLinks links) links.PendingSources = null;
            _state = current;
            _object.ExpireSolution(false);
        }
    }
}
