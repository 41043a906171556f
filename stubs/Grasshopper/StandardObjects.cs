// Stand-in for the host library Grasshopper: the standard objects the catalog offers (the
// special objects, parameters, script components and a set of plain components with named
// inputs and outputs; Merge and Entwine take added inputs, Expression keeps its formula). A
// standard component here computes nothing: its outputs stay empty.
using System.Security.Cryptography;
using System.Text;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel
{
    /// <summary>A plain component made from a catalog entry: its named inputs and outputs, no computation.</summary>
    public class GH_StandardComponent : GH_Component
    {
        readonly Guid _guid;

        internal GH_StandardComponent(GH_StandardObjects.Spec spec)
            : base(spec.Name, spec.NickName, spec.Description, spec.Category, spec.SubCategory)
        {
            _guid = spec.Guid;
            foreach (var p in spec.Inputs) Params.RegisterInputParam(p.Create());
            foreach (var p in spec.Outputs) Params.RegisterOutputParam(p.Create());
        }

        public override Guid ComponentGuid => _guid;

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }
        /// <summary>
        /// SolveInstance is left empty, so no input is read and no output receives data, unlike the
        /// real Grasshopper components of these names, which compute their results here.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA) { }
    }

    /// <summary>
    /// A plain component whose inputs can be added and removed (Merge, Entwine): a new input copies
    /// the first one's kind and access, and the inputs are renumbered after each change.
    /// </summary>
    public class GH_VariableStandardComponent : GH_StandardComponent, IGH_VariableParameterComponent
    {
        readonly string _nickPattern, _namePattern;
        readonly int _first;

        internal GH_VariableStandardComponent(GH_StandardObjects.Spec spec, string nickPattern, string namePattern, int first)
            : base(spec)
        {
            _nickPattern = nickPattern; _namePattern = namePattern; _first = first;
        }

        public bool CanInsertParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => side == GH_ParameterSide.Input && Params.Input.Count > 1;

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            var template = Params.Input.FirstOrDefault();
            var p = template != null ? (IGH_Param)Activator.CreateInstance(template.GetType()) : new Param_GenericObject();
            p.Access = template?.Access ?? GH_ParamAccess.item;
            p.Optional = true;
            return p;
        }

        public bool DestroyParameter(GH_ParameterSide side, int index) => true;

        public void VariableParameterMaintenance()
        {
            for (int i = 0; i < Params.Input.Count; i++)
            {
                Params.Input[i].NickName = string.Format(_nickPattern, i + _first);
                Params.Input[i].Name = string.Format(_namePattern, i + _first);
                Params.Input[i].Description = Params.Input[i].Name;
            }
        }
    }

    public static class GH_StandardObjects
    {
        /// <summary>The library id of the stand-in's own objects.</summary>
        public static readonly Guid LibraryId = IdOf("library:Grasshopper");

        /// <summary>A fixed id made from a name (for the stand-in's own objects whose id no caller names).</summary>
        public static Guid IdOf(string name)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes("Grasshopper stand-in:" + name)));
        }

        internal class ParamSpec
        {
            public string NickName, Name, Kind;
            public GH_ParamAccess Access;
            public bool Optional;

            public IGH_Param Create()
            {
                IGH_Param p;
                switch (Kind)
                {
                    case "Number": p = new Param_Number(); break;
                    case "Integer": p = new Param_Integer(); break;
                    case "Text": p = new Param_String(); break;
                    case "Boolean": p = new Param_Boolean(); break;
                    case "Colour": p = new Param_Colour(); break;
                    case "Point": p = new Param_Point(); break;
                    case "Vector": p = new Param_Vector(); break;
                    case "Plane": p = new Param_Plane(); break;
                    case "Domain": p = new Param_Interval(); break;
                    case "Line": p = new Param_Line(); break;
                    case "Circle": p = new Param_Circle(); break;
                    case "Curve": p = new Param_Curve(); break;
                    case "Surface": p = new Param_Surface(); break;
                    case "Brep": p = new Param_Brep(); break;
                    case "Mesh": p = new Param_Mesh(); break;
                    case "Geometry": p = new Param_Geometry(); break;
                    default: p = new Param_GenericObject(); break;
                }
                p.Name = Name;
                p.NickName = NickName;
                p.Description = Name;
                p.Access = Access;
                p.Optional = Optional;
                return p;
            }
        }

        internal class Spec
        {
            public string Name, NickName, Description, Category, SubCategory;
            public Guid Guid;
            public List<ParamSpec> Inputs, Outputs;
        }

        /// <summary>"N:Name:Kind" entries split by '|'; a kind ending in [] is list access, {} tree access, ? optional.</summary>
        static List<ParamSpec> ParseParams(string text)
        {
            var list = new List<ParamSpec>();
            if (string.IsNullOrEmpty(text)) return list;
            foreach (var entry in text.Split('|'))
            {
                var parts = entry.Split(':');
                var kind = parts[2];
                var spec = new ParamSpec { NickName = parts[0], Name = parts[1], Access = GH_ParamAccess.item };
                if (kind.EndsWith("?")) { spec.Optional = true; kind = kind.TrimEnd('?'); }
                if (kind.EndsWith("[]")) { spec.Access = GH_ParamAccess.list; kind = kind.Substring(0, kind.Length - 2); }
                else if (kind.EndsWith("{}")) { spec.Access = GH_ParamAccess.tree; kind = kind.Substring(0, kind.Length - 2); }
                spec.Kind = kind;
                list.Add(spec);
            }
            return list;
        }

        // name, nickname, category, subcategory, inputs, outputs, id (null: made from the name)
        static readonly string[][] Components =
        {
            new[] { "Construct Point", "Pt", "Vector", "Point", "X:X coordinate:Number|Y:Y coordinate:Number|Z:Z coordinate:Number", "Pt:Point:Point", null },
            new[] { "Deconstruct", "pDecon", "Vector", "Point", "P:Point:Point", "X:X component:Number|Y:Y component:Number|Z:Z component:Number", null },
            new[] { "Distance", "Dist", "Vector", "Point", "A:Point A:Point|B:Point B:Point", "D:Distance:Number", null },
            new[] { "Unit X", "X", "Vector", "Vector", "F:Factor:Number", "V:Unit vector:Vector", null },
            new[] { "Unit Y", "Y", "Vector", "Vector", "F:Factor:Number", "V:Unit vector:Vector", null },
            new[] { "Unit Z", "Z", "Vector", "Vector", "F:Factor:Number", "V:Unit vector:Vector", null },
            new[] { "Vector XYZ", "Vec", "Vector", "Vector", "X:X component:Number|Y:Y component:Number|Z:Z component:Number", "V:Vector:Vector|L:Length:Number", null },
            new[] { "XY Plane", "XY", "Vector", "Plane", "O:Origin:Point", "P:Plane:Plane", null },
            new[] { "Circle", "Cir", "Curve", "Primitive", "P:Plane:Plane|R:Radius:Number", "C:Circle:Circle", "807b86e3-be8d-4970-92b5-f8cdcb45b06b" },
            new[] { "Line", "Ln", "Curve", "Primitive", "A:Start Point:Point|B:End Point:Point", "L:Line:Line", null },
            new[] { "Polygon", "Polygon", "Curve", "Primitive", "P:Plane:Plane|R:Radius:Number|S:Segments:Integer|Rf:Fillet Radius:Number", "P:Polygon:Curve|L:Length:Number", null },
            new[] { "Rectangle", "Rec", "Curve", "Primitive", "P:Plane:Plane|X:X Size:Domain|Y:Y Size:Domain|R:Radius:Number", "R:Rectangle:Curve|L:Length:Number", null },
            new[] { "Polyline", "PLine", "Curve", "Spline", "V:Vertices:Point[]|C:Closed:Boolean", "Pl:Polyline:Curve", null },
            new[] { "Interpolate", "IntCrv", "Curve", "Spline", "V:Vertices:Point[]|D:Degree:Integer|P:Periodic:Boolean|K:KnotStyle:Integer", "C:Curve:Curve|L:Length:Number|D:Domain:Domain", null },
            new[] { "Divide Curve", "Divide", "Curve", "Division", "C:Curve:Curve|N:Count:Integer|K:Kinks:Boolean", "P:Points:Point[]|T:Tangents:Vector[]|t:Parameters:Number[]", null },
            new[] { "Length", "Len", "Curve", "Analysis", "C:Curve:Curve", "L:Length:Number", null },
            new[] { "Extrude", "Extr", "Surface", "Freeform", "B:Base:Geometry|D:Direction:Vector", "E:Extrusion:Geometry", null },
            new[] { "Loft", "Loft", "Surface", "Freeform", "C:Curves:Curve[]|O:Options:Generic?", "L:Loft:Brep[]", null },
            new[] { "Center Box", "Box", "Surface", "Primitive", "B:Base:Plane|X:X:Number|Y:Y:Number|Z:Z:Number", "B:Box:Brep", null },
            new[] { "Sphere", "Sph", "Surface", "Primitive", "B:Base:Plane|R:Radius:Number", "S:Sphere:Brep", null },
            new[] { "Cylinder", "Cyl", "Surface", "Primitive", "B:Base:Circle|L:Length:Number", "C:Cylinder:Brep", null },
            new[] { "Move", "Move", "Transform", "Euclidean", "G:Geometry:Geometry|T:Motion:Vector", "G:Geometry:Geometry|X:Transform:Generic", null },
            new[] { "Rotate", "Rot", "Transform", "Euclidean", "G:Geometry:Geometry|A:Angle:Number|P:Plane:Plane", "G:Geometry:Geometry|X:Transform:Generic", null },
            new[] { "Scale", "Scale", "Transform", "Affine", "G:Geometry:Geometry|C:Center:Point|F:Factor:Number", "G:Geometry:Geometry|X:Transform:Generic", null },
            new[] { "Addition", "A+B", "Maths", "Operators", "A:A:Generic|B:B:Generic", "R:Result:Generic", null },
            new[] { "Subtraction", "A-B", "Maths", "Operators", "A:A:Generic|B:B:Generic", "R:Result:Generic", null },
            new[] { "Multiplication", "A×B", "Maths", "Operators", "A:A:Generic|B:B:Generic", "R:Result:Generic", null },
            new[] { "Division", "A/B", "Maths", "Operators", "A:A:Generic|B:B:Generic", "R:Result:Generic", null },
            new[] { "Expression", "Expression", "Maths", "Script", "x:Variable x:Generic|y:Variable y:Generic", "R:Result:Generic", "9df5e896-552d-4c8c-b9ca-4fc147ffa022" },
            new[] { "Series", "Series", "Sets", "Sequence", "S:Start:Number|N:Step:Number|C:Count:Integer", "S:Series:Number[]", null },
            new[] { "Range", "Range", "Sets", "Sequence", "D:Domain:Domain|N:Steps:Integer", "R:Range:Number[]", null },
            new[] { "Random", "Random", "Sets", "Sequence", "R:Range:Domain|N:Number:Integer|S:Seed:Integer", "R:Random:Number[]", null },
            new[] { "Construct Domain", "Dom", "Maths", "Domain", "A:Domain start:Number|B:Domain end:Number", "I:Domain:Domain", null },
            new[] { "Remap Numbers", "ReMap", "Maths", "Domain", "V:Value:Number|S:Source:Domain|T:Target:Domain", "R:Mapped:Number|C:Clipped:Number", null },
            new[] { "List Item", "Item", "Sets", "List", "L:List:Generic[]|i:Index:Integer|W:Wrap:Boolean", "i:Item:Generic", null },
            new[] { "List Length", "Lng", "Sets", "List", "L:List:Generic[]", "L:Length:Integer", null },
            new[] { "Merge", "Merge", "Sets", "Tree", "D1:Data 1:Generic{}|D2:Data 2:Generic{}", "R:Result:Generic{}", null },
            new[] { "Entwine", "Entwine", "Sets", "Tree", "{0;0}:Branch {0;0}:Generic[]?|{0;1}:Branch {0;1}:Generic[]?|{0;2}:Branch {0;2}:Generic[]?", "R:Result:Generic{}", null },
            new[] { "Flatten Tree", "Flatten", "Sets", "Tree", "T:Tree:Generic{}", "T:Tree:Generic{}", null },
            new[] { "Custom Preview", "Preview", "Display", "Preview", "G:Geometry:Geometry|M:Material:Generic", "", null },
        };

        static readonly Func<IGH_DocumentObject>[] Objects =
        {
            () => new GH_NumberSlider(), () => new GH_Panel(), () => new GH_ValueList(), () => new GH_BooleanToggle(),
            () => new GH_ColourSwatch(), () => new GH_ColourWheel(), () => new GH_ColourPickerObject(), () => new GH_MultiDimensionalSlider(),
            () => new GH_GradientControl(), () => new GH_GraphMapper(), () => new GH_ImageSampler(),
            () => new GH_CSharpScriptComponent(), () => new GH_Python3ScriptComponent(),
        };

        // Listed after the components, so a name shared by a component and a parameter (Circle, Line, ...) finds the component.
        static readonly Func<IGH_DocumentObject>[] Parameters =
        {
            () => new Param_Number(), () => new Param_Integer(), () => new Param_String(), () => new Param_Boolean(), () => new Param_Colour(),
            () => new Param_Point(), () => new Param_Vector(), () => new Param_Plane(), () => new Param_Interval(), () => new Param_Line(),
            () => new Param_Circle(), () => new Param_Curve(), () => new Param_Surface(), () => new Param_Brep(), () => new Param_Mesh(),
            () => new Param_Geometry(), () => new Param_GenericObject(),
        };

        static GH_StandardComponent Create(Spec spec)
        {
            switch (spec.Name)
            {
                case "Merge": return new GH_VariableStandardComponent(spec, "D{0}", "Data {0}", 1);
                case "Entwine": return new GH_VariableStandardComponent(spec, "{{0;{0}}}", "Branch {{0;{0}}}", 0);
                case "Expression": return new MathComponents.ExpressionComponents.Component_Expression(spec);
                default: return new GH_StandardComponent(spec);
            }
        }

        internal static void Register(GH_ComponentServer server)
        {
            server.AddLibrary(new GH_DefaultAssemblyInfo(typeof(GH_StandardObjects).Assembly, "Grasshopper", Versioning.Version.ToString(), "Grasshopper stand-in", LibraryId));
            foreach (var factory in Objects)
                server.AddProxy(new GH_ObjectProxy(factory, LibraryId));
            foreach (var c in Components)
            {
                var spec = new Spec
                {
                    Name = c[0], NickName = c[1], Description = c[0] + " (" + c[2] + " > " + c[3] + ")", Category = c[2], SubCategory = c[3],
                    Inputs = ParseParams(c[4]), Outputs = ParseParams(c[5]),
                    Guid = c[6] != null ? new Guid(c[6]) : IdOf("component:" + c[0]),
                };
                server.AddProxy(new GH_ObjectProxy(() => Create(spec), LibraryId));
            }
            foreach (var factory in Parameters)
                server.AddProxy(new GH_ObjectProxy(factory, LibraryId));
        }
    }
}

namespace MathComponents.ExpressionComponents
{
    using GH_IO.Serialization;
    using Grasshopper.Kernel;

    /// <summary>The Expression component: a plain component that also keeps (and archives) its formula text.</summary>
    public class Component_Expression : GH_StandardComponent
    {
        internal Component_Expression(GH_StandardObjects.Spec spec) : base(spec) { }

        /// <summary>
        /// The formula text is only kept and written to or read from the archive; nothing here
        /// parses or evaluates it, whereas Grasshopper's own Expression component computes its
        /// Result output from the formula.
        /// </summary>
        public string Expression { get; set; } = "";

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetString("Expression", Expression ?? "");
            return true;
        }

        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            if (reader.ItemExists("Expression")) Expression = reader.GetString("Expression");
            return true;
        }
    }
}
