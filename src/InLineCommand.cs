using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System.Reflection;
using Rhino;
using GH_Plugin.InlineChat.Configuration;
using GH_Plugin.InlineChat.Tutorial;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// Component that opens the InLineCommand panel
    /// </summary>
    public class InLineCommandComponent : GH_Component
    {
        /// <summary>
        /// The name, nickname and description are what the user sees in the ribbon and tooltip; the
        /// category comes from settings, so all components land under the same plugin tab.
        /// </summary>
        public InLineCommandComponent()
          : base("InLineCommand (Shift+/)", "InLineCmd",
              "Opens the inline command panel to interact with your Grasshopper definition. You can also press Shift+/ to trigger it.",
              DevelopmentSettings.Instance.PluginName, "InlineChat")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // No inputs needed
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // No outputs needed
        }

        /// <summary>
        /// Swaps in InLineCommandAttributes, which overrides nothing, so the component still draws
        /// and responds like a default component.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new InLineCommandAttributes(this);
        }

        /// <summary>
        /// Dropping the component is the trigger. It opens the panel and then removes itself, so it
        /// never stays on the canvas as a real node.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            // Runs the base registration first, so the component is fully part of the document
            // before anything is scheduled against it.
            base.AddedToDocument(document);
            
            // Open the inline chat panel when the component is added
            TriggerInlineChat();

            // Schedule deletion after 1 millisecond
            if (document != null)
            {
                // The removal is deferred through ScheduleSolution rather than done inline. The
                // document is still adding this object while AddedToDocument runs, and the
                // callback runs before the next solution, about 1 ms later. With a null document
                // nothing is scheduled and the component stays on the canvas.
                document.ScheduleSolution(1, (doc) =>
                {
                    // The closure captures the outer document, not the callback's doc argument.
                    // False is passed as the update flag, so the removal does not itself request a
                    // new solution.
                    document.RemoveObject(this, false);
                });
            }
        }

        /// <summary>
        /// Does nothing if there is no inline panel or no active canvas. The panel is opened later
        /// on the canvas's UI thread, not synchronously.
        /// </summary>
        private void TriggerInlineChat()
        {
            var chatManager = InlineChatPlugin.InlinePanel;
            if (chatManager != null)
            {
                try
                {
                    // Ensure we have a canvas to trigger the chat on
                    if (Grasshopper.Instances.ActiveCanvas != null)
                    {
                        // BeginInvoke queues the work on the canvas's UI thread and returns at
                        // once, so the panel opens after AddedToDocument has finished. An
                        // exception thrown inside the queued lambda is not caught by the
                        // surrounding try.
                        Grasshopper.Instances.ActiveCanvas.BeginInvoke(new Action(() =>
                        {
                            // Only trigger if chat isn't already active
                            if (!chatManager.IsActive)
                            {
                                // Use ShowChat() to open panel without pre-seeding a slash
                                chatManager.ShowChat();
                                
                                global::InlineChat.Logging.DevelopmentLogger.LogInfo("InLineCommandComponent", "InLineCommand component triggered the inline chat panel");
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // This catch only covers the synchronous part, namely reading ActiveCanvas and
                    // queuing the call.
                    global::InlineChat.Logging.DevelopmentLogger.LogError("InLineCommandComponent", ex);
                }
            }
        }



        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No solution needed - component is just a trigger
        }

        /// <summary>
        /// The embedded PNG is preferred. If the resource is missing or fails to load, a 24x24 icon
        /// is drawn instead, so the component always has an icon.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    var stream = assembly.GetManifestResourceStream("Ant.Resources.AntIcon.png");
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                catch (Exception ex)
                {
                    // Log exception for icon loading failure
                    global::InlineChat.Logging.DevelopmentLogger.LogError("InLineCommandComponent", $"Failed to load icon: {ex.Message}");
                }

                // Create a fallback icon if resource not found
                var bitmap = new Bitmap(24, 24);
                using (var g = Graphics.FromImage(bitmap))
                {
                    // Clears the new bitmap to transparent, so only the shapes below are opaque.
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    // Draw anteater-like icon
                    using (var brush = new SolidBrush(Color.FromArgb(70, 130, 180)))
                    {
                        // Body
                        g.FillRectangle(brush, 2, 2, 18, 14);
                        // Snout
                        g.FillPolygon(brush, new[] {
                            new Point(4, 16),
                            new Point(8, 16),
                            new Point(6, 20)
                        });
                    }

                    // Highlight
                    using (var pen = new Pen(Color.White, 2))
                    {
                        // A 2 px white stroke from (14,5) to (10,13) across the 18x14 body
                        // rectangle that spans x 2..20 and y 2..16.
                        g.DrawLine(pen, 14, 5, 10, 13);
                    }
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Saved definitions find this component by this GUID. Changing it breaks loading of
        /// existing files that contain it.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("3E7B9C41-6D2A-4F85-B0C3-8A1E5D7F2C96"); }
        }

        /// <summary>
        /// Tertiary places it in the third group of its ribbon panel, after the primary and
        /// secondary items.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.tertiary; }
        }
    }

    /// <summary>
    /// Custom attributes for the InLineCommand component
    /// </summary>
    public class InLineCommandAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Passes the owner straight to the base class and adds no custom layout or drawing.
        /// </summary>
        public InLineCommandAttributes(GH_Component owner) : base(owner)
        {
        }
    }
}
