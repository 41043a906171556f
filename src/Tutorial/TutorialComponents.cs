/*
 * Defines four canvas components that each start one mode of the tutorial manager when dropped
 * onto a Grasshopper document, then remove themselves. Dropping one runs AddedToDocument, which
 * queues work on the active canvas's UI thread. That work reads the active canvas and document
 * again and passes them, with a fixed TutorialMode, to TutorialManager.Instance.StartTutorial.
 * AddedToDocument then schedules a solution one millisecond out whose callback deletes the
 * component. None of the four has inputs, outputs or solve logic. Icons come from embedded PNG
 * resources with a drawn fallback, and all four share one attributes class.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Configuration;

namespace GH_Plugin.InlineChat.Tutorial
{
    /// <summary>
    /// Component that starts a tutorial for the /ask command
    /// </summary>
    public class AskTutorialComponent : GH_Component
    {
        /// <summary>
        /// Fixed type identity for Grasshopper. It must stay unique among the four components here
        /// and must not change, because the toolbar and saved definitions match the component type
        /// by this value.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A8E4D7B9-5C3F-4A2E-9D1F-7B6C8E4A2D9F");
        
        /// <summary>
        /// Tries the embedded PNG first. If the stream is null, nothing is logged and the drawn
        /// fallback is returned. If reading throws, only the exception message is logged, and the
        /// code also falls through to the fallback.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // The string must match the embedded resource's manifest name exactly. On any
                    // mismatch this returns null, and the fallback circle is drawn instead.
                    var stream = assembly.GetManifestResourceStream("Ant.Resources.AskIcon.png");
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                catch (Exception ex)
                {
                    // Log exception for icon loading failure
                    DevelopmentLogger.LogError("AskTutorialComponent", $"Failed to load icon: {ex.Message}");
                }

                // Create a fallback icon
                var bitmap = new Bitmap(24, 24);
                // The using block disposes the Graphics before the bitmap is returned, so all
                // drawing is finished by the time the caller receives the image.
                using (var g = Graphics.FromImage(bitmap))
                {
                    // Antialiasing smooths both the circle edge and the glyph on the small 24 by
                    // 24 bitmap.
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var brush = new SolidBrush(Color.FromArgb(200, 100, 150))) // Pink/Magenta
                    {
                        // A 20 pixel circle drawn at (2,2) leaves a 2 pixel transparent margin on
                        // every side of the 24 pixel bitmap.
                        g.FillEllipse(brush, 2, 2, 20, 20);
                    }
                    // Draw a letter 'A'
                    using (var font = new Font("Arial", 10, FontStyle.Bold))
                    using (var brush = new SolidBrush(Color.White))
                    {
                        // Centering both ways inside the same 20 by 20 rectangle as the circle
                        // puts the glyph at the circle's middle, whatever the glyph's actual
                        // width.
                        var format = new System.Drawing.StringFormat
                        {
                            Alignment = System.Drawing.StringAlignment.Center,
                            LineAlignment = System.Drawing.StringAlignment.Center
                        };
                        g.DrawString("A", font, brush, new System.Drawing.RectangleF(2, 2, 20, 20), format);
                    }
                }
                return bitmap;
            }
        }
        
        /// <summary>
        /// Secondary places this in the second group of the panel, after the primary Quickstart
        /// component, which shares the same subcategory.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        
        /// <summary>
        /// The category is read from DevelopmentSettings.Instance.PluginName each time an instance
        /// is built. The subcategory groups all four tutorial components together on that tab.
        /// </summary>
        public AskTutorialComponent()
          : base("Ask Tutorial", "AskTutorial",
              "Starts a tutorial for the /ask command to get help, planning, and design suggestions",
              DevelopmentSettings.Instance.PluginName, "Tutorials")
        {
        }

        /// <summary>
        /// With no parameters the component never receives data. Its whole effect happens in
        /// AddedToDocument.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // No inputs needed
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // No outputs needed
        }

        /// <summary>
        /// Uses the shared attributes class, which adds nothing beyond the base attributes.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new TutorialComponentAttributes(this);
        }

        /// <summary>
        /// The tutorial start is queued first, then the self-removal is scheduled. Both are
        /// deferred, so this method returns while the component is still in the document.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            StartTutorial();
            
            // A null document skips the removal, but StartTutorial has already run and may still
            // queue the tutorial on the active canvas.
            if (document != null)
            {
                // Immediately delete this tutorial component from the canvas
                document.ScheduleSolution(1, doc =>
                {
                    // Removes the component from the document passed to AddedToDocument, not from
                    // the callback's doc argument. False is passed as the update argument.
                    document.RemoveObject(this, false);
                });
            }
        }

        /// <summary>
        /// Does nothing when there is no active canvas. Otherwise the real start runs later through
        /// BeginInvoke on the canvas's UI thread, so this method returns before the tutorial
        /// begins.
        /// </summary>
        private void StartTutorial()
        {
            if (Grasshopper.Instances.ActiveCanvas != null)
            {
                // Start tutorial on UI thread to avoid illegal cross-thread calls
                Grasshopper.Instances.ActiveCanvas.BeginInvoke(new Action(() =>
                {
                    // Get the current active canvas and document at execution time
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    // The canvas and document are read again inside the queued action. The
                    // tutorial therefore attaches to whatever document is shown when the action
                    // runs, which may not be the one this component was added to.
                    var document = canvas?.Document;
                    
                    // If the canvas is gone or holds no document by then, the tutorial is skipped
                    // with no log entry.
                    if (document != null && canvas != null)
                    {
                        // Start the tutorial with Ask mode
                        TutorialManager.Instance.StartTutorial(document, canvas, TutorialMode.Ask);
                    }
                }));
            }
        }

        /// <summary>
        /// Nothing is computed or output. The component exists only for the side effects of being
        /// added.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No solution needed - component is just a trigger
        }
    }
    
    /// <summary>
    /// Component that starts a tutorial for the /explain command
    /// </summary>
    public class ExplainTutorialComponent : GH_Component
    {
        /// <summary>
        /// Distinct from the other three GUIDs in this file. Any copy of these component classes
        /// needs a fresh value here.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F7D3E8A9-2B4C-4E6F-9A1D-8C5B3E7F2A4B");
        
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // Same lookup as the Ask tutorial's icon, using ExplainIcon.png as the
                    // manifest name.
                    var stream = assembly.GetManifestResourceStream("Ant.Resources.ExplainIcon.png");
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                catch (Exception ex)
                {
                    // Log exception for icon loading failure
                    DevelopmentLogger.LogError("ExplainTutorialComponent", $"Failed to load icon: {ex.Message}");
                }

                // Create a fallback icon
                var bitmap = new Bitmap(24, 24);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var brush = new SolidBrush(Color.FromArgb(100, 150, 200)))
                    {
                        // A blue circle with a centered question mark sets this fallback apart
                        // from the Ask tutorial's pink circle with a letter.
                        g.FillEllipse(brush, 2, 2, 20, 20);
                    }
                    // Draw a question mark
                    using (var font = new Font("Arial", 10, FontStyle.Bold))
                    using (var brush = new SolidBrush(Color.White))
                    {
                        var format = new System.Drawing.StringFormat
                        {
                            Alignment = System.Drawing.StringAlignment.Center,
                            LineAlignment = System.Drawing.StringAlignment.Center
                        };
                        g.DrawString("?", font, brush, new System.Drawing.RectangleF(2, 2, 20, 20), format);
                    }
                }
                return bitmap;
            }
        }
        
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        
        public ExplainTutorialComponent()
          : base("Explain Tutorial", "ExplainTutorial",
              "Starts a tutorial for the /explain command to understand definitions",
              DevelopmentSettings.Instance.PluginName, "Tutorials")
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

        public override void CreateAttributes()
        {
            m_attributes = new TutorialComponentAttributes(this);
        }

        /// <summary>
        /// Same flow as the Ask tutorial: queue the Explain-mode start, then schedule self-deletion
        /// one millisecond later.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            StartTutorial();
            
            if (document != null)
            {
                // Immediately delete this tutorial component from the canvas
                document.ScheduleSolution(1, doc =>
                {
                    document.RemoveObject(this, false);
                });
            }
        }

        private void StartTutorial()
        {
            if (Grasshopper.Instances.ActiveCanvas != null)
            {
                // Start tutorial on UI thread to avoid illegal cross-thread calls
                Grasshopper.Instances.ActiveCanvas.BeginInvoke(new Action(() =>
                {
                    // Get the current active canvas and document at execution time
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    // The null-conditional access yields a null document when no canvas is active
                    // at execution time, which the check below then catches.
                    var document = canvas?.Document;
                    
                    // Explain mode is the only value that differs from the Ask component's queued
                    // action.
                    if (document != null && canvas != null)
                    {
                        // Start the tutorial with Explain mode
                        TutorialManager.Instance.StartTutorial(document, canvas, TutorialMode.Explain);
                    }
                }));
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No solution needed - component is just a trigger
        }
    }
    
    /// <summary>
    /// Component that starts a tutorial for the /script command
    /// </summary>
    public class ScriptTutorialComponent : GH_Component
    {
        /// <summary>
        /// Unique type identity for the Script tutorial. It must not be shared with any other
        /// component GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AE258079-99E7-47A6-8E38-12965377D59F");
        
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // Falls back to the drawn icon when ScriptIcon.png is not embedded under this
                    // exact name.
                    var stream = assembly.GetManifestResourceStream("Ant.Resources.ScriptIcon.png");
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                catch (Exception ex)
                {
                    // Log exception for icon loading failure
                    DevelopmentLogger.LogError("ScriptTutorialComponent", $"Failed to load icon: {ex.Message}");
                }

                // Create a fallback icon
                var bitmap = new Bitmap(24, 24);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // The darker fill keeps the white two-character label readable against the
                    // circle.
                    using (var brush = new SolidBrush(Color.FromArgb(50, 60, 200))) // Dark purple/blue
                    {
                        g.FillEllipse(brush, 2, 2, 20, 20);
                    }
                    // Draw a code symbol
                    using (var font = new Font("Arial", 8, FontStyle.Bold))
                    using (var brush = new SolidBrush(Color.White))
                    {
                        var format = new System.Drawing.StringFormat
                        {
                            Alignment = System.Drawing.StringAlignment.Center,
                            LineAlignment = System.Drawing.StringAlignment.Center
                        };
                        // Two characters are drawn at font size 8, smaller than the single glyphs
                        // on the other fallback icons, within the same centered 20 by 20
                        // rectangle.
                        g.DrawString("C#", font, brush, new System.Drawing.RectangleF(2, 2, 20, 20), format);
                    }
                }
                return bitmap;
            }
        }
        
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        
        public ScriptTutorialComponent()
          : base("Script Tutorial", "ScriptTutorial",
              "Starts a tutorial for the /script command to generate code",
              DevelopmentSettings.Instance.PluginName, "Tutorials")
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

        public override void CreateAttributes()
        {
            m_attributes = new TutorialComponentAttributes(this);
        }

        /// <summary>
        /// Same order as the other tutorial components: queue the Script-mode start, then schedule
        /// removal.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            StartTutorial();
            
            if (document != null)
            {
                // Immediately delete this tutorial component from the canvas
                document.ScheduleSolution(1, doc =>
                {
                    document.RemoveObject(this, false);
                });
            }
        }

        private void StartTutorial()
        {
            if (Grasshopper.Instances.ActiveCanvas != null)
            {
                // Start tutorial on UI thread to avoid illegal cross-thread calls
                Grasshopper.Instances.ActiveCanvas.BeginInvoke(new Action(() =>
                {
                    // Get the current active canvas and document at execution time
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    var document = canvas?.Document;
                    
                    // The tutorial starts only when both a canvas and its document exist when the
                    // queued action runs.
                    if (document != null && canvas != null)
                    {
                        // Start the tutorial with Script mode
                        TutorialManager.Instance.StartTutorial(document, canvas, TutorialMode.Script);
                    }
                }));
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No solution needed - component is just a trigger
        }
    }

    /// <summary>
    /// Component that starts the hexagon tutorial when dropped on the canvas
    /// </summary>
    public class TutorialComponent : GH_Component
    {
        /// <summary>
        /// Quickstart shares the Tutorials subcategory with the three command tutorials, but its
        /// primary exposure lists it first.
        /// </summary>
        public TutorialComponent()
          : base("Quickstart Tutorial", "Quickstart",
              "Starts a quick interactive tutorial to learn how to use the Ant plugin",
              DevelopmentSettings.Instance.PluginName, "Tutorials")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // No inputs needed - triggered by being added to canvas
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // No outputs needed
        }

        public override void CreateAttributes()
        {
            m_attributes = new TutorialComponentAttributes(this);
        }

        /// <summary>
        /// Logs placement details before calling base, recording -1 as the object count when the
        /// document is null. It then starts the hexagon tutorial and schedules removal, logging
        /// each step with the immediate logger.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            // Log component placement details
            DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.AddedToDocument",
                "Tutorial component dropped on canvas",
                new Dictionary<string, object>
                {
                    ["DocumentExists"] = document != null,
                    ["DocumentObjectCount"] = document?.ObjectCount ?? -1,
                    ["ComponentGuid"] = InstanceGuid.ToString()
                });

            // Base registration runs after the first log entry, so that entry reflects the
            // document before base.AddedToDocument has done anything.
            base.AddedToDocument(document);
            
            // Start the tutorial when the component is added to the canvas
            DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.AddedToDocument",
                "Calling StartTutorial()");

            // Any exception while queuing is caught and logged inside StartTutorial, so removal is
            // still scheduled afterward.
            StartTutorial();
            
            if (document != null)
            {
                // Log scheduling of component self-deletion
                DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.AddedToDocument",
                    "Scheduling component self-removal");

                // Immediately delete this tutorial component from the canvas
                document.ScheduleSolution(1, doc =>
                {
                    // The removal runs before its log line, so the removal message is written only
                    // if RemoveObject returns without throwing.
                    document.RemoveObject(this, false);
                    DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.AddedToDocument",
                        "Tutorial component removed from document");
                });
            }
        }

        /// <summary>
        /// The try/catch wraps only the queuing step. An exception thrown later inside the
        /// BeginInvoke callback runs on the UI thread after this method has returned, and it is not
        /// caught here.
        /// </summary>
        private void StartTutorial()
        {
            DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.StartTutorial", 
                "StartTutorial method called", 
                new Dictionary<string, object>
                {
                    ["ActiveCanvasExists"] = Grasshopper.Instances.ActiveCanvas != null
                });

            try
            {
                // Unlike the other three components, a missing canvas is reported as a warning
                // instead of being skipped silently.
                if (Grasshopper.Instances.ActiveCanvas != null)
                {
                    DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.StartTutorial", 
                        "Calling BeginInvoke to start tutorial on UI thread");

                    // Start tutorial on UI thread to avoid illegal cross-thread calls
                    Grasshopper.Instances.ActiveCanvas.BeginInvoke(new Action(() =>
                    {
                        DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.StartTutorial", 
                            "Inside BeginInvoke callback - getting canvas and document");

                        // Get the current active canvas and document at execution time
                        var canvas = Grasshopper.Instances.ActiveCanvas;
                        // The document is read at callback time, as in the other components, and
                        // its object count is logged with -1 standing for a missing document.
                        var document = canvas?.Document;

                        DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.StartTutorial",
                            "Canvas and document retrieved",
                            new Dictionary<string, object>
                            {
                                ["CanvasExists"] = canvas != null,
                                ["DocumentExists"] = document != null,
                                ["DocumentObjectCount"] = document?.ObjectCount ?? -1
                            });

                        // Both must be present. Otherwise a warning is logged and no tutorial
                        // starts.
                        if (document != null && canvas != null)
                        {
                            DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.StartTutorial", 
                                "Calling TutorialManager.Instance.StartTutorial()");

                            // Hexagon mode is the only mode started by the Quickstart component.
                            TutorialManager.Instance.StartTutorial(document, canvas, TutorialMode.Hexagon);

                            // IsActive and CurrentStep are read right after StartTutorial returns,
                            // so the log shows the manager's state immediately after startup.
                            DevelopmentLogger.LogImmediateInfo("Tutorial", "TutorialComponent.StartTutorial", 
                                "TutorialManager.Instance.StartTutorial() returned",
                                new Dictionary<string, object>
                                {
                                    ["TutorialIsActive"] = TutorialManager.Instance.IsActive,
                                    ["TutorialStep"] = TutorialManager.Instance.CurrentStep.ToString()
                                });
                        }
                        else
                        {
                            DevelopmentLogger.LogImmediateWarning("Tutorial", "TutorialComponent.StartTutorial",
                                "Cannot start tutorial - document or canvas is null");
                        }
                    }));
                }
                else
                {
                    // Reached when no canvas is active at drop time. In that case nothing is
                    // queued at all.
                    DevelopmentLogger.LogImmediateWarning("Tutorial", "TutorialComponent.StartTutorial", 
                        "Cannot start tutorial - Instances.ActiveCanvas is null");
                }
            }
            catch (Exception ex)
            {
                // Logs the message, the exception type name and the stack trace. The exception is
                // not rethrown, so AddedToDocument continues.
                DevelopmentLogger.LogImmediateError("Tutorial", "TutorialComponent.StartTutorial", 
                    $"Exception in StartTutorial: {ex.Message}",
                    new Dictionary<string, object>
                    {
                        ["ExceptionType"] = ex.GetType().Name,
                        ["StackTrace"] = ex.StackTrace
                    });
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No solution needed - component is just a trigger
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    // Uses EditIcon.png as the embedded resource for the Quickstart component.
                    var stream = assembly.GetManifestResourceStream("Ant.Resources.EditIcon.png");
                    if (stream != null)
                    {
                        return new Bitmap(stream);
                    }
                }
                catch (Exception ex)
                {
                    // Log exception for icon loading failure
                    DevelopmentLogger.LogError("TutorialComponent", $"Failed to load icon: {ex.Message}");
                }

                // Create a default icon if resource not found
                var bitmap = new Bitmap(24, 24);
                using (var g = Graphics.FromImage(bitmap))
                {
                    // Clears the bitmap to transparent so only the circle and glyph are opaque.
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    
                    // Draw a simple tutorial icon
                    using (var brush = new SolidBrush(Color.FromArgb(76, 175, 80))) // Green
                    {
                        // A green circle distinguishes the Quickstart fallback from the pink, blue
                        // and dark circles of the other tutorials.
                        g.FillEllipse(brush, 2, 2, 20, 20);
                    }
                    
                    // Draw a question mark
                    using (var font = new Font("Arial", 12, FontStyle.Bold))
                    using (var brush = new SolidBrush(Color.White))
                    {
                        var format = new System.Drawing.StringFormat
                        {
                            Alignment = System.Drawing.StringAlignment.Center,
                            LineAlignment = System.Drawing.StringAlignment.Center
                        };
                        // The question mark is drawn at size 12, larger than the size 10 on the
                        // Explain icon, so the two question-mark fallbacks differ in both color
                        // and size.
                        g.DrawString("?", font, brush, new System.Drawing.RectangleF(2, 2, 20, 20), format);
                    }
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Must stay unique and unchanged, because the toolbar and saved files identify this
        /// component type by it.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("B6F4E9D8-0C5B-4B3F-9F2E-4C8D0F3A7E5B"); }
        }

        public override GH_Exposure Exposure
        {
            // Primary puts Quickstart in the first group of the Tutorials panel, ahead of the
            // secondary command tutorials.
            get { return GH_Exposure.primary; }
        }
    }
    
    /// <summary>
    /// Custom attributes for the Tutorial component
    /// </summary>
    public class TutorialComponentAttributes : GH_ComponentAttributes
    {
        /// <summary>
        /// Only passes the owner to GH_ComponentAttributes, so layout, drawing and mouse handling
        /// all come from the base class for the four components that use it.
        /// </summary>
        public TutorialComponentAttributes(GH_Component owner) : base(owner)
        {
        }
    }
}
