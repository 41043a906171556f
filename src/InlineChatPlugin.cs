using System;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using GH_Plugin.InlineChat.ChatWindow;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat
{
    /// <summary>
    /// The plug-in's start. Grasshopper calls PriorityLoad when it loads the assembly; once a
    /// canvas exists this creates the chat window manager and the inline command panel for it and
    /// hooks their canvas shortcuts: Shift pressed twice opens the chat window, Shift+/ opens the
    /// inline command panel.
    /// </summary>
    public class InlineChatPlugin : GH_AssemblyPriority
    {
        /// <summary>Two Shift key-downs at most this far apart count as a double Shift.</summary>
        private const int DoubleShiftIntervalMs = 400;

        private static DateTime _lastShiftDown = DateTime.MinValue;
        private static bool _shiftHeld;

        /// <summary>The chat window manager of the canvas; the chat components open it.</summary>
        public static ChatWindowManager ChatManager { get; private set; }

        /// <summary>The inline command panel of the canvas (Shift+/).</summary>
        public static EtoInlineChatManager InlinePanel { get; private set; }

        public override GH_LoadingInstruction PriorityLoad()
        {
            // Grasshopper usually loads plug-ins before its editor exists, so the managers are
            // created when the canvas is.
            if (Instances.ActiveCanvas != null)
            {
                AttachToCanvas(Instances.ActiveCanvas);
            }
            else
            {
                Instances.CanvasCreated += AttachToCanvas;
            }
            return GH_LoadingInstruction.Proceed;
        }

        private static void AttachToCanvas(GH_Canvas canvas)
        {
            if (canvas == null || ChatManager != null) return;

            ChatManager = new ChatWindowManager(canvas);
            InlinePanel = new EtoInlineChatManager(canvas);

            canvas.KeyDown += OnCanvasKeyDown;
            canvas.KeyUp += OnCanvasKeyUp;

            DevelopmentLogger.LogInfo("InlineChatPlugin", "Chat managers created and canvas shortcuts hooked");
        }

        private static void OnCanvasKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ShiftKey)
            {
                // A held Shift repeats its key-down; only a fresh press counts.
                if (_shiftHeld) return;
                _shiftHeld = true;

                var now = DateTime.UtcNow;
                if ((now - _lastShiftDown).TotalMilliseconds <= DoubleShiftIntervalMs)
                {
                    _lastShiftDown = DateTime.MinValue;
                    if (!ChatManager.IsActive)
                    {
                        ChatManager.ShowChat();
                    }
                }
                else
                {
                    _lastShiftDown = now;
                }
                return;
            }

            // Any other key between the two Shift presses breaks the double Shift.
            _lastShiftDown = DateTime.MinValue;

            if (e.KeyCode == Keys.OemQuestion && e.Shift)
            {
                e.Handled = true;
                if (!InlinePanel.IsActive)
                {
                    InlinePanel.ShowChat();
                }
            }

            // Escape ends a running tutorial, as its instruction panel tells.
            if (e.KeyCode == Keys.Escape && Tutorial.TutorialManager.Instance.CurrentStep != Tutorial.TutorialStep.NotStarted)
            {
                Tutorial.TutorialManager.Instance.ExitTutorial();
            }
        }

        private static void OnCanvasKeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.ShiftKey)
            {
                _shiftHeld = false;
            }
        }
    }
}
