// Stand-in for the Eto.Forms platform that Rhino supplies (Rhino brings its own Eto platform;
// none is served here). A headless Platform: every Eto handler interface is served by one
// generic handler (HeadlessHandler, over DispatchProxy) that keeps property values and raises
// the events the code subscribes to. The host program and the tests call Initialize() before
// the plug-in loads, as Rhino does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace EtoHeadless
{
    public class HeadlessPlatform : Platform
    {
        static readonly object InitGate = new object();

        /// <summary>Paths the next OpenFileDialog "picks"; consumed by that dialog (null: it is cancelled).</summary>
        public static string[] NextOpenFilePaths;

        /// <summary>The single screen this platform reports.</summary>
        internal static readonly RectangleF ScreenBounds = new RectangleF(0, 0, 1920, 1080);

        internal HeadlessDispatcher Dispatcher { get; }

        public override string ID => "Headless";
        public override bool IsDesktop => true;

        public HeadlessPlatform() : this(null) { }

        /// <param name="uiContext">The host's UI-thread context (e.g. WinForms'); when null, the current
        /// context is used if it is a WinForms/WPF one, else the platform runs its own UI thread.</param>
        public HeadlessPlatform(SynchronizationContext uiContext)
        {
            Dispatcher = new HeadlessDispatcher(uiContext ?? HeadlessDispatcher.HostContext(SynchronizationContext.Current));

            var factory = typeof(HeadlessPlatform).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var type in typeof(Widget).Assembly.GetTypes())
            {
                if (!type.IsInterface || !type.IsNestedPublic || type.ContainsGenericParameters)
                    continue;
                if (!type.Name.StartsWith("I") || !type.Name.EndsWith("Handler"))
                    continue;
                // Platform.Find<T> casts the stored delegate to Func<T>, so each one is typed.
                Add(type, (Func<object>)factory.MakeGenericMethod(type).Invoke(null, new object[] { this }));
            }
        }

        static Func<T> Factory<T>(HeadlessPlatform platform) where T : class
            => () => HeadlessHandler.Create<T>(platform);

        /// <summary>
        /// Sets this platform as Eto's and creates the Application once; later calls return it.
        /// Call it on the host's UI thread after its first WinForms control exists (or pass the context)
        /// so Invoke/AsyncInvoke marshal there; without one the platform runs its own UI thread.
        /// </summary>
        public static Application Initialize(SynchronizationContext uiContext = null)
        {
            lock (InitGate)
                return Application.Instance ?? new Application(new HeadlessPlatform(uiContext));
        }

        static HeadlessDispatcher CurrentDispatcher
            => (Application.Instance?.Platform as HeadlessPlatform)?.Dispatcher
               ?? throw new InvalidOperationException("HeadlessPlatform.Initialize() has not been called.");

        /// <summary>
        /// The page navigates to <paramref name="url"/> (e.g. an <c>antbridge://</c> message): raises
        /// DocumentLoading on the UI thread and returns whether the code cancelled the navigation.
        /// </summary>
        public static bool Navigate(WebView webView, string url)
        {
            var handler = HandlerOf(webView);
            bool cancelled = false;
            CurrentDispatcher.Invoke(() => cancelled = handler.PageNavigate(new Uri(url)));
            return cancelled;
        }

        /// <summary>
        /// The page posts a bridge envelope (JSON) as its window.ant.post does:
        /// <c>antbridge://msg/&lt;URL-safe base64 of the UTF-8 JSON&gt;</c>.
        /// </summary>
        public static bool PostFromPage(WebView webView, string envelopeJson)
        {
            var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(envelopeJson))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
            return Navigate(webView, "antbridge://msg/" + b64);
        }

        /// <summary>Every script run in the web view (ExecuteScript/ExecuteScriptAsync), in order.</summary>
        public static IReadOnlyList<string> ScriptsOf(WebView webView) => HandlerOf(webView).Scripts;

        /// <summary>
        /// Raises a widget event as the native control would, through the widget's Eto callback,
        /// e.g. <c>RaiseEvent(button, "OnClick", EventArgs.Empty)</c> or
        /// <c>RaiseEvent(control, "OnKeyDown", new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown))</c>.
        /// </summary>
        public static void RaiseEvent(Widget widget, string callbackMethod, EventArgs e)
        {
            var callback = ((ICallbackSource)widget).Callback
                ?? throw new InvalidOperationException(widget.GetType().Name + " has no callback");
            var method = callback.GetType().GetInterfaces()
                .Select(i => i.GetMethod(callbackMethod))
                .FirstOrDefault(m => m != null && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(widget))
                ?? throw new MissingMethodException(callback.GetType().Name, callbackMethod);
            try
            {
                method.Invoke(callback, new object[] { widget, e });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        static HeadlessHandler HandlerOf(Widget widget)
            => widget.Handler as HeadlessHandler ?? throw new ArgumentException("not a headless widget", nameof(widget));

        /// <summary>An exception escaped a UI callback: reported as the platform's unhandled exception.</summary>
        internal static void ReportUnhandled(Exception ex)
        {
            Console.Error.WriteLine("[EtoHeadless] unhandled exception on the UI thread: " + ex);
            var app = Application.Instance;
            if (app == null)
                return;
            try
            {
                RaiseEvent(app, "OnUnhandledException", new Eto.UnhandledExceptionEventArgs(ex, false));
            }
            catch (Exception inner)
            {
                Console.Error.WriteLine("[EtoHeadless] UnhandledException handler threw: " + inner.Message);
            }
        }
    }
}
