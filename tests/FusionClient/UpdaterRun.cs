using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Common;
using EdgeDeviceLibrary;
using FusionClient.Forms;
using Tests.Usb;
using Xunit;

namespace Tests.FusionClient
{
    /// <summary>
    /// Runs the updater window as Program.Main does, on a window thread of its own, answering its
    /// message boxes (Yes, else OK) and closing the FinishedForm, and records what it showed.
    /// </summary>
    public class UpdaterRun
    {
        public readonly List<string> Captions = new List<string>();
        public readonly List<string> Statuses = new List<string>();
        public string Results;
        public Exception Error;
        private readonly HashSet<Form> Seen = new HashSet<Form>();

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
            typeof(UpdateTypeForm).GetField("updateTypeForm", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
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
            var thread = new Thread(() =>
            {
                ThreadExceptionEventHandler onError = (s, e) => { run.Error = e.Exception; Application.Exit(); };
                Application.ThreadException += onError;
                var answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += (s, e) => run.Answer(onForm ?? (f => { }));
                answer.Start();
                try
                {
                    DeviceConnector.Open(new TextLog(new StringWriter())).ProgressReportEvent += (s, e) => { if (e.status != null) run.Statuses.Add(e.status); };
                    NewForm().ShowDialog();
                }
                catch (Exception e)
                {
                    run.Error = e;
                }
                finally
                {
                    answer.Dispose();
                    Application.ThreadException -= onError;
                    DeviceConnector.Instance().Close();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(120000), "The updater did not finish");
            return run;
        }

        private void Answer(Action<Form> onForm)
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && Seen.Add(f)).ToArray())
            {
                onForm(form);
                if (form is FinishedForm)
                {
                    Results = ((FinishedForm)form).ResultsString;
                    form.Close();
                }
                else if (form.GetType().Name == "MessageBoxForm")
                {
                    Captions.Add(form.Text);
                    var buttons = form.Controls.OfType<Button>().ToArray();
                    (buttons.FirstOrDefault(b => b.Text == "Yes") ?? buttons.First(b => b.Text == "OK")).PerformClick();
                }
            }
        }
    }
}
