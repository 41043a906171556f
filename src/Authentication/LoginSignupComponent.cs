using Grasshopper;
using Grasshopper.Kernel;
using InlineChat.Logging;
using System;
using System.Drawing;
using System.Reflection;

namespace GH_Plugin.InlineChat.Authentication
{
    /// <summary>
    /// Grasshopper component that triggers login/signup flow when added to canvas.
    /// This component configures the user's API key after successful authentication.
    /// </summary>
    public class LoginSignupComponent : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the LoginSignupComponent class.
        /// </summary>
        public LoginSignupComponent()
            : base("Login / Signup", "Login",
                  "Login or create an account to use the Ant plugin. Automatically configures your API key.",
                  Configuration.DevelopmentSettings.Instance.PluginName, "Setup")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        /// <summary>
        /// Creates custom attributes for this component.
        /// </summary>
        public override void CreateAttributes()
        {
            m_attributes = new LoginSignupAttributes(this);
        }

        /// <summary>
        /// Called when the component is added to the Grasshopper canvas.
        /// Triggers the login dialog and removes itself after completion.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            // The base call runs first so the component is registered in the document before it
            // schedules its own removal.
            base.AddedToDocument(document);

            // Trigger login flow
            TriggerLoginDialog();

            // Remove component after a short delay to allow the dialog to show
            if (document != null)
            {
                // Removal is deferred through a scheduled solution one millisecond out, because an
                // object cannot be removed from the document while it is still being added.
                document.ScheduleSolution(1, doc =>
                {
                    // Passing false skips a recompute after removal, since the component has no
                    // outputs that anything depends on.
                    doc.RemoveObject(this, false);
                });
            }
        }

        /// <summary>
        /// Triggers the login dialog flow.
        /// </summary>
        private void TriggerLoginDialog()
        {
            try
            {
                // With no active canvas the flow is skipped silently, but the component is still
                // removed.
                if (Instances.ActiveCanvas != null)
                {
                    // BeginInvoke queues the dialog on the canvas UI thread and returns at once,
                    // so the add operation is not blocked while the user signs in.
                    Instances.ActiveCanvas.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Any exception here is raised on the UI thread later, outside the
                            // outer try, so it needs its own catch.
                            AuthenticationManager.Instance.StartLoginFlow(Instances.ActiveCanvas);
                            DevelopmentLogger.LogInfo("LoginSignupComponent", "Login dialog triggered");
                        }
                        catch (Exception ex)
                        {
                            DevelopmentLogger.LogError("LoginSignupComponent", ex, "Failed to start login flow");
                        }
                    }));
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("LoginSignupComponent", ex, "Error triggering login dialog");
            }
        }

        /// <summary>
        /// This method is called when the component solves.
        /// No output needed as this is a one-time setup component.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No outputs - this is a setup component that triggers login and removes itself
        }

        /// <summary>
        /// Gets the icon for this component from embedded resources.
        /// </summary>
        protected override Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // The resource name must match the embedded file's namespace path exactly; a
                    // mismatch returns null and falls through to the drawn icon.
                    var stream = assembly.GetManifestResourceStream("Ant.Resources.LoginIcon.png");
                    if (stream != null)
                    {
                        // The stream is not disposed because the Bitmap keeps reading from it for
                        // its lifetime.
                        return new Bitmap(stream);
                    }
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("LoginSignupComponent", "Failed to load icon: " + ex.Message);
                }

                // Fallback: Create a simple icon programmatically
                var bitmap = new Bitmap(24, 24);
                // The drawn 24x24 icon is a head at (6,2) and shoulders at (4,11) in blue, plus a
                // green key-like ring and stem at the lower right.
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                    using (var brush = new SolidBrush(Color.FromArgb(70, 130, 180)))
                    {
                        g.FillEllipse(brush, 6, 2, 8, 8);
                        g.FillEllipse(brush, 4, 11, 12, 10);
                    }

                    using (var pen = new Pen(Color.FromArgb(34, 139, 34), 2))
                    {
                        g.DrawEllipse(pen, 15, 14, 6, 6);
                        g.DrawLine(pen, 18, 20, 18, 24);
                        g.DrawLine(pen, 18, 22, 20, 22);
                    }
                }
                return bitmap;
            }
        }

        /// <summary>
        /// Gets the unique ID for this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C7A4F2B1-3D6E-4F8A-9B2C-5E7D1F0A8C3B");

        /// <summary>
        /// Gets the exposure level for this component.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
