/*
 * Attaches, detaches, drags and resizes native windows by calling the Windows user32 API or the
 * macOS Objective-C runtime directly, choosing the branch on each call from PlatformHelper's OS
 * checks. The public methods return at once on zero handles. They catch every exception, log it as
 * a warning, and report failure by returning false or by doing nothing, so native errors never
 * reach callers. On macOS each handle first goes through ResolveNSWindow, which accepts either a
 * window or a view and yields the window to message. On macOS ownership set by SetOwnerWindow is
 * undone by RemoveOwnerWindow with the same pair of handles, since the owner is the object
 * messaged.
 */
using System;
using System.Runtime.InteropServices;
using InlineChat.Logging;

namespace GH_Plugin.InlineChat.Utils
{
    /// <summary>
    /// Platform-specific native window helpers for modeless Grasshopper windows.
    /// </summary>
    public static class NativeWindowHelper
    {
        // GWL_HWNDPARENT, turns child into an owned window
        private const int GWLP_HWNDPARENT = -8;

        // GWL_EXSTYLE, extended-style flag container for non-activating toolwindows
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// MakeNonActivating ORs this single bit into the existing extended style, so all other
        /// style flags are kept.
        /// </summary>
        private const long WS_EX_NOACTIVATE = 0x08000000L;

        // Non-client mouse-down message and caption hit-test code used to start a window move.
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the current press as a press
        /// on the title bar, which starts its move loop even on a window drawn without one.
        /// </summary>
        private const int HTCAPTION = 0x0002;

        // NSWindow.addChildWindow(_:ordered:) constants.
        private const long NSWindowAbove = 1L;

        // NSWindow style mask that enables resizing.
        private const long NSWindowStyleMaskResizable = 1L << 3;

        /// <summary>
        /// Both the Ptr and the plain entry points are declared because user32 exports
        /// SetWindowLongPtr only in 64-bit builds; the wrappers below pick one by IntPtr.Size.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        private static extern IntPtr SetWindowLong32(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// objc_msgSend is declared several times under different names, each with one exact
        /// argument and return shape, because the runtime function has no fixed signature and
        /// P/Invoke needs a concrete one for every kind of message sent.
        /// </summary>
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "sel_registerName")]
        private static extern IntPtr sel_registerName(string name);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_retIntPtr(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_IntPtr_long(IntPtr receiver, IntPtr selector, IntPtr arg1, long arg2);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern bool objc_msgSend_retBool(IntPtr receiver, IntPtr selector);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern IntPtr objc_msgSend_retIntPtr_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_getClass")]
        private static extern IntPtr objc_getClass(string name);

        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        private static extern void objc_msgSend_void_NSSize(IntPtr receiver, IntPtr selector, NSSize arg1);

        /// <summary>
        /// The result is marshalled as one byte to match the single-byte Objective-C BOOL returned
        /// by respondsToSelector:.
        /// </summary>
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool objc_msgSend_retBool_IntPtr(IntPtr receiver, IntPtr selector, IntPtr arg1);

        /// <summary>
        /// NSSize mirrors the Cocoa struct of two sequential doubles and is passed by value to
        /// setMinSize: and setMaxSize:, so the fields must stay in Width-then-Height order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NSSize
        {
            public double Width;
            public double Height;

            public NSSize(double width, double height)
            {
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process, which takes the Ptr entry point, while a 32-bit
        /// process uses SetWindowLong and stores only 32 bits.
        /// </summary>
        private static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            return IntPtr.Size == 8 
                ? SetWindowLongPtr64(hWnd, nIndex, dwNewLong) 
                : SetWindowLong32(hWnd, nIndex, dwNewLong);
        }

        /// <summary>
        /// Picks the read entry point by process bitness, matching SetWindowLongPtr above.
        /// </summary>
        private static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            return IntPtr.Size == 8 
                ? GetWindowLongPtr64(hWnd, nIndex) 
                : GetWindowLong32(hWnd, nIndex);
        }

        /// <summary>
        /// Makes ownerHandle own childHandle, so the child stays above the owner. On Windows this
        /// writes the owner into the child's window data; on macOS it adds the child as a child
        /// window. Returns false for a zero handle, for any OS other than those two, or for any
        /// exception.
        /// </summary>
        public static bool SetOwnerWindow(IntPtr childHandle, IntPtr ownerHandle)
        {
            if (childHandle == IntPtr.Zero || ownerHandle == IntPtr.Zero)
                return false;

            try
            {
                if (PlatformHelper.IsWindows)
                {
                    return SetOwnerWindows(childHandle, ownerHandle);
                }
                else if (PlatformHelper.IsMacOS)
                {
                    return SetOwnerMac(childHandle, ownerHandle);
                }

                return false;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("NativeWindowHelper", $"SetOwnerWindow failed: {ex.Message}", null);
                return false;
            }
        }

        /// <summary>
        /// On Windows the owner is cleared by writing zero, so ownerHandle is not used there. On
        /// macOS the removal is sent to the owner, so a zero owner makes the call do nothing.
        /// Failures are only logged.
        /// </summary>
        public static void RemoveOwnerWindow(IntPtr childHandle, IntPtr ownerHandle)
        {
            if (childHandle == IntPtr.Zero)
                return;

            try
            {
                if (PlatformHelper.IsWindows)
                {
                    SetWindowLongPtr(childHandle, GWLP_HWNDPARENT, IntPtr.Zero);
                }
                else if (PlatformHelper.IsMacOS && ownerHandle != IntPtr.Zero)
                {
                    RemoveOwnerMac(childHandle, ownerHandle);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("NativeWindowHelper", $"RemoveOwnerWindow failed: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Acts only on Windows and returns at once elsewhere. It reads the current extended style
        /// and writes it back with the no-activate bit added, so clicking the window does not take
        /// focus away. Example: a style of 0x100 becomes 0x08000100.
        /// </summary>
        public static void MakeNonActivating(IntPtr handle)
        {
            if (handle == IntPtr.Zero || !PlatformHelper.IsWindows)
                return;

            try
            {
                long currentStyle = GetWindowLongPtr(handle, GWL_EXSTYLE).ToInt64();
                SetWindowLongPtr(handle, GWL_EXSTYLE, new IntPtr(currentStyle | WS_EX_NOACTIVATE));
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("NativeWindowHelper", $"MakeNonActivating failed: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Meant to be called while handling a mouse press. The Windows path hands that press to
        /// the system move loop. The macOS path drags with the event being dispatched at that
        /// moment, so if no event is current it does nothing.
        /// </summary>
        public static void BeginWindowDrag(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                return;

            try
            {
                if (PlatformHelper.IsWindows)
                {
                    BeginWindowDragWindows(handle);
                }
                else if (PlatformHelper.IsMacOS)
                {
                    BeginWindowDragMac(handle);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("NativeWindowHelper", $"BeginWindowDrag failed: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Works only on macOS and returns false elsewhere without changing anything. It adds the
        /// resizable bit to the window's style mask, then sets the minimum and maximum sizes from
        /// ints widened to doubles. Example: a mask of 0 becomes 8, and a minimum of 300 by 200 is
        /// sent as NSSize(300, 200).
        /// </summary>
        public static bool EnableBorderlessResize(IntPtr handle, int minWidth, int minHeight, int maxWidth, int maxHeight)
        {
            if (!PlatformHelper.IsMacOS || handle == IntPtr.Zero)
                return false;

            try
            {
                IntPtr nsWindow = ResolveNSWindow(handle);
                if (nsWindow == IntPtr.Zero)
                    return false;

                // The mask is read and ORed rather than replaced, so every style bit already set
                // is kept.
                IntPtr selStyleMask = sel_registerName("styleMask");
                IntPtr currentStyle = objc_msgSend_retIntPtr(nsWindow, selStyleMask);
                long newStyle = currentStyle.ToInt64() | NSWindowStyleMaskResizable;

                IntPtr selSetStyleMask = sel_registerName("setStyleMask:");
                objc_msgSend_void_IntPtr(nsWindow, selSetStyleMask, new IntPtr(newStyle));

                IntPtr selSetMinSize = sel_registerName("setMinSize:");
                objc_msgSend_void_NSSize(nsWindow, selSetMinSize, new NSSize(minWidth, minHeight));

                IntPtr selSetMaxSize = sel_registerName("setMaxSize:");
                objc_msgSend_void_NSSize(nsWindow, selSetMaxSize, new NSSize(maxWidth, maxHeight));

                return true;
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("NativeWindowHelper", $"EnableBorderlessResize failed: {ex.Message}", null);
                return false;
            }
        }

        /// <summary>
        /// On a top-level window, GWLP_HWNDPARENT sets the owner rather than a parent. The result
        /// of the call is not inspected, so success is reported once the call returns.
        /// </summary>
        private static bool SetOwnerWindows(IntPtr childHwnd, IntPtr ownerHwnd)
        {
            SetWindowLongPtr(childHwnd, GWLP_HWNDPARENT, ownerHwnd);
            return true;
        }

        private static void BeginWindowDragWindows(IntPtr hwnd)
        {
            // Mouse capture is released first, so the following mouse input reaches the system
            // move loop rather than the control that received the press.
            ReleaseCapture();
            SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }

        private static bool SetOwnerMac(IntPtr childHandle, IntPtr ownerHandle)
        {
            IntPtr childNSWindow = ResolveNSWindow(childHandle);
            IntPtr ownerNSWindow = ResolveNSWindow(ownerHandle);

            if (childNSWindow == IntPtr.Zero || ownerNSWindow == IntPtr.Zero)
            {
                DevelopmentLogger.LogWarning("NativeWindowHelper", "Could not resolve NSWindow handles on Mac", null);
                return false;
            }

            // NSWindowAbove orders the child over the owner, and the child is added to the owner's
            // list of child windows.
            IntPtr selAddChildWindow = sel_registerName("addChildWindow:ordered:");
            objc_msgSend_void_IntPtr_long(ownerNSWindow, selAddChildWindow, childNSWindow, NSWindowAbove);
            return true;
        }

        private static void BeginWindowDragMac(IntPtr handle)
        {
            IntPtr nsWindow = ResolveNSWindow(handle);
            if (nsWindow == IntPtr.Zero)
                return;

            // Each step from the NSApplication class to the current event returns quietly on zero,
            // so no message is sent to a missing object.
            IntPtr nsApplicationClass = objc_getClass("NSApplication");
            if (nsApplicationClass == IntPtr.Zero)
                return;

            IntPtr sharedApp = objc_msgSend_retIntPtr(nsApplicationClass, sel_registerName("sharedApplication"));
            if (sharedApp == IntPtr.Zero)
                return;

            IntPtr selCurrentEvent = sel_registerName("currentEvent");
            IntPtr currentEvent = objc_msgSend_retIntPtr(sharedApp, selCurrentEvent);
            if (currentEvent == IntPtr.Zero)
                return;

            IntPtr selPerformDrag = sel_registerName("performWindowDragWithEvent:");
            objc_msgSend_void_IntPtr(nsWindow, selPerformDrag, currentEvent);
        }

        private static void RemoveOwnerMac(IntPtr childHandle, IntPtr ownerHandle)
        {
            IntPtr childNSWindow = ResolveNSWindow(childHandle);
            IntPtr ownerNSWindow = ResolveNSWindow(ownerHandle);

            if (childNSWindow == IntPtr.Zero || ownerNSWindow == IntPtr.Zero)
                return;

            IntPtr selRemoveChildWindow = sel_registerName("removeChildWindow:");
            objc_msgSend_void_IntPtr(ownerNSWindow, selRemoveChildWindow, childNSWindow);
        }

        /// <summary>
        /// Accepts an NSWindow or an NSView handle. An object that responds to contentView is taken
        /// as the window itself; otherwise one that responds to window is asked for it, so a view
        /// not placed in any window yields zero. If neither test passes, or the probe throws, the
        /// handle comes back unchanged.
        /// </summary>
        private static IntPtr ResolveNSWindow(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
                return IntPtr.Zero;

            try
            {
                IntPtr selContentView = sel_registerName("contentView");
                IntPtr selRespondsToSelector = sel_registerName("respondsToSelector:");

                if (objc_msgSend_retBool_IntPtr(handle, selRespondsToSelector, selContentView))
                {
                    return handle;
                }

                IntPtr selWindow = sel_registerName("window");
                if (objc_msgSend_retBool_IntPtr(handle, selRespondsToSelector, selWindow))
                {
                    return objc_msgSend_retIntPtr(handle, selWindow);
                }
            }
            catch (Exception ex)
            {
                DevelopmentLogger.LogWarning("NativeWindowHelper", $"ResolveNSWindow failed: {ex.Message}", null);
            }

            return handle;
        }
    }
}
