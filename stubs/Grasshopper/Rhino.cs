// Stand-in for the host library RhinoCommon (Rhino, Rhino.Display, Rhino.DocObjects.Tables):
// the application and document singletons and views. Rhino.Geometry itself comes from the
// Rhino3dm package; members it lacks that callers need are added here.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public static class RhinoApp
    {
        public static Version Version => new Version(8, 0, 0, 0);
        public static DateTime BuildDate => new DateTime(2024, 1, 1);
    }

    public class RhinoDoc
    {
        static RhinoDoc _active;

        /// <summary>The active document; the stand-in creates one on first use.</summary>
        public static RhinoDoc ActiveDoc
        {
            get { return _active ?? (_active = new RhinoDoc()); }
            set { _active = value; }
        }

        public ViewTable Views { get; } = new ViewTable();
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        public RhinoView ActiveView { get; set; }
    }
}

namespace Rhino.Display
{
    /// <summary>A model view. The stand-in has no 3D display, so a capture gives a blank image of the view's size.</summary>
    public class RhinoView
    {
        public Size Size { get; set; } = new Size(640, 480);

        public Bitmap CaptureToBitmap() => new Bitmap(Size.Width, Size.Height);
    }
}

namespace Rhino.Geometry
{
    public static class CurveLengthExtensions
    {
        /// <summary>Curve length (RhinoCommon has it on Curve; Rhino3dm lacks it): the sum of a fine polyline through the curve.</summary>
        public static double GetLength(this Curve curve)
        {
            if (curve == null) return 0;
            if (curve.TryGetPolyline(out Polyline polyline)) return polyline.Length;
            var domain = curve.Domain;
            const int n = 1024;
            double length = 0;
            var prev = curve.PointAt(domain.T0);
            for (int i = 1; i <= n; i++)
            {
                var p = curve.PointAt(domain.T0 + (domain.T1 - domain.T0) * i / n);
                length += prev.DistanceTo(p);
                prev = p;
            }
            return length;
        }
    }
}
