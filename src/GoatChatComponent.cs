/*
 * Opens the chat window as a side effect of placing a component on the canvas. The component has
 * no inputs or outputs, and its solve step does nothing. When Grasshopper adds it to a document,
 * it queues a request for the chat manager to show the chat on the canvas's UI thread. It then
 * schedules its own removal, so it stays on the canvas only briefly. The icon comes from an
 * embedded PNG, with a drawn bitmap used when that resource cannot be loaded.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;
using GH_Plugin.InlineChat.ChatWindow;
using GH_Plugin.InlineChat;
using InlineChat.Logging;
using GH_Plugin.InlineChat.Configuration;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// Temporary component for opening the chat window.
    /// Placed on canvas, opens chat window, then self-removes.
    /// Can be triggered by placing component on canvas or using Shift+Shift keyboard shortcut.
    /// </summary>
    public class AntChatComponent : GH_Component
    {
        /// <summary>
        /// Arguments are name, nickname, description, tab category (read from the plugin settings)
        /// and the "Chat" subcategory.
        /// </summary>
        public AntChatComponent()
            : base("Ant Chat (Double Shift)", "AntChat",
                  "Opens the Ant chat window to interact with your Grasshopper definition. You can also press Shift twice to trigger it.",
                  DevelopmentSettings.Instance.PluginName, "Chat")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No inputs - just a chat trigger
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No outputs - just a chat trigger
        }

        public override void CreateAttributes()
        {
            m_attributes = new AntChatAttributes(this);
        }

        public override void AddedToDocument(GH_Document document)
        {
            // The base call runs first, so the component is fully attached before the chat is
            // triggered or its removal is scheduled.
            base.AddedToDocument(document);

            // Trigger chat window on next UI update
            TriggerInlineChat();

            // Self-remove after trigger
            if (document != null)
            {
                // Removal is not done here. It happens in the callback of a solution scheduled one
                // millisecond out, after this add call has returned. A null document skips
                // removal, and the component stays on the canvas.
                document.ScheduleSolution(1, d =>
                {
                    document.RemoveObject(this, false);
                });
            }
        }

        /// <summary>
        /// Returns quietly when there is no chat manager or no active canvas. BeginInvoke queues
        /// the work on the canvas's UI thread instead of running it inline.
        /// </summary>
        private void TriggerInlineChat()
        {
            var chatManager = InlineChatPlugin.ChatManager;
            if (chatManager == null)
            {
                return;
            }

            try
            {
                var canvas = Instances.ActiveCanvas;
                if (canvas == null)
                {
                    return;
                }

                canvas.BeginInvoke(new Action(() =>
                {
                    // IsActive is checked inside the queued action, so a chat that is already open
                    // by then is not shown a second time.
                    if (!chatManager.IsActive)
                    {
                        chatManager.ShowChat();
                    }
                }));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogError("AntChatComponent", ex);
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // No-op - this component is temporary
        }

        /// <summary>
        /// A new Bitmap is built on every get. The fallback is used when the resource stream is
        /// null or loading throws, and that failure is logged.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    var stream = assembly.GetManifestResourceStream("Ant.Resources.AntIcon.png");
                    if (stream != null)
                    {
                        return new System.Drawing.Bitmap(stream);
                    }
                }
                catch (Exception ex)
                {
                    DevelopmentLogger.LogError("AntChatComponent", "Failed to load icon: " + ex.Message);
                }
                
                // Fallback: chat bubble icon
                var bmp = new System.Drawing.Bitmap(24, 24);
                // Draws a 24×24 speech bubble: a filled body, a triangular tail under its left
                // side and a white diagonal stroke.
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    
                    using (var brush = new System.Drawing.SolidBrush(Color.FromArgb(70, 130, 180)))
                    {
                        g.FillRectangle(brush, 2, 2, 18, 14);
                        g.FillPolygon(brush, new[] {
                            new Point(4, 16),
                            new Point(8, 16),
                            new Point(6, 20)
                        });
                    }
                    
                    using (var pen = new System.Drawing.Pen(Color.White, 2))
                    {
                        g.DrawLine(pen, 14, 5, 10, 13);
                    }
                }
                return bmp;
            }
        }
        
        public override Guid ComponentGuid
        {
            // Grasshopper identifies this component type in saved documents by this fixed GUID.
            get { return new Guid("A5F3E8D7-9C4B-4A2E-8F1D-3B7C9E2A6D4F"); }
        }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }

    public class AntChatAttributes : GH_ComponentAttributes
    {
        public AntChatAttributes(GH_Component owner) : base(owner)
        {
        }
    }
}
