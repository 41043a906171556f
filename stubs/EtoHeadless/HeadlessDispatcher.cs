// Stand-in for the Eto.Forms platform that Rhino supplies: its UI thread, on which
// Application.Invoke / AsyncInvoke, timer ticks, paints and page events run.
//
// With a host UI context (the WinForms host program) work is marshalled there, so Eto and WinForms
// code share one UI thread as in Rhino. Without one (plain xunit, whose contexts are not UI threads)
// the platform runs its own UI thread: AsyncInvoke queues to it in order, and Invoke runs inline
// there or is sent to it and waited for, so all UI work stays on one thread. Tests can run their own
// UI steps there with Application.Instance.Invoke(...).
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace EtoHeadless
{
    internal sealed class HeadlessDispatcher
    {
        readonly SynchronizationContext _context;
        readonly Thread _uiThread;
        readonly BlockingCollection<Action> _queue;

        internal HeadlessDispatcher(SynchronizationContext context)
        {
            _context = context;
            if (context != null)
            {
                _uiThread = Thread.CurrentThread;
                return;
            }
            _queue = new BlockingCollection<Action>();
            _uiThread = new Thread(Loop) { IsBackground = true, Name = "Eto headless UI" };
            _uiThread.Start();
        }

        /// <summary>A context that marshals to one UI thread (WinForms or WPF), else null.</summary>
        internal static SynchronizationContext HostContext(SynchronizationContext current)
        {
            var name = current?.GetType().FullName;
            return name == "System.Windows.Forms.WindowsFormsSynchronizationContext"
                   || name == "System.Windows.Threading.DispatcherSynchronizationContext"
                ? current : null;
        }

        internal bool IsUiThread => Thread.CurrentThread == _uiThread;

        internal void AsyncInvoke(Action action)
        {
            if (_context != null)
            {
                _context.Post(_ => Run(action), null);
                return;
            }
            _queue.Add(action);
        }

        internal void Invoke(Action action)
        {
            if (IsUiThread)
            {
                action();
                return;
            }
            if (_context != null)
            {
                _context.Send(_ => action(), null);
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                AsyncInvoke(() =>
                {
                    try { action(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Runs queued work on this (UI) thread while <paramref name="running"/> holds: a modal loop.</summary>
        internal void RunWhile(Func<bool> running)
        {
            if (_queue == null || !IsUiThread)
            {
                // Another thread's modal wait; a host context's UI thread is not pumped here.
                while (running() && !IsUiThread)
                    Thread.Sleep(10);
                return;
            }
            while (running())
            {
                if (_queue.TryTake(out var action, 10))
                    Run(action);
            }
        }

        void Loop()
        {
            foreach (var action in _queue.GetConsumingEnumerable())
                Run(action);
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception ex) when (!(ex is ThreadAbortException)) { HeadlessPlatform.ReportUnhandled(ex); }
        }
    }
}
