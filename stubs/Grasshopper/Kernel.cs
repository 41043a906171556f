// Stand-in for the host library Grasshopper (namespaces Grasshopper and Grasshopper.Kernel):
// the document model, objects, parameters and their wiring, components, the component
// catalog and assembly info. Own plain code with the host's names; no Grasshopper logic is
// rebuilt beyond what the plug-in reads back.
using System.Collections;
using System.Drawing;
using System.Reflection;
using System.Threading;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;

namespace Grasshopper
{
    public delegate void CanvasCreatedEventHandler(GH_Canvas canvas);

    /// <summary>The host's singletons. The host program (or a test) sets the canvas and editor.</summary>
    public static class Instances
    {
        static GH_DocumentServer _documentServer;
        static GH_ComponentServer _componentServer;
        static GH_Canvas _activeCanvas;

        /// <summary>Raised when a new canvas becomes the active one.</summary>
        public static event CanvasCreatedEventHandler CanvasCreated;

        public static GH_Canvas ActiveCanvas
        {
            get { return _activeCanvas; }
            set
            {
                if (_activeCanvas == value) return;
                _activeCanvas = value;
                if (value != null) CanvasCreated?.Invoke(value);
            }
        }
        public static GH_DocumentEditor DocumentEditor { get; set; }

        public static GH_DocumentServer DocumentServer
        {
            get { return _documentServer ?? (_documentServer = new GH_DocumentServer()); }
            set { _documentServer = value; }
        }

        public static GH_ComponentServer ComponentServer
        {
            get { return _componentServer ?? (_componentServer = new GH_ComponentServer()); }
            set { _componentServer = value; }
        }
    }

    public static class Versioning
    {
        /// <summary>
        /// A fixed version in this stub, unlike Grasshopper, where Versioning.Version reports the
        /// version of the Grasshopper that is actually running.
        /// </summary>
        public static Version Version => new Version(1, 0, 7, 0);
    }
}

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }
    public enum GH_ParameterSide { Input, Output }
    public enum GH_DataMapping { None, Flatten, Graft }
    public enum GH_RuntimeMessageLevel { Blank, Remark, Warning, Error }
    public enum GH_ObjectType { CompiledObject, UserObject, ClusterObject }
    public enum GH_ProcessStep { PreProcess, Process, PostProcess }
    public enum GH_LoadingInstruction { Proceed, Abort }

    [Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
        quarternary = 16,
        quinary = 32,
        senary = 64,
        septenary = 128,
        obscure = 65536,
    }

    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_SolutionEventArgs : EventArgs
    {
    }

    // ---------------------------------------------------------------- interfaces

    public interface IGH_InstanceDescription
    {
        Guid InstanceGuid { get; }
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
    }

    public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
    {
        IGH_Attributes Attributes { get; set; }
        Guid ComponentGuid { get; }
        GH_Exposure Exposure { get; }
        Bitmap Icon_24x24 { get; }
        bool Obsolete { get; }
        void CreateAttributes();
        void ExpireSolution(bool recompute);
        void OnDisplayExpired(bool redraw);
        GH_Document OnPingDocument();
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
        void NewInstanceGuid();
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        bool Locked { get; set; }
        IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
        void ClearRuntimeMessages();
        void CollectData();
        void ComputeData();
        void ClearData();
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
    }

    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_Param : IGH_ActiveObject
    {
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        GH_ParamAccess Access { get; set; }
        Type Type { get; }
        string TypeName { get; }
        bool Optional { get; set; }
        GH_DataMapping DataMapping { get; set; }
        bool Reverse { get; set; }
        bool Simplify { get; set; }
        IGH_Structure VolatileData { get; }
    }

    public interface IGH_VariableParameterComponent
    {
        bool CanInsertParameter(GH_ParameterSide side, int index);
        bool CanRemoveParameter(GH_ParameterSide side, int index);
        IGH_Param CreateParameter(GH_ParameterSide side, int index);
        bool DestroyParameter(GH_ParameterSide side, int index);
        void VariableParameterMaintenance();
    }

    public interface IGH_Attributes
    {
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes GetTopLevel { get; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
    }

    /// <summary>
    /// An empty interface in this stub, unlike Grasshopper, whose IGH_DataAccess declares GetData,
    /// SetData and their list and tree forms, through which SolveInstance reads inputs and writes
    /// outputs.
    /// </summary>
    public interface IGH_DataAccess
    {
    }

    public interface IGH_ObjectProxy
    {
        IGH_InstanceDescription Desc { get; }
        Guid Guid { get; }
        Guid LibraryGuid { get; }
        GH_Exposure Exposure { get; set; }
        Bitmap Icon { get; }
        GH_ObjectType Kind { get; }
        bool Obsolete { get; }
        Type Type { get; }
        IGH_DocumentObject CreateInstance();
    }

    // ---------------------------------------------------------------- descriptions and objects

    public class GH_InstanceDescription : IGH_InstanceDescription
    {
        public GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }
        public GH_InstanceDescription(IGH_InstanceDescription other)
            : this(other.Name, other.NickName, other.Description, other.Category, other.SubCategory) { }

        public Guid InstanceGuid { get; internal set; }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;
        Guid _instanceGuid = Guid.NewGuid();
        internal GH_Document m_document;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }

        public Guid InstanceGuid => _instanceGuid;
        public virtual string Name { get; set; }
        public virtual string NickName { get; set; }
        public virtual string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }

        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        public virtual bool Obsolete => false;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
            set { m_attributes = value; }
        }

        public abstract void CreateAttributes();

        public void NewInstanceGuid() => _instanceGuid = Guid.NewGuid();
        public void NewInstanceGuid(Guid uuid) => _instanceGuid = uuid;

        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }

        public virtual void ExpireSolution(bool recompute)
        {
            // Nothing is marked expired here: with recompute true this stub runs a full
            // NewSolution, and with false it does nothing. Grasshopper instead expires this object
            // and its downstream recipients, so that the next solution recomputes only those.
            if (recompute) OnPingDocument()?.NewSolution(false);
        }

        public virtual void OnDisplayExpired(bool redraw)
        {
            if (redraw) Instances.ActiveCanvas?.Invalidate();
        }

        public virtual GH_Document OnPingDocument() => m_document;

        /// <summary>The stand-in's layout size of the object on the canvas.</summary>
        internal virtual SizeF LayoutSize => new SizeF(50f, 20f);

        public override string ToString() => Name;

        /// <summary>Writes the object's state into an archive chunk (the stand-in's own format).</summary>
        public virtual bool Write(GH_IWriter writer)
        {
            writer.SetGuid("InstanceGuid", InstanceGuid);
            writer.SetString("Name", Name);
            writer.SetString("NickName", NickName);
            writer.SetString("Description", Description);
            if (m_attributes != null)
            {
                var a = writer.CreateChunk("Attributes");
                a.SetDrawingPointF("Pivot", m_attributes.Pivot);
                var b = m_attributes.Bounds;
                a.SetDrawingPointF("BoundsLocation", b.Location);
                a.SetDrawingPointF("BoundsSize", new PointF(b.Width, b.Height));
                a.SetBoolean("Selected", m_attributes.Selected);
            }
            return true;
        }

        public virtual bool Read(GH_IReader reader)
        {
            if (reader.ItemExists("InstanceGuid")) NewInstanceGuid(reader.GetGuid("InstanceGuid"));
            if (reader.ItemExists("Name")) Name = reader.GetString("Name");
            if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
            if (reader.ItemExists("Description")) Description = reader.GetString("Description");
            var a = reader.FindChunk("Attributes");
            if (a != null)
            {
                var attributes = Attributes;
                var location = a.GetDrawingPointF("BoundsLocation");
                var size = a.GetDrawingPointF("BoundsSize");
                attributes.Pivot = a.GetDrawingPointF("Pivot");
                attributes.Bounds = new RectangleF(location.X, location.Y, size.X, size.Y);
                attributes.Selected = a.GetBoolean("Selected");
            }
            return true;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        public virtual bool Locked { get; set; }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) =>
            _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        public void ClearRuntimeMessages() => _messages.Clear();

        public virtual void CollectData() { }
        public virtual void ComputeData() { }
        public virtual void ClearData() => ClearRuntimeMessages();

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("Locked", Locked);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Locked")) Locked = reader.GetBoolean("Locked");
            return true;
        }
    }

    // ---------------------------------------------------------------- parameters

    /// <summary>The stand-in's own bookkeeping on parameters: owning component and archived sources awaiting resolution.</summary>
    internal interface IGH_ParamLinks
    {
        IGH_Component OwnerComponent { get; set; }
        List<Guid> PendingSources { get; set; }
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_ParamLinks where T : class, IGH_Goo
    {
        readonly List<IGH_Param> _sources = new List<IGH_Param>();
        readonly List<IGH_Param> _recipients = new List<IGH_Param>();
        protected GH_Structure<T> m_data = new GH_Structure<T>();

        protected GH_Param(string name, string nickname, string description, string category, string subCategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subCategory)
        {
            Access = access;
        }

        /// <summary>The component that owns this parameter, if it is a component input or output.</summary>
        internal IGH_Component OwnerComponent { get; set; }
        IGH_Component IGH_ParamLinks.OwnerComponent { get => OwnerComponent; set => OwnerComponent = value; }
        List<Guid> IGH_ParamLinks.PendingSources { get; set; }

        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;

        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_DataMapping DataMapping { get; set; }
        public bool Reverse { get; set; }
        public bool Simplify { get; set; }
        public virtual bool Hidden { get; set; }

        /// <summary>The parameter's context menu: its data-mapping toggles, each changing the parameter when clicked.</summary>
        public virtual bool AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            void Toggle(string text, bool on, Action click)
                => menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem(text, null, (s, e) => click()) { Checked = on });
            Toggle("Flatten", DataMapping == GH_DataMapping.Flatten, () => DataMapping = DataMapping == GH_DataMapping.Flatten ? GH_DataMapping.None : GH_DataMapping.Flatten);
            Toggle("Graft", DataMapping == GH_DataMapping.Graft, () => DataMapping = DataMapping == GH_DataMapping.Graft ? GH_DataMapping.None : GH_DataMapping.Graft);
            Toggle("Simplify", Simplify, () => Simplify = !Simplify);
            Toggle("Reverse", Reverse, () => Reverse = !Reverse);
            return true;
        }

        public Type Type => typeof(T);

        public virtual string TypeName
        {
            get
            {
                if (typeof(T).IsAbstract || typeof(T).IsInterface) return "Data";
                try { return ((IGH_Goo)Activator.CreateInstance(typeof(T))).TypeName; }
                catch (Exception) { return typeof(T).Name; }
            }
        }

        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;

        public void AddSource(IGH_Param source)
        {
            if (source == null || source == this || _sources.Contains(source)) return;
            _sources.Add(source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
        }

        public void RemoveSource(IGH_Param source)
        {
            if (source == null) return;
            _sources.Remove(source);
            source.Recipients.Remove(this);
        }

        public void RemoveAllSources()
        {
            foreach (var s in _sources.ToList())
                RemoveSource(s);
        }

        public override void CreateAttributes()
        {
            m_attributes = OwnerComponent != null
                ? (IGH_Attributes)new GH_LinkedParamAttributes(this, OwnerComponent.Attributes)
                : new GH_FloatingParamAttributes(this);
        }

        public override GH_Document OnPingDocument() => m_document ?? OwnerComponent?.OnPingDocument();

        public override void ClearData()
        {
            base.ClearData();
            m_data.Clear();
        }

        /// <summary>Collects data from the sources (or from the parameter's own state when unwired).</summary>
        public override void CollectData()
        {
            m_data.Clear();
            if (_sources.Count > 0)
            {
                foreach (var source in _sources)
                {
                    var data = source.VolatileData;
                    if (data == null) continue;
                    foreach (var path in data.Paths)
                        foreach (var item in data.get_Branch(path))
                            if (item is T t) m_data.Append(t, path);
                            else if (item is IGH_Goo goo && ConvertGoo(goo) is T c) m_data.Append(c, path);
                }
            }
            else
            {
                CollectOwnData();
            }
            // Only Flatten and Graft are applied in this stub, while Reverse and Simplify are
            // stored but ignored. Grasshopper also reverses the lists and simplifies the paths of
            // the collected data when those flags are set.
            if (DataMapping == GH_DataMapping.Flatten) m_data.Flatten();
            else if (DataMapping == GH_DataMapping.Graft) m_data.Graft();
        }

        /// <summary>Fills the volatile data of an unwired parameter (persistent data, a slider's value, ...).</summary>
        protected virtual void CollectOwnData() { }

        /// <summary>
        /// Returns null in this stub, so a source item of another goo type is silently dropped
        /// unless a subclass converts it. Grasshopper instead tries to cast each such item into T
        /// and adds a conversion-failure runtime message to the parameter when the cast fails.
        /// </summary>
        protected virtual T ConvertGoo(IGH_Goo goo) => null;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("Access", (int)Access);
            writer.SetBoolean("Optional", Optional);
            writer.SetInt32("Mapping", (int)DataMapping);
            writer.SetBoolean("Reverse", Reverse);
            writer.SetBoolean("Simplify", Simplify);
            writer.SetBoolean("Hidden", Hidden);
            writer.SetInt32("SourceCount", _sources.Count);
            for (int i = 0; i < _sources.Count; i++)
                writer.SetGuid("Source", i, _sources[i].InstanceGuid);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Access")) Access = (GH_ParamAccess)reader.GetInt32("Access");
            if (reader.ItemExists("Optional")) Optional = reader.GetBoolean("Optional");
            if (reader.ItemExists("Mapping")) DataMapping = (GH_DataMapping)reader.GetInt32("Mapping");
            if (reader.ItemExists("Reverse")) Reverse = reader.GetBoolean("Reverse");
            if (reader.ItemExists("Simplify")) Simplify = reader.GetBoolean("Simplify");
            if (reader.ItemExists("Hidden")) Hidden = reader.GetBoolean("Hidden");
            if (reader.ItemExists("SourceCount"))
            {
                var pending = new List<Guid>();
                int n = reader.GetInt32("SourceCount");
                for (int i = 0; i < n; i++) pending.Add(reader.GetGuid("Source", i));
                ((IGH_ParamLinks)this).PendingSources = pending;
            }
            return true;
        }
    }

    /// <summary>A parameter with data of its own (set on the parameter) used when it has no sources.</summary>
    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        readonly GH_Structure<T> _persistent = new GH_Structure<T>();

        protected GH_PersistentParam(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory, GH_ParamAccess.item) { }

        public GH_Structure<T> PersistentData => _persistent;

        protected override void CollectOwnData()
        {
            foreach (var path in _persistent.Paths)
                foreach (var item in _persistent.get_Branch(path))
                    m_data.Append((T)item, path);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            GH_Convert.WriteStructure(writer.CreateChunk("PersistentData"), _persistent);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var chunk = reader.FindChunk("PersistentData");
            if (chunk != null) GH_Convert.ReadStructure(chunk, _persistent);
            return true;
        }
    }

    // ---------------------------------------------------------------- components

    public class GH_ComponentParamServer
    {
        readonly IGH_Component _owner;

        public GH_ComponentParamServer(IGH_Component owner) { _owner = owner; }

        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param param) => RegisterInputParam(param, Input.Count);
        public bool RegisterOutputParam(IGH_Param param) => RegisterOutputParam(param, Output.Count);

        public bool RegisterInputParam(IGH_Param param, int index) => Register(Input, param, index);
        public bool RegisterOutputParam(IGH_Param param, int index) => Register(Output, param, index);

        bool Register(List<IGH_Param> list, IGH_Param param, int index)
        {
            if (param == null || Input.Contains(param) || Output.Contains(param)) return false;
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), param);
            SetOwner(param, _owner);
            return true;
        }

        public bool UnregisterInputParameter(IGH_Param param) => UnregisterInputParameter(param, true);
        public bool UnregisterOutputParameter(IGH_Param param) => UnregisterOutputParameter(param, true);

        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Unregister(Input, param, isolate);
        public bool UnregisterOutputParameter(IGH_Param param, bool isolate) => Unregister(Output, param, isolate);

        bool Unregister(List<IGH_Param> list, IGH_Param param, bool isolate)
        {
            if (param == null || !list.Remove(param)) return false;
            if (isolate) GH_Document.IsolateParam(param);
            SetOwner(param, null);
            return true;
        }

        static void SetOwner(IGH_Param param, IGH_Component owner)
        {
            if (param is IGH_ParamLinks links) links.OwnerComponent = owner;
            param.Attributes = null;
        }

        public void OnParametersChanged()
        {
            (_owner as GH_DocumentObject)?.Attributes?.ExpireLayout();
        }

        public IEnumerator<IGH_Param> GetEnumerator() => Input.Concat(Output).GetEnumerator();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; }
        public virtual bool Hidden { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        public override void CollectData()
        {
            foreach (var p in Params.Input) p.CollectData();
        }

        public override void ComputeData()
        {
            foreach (var p in Params.Output) p.ClearData();
            if (Locked) return;
            // As Grasshopper does: a required input that is unwired and holds no data stops the solve with a warning.
            var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.Sources.Count == 0 && p.VolatileData.DataCount == 0);
            if (missing != null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {missing.NickName} failed to collect data");
                return;
            }
            // SolveInstance runs exactly once per solution in this stub, with an access object
            // that carries no data. Grasshopper calls it once for each iteration over the matched
            // input items, lists or trees.
            SolveInstance(new GH_DataAccess());
        }

        public override void ClearData()
        {
            base.ClearData();
            foreach (var p in Params) p.ClearData();
        }

        public override void ExpireSolution(bool recompute)
        {
            ClearData();
            base.ExpireSolution(recompute);
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("Hidden", Hidden);
            WriteParams(writer.CreateChunk("ParameterData"));
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Hidden")) Hidden = reader.GetBoolean("Hidden");
            var chunk = reader.FindChunk("ParameterData");
            if (chunk != null) ReadParams(chunk);
            return true;
        }

        void WriteParams(GH_IWriter writer)
        {
            writer.SetInt32("InputCount", Params.Input.Count);
            writer.SetInt32("OutputCount", Params.Output.Count);
            for (int i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("InputParam", i));
            for (int i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("OutputParam", i));
        }

        void ReadParams(GH_IReader reader)
        {
            ReadSide(reader, GH_ParameterSide.Input, reader.GetInt32("InputCount"), "InputParam");
            ReadSide(reader, GH_ParameterSide.Output, reader.GetInt32("OutputCount"), "OutputParam");
            if (this is IGH_VariableParameterComponent variable) variable.VariableParameterMaintenance();
            Params.OnParametersChanged();
        }

        void ReadSide(GH_IReader reader, GH_ParameterSide side, int count, string chunkName)
        {
            var list = side == GH_ParameterSide.Input ? Params.Input : Params.Output;
            var variable = this as IGH_VariableParameterComponent;
            if (variable != null)
            {
                while (list.Count > count)
                {
                    var p = list[list.Count - 1];
                    if (side == GH_ParameterSide.Input) Params.UnregisterInputParameter(p); else Params.UnregisterOutputParameter(p);
                }
                while (list.Count < count)
                {
                    var p = variable.CreateParameter(side, list.Count);
                    if (p == null) break;
                    if (side == GH_ParameterSide.Input) Params.RegisterInputParam(p, list.Count); else Params.RegisterOutputParam(p, list.Count);
                }
            }
            for (int i = 0; i < Math.Min(count, list.Count); i++)
            {
                var chunk = reader.FindChunk(chunkName, i);
                if (chunk != null) list[i].Read(chunk);
            }
        }

        public class GH_InputParamManager
        {
            readonly GH_Component _owner;
            internal GH_InputParamManager(GH_Component owner) { _owner = owner; }

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                _owner.Params.RegisterInputParam(param);
                return _owner.Params.Input.Count - 1;
            }
        }

        public class GH_OutputParamManager
        {
            readonly GH_Component _owner;
            internal GH_OutputParamManager(GH_Component owner) { _owner = owner; }

            public int AddParameter(IGH_Param param, string name, string nickname, string description, GH_ParamAccess access)
            {
                param.Name = name; param.NickName = nickname; param.Description = description; param.Access = access;
                _owner.Params.RegisterOutputParam(param);
                return _owner.Params.Output.Count - 1;
            }
        }
    }

    /// <summary>Data access handed to SolveInstance: reads the collected input data item by item.</summary>
    internal class GH_DataAccess : IGH_DataAccess
    {
    }

    // ---------------------------------------------------------------- document

    public class GH_Document : GH_ISerializable
    {
        static bool _enableSolutions = true;
        readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        readonly List<GH_ScheduleDelegate> _scheduleCallbacks = new List<GH_ScheduleDelegate>();
        readonly object _scheduleLock = new object();
        System.Threading.Timer _scheduleTimer;

        public GH_Document()
        {
            UndoServer = new GH_UndoServer();
        }

        public static bool EnableSolutions
        {
            get { return _enableSolutions; }
            set { _enableSolutions = value; }
        }

        public string FilePath { get; set; }
        public GH_ProcessStep SolutionState { get; private set; } = GH_ProcessStep.PostProcess;
        public GH_UndoServer UndoServer { get; }

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
        public int ObjectCount => _objects.Count;

        public event EventHandler<GH_SolutionEventArgs> SolutionStart;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);

        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            if (FindObject(obj.InstanceGuid, false) != null) obj.NewInstanceGuid();
            if (obj.Attributes == null) obj.CreateAttributes();
            _objects.Insert(Math.Max(0, Math.Min(index, _objects.Count)), obj);
            if (obj is GH_DocumentObject d) d.m_document = this;
            obj.AddedToDocument(this);
            if (update) NewSolution(false);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (obj == null || !_objects.Remove(obj)) return false;
            IsolateObject(obj);
            foreach (var group in _objects.OfType<Special.GH_Group>())
                group.RemoveObject(obj.InstanceGuid);
            obj.RemovedFromDocument(this);
            if (obj is GH_DocumentObject d) d.m_document = null;
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Removes every wire to and from the object.</summary>
        public static void IsolateObject(IGH_DocumentObject obj)
        {
            foreach (var p in ParamsOf(obj)) IsolateParam(p);
        }

        internal static void IsolateParam(IGH_Param p)
        {
            p.RemoveAllSources();
            foreach (var r in p.Recipients.ToList()) r.RemoveSource(p);
        }

        internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj)
        {
            if (obj is IGH_Param p) return new[] { p };
            if (obj is IGH_Component c) return c.Params.Input.Concat(c.Params.Output).ToList();
            return Enumerable.Empty<IGH_Param>();
        }

        /// <summary>Finds an object by instance id; with topLevelOnly false, component parameters are searched too.</summary>
        public IGH_DocumentObject FindObject(Guid id, bool topLevelOnly)
        {
            foreach (var obj in _objects)
            {
                if (obj.InstanceGuid == id) return obj;
                if (!topLevelOnly && obj is IGH_Component c)
                    foreach (var p in c.Params)
                        if (p.InstanceGuid == id) return p;
            }
            return null;
        }

        public List<IGH_DocumentObject> SelectedObjects() =>
            _objects.Where(o => o.Attributes != null && o.Attributes.Selected).ToList();

        public void DeselectAll() { foreach (var o in _objects) if (o.Attributes != null) o.Attributes.Selected = false; }

        public IList<IGH_ActiveObject> ActiveObjects() => _objects.OfType<IGH_ActiveObject>().ToList();

        /// <summary>Moves all objects of the other document into this one.</summary>
        public bool MergeDocument(GH_Document other) => MergeDocument(other, false, false);

        public bool MergeDocument(GH_Document other, bool update, bool selectNewObjects)
        {
            if (other == null || other == this) return false;
            var moved = other._objects.ToList();
            var wires = moved.SelectMany(ParamsOf).ToDictionary(p => p, p => p.Sources.ToList());
            foreach (var obj in moved)
            {
                other._objects.Remove(obj);
                if (obj is GH_DocumentObject d) d.m_document = null;
            }
            foreach (var obj in moved)
            {
                AddObject(obj, false);
                if (selectNewObjects) obj.Attributes.Selected = true;
            }
            foreach (var kv in wires)
                foreach (var s in kv.Value)
                    kv.Key.AddSource(s);
            if (update) NewSolution(false);
            return true;
        }

        /// <summary>Runs a solution: every enabled, unlocked object collects and computes its data in wire order.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            // expireAllObjects is ignored in this stub, which clears and recomputes every active
            // object on each call. Grasshopper recomputes only expired objects, unless the
            // argument is true, in which case it expires all of them first.
            if (!EnableSolutions) return;
            SolutionState = GH_ProcessStep.PreProcess;
            SolutionStart?.Invoke(this, new GH_SolutionEventArgs());
            SolutionState = GH_ProcessStep.Process;
            var done = new HashSet<IGH_ActiveObject>();
            foreach (var obj in ActiveObjects())
                Solve(obj, done, new HashSet<IGH_ActiveObject>());
            SolutionState = GH_ProcessStep.PostProcess;
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs());
        }

        void Solve(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> done, HashSet<IGH_ActiveObject> visiting)
        {
            if (done.Contains(obj) || !visiting.Add(obj)) return;
            var inputs = obj is IGH_Component c ? c.Params.Input : obj is IGH_Param p ? new List<IGH_Param> { p } : new List<IGH_Param>();
            foreach (var input in inputs)
                foreach (var source in input.Sources)
                {
                    var owner = source.Attributes?.GetTopLevel?.DocObject as IGH_ActiveObject ?? source;
                    if (_objects.Contains(owner)) Solve(owner, done, visiting);
                }
            done.Add(obj);
            obj.ClearRuntimeMessages();
            if (obj.Locked)
            {
                obj.ClearData();
                return;
            }
            obj.CollectData();
            obj.ComputeData();
        }

        public void ScheduleSolution(int delay) => ScheduleSolution(delay, null);

        /// <summary>
        /// Runs the callbacks and then a solution after the delay, on the canvas's thread when a
        /// canvas with a window handle exists.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            lock (_scheduleLock)
            {
                if (callback != null) _scheduleCallbacks.Add(callback);
                if (_scheduleTimer != null) return;
                _scheduleTimer = new System.Threading.Timer(_ => Dispatch(), null, Math.Max(0, delay), Timeout.Infinite);
            }
        }

        void Dispatch()
        {
            var canvas = Instances.ActiveCanvas;
            if (canvas != null && canvas.IsHandleCreated && !canvas.IsDisposed)
            {
                try
                {
                    canvas.BeginInvoke(new Action(RunScheduled));
                    return;
                }
                catch (InvalidOperationException) { }
            }
            RunScheduled();
        }

        void RunScheduled()
        {
            List<GH_ScheduleDelegate> callbacks;
            lock (_scheduleLock)
            {
                callbacks = _scheduleCallbacks.ToList();
                _scheduleCallbacks.Clear();
                _scheduleTimer?.Dispose();
                _scheduleTimer = null;
            }
            foreach (var cb in callbacks) cb(this);
            NewSolution(false);
        }

        // ---- archive (own format) ----

        public bool Write(GH_IWriter writer)
        {
            writer.SetString("FilePath", FilePath ?? "");
            var objects = writer.CreateChunk("DefinitionObjects");
            objects.SetInt32("ObjectCount", _objects.Count);
            for (int i = 0; i < _objects.Count; i++)
            {
                var obj = _objects[i];
                var chunk = objects.CreateChunk("Object", i);
                chunk.SetGuid("GUID", obj.ComponentGuid);
                chunk.SetString("TypeName", obj.GetType().FullName);
                chunk.SetString("AssemblyName", obj.GetType().Assembly.GetName().Name);
                obj.Write(chunk.CreateChunk("Container"));
            }
            return true;
        }

        /// <summary>Adds the archived objects to this document (keeping their instance ids) and restores their wires.</summary>
        public bool Read(GH_IReader reader)
        {
            var objects = reader.FindChunk("DefinitionObjects");
            if (objects == null) return false;
            if (string.IsNullOrEmpty(FilePath) && reader.ItemExists("FilePath") && reader.GetString("FilePath").Length > 0)
                FilePath = reader.GetString("FilePath");
            int count = objects.GetInt32("ObjectCount");
            var added = new List<IGH_DocumentObject>();
            for (int i = 0; i < count; i++)
            {
                var chunk = objects.FindChunk("Object", i);
                if (chunk == null) continue;
                var obj = CreateArchivedObject(chunk);
                if (obj == null) continue;
                obj.Read(chunk.FindChunk("Container"));
                var existing = FindObject(obj.InstanceGuid, false);
                if (existing != null) RemoveObject(existing, false);
                _objects.Add(obj);
                if (obj is GH_DocumentObject d) d.m_document = this;
                obj.AddedToDocument(this);
                added.Add(obj);
            }
            ResolvePendingSources(added);
            return true;
        }

        internal void ResolvePendingSources(IEnumerable<IGH_DocumentObject> objects)
        {
            foreach (var p in objects.SelectMany(ParamsOf))
            {
                if (!(p is IGH_ParamLinks links) || links.PendingSources == null) continue;
                foreach (var id in links.PendingSources)
                    if (FindObject(id, false) is IGH_Param source) p.AddSource(source);
                links.PendingSources = null;
            }
        }

        internal static IGH_DocumentObject CreateArchivedObject(GH_IReader chunk)
        {
            var proxy = Instances.ComponentServer.EmitObjectProxy(chunk.GetGuid("GUID"));
            var typeName = chunk.GetString("TypeName");
            if (proxy != null && (proxy.Type == null || proxy.Type.FullName == typeName))
                return proxy.CreateInstance();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = asm.GetType(typeName, false);
                if (t != null && !t.IsAbstract && typeof(IGH_DocumentObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                    return (IGH_DocumentObject)Activator.CreateInstance(t);
            }
            return proxy?.CreateInstance();
        }
    }

    public static class GH_DocumentFindObjectExtensions
    {
        /// <summary>FindObject as called with the argument name searchRecursive (true searches component parameters).</summary>
        public static IGH_DocumentObject FindObject(this GH_Document document, Guid id, bool searchRecursive) =>
            document.FindObject(id, !searchRecursive);
    }

    public static class GH_DocumentFindUpstreamExtensions
    {
        /// <summary>FindObject as called with the argument name searchUpstreamObjects (this stand-in has no clusters, so it searches the document itself, parameters included).</summary>
        public static IGH_DocumentObject FindObject(this GH_Document document, Guid id, bool searchUpstreamObjects) =>
            document.FindObject(id, false);
    }

    public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

    public class GH_DocumentServer : IEnumerable<GH_Document>
    {
        readonly List<GH_Document> _documents = new List<GH_Document>();

        public event DocumentRemovedEventHandler DocumentRemoved;

        public int DocumentCount => _documents.Count;

        public void AddDocument(GH_Document doc)
        {
            if (doc == null || _documents.Contains(doc)) return;
            _documents.Add(doc);
        }

        public GH_Document AddNewDocument()
        {
            var doc = new GH_Document();
            AddDocument(doc);
            return doc;
        }

        public void RemoveDocument(GH_Document doc)
        {
            if (doc == null || !_documents.Remove(doc)) return;
            DocumentRemoved?.Invoke(this, doc);
        }

        public IEnumerator<GH_Document> GetEnumerator() => _documents.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // ---------------------------------------------------------------- catalog

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => Assembly?.GetName().Name;
        public virtual string Version => Assembly?.GetName().Version?.ToString();
        public virtual string AuthorName => "";
        public virtual Guid Id => Guid.Empty;
        public Assembly Assembly { get; internal set; }
    }

    /// <summary>Library info for an assembly that declares no GH_AssemblyInfo of its own (and for the stand-in's standard objects).</summary>
    internal class GH_DefaultAssemblyInfo : GH_AssemblyInfo
    {
        readonly string _name, _version, _author;
        readonly Guid _id;
        public GH_DefaultAssemblyInfo(Assembly assembly, string name, string version, string author, Guid id)
        {
            Assembly = assembly; _name = name; _version = version; _author = author; _id = id;
        }
        public override string Name => _name;
        public override string Version => _version;
        public override string AuthorName => _author;
        public override Guid Id => _id;
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public class GH_ObjectProxy : IGH_ObjectProxy
    {
        readonly Func<IGH_DocumentObject> _factory;

        public GH_ObjectProxy(Func<IGH_DocumentObject> factory, Guid libraryGuid)
        {
            _factory = factory;
            var sample = factory();
            Desc = new GH_InstanceDescription(sample);
            Guid = sample.ComponentGuid;
            Exposure = sample.Exposure;
            Icon = sample.Icon_24x24;
            Obsolete = sample.Obsolete;
            Type = sample.GetType();
            LibraryGuid = libraryGuid;
        }

        public IGH_InstanceDescription Desc { get; }
        public Guid Guid { get; }
        public Guid LibraryGuid { get; }
        public GH_Exposure Exposure { get; set; }
        public Bitmap Icon { get; }
        public GH_ObjectType Kind => GH_ObjectType.CompiledObject;
        public bool Obsolete { get; }
        public Type Type { get; }

        public IGH_DocumentObject CreateInstance()
        {
            var obj = _factory();
            obj.CreateAttributes();
            return obj;
        }

        public override string ToString() => Desc.Name;
    }

    /// <summary>
    /// The catalog of objects that can be placed: the stand-in's standard objects plus the
    /// components of every assembly passed to <see cref="LoadAssembly"/>.
    /// </summary>
    public class GH_ComponentServer
    {
        readonly List<IGH_ObjectProxy> _proxies = new List<IGH_ObjectProxy>();
        readonly List<GH_AssemblyInfo> _libraries = new List<GH_AssemblyInfo>();

        public GH_ComponentServer()
        {
            GH_StandardObjects.Register(this);
        }

        public List<IGH_ObjectProxy> ObjectProxies => _proxies;

        public void AddProxy(IGH_ObjectProxy proxy)
        {
            if (proxy == null || _proxies.Any(p => p.Guid == proxy.Guid)) return;
            _proxies.Add(proxy);
        }

        internal void AddLibrary(GH_AssemblyInfo info)
        {
            if (info != null && _libraries.All(l => l.Id != info.Id)) _libraries.Add(info);
        }

        /// <summary>
        /// Registers an assembly as a loaded plug-in library: its GH_AssemblyInfo (or a default
        /// one) and a proxy for every public non-abstract document object type with a
        /// parameterless constructor. Returns the number of proxies added.
        /// </summary>
        public int LoadAssembly(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }

            GH_AssemblyInfo info = null;
            var infoType = types.FirstOrDefault(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
            if (infoType != null)
            {
                info = (GH_AssemblyInfo)Activator.CreateInstance(infoType);
                info.Assembly = assembly;
            }
            if (info == null || info.Id == Guid.Empty)
            {
                var n = assembly.GetName();
                info = new GH_DefaultAssemblyInfo(assembly, info?.Name ?? n.Name, info?.Version ?? n.Version?.ToString(), info?.AuthorName ?? "", GuidFromName(n.Name));
            }
            AddLibrary(info);

            int added = 0;
            foreach (var t in types)
            {
                if (t.IsAbstract || !t.IsPublic || !typeof(GH_DocumentObject).IsAssignableFrom(t) || t.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                try
                {
                    var type = t;
                    AddProxy(new GH_ObjectProxy(() => (IGH_DocumentObject)Activator.CreateInstance(type), info.Id));
                    added++;
                }
                catch (Exception)
                {
                    // A type whose constructor fails cannot be placed; it is left out of the catalog.
                }
            }
            return added;
        }

        static Guid GuidFromName(string name)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("library:" + name)));
        }

        public IGH_ObjectProxy EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);

        /// <summary>Finds a proxy by name (case-insensitive); optionally by nickname, and by "Category.Name" full name.</summary>
        public IGH_ObjectProxy FindObjectByName(string name, bool nickname, bool fullname)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var cmp = StringComparison.OrdinalIgnoreCase;
            var live = _proxies.Where(p => !p.Obsolete).Concat(_proxies.Where(p => p.Obsolete)).ToList();
            return live.FirstOrDefault(p => string.Equals(p.Desc.Name, name, cmp))
                ?? (nickname ? live.FirstOrDefault(p => string.Equals(p.Desc.NickName, name, cmp)) : null)
                ?? (fullname ? live.FirstOrDefault(p => string.Equals(p.Desc.Category + "." + p.Desc.Name, name, cmp)) : null);
        }

        public GH_AssemblyInfo FindAssembly(Guid id) => _libraries.FirstOrDefault(l => l.Id == id);
    }

    /// <summary>Data tree archiving, used by the stand-in's own objects.</summary>
    public static class GH_Convert
    {
        internal static void WriteStructure<T>(GH_IWriter writer, GH_Structure<T> data) where T : class, IGH_Goo
        {
            writer.SetInt32("PathCount", data.PathCount);
            for (int i = 0; i < data.PathCount; i++)
            {
                var branch = writer.CreateChunk("Branch", i);
                branch.SetString("Path", data.Paths[i].ToString());
                var items = data.get_Branch(i);
                branch.SetInt32("Count", items.Count);
                for (int j = 0; j < items.Count; j++)
                {
                    var goo = (IGH_Goo)items[j];
                    var item = branch.CreateChunk("Item", j);
                    item.SetString("Type", goo?.GetType().FullName ?? "");
                    item.SetString("Value", GH_GooText.Format(goo));
                }
            }
        }

        internal static void ReadStructure<T>(GH_IReader reader, GH_Structure<T> data) where T : class, IGH_Goo
        {
            data.Clear();
            int n = reader.GetInt32("PathCount");
            for (int i = 0; i < n; i++)
            {
                var branch = reader.FindChunk("Branch", i);
                var path = GH_Path.Parse(branch.GetString("Path"));
                data.EnsurePath(path);
                int count = branch.GetInt32("Count");
                for (int j = 0; j < count; j++)
                {
                    var item = branch.FindChunk("Item", j);
                    var goo = GH_GooText.Parse(item.GetString("Type"), item.GetString("Value"));
                    if (goo is T t) data.Append(t, path);
                }
            }
        }
    }
}
