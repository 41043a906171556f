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

        /// <summary>Canvas coordinates to control coordinates.</summary>
        public PointF ProjectPoint(PointF point) => new PointF(point.X * Zoom + Tx.X, point.Y * Zoom + Tx.Y);
    }

    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
        public GH_CanvasDocumentChangedEventArgs(GH_Document oldDocument, GH_Document newDocument) { OldDocument = oldDocument; NewDocument = newDocument; }
        public GH_Document OldDocument { get; }
        public GH_Document NewDocument { get; }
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
                var old = _document;
                _document = value;
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs(old, value));
                Invalidate();
            }
        }

        public bool IsDocument => _document != null;

        public event EventHandler<GH_CanvasDocumentChangedEventArgs> DocumentChanged;
    }
}

namespace Grasshopper.GUI.Script
{
    /// <summary>Marks a script editor; the stand-in has no script editor window.</summary>
    public interface IGH_ScriptEditor
    {
        string Text { get; set; }
    }
}
