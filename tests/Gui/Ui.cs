using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Security.Tests.Gui
{
    /// <summary>
    /// Runs a window scenario on its own STA thread (under Xvfb) and drives it the way a user
    /// would: set a control's value, click a button, and answer the modal windows it opens.
    /// </summary>
    public static class Ui
    {
        public static void Run(Action scenario)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Mono's WindowsFormsSynchronizationContext posts (e.g. a BackgroundWorker's completion) to the
                    // control its type made on the first thread that used it: give it one on this thread.
                    var invoke = new Control();
                    invoke.CreateControl();
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, invoke);
                    scenario();
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                        f.Dispose();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(TimeSpan.FromMinutes(3)))
                throw new TimeoutException("the window scenario did not end");
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Processes window messages until the condition holds (fails after 60 s).</summary>
        public static void PumpUntil(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(60))
                    throw new TimeoutException("waited in vain for " + what);
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Pump()
        {
            for (int i = 0; i < 10; i++)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            Control found = parent.Controls.Find(name, true).FirstOrDefault();
            if (found == null)
                throw new InvalidOperationException("no control named " + name + " in " + parent.Name);
            return (T)found;
        }

        /// <summary>
        /// Calls answer, once, with the first open window of the given title or form name other than
        /// the owner's, while the caller blocks in a modal window.
        /// </summary>
        public static void WhenModalOpens(string titleOrName, Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && (f.Text == titleOrName || f.Name == titleOrName));
                if (form == null)
                    return;
                timer.Stop();
                timer.Dispose();
                answer(form);
            };
            timer.Start();
        }

        public static void Click(Control parent, string buttonName)
        {
            Find<Button>(parent, buttonName).PerformClick();
        }
    }
}
