// Stand-in for the host library Grasshopper: the editor window and canvas (Grasshopper.GUI,
// Grasshopper.GUI.Canvas, Grasshopper.GUI.Script). The canvas is a WinForms control, as the
// plug-in uses it; the viewport maps control points to canvas points by a zoom and a pan.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    /// <summary>The editor window: a form holding the canvas.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor() : this(new GH_Canvas()) { }

        public GH_DocumentEditor(GH_Canvas canvas)
        {
            Text = "Grasshopper";
            Canvas = canvas;
            canvas.Dock = DockStyle.Fill;
            Controls.Add(canvas);
        }

        public GH_Canvas Canvas { get; }

        /// <summary>Opens a new empty document on the canvas.</summary>
        public bool ScriptAccess_NewDocument()
        {
            var doc = Instances.DocumentServer.AddNewDocument();
            Canvas.Document = doc;
            return true;
        }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public class GH_Viewport
    {
        public float Zoom { get; set; } = 1f;
        public PointF Tx { get; set; } = PointF.Empty;

        /// <summary>Control coordinates to canvas coordinates.</summary>
        public PointF UnprojectPoint(PointF point) => new PointF((point.X - Tx.X) / Zoom, (point.Y - Tx.Y) / Zoom);
    }

    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
    }

    public class GH_Canvas : Control
    {
        GH_Document _document;

        public GH_Canvas()
        {
            Viewport = new GH_Viewport();
        }

        public GH_Viewport Viewport { get; }

        public GH_Document Document
        {
            get { return _document; }
            set
            {
                if (_document == value) return;
                _document = value;
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs());
                Invalidate();
            }
        }

        public event EventHandler<GH_CanvasDocumentChangedEventArgs> DocumentChanged;
    }
}

namespace Grasshopper.GUI.Script
{
    /// <summary>Marks a script editor; the stand-in has no script editor window. Kept so the namespace,
    /// which the plug-in names in a using directive, exists.</summary>
    public interface IGH_ScriptEditor
    {
    }
}
