/*
 * Runs the updater's entry point in-process on an STA thread. A WinForms timer on that same thread
 * polls every 50 ms for newly visible windows. Each window goes to onForm once; message boxes are
 * recorded and clicked, and the FinishedForm's results are kept before it is closed. Once the
 * thread ends, within two minutes, only the part of FusionClient.log written during the run is
 * read back. Reflection clears the UpdateTypeForm singleton so each run builds a new form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using EdgeDeviceLibrary;
using FusionClient.Forms;
using Tests.Usb;
using Xunit;

namespace Tests.FusionClient
{
    /// <summary>
    /// Runs the updater's start, Program.Main, on a window thread of its own, answering its
    /// message boxes (Yes, else OK) and closing the FinishedForm, and records what it showed.
    /// </summary>
    public class UpdaterRun
    {
        /// <summary>
        /// Filled by Answer on the window thread, and read only after that thread has been joined.
        /// </summary>
        public readonly List<string> Captions = new List<string>();
        public readonly List<string> Messages = new List<string>();
        public readonly List<string> Statuses = new List<string>();
        public string Results;
        /// <summary>
        /// What the run wrote to FusionClient.log.
        /// </summary>
        public string Log;
        /// <summary>
        /// HashSet.Add returns false for a form already handled, so each form is answered once.
        /// </summary>
        private readonly HashSet<Form> Seen = new HashSet<Form>();
        /// <summary>
        /// The private static field behind UpdateTypeForm.Instance(). Setting it to null makes the
        /// next Instance() build a new form.
        /// </summary>
        private static readonly FieldInfo FormInstance = typeof(UpdateTypeForm).GetField("updateTypeForm", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// The stand-in device with the settings given, left closed for the updater to open.
        /// </summary>
        public static StandInDevice Device(params string[] settings)
        {
            var device = new StandInDevice(settings);
            device.Usb.CloseUSBDevice(StandInDevice.Serial, 0);
            return device;
        }

        /// <summary>
        /// A new UpdateTypeForm, as UpdateTypeForm.Instance() makes the first one.
        /// </summary>
        public static UpdateTypeForm NewForm()
        {
            FormInstance.SetValue(null, null);
            return UpdateTypeForm.Instance();
        }

        public static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// onForm sees each window once, as it appears, before it is answered.
        /// </summary>
        public static UpdaterRun Start(Action<Form> onForm = null)
        {
            var run = new UpdaterRun();
            string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FusionClient.log");
            // The log's length before the run, so earlier runs' text is skipped.
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            Exception escaped = null;
            var thread = new Thread(() =>
            {
                // A Forms timer raises Tick only while this thread pumps messages, which Main's
                // forms and modal boxes do.
                var answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += (s, e) => run.Answer(onForm ?? (f => { }));
                answer.Start();
                try
                {
                    FormInstance.SetValue(null, null);
                    // Invoking Main wraps anything it throws in TargetInvocationException. The
                    // inner exception is kept and asserted null after the join.
                    typeof(UpdateTypeForm).Assembly.EntryPoint.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    escaped = e.InnerException;
                }
                finally
                {
                    answer.Dispose();
                    // Closes the shared DeviceConnector even when Main threw.
                    DeviceConnector.Instance().Close();
                }
            });
            // WinForms windows need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(120000), "The updater did not finish");
            Assert.Null(escaped);
            // FileShare.ReadWrite lets the file open while the updater's logger may still hold it.
            using (var log = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                log.BaseStream.Seek(logStart, SeekOrigin.Begin);
                run.Log = log.ReadToEnd();
            }
            return run;
        }

        private void Answer(Action<Form> onForm)
        {
            // ToArray takes a snapshot, because closing a form or running onForm can change
            // OpenForms during the loop.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && Seen.Add(f)).ToArray())
            {
                onForm(form);
                if (form is DoUpdateForm)
                    DeviceConnector.Instance().ProgressReportEvent += (s, e) => { if (e.status != null) Statuses.Add(e.status); };
                if (form is FinishedForm)
                {
                    Results = ((FinishedForm)form).ResultsString;
                    // Closing the FinishedForm lets Main continue toward its end.
                    form.Close();
                }
                else if (form.GetType().Name == "MessageBoxForm")
                {
                    Captions.Add(form.Text);
                    Messages.Add(Field<string>(form, "msgbox_text"));
                    var buttons = form.Controls.OfType<Button>().ToArray();
                    (buttons.FirstOrDefault(b => b.Text == "Yes") ?? buttons.First(b => b.Text == "OK")).PerformClick();
                }
            }
        }
    }
}
