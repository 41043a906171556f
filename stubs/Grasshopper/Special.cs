// Stand-in for the host library Grasshopper: the special objects (Grasshopper.Kernel.Special),
// graphs (Grasshopper.Kernel.Graphs) and gradients (Grasshopper.GUI.Gradient). Own plain code:
// each object keeps its state, writes it to the archive and gives it as data in a solution.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.CompilerServices;
using GH_IO.Serialization;
using Grasshopper.GUI.Gradient;
using Grasshopper.Kernel.Graphs;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Special
{
    /// <summary>
    /// Each special object keeps its settings in plain properties and writes and reads them as
    /// named items and chunks of the archive. Most Read overrides check for a key or chunk first,
    /// so an archive without it leaves the defaults in place. An unwired object puts its own state
    /// into its data through CollectOwnData, while the graph mapper instead rewrites incoming
    /// numbers in ComputeData. GH_GraphContainer scales x from its x-domain into the unit range,
    /// the graph clamps it to 0..1, and the result is scaled into the y-domain. Slider values pass
    /// through GH_SliderBase, which rounds and then clamps them to the range.
    /// </summary>
    public enum GH_SliderAccuracy { Float, Integer, Even, Odd }

    public class GH_SliderBase
    {
        decimal _min = 0m, _max = 1m, _value = 0.25m;
        int _decimals = 3;

        public decimal Minimum { get { return _min; } set { _min = value; _value = Clamp(_value); } }
        public decimal Maximum { get { return _max; } set { _max = value; _value = Clamp(_value); } }
        public int DecimalPlaces { get { return _decimals; } set { _decimals = Math.Max(0, Math.Min(12, value)); _value = Round(_value); } }
        public GH_SliderAccuracy Type { get; set; } = GH_SliderAccuracy.Float;

        /// <summary>The value, rounded to the decimal places and kept within the range.</summary>
        public decimal Value { get { return _value; } set { _value = Clamp(Round(value)); } }

        /// <summary>
        /// Even and Odd are only rounded to whole numbers here, so 3.4 with Even gives 3, unlike
        /// Grasshopper, which keeps such sliders to even or odd integers.
        /// </summary>
        decimal Round(decimal v) => Type == GH_SliderAccuracy.Float ? Math.Round(v, _decimals, MidpointRounding.AwayFromZero) : Math.Round(v, 0, MidpointRounding.AwayFromZero);
        decimal Clamp(decimal v) => v < Math.Min(_min, _max) ? Math.Min(_min, _max) : v > Math.Max(_min, _max) ? Math.Max(_min, _max) : v;
    }

    public class GH_NumberSlider : GH_Param<GH_Number>
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", "Numeric slider for single values", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_NumberSlider");
        public GH_SliderBase Slider { get; } = new GH_SliderBase();
        internal override SizeF LayoutSize => new SizeF(200f, 20f);

        public bool SetSliderValue(decimal value)
        {
            Slider.Value = value;
            ExpireSolution(false);
            return true;
        }

        protected override void CollectOwnData() => m_data.Append(new GH_Number((double)Slider.Value));

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var s = writer.CreateChunk("Slider");
            s.SetDecimal("Min", Slider.Minimum);
            s.SetDecimal("Max", Slider.Maximum);
            s.SetInt32("Digits", Slider.DecimalPlaces);
            s.SetInt32("Accuracy", (int)Slider.Type);
            s.SetDecimal("Value", Slider.Value);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var s = reader.FindChunk("Slider");
            if (s != null)
            {
                Slider.Minimum = decimal.MinValue;
                Slider.Maximum = decimal.MaxValue;
                Slider.Type = (GH_SliderAccuracy)s.GetInt32("Accuracy");
                Slider.DecimalPlaces = s.GetInt32("Digits");
                Slider.Value = s.GetDecimal("Value");
                Slider.Minimum = s.GetDecimal("Min");
                Slider.Maximum = s.GetDecimal("Max");
            }
            return true;
        }
    }

    public class GH_PanelProperties
    {
        public bool Multiline { get; set; } = true;
        public bool Wrap { get; set; } = true;
        public bool DrawIndices { get; set; } = true;
        public bool DrawPaths { get; set; } = true;
        public bool Stream { get; set; }
        public Color Colour { get; set; } = Color.FromArgb(255, 255, 250, 90);
    }

    public class GH_Panel : GH_Param<IGH_Goo>
    {
        string _userText = "";

        public GH_Panel() : base("Panel", "Panel", "A panel for custom notes and text values", "Params", "Input", GH_ParamAccess.tree) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_Panel");
        public GH_PanelProperties Properties { get; } = new GH_PanelProperties();
        internal override SizeF LayoutSize => new SizeF(150f, 100f);

        public string UserText
        {
            get { return _userText; }
            set { _userText = value ?? ""; }
        }

        public void SetUserText(string text)
        {
            UserText = text;
            ExpireSolution(false);
        }

        /// <summary>An unwired panel gives its text: one item per line when multiline is off, else the whole text.</summary>
        protected override void CollectOwnData()
        {
            if (Properties.Multiline)
                m_data.Append(new GH_String(_userText));
            else
                foreach (var line in _userText.Replace("\r\n", "\n").Split('\n'))
                    m_data.Append(new GH_String(line));
        }

        protected override IGH_Goo ConvertGoo(IGH_Goo goo) => goo;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("UserText", _userText);
            var p = writer.CreateChunk("PanelProperties");
            p.SetBoolean("Multiline", Properties.Multiline);
            p.SetBoolean("Wrap", Properties.Wrap);
            p.SetBoolean("DrawIndices", Properties.DrawIndices);
            p.SetBoolean("DrawPaths", Properties.DrawPaths);
            p.SetBoolean("Stream", Properties.Stream);
            p.SetDrawingColor("Colour", Properties.Colour);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("UserText")) _userText = reader.GetString("UserText");
            var p = reader.FindChunk("PanelProperties");
            if (p != null)
            {
                Properties.Multiline = p.GetBoolean("Multiline");
                Properties.Wrap = p.GetBoolean("Wrap");
                Properties.DrawIndices = p.GetBoolean("DrawIndices");
                Properties.DrawPaths = p.GetBoolean("DrawPaths");
                Properties.Stream = p.GetBoolean("Stream");
                Properties.Colour = p.GetDrawingColor("Colour");
            }
            return true;
        }
    }

    public enum GH_ValueListMode { DropDown, CheckList, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression)
        {
            Name = name;
            Expression = expression;
        }

        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }

        /// <summary>The item's value: a number when the expression is numeric, a boolean for true/false, else the text (unquoted).</summary>
        public IGH_Goo Value
        {
            get
            {
                // Only plain numbers, true/false and quoted text are recognised here, so an
                // expression such as 2+3 comes out as the text "2+3", unlike Grasshopper, which
                // evaluates the expression.
                var e = (Expression ?? "").Trim();
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') e = e.Substring(1, e.Length - 2);
                return new GH_String(e);
            }
        }

    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input", GH_ParamAccess.item)
        {
            ListItems.Add(new GH_ValueListItem("One", "1") { Selected = true });
            ListItems.Add(new GH_ValueListItem("Two", "2"));
            ListItems.Add(new GH_ValueListItem("Three", "3"));
            ListItems.Add(new GH_ValueListItem("Four", "4"));
        }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_ValueList");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        internal override SizeF LayoutSize => new SizeF(120f, 22f);

        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);

        /// <summary>Selects one item (a check list keeps the others as they are).</summary>
        public void SelectItem(int index)
        {
            if (index < 0 || index >= ListItems.Count) return;
            if (ListMode != GH_ValueListMode.CheckList)
                foreach (var item in ListItems) item.Selected = false;
            ListItems[index].Selected = true;
        }

        protected override void CollectOwnData()
        {
            foreach (var item in SelectedItems) m_data.Append(item.Value);
        }

        protected override IGH_Goo ConvertGoo(IGH_Goo goo) => goo;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ListMode", (int)ListMode);
            writer.SetInt32("ListCount", ListItems.Count);
            for (int i = 0; i < ListItems.Count; i++)
            {
                var c = writer.CreateChunk("ListItem", i);
                c.SetString("Name", ListItems[i].Name);
                c.SetString("Expression", ListItems[i].Expression);
                c.SetBoolean("Selected", ListItems[i].Selected);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (!reader.ItemExists("ListCount")) return true;
            ListMode = (GH_ValueListMode)reader.GetInt32("ListMode");
            ListItems.Clear();
            int n = reader.GetInt32("ListCount");
            for (int i = 0; i < n; i++)
            {
                var c = reader.FindChunk("ListItem", i);
                ListItems.Add(new GH_ValueListItem(c.GetString("Name"), c.GetString("Expression")) { Selected = c.GetBoolean("Selected") });
            }
            return true;
        }
    }

    public class GH_BooleanToggle : GH_Param<GH_Boolean>
    {
        public GH_BooleanToggle() : base("Boolean Toggle", "Toggle", "Boolean (true/false) toggle", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_BooleanToggle");
        public bool Value { get; set; }
        internal override SizeF LayoutSize => new SizeF(100f, 22f);

        protected override void CollectOwnData() => m_data.Append(new GH_Boolean(Value));

        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetBoolean("ToggleValue", Value); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); if (reader.ItemExists("ToggleValue")) Value = reader.GetBoolean("ToggleValue"); return true; }
    }

    public class GH_ColourSwatch : GH_Param<GH_Colour>
    {
        public GH_ColourSwatch() : base("Colour Swatch", "Swatch", "Colour (palette) swatch", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_ColourSwatch");
        public Color SwatchColour { get; set; } = Color.White;

        protected override void CollectOwnData() => m_data.Append(new GH_Colour(SwatchColour));

        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetDrawingColor("SwatchColour", SwatchColour); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); if (reader.ItemExists("SwatchColour")) SwatchColour = reader.GetDrawingColor("SwatchColour"); return true; }
    }

    public class GH_ColourWheel : GH_Param<GH_Colour>
    {
        public GH_ColourWheel() : base("Colour Wheel", "Wheel", "Colour wheel", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_ColourWheel");
        public Color Colour { get; set; } = Color.Red;

        protected override void CollectOwnData() => m_data.Append(new GH_Colour(Colour));

        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetDrawingColor("Colour", Colour); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); if (reader.ItemExists("Colour")) Colour = reader.GetDrawingColor("Colour"); return true; }
    }

    public class GH_ColourPickerObject : GH_Param<GH_Colour>
    {
        public GH_ColourPickerObject() : base("Colour Picker", "Colour", "Colour picker", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_ColourPickerObject");
        public Color Colour { get; set; } = Color.Black;

        protected override void CollectOwnData() => m_data.Append(new GH_Colour(Colour));

        public override bool Write(GH_IWriter writer) { base.Write(writer); writer.SetDrawingColor("Colour", Colour); return true; }
        public override bool Read(GH_IReader reader) { base.Read(reader); if (reader.ItemExists("Colour")) Colour = reader.GetDrawingColor("Colour"); return true; }
    }

    /// <summary>A slider of up to three dimensions; Value holds the normalised (0..1) position on each axis.</summary>
    public class GH_MultiDimensionalSlider : GH_Param<GH_Point>
    {
        public GH_MultiDimensionalSlider() : base("MD Slider", "MD Slider", "A multidimensional slider", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => new Guid("318dacd7-9073-4ede-b043-a0c132eb77e0");
        public Point3d Value { get; set; } = new Point3d(0.5, 0.5, 0.5);
        public Interval XInterval { get; set; } = new Interval(0, 1);
        public Interval YInterval { get; set; } = new Interval(0, 1);
        public Interval ZInterval { get; set; } = new Interval(0, 1);
        public bool Use3DMode { get; set; }

        public double X => XInterval.T0 + Value.X * (XInterval.T1 - XInterval.T0);
        public double Y => YInterval.T0 + Value.Y * (YInterval.T1 - YInterval.T0);
        public double Z => ZInterval.T0 + Value.Z * (ZInterval.T1 - ZInterval.T0);

        protected override void CollectOwnData() => m_data.Append(new GH_Point(new Point3d(X, Y, Use3DMode ? Z : 0)));

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("MDValue", string.Join(";", new[] { Value.X, Value.Y, Value.Z, XInterval.T0, XInterval.T1, YInterval.T0, YInterval.T1, ZInterval.T0, ZInterval.T1 }.Select(d => d.ToString("R", CultureInfo.InvariantCulture))));
            writer.SetBoolean("Use3DMode", Use3DMode);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (!reader.ItemExists("MDValue")) return true;
            var a = reader.GetString("MDValue").Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Value = new Point3d(a[0], a[1], a[2]);
            XInterval = new Interval(a[3], a[4]);
            YInterval = new Interval(a[5], a[6]);
            ZInterval = new Interval(a[7], a[8]);
            Use3DMode = reader.GetBoolean("Use3DMode");
            return true;
        }
    }

    public class GH_GraphMapper : GH_Param<GH_Number>
    {
        public GH_GraphMapper() : base("Graph Mapper", "Graph", "Represents a numeric mapping function", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_GraphMapper");
        public GH_GraphContainer Container { get; set; }
        internal override SizeF LayoutSize => new SizeF(160f, 160f);

        /// <summary>Maps each incoming number through the graph.</summary>
        public override void ComputeData()
        {
            if (Container?.Graph == null) return;
            var mapped = new Kernel.Data.GH_Structure<GH_Number>();
            foreach (var path in m_data.Paths)
                foreach (GH_Number n in m_data.get_Branch(path))
                    mapped.Append(new GH_Number(Container.ValueAt(n.Value)), path);
            m_data = mapped;
        }

        protected override GH_Number ConvertGoo(IGH_Goo goo) { var n = new GH_Number(); return n.CastFrom(goo) ? n : null; }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            if (Container?.Graph != null)
            {
                var c = writer.CreateChunk("GraphContainer");
                c.SetString("GraphType", Container.Graph.GetType().FullName);
                c.SetString("Domain", string.Join(";", new[] { Container.X0, Container.X1, Container.Y0, Container.Y1 }.Select(d => d.ToString("R", CultureInfo.InvariantCulture))));
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var c = reader.FindChunk("GraphContainer");
            if (c == null) { Container = null; return true; }
            var type = typeof(IGH_Graph).Assembly.GetType(c.GetString("GraphType"));
            if (type == null) return true;
            var graph = (IGH_Graph)Activator.CreateInstance(type);
            graph.PrepareForUse();
            var d = c.GetString("Domain").Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Container = new GH_GraphContainer(graph) { X0 = d[0], X1 = d[1], Y0 = d[2], Y1 = d[3] };
            return true;
        }
    }

    public class GH_GradientControl : GH_Component
    {
        public GH_GradientControl() : base("Gradient", "Gradient", "Represents a multiple colour gradient", "Params", "Input") { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_GradientControl");
        public GH_Gradient Gradient { get; set; } = GH_Gradient.Heat();

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Number(), "Lower limit", "L0", "Gradient lower limit", GH_ParamAccess.item);
            pManager.AddParameter(new Param_Number(), "Upper limit", "L1", "Gradient upper limit", GH_ParamAccess.item);
            pManager.AddParameter(new Param_Number(), "Parameter", "t", "Parameter on gradient", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_Colour(), "Colour", "C", "Colour along gradient", GH_ParamAccess.item);
        }

        /// <summary>
        /// Empty in this stub, so the colour output is never filled, unlike Grasshopper's Gradient,
        /// which gives the colour at t between the lower and upper limits.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA) { }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            var g = writer.CreateChunk("Gradient");
            g.SetInt32("GripCount", Gradient.GripCount);
            for (int i = 0; i < Gradient.GripCount; i++)
            {
                var grip = Gradient[i];
                var c = g.CreateChunk("Grip", i);
                c.SetDouble("Parameter", grip.Parameter);
                c.SetDrawingColor("ColourLeft", grip.ColourLeft);
                c.SetDrawingColor("ColourRight", grip.ColourRight);
            }
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            var g = reader.FindChunk("Gradient");
            if (g == null) return true;
            var gradient = new GH_Gradient();
            int n = g.GetInt32("GripCount");
            for (int i = 0; i < n; i++)
            {
                var c = g.FindChunk("Grip", i);
                gradient.AddGrip(c.GetDouble("Parameter"), c.GetDrawingColor("ColourLeft"), c.GetDrawingColor("ColourRight"));
            }
            Gradient = gradient;
            return true;
        }
    }

    public enum GH_SamplingFilter { Colour, Red, Green, Blue, Alpha, Hue, Saturation, Brightness }

    /// <summary>The image domain an image sampler maps its sample coordinates from.</summary>
    public struct GH_SamplerDomain
    {
        public double U0, U1, V0, V1;
        public GH_SamplerDomain(double u0, double u1, double v0, double v1) { U0 = u0; U1 = u1; V0 = v0; V1 = v1; }
    }

    public class GH_ImageSampler : GH_Param<IGH_Goo>
    {
        /// <summary>
        /// This stub has no sampling code of its own: it keeps and round-trips the settings but
        /// never opens the image file or samples it at coordinates, unlike Grasshopper's Image
        /// Sampler.
        /// </summary>
        public GH_ImageSampler() : base("Image Sampler", "Img", "Sample an image at given coordinates", "Params", "Input", GH_ParamAccess.item) { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_ImageSampler");
        public string ImageFilePath { get; set; } = "";
        public GH_SamplerDomain SamplerDomain { get; set; } = new GH_SamplerDomain(0, 1, 0, 1);
        public GH_SamplingFilter SamplerFilter { get; set; } = GH_SamplingFilter.Colour;
        public bool SamplerInterpolate { get; set; } = true;
        public WrapMode SamplerWrapMode { get; set; } = WrapMode.Tile;
        internal override SizeF LayoutSize => new SizeF(120f, 120f);

        protected override IGH_Goo ConvertGoo(IGH_Goo goo) => goo;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("ImageFilePath", ImageFilePath ?? "");
            writer.SetString("Domain", string.Join(";", new[] { SamplerDomain.U0, SamplerDomain.U1, SamplerDomain.V0, SamplerDomain.V1 }.Select(d => d.ToString("R", CultureInfo.InvariantCulture))));
            writer.SetInt32("Filter", (int)SamplerFilter);
            writer.SetBoolean("Interpolate", SamplerInterpolate);
            writer.SetInt32("WrapMode", (int)SamplerWrapMode);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (!reader.ItemExists("Domain")) return true;
            ImageFilePath = reader.GetString("ImageFilePath");
            var d = reader.GetString("Domain").Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            SamplerDomain = new GH_SamplerDomain(d[0], d[1], d[2], d[3]);
            SamplerFilter = (GH_SamplingFilter)reader.GetInt32("Filter");
            SamplerInterpolate = reader.GetBoolean("Interpolate");
            SamplerWrapMode = (WrapMode)reader.GetInt32("WrapMode");
            return true;
        }
    }

    public class GH_Group : GH_DocumentObject
    {
        readonly List<Guid> _ids = new List<Guid>();

        public GH_Group() : base("Group", "Group", "A group of objects", "Params", "Util") { }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("GH_Group");
        public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
        public List<Guid> ObjectIDs => _ids;

        public override void CreateAttributes() => m_attributes = new GH_GroupAttributes(this);

        public void AddObject(Guid id)
        {
            if (!_ids.Contains(id)) _ids.Add(id);
            (m_attributes as GH_GroupAttributes)?.ExpireLayout();
        }

        public void RemoveObject(Guid id)
        {
            _ids.Remove(id);
            (m_attributes as GH_GroupAttributes)?.ExpireLayout();
        }

        /// <summary>The grouped objects that are in the group's document.</summary>
        public List<IGH_DocumentObject> Objects()
        {
            var doc = OnPingDocument();
            if (doc == null) return new List<IGH_DocumentObject>();
            return _ids.Select(id => doc.FindObject(id, true)).Where(o => o != null).ToList();
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetDrawingColor("Colour", Colour);
            writer.SetInt32("ID_Count", _ids.Count);
            for (int i = 0; i < _ids.Count; i++) writer.SetGuid("ID", i, _ids[i]);
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Colour")) Colour = reader.GetDrawingColor("Colour");
            if (reader.ItemExists("ID_Count"))
            {
                _ids.Clear();
                int n = reader.GetInt32("ID_Count");
                for (int i = 0; i < n; i++) _ids.Add(reader.GetGuid("ID", i));
            }
            return true;
        }
    }

    /// <summary>A group's bounds enclose its objects' bounds (with a margin).</summary>
    public class GH_GroupAttributes : GH_Attributes<GH_Group>
    {
        public GH_GroupAttributes(GH_Group owner) : base(owner) { }

        protected override RectangleF Layout()
        {
            var objects = Owner.Objects();
            if (objects.Count == 0) return base.Layout();
            var r = objects.Select(o => o.Attributes.Bounds).Aggregate(RectangleF.Union);
            r.Inflate(6f, 6f);
            return r;
        }

        public override RectangleF Bounds
        {
            get { ExpireLayout(); return base.Bounds; }
            set { base.Bounds = value; }
        }
    }

    /// <summary>Base of script components: the code text and variable inputs and outputs.</summary>
    public abstract class GH_ScriptComponentBase : GH_Component, IGH_VariableParameterComponent
    {
        string _code;

        protected GH_ScriptComponentBase(string name, string nickname, string description, string defaultCode)
            : base(name, nickname, description, "Maths", "Script")
        {
            _code = defaultCode;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_ScriptVariable(), "x", "x", "Script variable x", GH_ParamAccess.item);
            pManager.AddParameter(new Param_ScriptVariable(), "y", "y", "Script variable y", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_ScriptVariable(), "out", "out", "Output", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_ScriptVariable(), "a", "a", "Script output a", GH_ParamAccess.item);
        }

        /// <summary>
        /// Empty in this stub, so the script text is neither compiled nor run and no output is set,
        /// unlike Grasshopper's script components, which run the code with the input values.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA) { }

        public bool TryGetSource(out string source)
        {
            source = _code;
            return _code != null;
        }

        public void SetSource(string source)
        {
            _code = source ?? "";
            ExpireSolution(false);
        }

        public bool CanInsertParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input || index > 0;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input || index > 0;

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            var list = side == GH_ParameterSide.Input ? Params.Input : Params.Output;
            string name;
            int n = 0;
            do { name = (side == GH_ParameterSide.Input ? "x" : "a") + (n == 0 ? "" : n.ToString(CultureInfo.InvariantCulture)); n++; }
            while (list.Any(p => p.NickName == name));
            return new Param_ScriptVariable { Name = name, NickName = name, Access = GH_ParamAccess.item };
        }

        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        public void VariableParameterMaintenance()
        {
            foreach (var p in Params)
                if (string.IsNullOrEmpty(p.Name)) p.Name = p.NickName;
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("ScriptSource", _code ?? "");
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("ScriptSource")) _code = reader.GetString("ScriptSource");
            return true;
        }

        internal override SizeF LayoutSize => new SizeF(120f, 60f);
    }

    public class GH_CSharpScriptComponent : GH_ScriptComponentBase
    {
        public GH_CSharpScriptComponent()
            : base("C# Script", "C#", "A C# scriptable component",
                  "// Grasshopper Script Instance\nusing System;\nusing Rhino.Geometry;\n\npublic class Script_Instance : GH_ScriptInstance\n{\n    private void RunScript(object x, object y, ref object a)\n    {\n        a = null;\n    }\n}\n")
        { }

        public override Guid ComponentGuid => new Guid("c388b643-1846-4500-9c52-42ba5cf23f21");
    }

    public class GH_Python3ScriptComponent : GH_ScriptComponentBase
    {
        public GH_Python3ScriptComponent()
            : base("Python 3 Script", "Py3", "A Python 3 scriptable component", "\"\"\"Grasshopper Script\"\"\"\na = \"Hello Python 3 in Grasshopper!\"\nprint(a)\n")
        { }

        public override Guid ComponentGuid => new Guid("719467e6-7cf5-4848-99b0-c5dd57e5442c");
    }
}

namespace Grasshopper.Kernel.Parameters
{
    /// <summary>A type hint a script parameter can be set to; TypeName names the conversion.</summary>
    public class GH_TypeHint
    {
        public GH_TypeHint(string name) { Name = name; }
        public string Name { get; }
        public string TypeName => Name;
        public override string ToString() => Name;
    }

    public class GH_TypeHintList : IEnumerable<GH_TypeHint>
    {
        readonly Param_ScriptVariable _owner;
        static readonly string[] Names = { "object", "bool", "int", "double", "string", "Number", "Integer", "Text", "Boolean", "Point3d", "Vector3d", "Plane", "Interval", "Line", "Circle", "Curve", "Surface", "Brep", "Mesh", "Color", "GeometryBase" };

        internal GH_TypeHintList(Param_ScriptVariable owner) { _owner = owner; }

        /// <summary>Selects the hint by name (case-insensitive); throws when there is none.</summary>
        public void Select(string name)
        {
            var match = Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (match == null) throw new ArgumentException("Unknown type hint: " + name);
            _owner.SetConverter(new GH_TypeHint(match));
        }

        public IEnumerator<GH_TypeHint> GetEnumerator() => Names.Select(n => new GH_TypeHint(n)).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An input or output of a script component.</summary>
    public class Param_ScriptVariable : GH_Param<IGH_Goo>
    {
        GH_TypeHint _converter;

        public Param_ScriptVariable() : base("Variable", "x", "Script variable", "Maths", "Script", GH_ParamAccess.item)
        {
            TypeHints = new GH_TypeHintList(this);
            // Script inputs may stay unwired: the script then gets null.
            Optional = true;
        }

        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_ScriptVariable");
        public bool AllowTreeAccess { get; set; } = true;
        public GH_TypeHintList TypeHints { get; }

        internal void SetConverter(GH_TypeHint hint) => _converter = hint;

        /// <summary>
        /// Passes every value on unchanged and ignores the selected type hint, unlike Grasshopper's
        /// script parameters, which convert incoming data to the hinted type.
        /// </summary>
        protected override IGH_Goo ConvertGoo(IGH_Goo goo) => goo;

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetBoolean("AllowTreeAccess", AllowTreeAccess);
            writer.SetString("TypeHint", _converter?.Name ?? "");
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("AllowTreeAccess")) AllowTreeAccess = reader.GetBoolean("AllowTreeAccess");
            if (reader.ItemExists("TypeHint")) _converter = reader.GetString("TypeHint").Length == 0 ? null : new GH_TypeHint(reader.GetString("TypeHint"));
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Graphs
{
    public interface IGH_Graph
    {
        string Name { get; }
        void PrepareForUse();
        double ValueAt(double t);
    }

    /// <summary>A graph on the unit square, mapped to the container's domain.</summary>
    public abstract class GH_AbstractGraph : IGH_Graph
    {
        protected GH_AbstractGraph(string name) { Name = name; }
        public string Name { get; }
        public void PrepareForUse() { }
        public double ValueAt(double t) => Evaluate(Math.Max(0, Math.Min(1, t)));
        protected abstract double Evaluate(double t);
        public override string ToString() => Name;
    }

    /// <summary>
    /// Each graph here is a fixed formula with no editable grips, so its shape cannot be adjusted,
    /// unlike Grasshopper's graph types, whose shape the user can change.
    /// </summary>
    public class GH_LinearGraph : GH_AbstractGraph { public GH_LinearGraph() : base("Linear") { } protected override double Evaluate(double t) => t; }
    public class GH_BezierGraph : GH_AbstractGraph { public GH_BezierGraph() : base("Bezier") { } protected override double Evaluate(double t) => t * t * (3 - 2 * t); }
    public class GH_ConicGraph : GH_AbstractGraph { public GH_ConicGraph() : base("Conic") { } protected override double Evaluate(double t) => Math.Sqrt(1 - (1 - t) * (1 - t)); }
    public class GH_GaussianGraph : GH_AbstractGraph { public GH_GaussianGraph() : base("Gaussian") { } protected override double Evaluate(double t) => Math.Exp(-Math.Pow((t - 0.5) / 0.2, 2) / 2); }
    public class GH_ParabolaGraph : GH_AbstractGraph { public GH_ParabolaGraph() : base("Parabola") { } protected override double Evaluate(double t) => 1 - 4 * (t - 0.5) * (t - 0.5); }
    public class GH_PerlinGraph : GH_AbstractGraph { public GH_PerlinGraph() : base("Perlin") { } protected override double Evaluate(double t) => 0.5 + 0.25 * Math.Sin(7 * t) + 0.15 * Math.Sin(17 * t + 1); }
    public class GH_PowerGraph : GH_AbstractGraph { public GH_PowerGraph() : base("Power") { } protected override double Evaluate(double t) => t * t; }
    public class GH_SineGraph : GH_AbstractGraph { public GH_SineGraph() : base("Sine") { } protected override double Evaluate(double t) => 0.5 + 0.5 * Math.Sin(2 * Math.PI * t); }
    public class GH_SineSummationGraph : GH_AbstractGraph { public GH_SineSummationGraph() : base("SineSummation") { } protected override double Evaluate(double t) => 0.5 + 0.3 * Math.Sin(2 * Math.PI * t) + 0.2 * Math.Sin(6 * Math.PI * t); }
    public class GH_SquareRootGraph : GH_AbstractGraph { public GH_SquareRootGraph() : base("SquareRoot") { } protected override double Evaluate(double t) => Math.Sqrt(t); }

    public class GH_GraphContainer
    {
        public GH_GraphContainer(IGH_Graph graph) { Graph = graph; }

        public IGH_Graph Graph { get; set; }
        public double X0 { get; set; } = 0;
        public double X1 { get; set; } = 1;
        public double Y0 { get; set; } = 0;
        public double Y1 { get; set; } = 1;

        /// <summary>Maps x from the container's x-domain through the graph to its y-domain.</summary>
        public double ValueAt(double x)
        {
            if (Graph == null || X1 == X0) return Y0;
            var t = (x - X0) / (X1 - X0);
            return Y0 + Graph.ValueAt(t) * (Y1 - Y0);
        }
    }
}

namespace Grasshopper.GUI.Gradient
{
    public class GH_Grip
    {
        public GH_Grip(double parameter, Color left, Color right) { Parameter = parameter; ColourLeft = left; ColourRight = right; }

        public double Parameter { get; set; }
        public Color ColourLeft { get; set; }
        public Color ColourRight { get; set; }
    }

    /// <summary>A colour gradient: grips sorted by parameter. Every public static parameterless factory is a preset.</summary>
    public class GH_Gradient
    {
        /// <summary>
        /// This stub has no way to get a colour at a parameter, and Linear and Locked are only
        /// stored, unlike Grasshopper's gradient, which can be evaluated to a colour anywhere along
        /// it.
        /// </summary>
        readonly List<GH_Grip> _grips = new List<GH_Grip>();

        public GH_Gradient() { }

        public int GripCount => _grips.Count;
        public bool Linear { get; set; } = true;
        public bool Locked { get; set; }

        [IndexerName("Grip")]
        public GH_Grip this[int index] => _grips[index];

        public void AddGrip(double t, Color colour) => AddGrip(t, colour, colour);

        public void AddGrip(double t, Color left, Color right)
        {
            _grips.Add(new GH_Grip(t, left, right));
            _grips.Sort((a, b) => a.Parameter.CompareTo(b.Parameter));
        }

        public void RemoveGrip(int index) => _grips.RemoveAt(index);

        /// <summary>Rescales the grip parameters to run from 0 to 1.</summary>
        public void NormalizeGrips()
        {
            if (_grips.Count == 0) return;
            double min = _grips.Min(g => g.Parameter), max = _grips.Max(g => g.Parameter);
            foreach (var g in _grips)
                g.Parameter = max > min ? (g.Parameter - min) / (max - min) : 0;
        }

        static GH_Gradient Make(params Color[] colours)
        {
            var g = new GH_Gradient();
            for (int i = 0; i < colours.Length; i++)
                g.AddGrip(colours.Length == 1 ? 0 : i / (double)(colours.Length - 1), colours[i]);
            return g;
        }

        public static GH_Gradient Spectrum() => Make(Color.FromArgb(255, 0, 0), Color.FromArgb(255, 255, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(0, 255, 255), Color.FromArgb(0, 0, 255), Color.FromArgb(255, 0, 255));
        public static GH_Gradient Earth() => Make(Color.FromArgb(70, 45, 20), Color.FromArgb(140, 110, 60), Color.FromArgb(200, 190, 140), Color.FromArgb(240, 235, 215));
        public static GH_Gradient Heat() => Make(Color.FromArgb(40, 0, 0), Color.FromArgb(200, 30, 0), Color.FromArgb(255, 160, 0), Color.FromArgb(255, 255, 200));
        public static GH_Gradient Forest() => Make(Color.FromArgb(20, 50, 20), Color.FromArgb(60, 120, 50), Color.FromArgb(150, 190, 90), Color.FromArgb(225, 235, 180));
        public static GH_Gradient Grayscale() => Make(Color.Black, Color.White);
        public static GH_Gradient Traffic() => Make(Color.FromArgb(220, 0, 0), Color.FromArgb(240, 200, 0), Color.FromArgb(0, 180, 0));
    }
}
