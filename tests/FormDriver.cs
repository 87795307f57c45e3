using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Rendalor.Examples.ZrTest;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Rendalor.Examples.ZrTest.Tests
{
    /// <summary>
    /// Runs MainForm as the operator would: on an STA thread of its own, with a timer that hands
    /// every dialog and message box that opens to the test, which answers or closes it.
    /// </summary>
    internal static class FormDriver
    {
        /// <summary>
        /// The desktop of the whole test run; MainForm keeps the rOSNR folder it finds first.
        /// </summary>
        public static readonly string ROSNR;

        static FormDriver()
        {
            string desktop = Path.Combine(Path.GetTempPath(), "zrtest-desktop-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            ROSNR = Path.Combine(desktop, "rOSNR");
        }

        /// <summary>
        /// Puts the sample duts.txt and channels.csv in place, the DUT list replaced where one is given,
        /// and removes the Result folder.
        /// </summary>
        public static void PrepareDesktop(string duts = null)
        {
            string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
            Directory.CreateDirectory(ROSNR);
            File.WriteAllText(Path.Combine(ROSNR, "duts.txt"), duts ?? File.ReadAllText(Path.Combine(sample, "duts.txt")));
            File.Copy(Path.Combine(sample, "channels.csv"), Path.Combine(ROSNR, "channels.csv"), true);
            if (Directory.Exists(Path.Combine(ROSNR, "Result")))
            {
                Directory.Delete(Path.Combine(ROSNR, "Result"), true);
            }
        }

        /// <summary>
        /// Runs body; each form other than MainForm that shows meanwhile goes once to answer, with
        /// its message text where it is a message box (else null).
        /// </summary>
        public static void Run(Action body, Action<Form, string> answer)
        {
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                HashSet<Form> seen = new HashSet<Form>();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form is MainForm || !form.Visible || !seen.Add(form))
                        {
                            continue;
                        }
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                        try
                        {
                            answer(form, (string)text?.GetValue(form));
                        }
                        catch (Exception ex)
                        {
                            failure = failure ?? ex;
                            form.Close();
                        }
                    }
                };
                timer.Start();
                try
                {
                    body();
                }
                catch (Exception ex)
                {
                    failure = failure ?? ex;
                }
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
            {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
        }

        public static T Find<T>(Control form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }
    }
}
