// Stand-in for the host library Grasshopper: data trees (Grasshopper.Kernel.Data), goo wrappers
// of values (Grasshopper.Kernel.Types) and the standard parameter types
// (Grasshopper.Kernel.Parameters). Own plain code with the host's names.
using System.Collections;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address in a data tree, written "{0;1}".</summary>
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        readonly int[] _indices;

        public GH_Path(params int[] indices) { _indices = indices == null || indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone(); }

        public GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());

        public override string ToString() => "{" + string.Join(";", _indices.Select(i => i.ToString(CultureInfo.InvariantCulture))) + "}";

        public static GH_Path Parse(string text)
        {
            var body = (text ?? "").Trim().TrimStart('{').TrimEnd('}');
            if (body.Length == 0) return new GH_Path(0);
            return new GH_Path(body.Split(';').Select(s => int.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray());
        }

        public bool Equals(GH_Path other) => other is object && _indices.SequenceEqual(other._indices);
        public override bool Equals(object obj) => Equals(obj as GH_Path);
        public override int GetHashCode() => _indices.Aggregate(17, (h, i) => h * 31 + i);

        public int CompareTo(GH_Path other)
        {
            for (int i = 0; i < Math.Min(_indices.Length, other._indices.Length); i++)
                if (_indices[i] != other._indices[i]) return _indices[i].CompareTo(other._indices[i]);
            return _indices.Length.CompareTo(other._indices.Length);
        }
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        string TopologyDescription { get; }
        IList get_Branch(int index);
        IList get_Branch(GH_Path path);
    }

    /// <summary>A data tree: ordered branches of items, each branch addressed by a path.</summary>
    public class GH_Structure<T> : IGH_Structure where T : class, IGH_Goo
    {
        /// <summary>
        /// Paths keep the order in which they were first added, so appending to {1} and then to {0}
        /// lists {1} first; Grasshopper's own tree keeps its paths sorted.
        /// </summary>
        readonly List<GH_Path> _paths = new List<GH_Path>();
        readonly Dictionary<GH_Path, List<T>> _branches = new Dictionary<GH_Path, List<T>>();

        public GH_Structure() { }

        public IList<GH_Path> Paths => _paths.AsReadOnly();
        public int PathCount => _paths.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);

        public string TopologyDescription
        {
            get
            {
                var lines = new List<string> { "Path count: " + PathCount.ToString(CultureInfo.InvariantCulture) };
                lines.AddRange(_paths.Select(p => p + " (N = " + _branches[p].Count.ToString(CultureInfo.InvariantCulture) + ")"));
                return string.Join(Environment.NewLine, lines);
            }
        }

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch))
            {
                branch = new List<T>();
                _branches[path] = branch;
                _paths.Add(path);
            }
            return branch;
        }

        public void Append(T data) => Append(data, new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);

        public IList get_Branch(int index) => index >= 0 && index < _paths.Count ? _branches[_paths[index]] : null;
        public IList get_Branch(GH_Path path) => path != null && _branches.TryGetValue(path, out var b) ? b : null;

        /// <summary>The first item of the tree (skipping nulls when asked); called by name as get_FirstItem.</summary>
        public T get_FirstItem(bool ignoreNulls)
        {
            foreach (var p in _paths)
                foreach (var item in _branches[p])
                    if (item != null || !ignoreNulls) return item;
            return null;
        }

        IEnumerable<T> FlattenData() => _paths.SelectMany(p => _branches[p]);

        public void Clear()
        {
            _paths.Clear();
            _branches.Clear();
        }

        public void Flatten()
        {
            var all = FlattenData().ToList();
            Clear();
            EnsurePath(new GH_Path(0)).AddRange(all);
        }

        public void Graft()
        {
            var old = _paths.Select(p => new KeyValuePair<GH_Path, List<T>>(p, _branches[p])).ToList();
            Clear();
            foreach (var kv in old)
                for (int i = 0; i < kv.Value.Count; i++)
                    Append(kv.Value[i], kv.Key.AppendElement(i));
        }

        public override string ToString() => TopologyDescription;
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        string TypeName { get; }
        object ScriptVariable();
        string ToString();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        public T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get { return m_value; } set { m_value = value; } }
        public abstract string TypeName { get; }
        public virtual object ScriptVariable() => m_value;

        public override string ToString() => m_value == null ? "<null>" : Convert.ToString(m_value, CultureInfo.InvariantCulture);
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double value) : base(value) { }
        public override string TypeName => "Number";
        public bool CastFrom(object source)
        {
            if (source is IGH_Goo g) source = g.ScriptVariable();
            switch (source)
            {
                case double d: m_value = d; return true;
                case int i: m_value = i; return true;
                case bool b: m_value = b ? 1 : 0; return true;
                case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v): m_value = v; return true;
            }
            return false;
        }
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int value) : base(value) { }
        public override string TypeName => "Integer";
        public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = ""; }
        public GH_String(string value) : base(value) { }
        public override string TypeName => "Text";
        public override string ToString() => m_value ?? "";
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool value) : base(value) { }
        public override string TypeName => "Boolean";
        public override string ToString() => m_value ? "True" : "False";
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color value) : base(value) { }
        public override string TypeName => "Colour";
        public override string ToString() =>
            m_value.A == 255 ? $"{m_value.R},{m_value.G},{m_value.B}" : $"{m_value.A},{m_value.R},{m_value.G},{m_value.B}";
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d value) : base(value) { }
        public override string TypeName => "Point";
        public override string ToString() => "{" + Fmt(m_value.X) + ", " + Fmt(m_value.Y) + ", " + Fmt(m_value.Z) + "}";
        internal static string Fmt(double d) => d.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Vector : GH_Goo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d value) : base(value) { }
        public override string TypeName => "Vector";
        public override string ToString() => "{" + GH_Point.Fmt(m_value.X) + ", " + GH_Point.Fmt(m_value.Y) + ", " + GH_Point.Fmt(m_value.Z) + "}";
    }

    public class GH_Plane : GH_Goo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public override string TypeName => "Plane";
        public override string ToString() => "O(" + m_value.Origin + ") Z(" + m_value.ZAxis + ")";
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public override string TypeName => "Domain";
        public override string ToString() => GH_Point.Fmt(m_value.T0) + " To " + GH_Point.Fmt(m_value.T1);
    }

    public class GH_Line : GH_Goo<Line>
    {
        public GH_Line() { }
        public override string TypeName => "Line";
        public override string ToString() => "Line (L:" + GH_Point.Fmt(m_value.Length) + ")";
    }

    public class GH_Circle : GH_Goo<Circle>
    {
        public GH_Circle() { }
        public override string TypeName => "Circle";
        public override string ToString() => "Circle (R:" + GH_Point.Fmt(m_value.Radius) + ")";
    }

    public class GH_Curve : GH_Goo<Curve>
    {
        public GH_Curve() { }
        public override string TypeName => "Curve";
        public override string ToString() => m_value == null ? "Null Curve" : "Curve";
    }

    public class GH_Surface : GH_Goo<Brep>
    {
        public GH_Surface() { }
        public override string TypeName => "Surface";
        public override string ToString() => m_value == null ? "Null Surface" : "Untrimmed Surface";
    }

    public class GH_Brep : GH_Goo<Brep>
    {
        public GH_Brep() { }
        public override string TypeName => "Brep";
        public override string ToString() => m_value == null ? "Null Brep" : (m_value.IsSolid ? "Closed Brep" : "Open Brep");
    }

    public class GH_Mesh : GH_Goo<Mesh>
    {
        public GH_Mesh() { }
        public override string TypeName => "Mesh";
        public override string ToString() => m_value == null ? "Null Mesh" : $"Mesh (V:{m_value.Vertices.Count} F:{m_value.Faces.Count})";
    }

    /// <summary>Text form of plain goo for the stand-in's archive (numbers, integers, text, booleans, colours, points, vectors).</summary>
    internal static class GH_GooText
    {
        public static string Format(IGH_Goo goo)
        {
            switch (goo)
            {
                case null: return "";
                case GH_Number n: return n.Value.ToString("R", CultureInfo.InvariantCulture);
                case GH_Colour c: return c.Value.ToArgb().ToString(CultureInfo.InvariantCulture);
                case GH_Point p: return string.Join(";", new[] { p.Value.X, p.Value.Y, p.Value.Z }.Select(d => d.ToString("R", CultureInfo.InvariantCulture)));
                case GH_Vector v: return string.Join(";", new[] { v.Value.X, v.Value.Y, v.Value.Z }.Select(d => d.ToString("R", CultureInfo.InvariantCulture)));
                default: return goo.ToString();
            }
        }

        /// <summary>
        /// Type names not listed fall back to text, so a GH_Plane, which Format writes as its
        /// ToString, reads back as a GH_String holding that text; an empty type name gives null.
        /// </summary>
        public static IGH_Goo Parse(string typeName, string text)
        {
            double[] xyz() => text.Split(';').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            switch (typeName)
            {
                case "Grasshopper.Kernel.Types.GH_Number": return new GH_Number(double.Parse(text, CultureInfo.InvariantCulture));
                case "Grasshopper.Kernel.Types.GH_Integer": return new GH_Integer(int.Parse(text, CultureInfo.InvariantCulture));
                case "Grasshopper.Kernel.Types.GH_Boolean": return new GH_Boolean(text == "True");
                case "Grasshopper.Kernel.Types.GH_Colour": return new GH_Colour(Color.FromArgb(int.Parse(text, CultureInfo.InvariantCulture)));
                case "Grasshopper.Kernel.Types.GH_Point": { var a = xyz(); return new GH_Point(new Point3d(a[0], a[1], a[2])); }
                case "Grasshopper.Kernel.Types.GH_Vector": { var a = xyz(); return new GH_Vector(new Vector3d(a[0], a[1], a[2])); }
                case "": return null;
                default: return new GH_String(text);
            }
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base("Number", "Num", "Number data", "Params", "Primitive") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Number");
        protected override GH_Number ConvertGoo(IGH_Goo goo) { var n = new GH_Number(); return n.CastFrom(goo) ? n : null; }
    }

    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "Integer data", "Params", "Primitive") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Integer");
        /// <summary>
        /// Only number goo converts, through Math.Round, which rounds halves to even (2.5 gives 2,
        /// 3.5 gives 4); integer, text and other goo give null here, whereas Grasshopper's integer
        /// parameter also casts integers and numeric text.
        /// </summary>
        protected override GH_Integer ConvertGoo(IGH_Goo goo) =>
            goo is GH_Number n ? new GH_Integer((int)Math.Round(n.Value)) : null;
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base("Text", "Txt", "Text data", "Params", "Primitive") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_String");
        protected override GH_String ConvertGoo(IGH_Goo goo) => new GH_String(goo.ToString());
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base("Boolean", "Bool", "Boolean data", "Params", "Primitive") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Boolean");
    }

    public class Param_Colour : GH_PersistentParam<GH_Colour>
    {
        public Param_Colour() : base("Colour", "Col", "Colour data", "Params", "Primitive") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Colour");
    }

    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Point data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Point");
    }

    public class Param_Vector : GH_PersistentParam<GH_Vector>
    {
        public Param_Vector() : base("Vector", "Vec", "Vector data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Vector");
    }

    public class Param_Plane : GH_PersistentParam<GH_Plane>
    {
        public Param_Plane() : base("Plane", "Pln", "Plane data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Plane");
    }

    public class Param_Interval : GH_PersistentParam<GH_Interval>
    {
        public Param_Interval() : base("Domain", "Dom", "Domain data", "Params", "Primitive") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Interval");
    }

    public class Param_Line : GH_PersistentParam<GH_Line>
    {
        public Param_Line() : base("Line", "Ln", "Line data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Line");
    }

    public class Param_Circle : GH_PersistentParam<GH_Circle>
    {
        public Param_Circle() : base("Circle", "Circle", "Circle data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Circle");
    }

    public class Param_Curve : GH_PersistentParam<GH_Curve>
    {
        public Param_Curve() : base("Curve", "Crv", "Curve data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Curve");
    }

    public class Param_Surface : GH_PersistentParam<GH_Surface>
    {
        public Param_Surface() : base("Surface", "Srf", "Surface data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Surface");
    }

    public class Param_Brep : GH_PersistentParam<GH_Brep>
    {
        public Param_Brep() : base("Brep", "Brep", "Brep data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Brep");
    }

    public class Param_Mesh : GH_PersistentParam<GH_Mesh>
    {
        public Param_Mesh() : base("Mesh", "Mesh", "Mesh data", "Params", "Geometry") { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Mesh");
    }

    public class Param_Geometry : GH_Param<IGH_Goo>
    {
        public Param_Geometry() : base("Geometry", "Geo", "Geometry data", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_Geometry");
    }

    public class Param_GenericObject : GH_Param<IGH_Goo>
    {
        public Param_GenericObject() : base("Generic Data", "Data", "Generic Data data", "Params", "Primitive", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => GH_StandardObjects.IdOf("Param_GenericObject");
    }
}
