// Stand-in for the host program: Rhino running the Grasshopper editor. It sets the Eto platform
// (the headless stand-in, as Rhino supplies its own), opens an editor window holding a canvas with
// a new document, loads a plug-in assembly as Grasshopper loads a .gha (its GH_AssemblyPriority
// start, then its components into the catalog, listed as the toolbar), passes key presses to the
// canvas and places a toolbar component on the canvas when the user picks it.
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace GrasshopperHost
{
    public class HostProgram
    {
        static readonly MethodInfo OnKeyDownMethod = typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly MethodInfo OnKeyUpMethod = typeof(Control).GetMethod("OnKeyUp", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Opens the editor window (not yet shown) with a canvas and a new document.</summary>
        public HostProgram()
        {
            Editor = new GH_DocumentEditor();
            Editor.Size = new Size(1200, 800);
            Editor.StartPosition = FormStartPosition.CenterScreen;
            // The plug-in marshals onto the canvas (BeginInvoke), which needs its native handle.
            _ = Editor.Handle;
            _ = Canvas.Handle;

            // Eto's Invoke/AsyncInvoke and the plug-in's awaits run on this (the WinForms UI) thread, as in Rhino.
            // Mono's WindowsFormsSynchronizationContext posts through one control made on the thread that built
            // the process's first control, which need not be this one; so this thread's context posts to the editor.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(new EditorContext(Editor));
            EtoHeadless.HeadlessPlatform.Initialize(SynchronizationContext.Current);

            Instances.DocumentEditor = Editor;
            Editor.ScriptAccess_NewDocument();
            Instances.ActiveCanvas = Canvas;

            // Keys typed while another control of the window has the focus still reach the canvas.
            Editor.KeyPreview = true;
            Editor.KeyDown += (s, e) => { if (!Canvas.Focused) RaiseKey(OnKeyDownMethod, e); };
            Editor.KeyUp += (s, e) => { if (!Canvas.Focused) RaiseKey(OnKeyUpMethod, e); };
        }

        public GH_DocumentEditor Editor { get; }

        public GH_Canvas Canvas => Editor.Canvas;

        /// <summary>The components of the loaded plug-ins, as the toolbar lists them.</summary>
        public List<IGH_ObjectProxy> Toolbar { get; } = new List<IGH_ObjectProxy>();

        /// <summary>
        /// Loads a plug-in assembly as Grasshopper does: runs every GH_AssemblyPriority's
        /// PriorityLoad, then registers its objects in the component catalog; its components
        /// become the toolbar.
        /// </summary>
        public void Load(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            foreach (var type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(GH_AssemblyPriority).IsAssignableFrom(type)) continue;
                var priority = (GH_AssemblyPriority)Activator.CreateInstance(type);
                if (priority.PriorityLoad() == GH_LoadingInstruction.Abort) return;
            }

            Instances.ComponentServer.LoadAssembly(assembly);
            Toolbar.AddRange(Instances.ComponentServer.ObjectProxies.Where(p =>
                p.Type.Assembly == assembly && typeof(GH_Component).IsAssignableFrom(p.Type)));
        }

        /// <summary>Places a new instance of the named toolbar component on the canvas.</summary>
        public IGH_DocumentObject PlaceComponent(string name)
        {
            var proxy = Toolbar.First(p => p.Desc.Name == name);
            var obj = proxy.CreateInstance();
            var center = new PointF(Canvas.ClientSize.Width / 2f, Canvas.ClientSize.Height / 2f);
            obj.Attributes.Pivot = Canvas.Viewport.UnprojectPoint(center);
            Canvas.Document.AddObject(obj, false);
            return obj;
        }

        /// <summary>A key pressed and released on the canvas (e.g. <c>Keys.OemQuestion | Keys.Shift</c>).</summary>
        public void PressKey(Keys keyData)
        {
            RaiseKey(OnKeyDownMethod, new KeyEventArgs(keyData));
            RaiseKey(OnKeyUpMethod, new KeyEventArgs(keyData));
        }

        void RaiseKey(MethodInfo method, KeyEventArgs e) => method.Invoke(Canvas, new object[] { e });

        /// <summary>Adds the toolbar to the window: one button per component, which places it.</summary>
        void BuildToolbar()
        {
            var strip = new ToolStrip { Dock = DockStyle.Top };
            foreach (var proxy in Toolbar)
            {
                var name = proxy.Desc.Name;
                var button = new ToolStripButton(name, proxy.Icon)
                {
                    ToolTipText = proxy.Desc.Description,
                    DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                };
                button.Click += (s, e) =>
                {
                    PlaceComponent(name);
                    Canvas.Focus();
                };
                strip.Items.Add(button);
            }
            Editor.Controls.Add(strip);
        }

        /// <summary>Runs posted and sent work on the thread of the given window (its message loop).</summary>
        sealed class EditorContext : SynchronizationContext
        {
            readonly Control _window;

            public EditorContext(Control window) => _window = window;

            public override void Post(SendOrPostCallback d, object state) => _window.BeginInvoke(d, new[] { state });

            public override void Send(SendOrPostCallback d, object state) => _window.Invoke(d, new[] { state });

            public override SynchronizationContext CreateCopy() => new EditorContext(_window);
        }

        /// <summary>Usage: GrasshopperHost.exe [path to the plug-in assembly; default Ant.dll beside this program]</summary>
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var host = new HostProgram();
            host.Load(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ant.dll"));
            host.BuildToolbar();
            host.Editor.Shown += (s, e) => host.Canvas.Focus();
            Application.Run(host.Editor);
        }
    }
}
