// Stand-in for the Eto.Forms platform that Rhino supplies: the one generic handler behind every
// Eto widget. It keeps property values (getters return the stored value or a platform-like
// default) and raises, through the widget's Eto callback, the events a native control raises:
// Shown/Closing/Closed, SizeChanged, TextChanged, CheckedChanged, SelectedIndexChanged,
// Got/LostFocus, Paint, UITimer.Elapsed and the WebView's navigation events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace EtoHeadless
{
    public class HeadlessHandler : DispatchProxy
    {
        static readonly Dictionary<string, object> ClipboardStore = new Dictionary<string, object>();
        static readonly HashSet<string> TrueByDefault = new HashSet<string>
        {
            "Enabled", "Visible", "Resizable", "Maximizable", "Minimizable", "Closeable", "ShowInTaskbar",
            "ShowActivated", "CanFocus", "TabStop", "ExpandContentWidth", "ExpandContentHeight",
            "AcceptsReturn", "AcceptsTab", "Wrap", "BrowserContextMenuEnabled", "IsPrimary", "RecurseToChildren",
        };
        static readonly HashSet<string> OneByDefault = new HashSet<string>
        {
            "LogicalPixelSize", "Scale", "RealScale", "PointsPerPixel", "Zoom", "MinimumZoom", "MaximumZoom",
            "Opacity", "Interval",
        };
        // A script's own navigation, e.g. the bridge's ack: window.location.href='antbridge://ack/7';
        static readonly Regex ScriptNavigation = new Regex(@"location(?:\.href)?\s*=\s*'(antbridge://[^'\\]*)'\s*[;}]");
        static readonly Regex ScriptSource = new Regex(@"<script[^>]*\bsrc\s*=\s*[""']([^""':]+)[""']", RegexOptions.IgnoreCase);
        static HeadlessHandler s_focused;
        static Screen s_primaryScreen;

        Dictionary<string, object> _values = new Dictionary<string, object>();
        Type _type;
        HeadlessPlatform _platform;
        readonly List<string> _scripts = new List<string>();
        bool _pageLoaded;
        List<HeadlessHandler> _radioGroup;
        Timer _timer;
        int _tickQueued, _paintQueued;
        bool _closed;
        TaskCompletionSource<bool> _modal;

        internal static T Create<T>(HeadlessPlatform platform) where T : class
        {
            var proxy = Create<T, HeadlessHandler>();
            var handler = (HeadlessHandler)(object)proxy;
            handler._type = typeof(T);
            handler._platform = platform;
            // Clipboard handlers all share one in-process dictionary, so text, HTML, images and
            // URIs copied here are seen only inside this process; Eto's real platforms read and
            // write the operating system's clipboard.
            if (typeof(T) == typeof(Clipboard.IHandler))
                handler._values = ClipboardStore; // one system clipboard
            return proxy;
        }

        Widget _widget;
        Widget Widget => _widget;
        HeadlessDispatcher Dispatcher => _platform.Dispatcher;
        bool Is<T>() => typeof(T).IsAssignableFrom(_type);

        internal IReadOnlyList<string> Scripts
        {
            get { lock (_scripts) return _scripts.ToArray(); }
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var owner = method.DeclaringType.DeclaringType?.Name ?? method.DeclaringType.Name;
            var name = method.Name;
            switch (owner + "." + name)
            {
                case "Widget.get_Widget": return _widget;
                case "Widget.set_Widget": _widget = (Widget)args[0]; return null;
                case "Application.Invoke": Dispatcher.Invoke((Action)args[0]); return null;
                case "Application.AsyncInvoke": Dispatcher.AsyncInvoke((Action)args[0]); return null;
                // The common modifier is always Control in this stub; Eto's Mac platform gives
                // Keys.Application (Command) instead.
                case "Application.get_CommonModifier": return Keys.Control;
                case "Application.get_AlternateModifier": return Keys.Alt;
                case "Form.Show": ShowWindow(); return null;
                case "Dialog.ShowModal": ShowWindow(); Dispatcher.RunWhile(() => !_closed); return null;
                case "Dialog.ShowModalAsync": ShowWindow(); return _modal.Task;
                case "Window.Close": CloseWindow(); return null;
                case "Window.get_Screen": return PrimaryScreen();
                case "Control.Focus": Focus(); return null;
                case "Control.get_HasFocus": return s_focused == this;
                case "Control.Invalidate": SchedulePaint(); return null;
                case "UITimer.Start": StartTimer(); return null;
                case "UITimer.Stop": StopTimer(); return null;
                case "CommonDialog.ShowDialog": return ShowFileDialog();
                case "Font.Create": CreateFont(args); return null;
                case "Font.MeasureString": return Measure((Font)Widget, (string)args[0]);
                case "FontFamily.Create": Set("Name", args[0]); Set("LocalizedName", args[0]); return null;
                case "Bitmap.Create": CreateBitmap(args); return null;
                case "Bitmap.Save": SaveBitmap(args); return null;
                case "Graphics.CreateFromImage": Set("Image", args[0]); return null;
                case "Graphics.MeasureString": return Measure((Font)args[0], (string)args[1]);
                case "RadioButton.Create": JoinGroup((RadioButton)args[0]); return null;
                case "RichTextArea.get_Buffer":
                    lock (_values)
                    {
                        if (!_values.TryGetValue("Buffer", out var buffer))
                            _values["Buffer"] = buffer = Create<ITextBuffer>(_platform);
                        return buffer;
                    }
                // The loaded document is kept as raw bytes and written back unchanged by Save; a
                // real RichTextArea buffer parses the stream into formatted text.
                case "ITextBuffer.Load":
                    using (var document = new MemoryStream())
                    {
                        ((Stream)args[0]).CopyTo(document);
                        Set("Document", document.ToArray());
                    }
                    return null;
                case "ITextBuffer.Save":
                    var saved = Get("Document") as byte[] ?? new byte[0];
                    ((Stream)args[0]).Write(saved, 0, saved.Length);
                    return null;
                case "ITextBuffer.Clear": Set("Document", null); return null;
                // No JavaScript runs here: both calls record the script and return an empty
                // string, while a real WebView evaluates the script and returns its result.
                case "WebView.ExecuteScript": RunScript((string)args[0]); return "";
                case "WebView.ExecuteScriptAsync": RunScript((string)args[0]); return Task.FromResult("");
                // There is only one screen, with the fixed bounds HeadlessPlatform.ScreenBounds,
                // not the monitors a real platform reports.
                case "Screen.get_Screens": return new[] { PrimaryScreen() };
                case "Screen.get_PrimaryScreen": return PrimaryScreen();
                case "IDataObject.get_ContainsText": return !string.IsNullOrEmpty(Get("Text") as string);
                case "IDataObject.get_ContainsHtml": return !string.IsNullOrEmpty(Get("Html") as string);
                case "IDataObject.get_ContainsImage": return Get("Image") != null;
                case "IDataObject.get_ContainsUris": return (Get("Uris") as Uri[])?.Length > 0;
                case "IDataObject.Clear":
                    lock (_values)
                        foreach (var key in new[] { "Text", "Html", "Image", "Uris" })
                            _values.Remove(key);
                    return null;
            }

            if (name.StartsWith("get_") && args.Length == 0)
                return GetProperty(name.Substring(4), method.ReturnType);
            if (name.StartsWith("set_") && args.Length == 1)
            {
                SetProperty(owner, name.Substring(4), args[0], method.GetParameters()[0].ParameterType);
                return null;
            }

            // Shared handlers (Pen, brushes): Create(...) returns the object's state, which the widget
            // keeps as its ControlObject; GetX(widget) / SetX(widget, value) read and write it.
            if (name == "Create" && method.ReturnType == typeof(object))
            {
                var state = new Dictionary<string, object>();
                var parameters = method.GetParameters();
                for (int i = 0; i < args.Length; i++)
                    state[char.ToUpperInvariant(parameters[i].Name[0]) + parameters[i].Name.Substring(1)] = args[i];
                return state;
            }
            if (args.Length > 0 && (args[0] as IControlObjectSource)?.ControlObject is Dictionary<string, object> objectState)
            {
                if (name.StartsWith("Get") && args.Length == 1)
                    return objectState.TryGetValue(name.Substring(3), out var v) ? v : Default(name.Substring(3), method.ReturnType);
                if (name.StartsWith("Set") && args.Length == 2)
                {
                    objectState[name.Substring(3)] = args[1];
                    return null;
                }
            }

            return Default(name, method.ReturnType);
        }

        #region Properties

        object Get(string property)
        {
            lock (_values)
                return _values.TryGetValue(property, out var value) ? value : null;
        }

        void Set(string property, object value)
        {
            lock (_values)
                _values[property] = value;
        }

        object GetProperty(string property, Type type)
        {
            if (Is<Control.IHandler>())
            {
                switch (property)
                {
                    case "Width": return CurrentSize().Width;
                    case "Height": return CurrentSize().Height;
                    case "ClientSize": return Get("ClientSize") ?? CurrentSize();
                    case "TextLength": return ((string)GetProperty("Text", typeof(string))).Length;
                }
            }
            // Font metrics are fixed fractions of the size: a 12pt font gives a line height of
            // 14.4, an ascent of 9.6 and a descent of 2.4. A real platform reads these values from
            // the font itself.
            if (Is<Font.IHandler>() && type == typeof(float) && property != "Size")
            {
                var size = (float)GetProperty("Size", typeof(float));
                switch (property)
                {
                    case "LineHeight": return size * 1.2f;
                    case "Ascent": case "Baseline": return size * 0.8f;
                    case "Descent": return size * 0.2f;
                    case "XHeight": return size * 0.5f;
                    case "UnderlinePosition": return size * 0.1f;
                    case "UnderlineThickness": return Math.Max(1f, size / 14f);
                }
            }
            lock (_values)
            {
                if (_values.TryGetValue(property, out var value))
                    return value ?? (type == typeof(string) ? "" : null);
            }
            return Default(property, type);
        }

        object Default(string property, Type type)
        {
            if (type == typeof(void))
                return null;
            if (type == typeof(string))
                return "";
            if (type == typeof(bool))
                return TrueByDefault.Contains(property) && !(property == "Visible" && Is<Window.IHandler>());
            if (type == typeof(float))
                return OneByDefault.Contains(property) ? 1f : property == "Size" && Is<Font.IHandler>() ? 12f : 0f;
            if (type == typeof(double))
                return OneByDefault.Contains(property) ? 1d : 0d;
            if (type == typeof(int))
                return property == "SelectedIndex" ? -1 : property == "BitsPerPixel" ? 32 : 0;
            if (type == typeof(RectangleF) && Is<Screen.IHandler>() && (property == "Bounds" || property == "WorkingArea"))
                return HeadlessPlatform.ScreenBounds;
            if (type == typeof(Task))
                return Task.CompletedTask;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(result)
                    .Invoke(null, new[] { Default(property, result) });
            }
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        Size CurrentSize() => Get("Size") is Size size ? size : Size.Empty;

        void SetProperty(string owner, string property, object value, Type type)
        {
            if (Is<Control.IHandler>() && (property == "Width" || property == "Height"))
            {
                var size = CurrentSize();
                value = property == "Width" ? new Size((int)value, size.Height) : new Size(size.Width, (int)value);
                property = "Size";
                type = typeof(Size);
            }

            var old = GetProperty(property, type);
            Set(property, value);
            if (owner == "WebView" && property == "Url")
            {
                _pageLoaded = false;
                if (value is Uri uri)
                    Dispatcher.AsyncInvoke(() => LoadPage(uri)); // the page loads after the call returns
                return;
            }
            var changed = type == typeof(string) ? (string)old != (value as string ?? "") : !Equals(old, value);
            if (!changed)
                return;

            switch (owner + "." + property)
            {
                case "Control.Size": Raise("OnSizeChanged", EventArgs.Empty); break;
                case "Control.Enabled": Raise("OnEnabledChanged", EventArgs.Empty); break;
                case "Control.Visible":
                    if (Is<Window.IHandler>() && (bool)value)
                    {
                        _closed = false;
                        WindowShown();
                    }
                    break;
                case "Window.Location": Raise("OnLocationChanged", EventArgs.Empty); break;
                case "TextControl.Text": Raise("OnTextChanged", EventArgs.Empty); break;
                case "ListControl.SelectedIndex":
                case "TabControl.SelectedIndex": Raise("OnSelectedIndexChanged", EventArgs.Empty); break;
                case "CheckBox.Checked": Raise("OnCheckedChanged", EventArgs.Empty); break;
                case "RadioButton.Checked":
                    if ((bool)value && _radioGroup != null)
                    {
                        foreach (var other in _radioGroup.Where(o => o != this && (bool)o.GetProperty("Checked", typeof(bool))).ToList())
                        {
                            other.Set("Checked", false);
                            other.Raise("OnCheckedChanged", EventArgs.Empty);
                        }
                    }
                    Raise("OnCheckedChanged", EventArgs.Empty);
                    break;
                case "UITimer.Interval":
                    if (_timer != null)
                        StartTimer();
                    break;
            }
        }

        void Raise(string callbackMethod, EventArgs e)
        {
            var widget = Widget;
            if (widget != null && ((ICallbackSource)widget).Callback != null)
                HeadlessPlatform.RaiseEvent(widget, callbackMethod, e);
        }

        #endregion

        #region Windows, focus, paint

        void ShowWindow()
        {
            _closed = false;
            _modal = new TaskCompletionSource<bool>();
            var wasVisible = (bool)GetProperty("Visible", typeof(bool));
            Set("Visible", true);
            if (!wasVisible)
                WindowShown();
        }

        void WindowShown()
        {
            Raise("OnShown", EventArgs.Empty);
            if (Widget is Eto.Forms.Container container)
            {
                foreach (var drawable in container.Children.OfType<Drawable>())
                    (drawable.Handler as HeadlessHandler)?.SchedulePaint();
            }
        }

        void CloseWindow()
        {
            if (_closed)
                return;
            var closing = new CancelEventArgs();
            Raise("OnClosing", closing);
            if (closing.Cancel)
                return;
            _closed = true;
            Set("Visible", false);
            Raise("OnClosed", EventArgs.Empty);
            _modal?.TrySetResult(true);
        }

        static Screen PrimaryScreen()
            => s_primaryScreen ?? (s_primaryScreen = new Screen(Create<Screen.IHandler>((HeadlessPlatform)Platform.Instance)));

        void Focus()
        {
            var previous = s_focused;
            if (previous == this)
                return;
            s_focused = this;
            previous?.Raise("OnLostFocus", EventArgs.Empty);
            Raise("OnGotFocus", EventArgs.Empty);
        }

        /// <summary>A drawable repaints (later, on the UI thread) when invalidated or its window shows.</summary>
        void SchedulePaint()
        {
            if (!Is<Drawable.IHandler>() || Interlocked.Exchange(ref _paintQueued, 1) == 1)
                return;
            Dispatcher.AsyncInvoke(() =>
            {
                _paintQueued = 0;
                if (!(Widget is Drawable drawable) || drawable.IsDisposed || !IsShown(drawable))
                    return;
                var size = CurrentSize();
                int width = Math.Max(1, size.Width), height = Math.Max(1, size.Height);
                // The paint goes into a throwaway bitmap the size of the drawable (at least 1×1)
                // and is never shown; on a real platform it reaches the screen.
                using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgba))
                using (var graphics = new Graphics(bitmap))
                    Raise("OnPaint", new PaintEventArgs(graphics, new RectangleF(0, 0, width, height)));
            });
        }

        static bool IsShown(Control control)
        {
            for (; control != null; control = control.Parent)
            {
                if (!control.Visible)
                    return false;
                if (control is Window)
                    return true;
            }
            return false;
        }

        #endregion

        #region Timer, dialogs

        void StartTimer()
        {
            StopTimer();
            var ms = Math.Max(1, (int)((double)GetProperty("Interval", typeof(double)) * 1000));
            _timer = new Timer(_ => Tick(), null, ms, ms);
        }

        void StopTimer() => Interlocked.Exchange(ref _timer, null)?.Dispose();

        void Tick()
        {
            if (Interlocked.Exchange(ref _tickQueued, 1) == 1)
                return; // the previous tick has not run yet
            Dispatcher.AsyncInvoke(() =>
            {
                _tickQueued = 0;
                if (_timer == null)
                    return;
                if (Widget == null || Widget.IsDisposed)
                {
                    StopTimer();
                    return;
                }
                Raise("OnElapsed", EventArgs.Empty);
            });
        }

        object ShowFileDialog()
        {
            // No dialog is shown: the result is taken from HeadlessPlatform.NextOpenFilePaths,
            // which is cleared on each call. Save dialogs, and open dialogs with no paths queued,
            // return Cancel at once.
            var paths = Interlocked.Exchange(ref HeadlessPlatform.NextOpenFilePaths, null);
            if (!Is<OpenFileDialog.IHandler>() || paths == null || paths.Length == 0)
                return DialogResult.Cancel;
            Set("FileName", paths[0]);
            Set("Filenames", (bool)GetProperty("MultiSelect", typeof(bool)) ? paths : new[] { paths[0] });
            return DialogResult.Ok;
        }

        void JoinGroup(RadioButton controller)
        {
            var lead = controller?.Handler as HeadlessHandler ?? this;
            if (lead._radioGroup == null)
                lead._radioGroup = new List<HeadlessHandler> { lead };
            _radioGroup = lead._radioGroup;
            if (!_radioGroup.Contains(this))
                _radioGroup.Add(this);
        }

        #endregion

        #region Drawing

        void CreateFont(object[] args)
        {
            switch (args[0])
            {
                case SystemFont systemFont:
                    // A system font becomes family "Sans" at 12pt unless a size is given, with
                    // Bold only for SystemFont.Bold; real platforms use the operating system's
                    // font for each kind.
                    Set("Size", (float?)args[1] ?? 12f);
                    Set("FontStyle", systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None);
                    Set("FontDecoration", args[2]);
                    Set("FamilyName", "Sans");
                    break;
                case FontFamily family:
                    Set("Family", family);
                    Set("FamilyName", family.Name);
                    Set("Size", args[1]);
                    Set("FontStyle", args[2]);
                    Set("FontDecoration", args[3]);
                    break;
                case FontTypeface typeface:
                    Set("Typeface", typeface);
                    Set("Size", args[1]);
                    Set("FontDecoration", args[2]);
                    break;
            }
        }

        static SizeF Measure(Font font, string text)
        {
            var size = font?.Size ?? 12f;
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            // Text is measured without glyphs: each character is 0.55 of the font size wide and
            // each line is 1.2 sizes tall. For example, "abc" at 12pt gives 19.8 by 14.4.
            return new SizeF(lines.Max(l => l.Length) * size * 0.55f, lines.Length * size * 1.2f);
        }

        void CreateBitmap(object[] args)
        {
            switch (args[0])
            {
                // From a file or stream only the image's size is read and stored; pixels are not
                // loaded, unlike a real Bitmap.
                case string fileName:
                    using (var file = File.OpenRead(fileName))
                        Set("Size", HeadlessImaging.ReadSize(file));
                    break;
                case Stream stream:
                    Set("Size", HeadlessImaging.ReadSize(stream));
                    break;
                case int width:
                    Set("Size", new Size(width, (int)args[1]));
                    break;
                case Image _:
                    Set("Size", new Size((int)args[1], (int)args[2]));
                    break;
            }
        }

        void SaveBitmap(object[] args)
        {
            // Only PNG can be saved here; any other format throws NotSupportedException, whereas
            // Eto's platforms also write formats such as JPEG, BMP, GIF and TIFF.
            if ((ImageFormat)args[1] != ImageFormat.Png)
                throw new NotSupportedException("The headless platform saves PNG only.");
            var size = CurrentSize();
            if (args[0] is string fileName)
            {
                using (var file = File.Create(fileName))
                    HeadlessImaging.WritePng(file, size);
            }
            else
            {
                HeadlessImaging.WritePng((Stream)args[0], size);
            }
        }

        #endregion

        #region WebView

        void LoadPage(Uri uri)
        {
            if (!Equals(Get("Url"), uri))
                return; // replaced before it loaded
            var loading = new WebViewLoadingEventArgs(uri, true);
            Raise("OnDocumentLoading", loading);
            if (!loading.Cancel)
                PageLoaded(uri);
        }

        void PageLoaded(Uri uri)
        {
            _pageLoaded = true;
            Raise("OnNavigated", new WebViewLoadedEventArgs(uri));
            Raise("OnDocumentLoaded", new WebViewLoadedEventArgs(uri));
            // A bridge page announces itself once loaded: its script's last act navigates to antbridge://ready/.
            if (ReadPage(uri).Contains("antbridge://"))
                PageNavigate(new Uri("antbridge://ready/"));
        }

        /// <summary>The page navigates: DocumentLoading, and a real load unless cancelled. Returns Cancel.</summary>
        internal bool PageNavigate(Uri uri)
        {
            var loading = new WebViewLoadingEventArgs(uri, true);
            Raise("OnDocumentLoading", loading);
            if (loading.Cancel)
                return true;
            if (!uri.Scheme.Equals("antbridge", StringComparison.OrdinalIgnoreCase))
            {
                Set("Url", uri);
                PageLoaded(uri);
            }
            return false;
        }

        /// <summary>Records the script; the navigations it makes (such as the bridge's ack) follow once it has run.</summary>
        void RunScript(string script)
        {
            lock (_scripts)
                _scripts.Add(script);
            if (!_pageLoaded || script == null)
                return;
            foreach (Match match in ScriptNavigation.Matches(script))
            {
                var target = new Uri(match.Groups[1].Value);
                Dispatcher.AsyncInvoke(() => PageNavigate(target));
            }
        }

        /// <summary>The page's HTML and the local scripts it loads.</summary>
        static string ReadPage(Uri uri)
        {
            if (!uri.IsFile || !File.Exists(uri.LocalPath))
                return "";
            var html = File.ReadAllText(uri.LocalPath);
            var page = new StringBuilder(html);
            foreach (Match match in ScriptSource.Matches(html))
            {
                var path = Path.Combine(Path.GetDirectoryName(uri.LocalPath), match.Groups[1].Value);
                if (File.Exists(path))
                    page.Append(File.ReadAllText(path));
            }
            return page.ToString();
        }

        #endregion
    }
}
