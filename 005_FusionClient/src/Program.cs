using System;
using System.IO;
using System.Windows.Forms;
using Common;
using EdgeDeviceLibrary;
using FusionClient.Forms;

namespace FusionClient
{
    static class Program
    {
        /// <summary>
        /// Opens the first USB device and runs the updater window on it; errors are logged to
        /// FusionClient.log beside the program and shown.
        /// </summary>
        [STAThread]
        static void Main()
        {
            var log = new TextLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FusionClient.log"));
            Action<Exception> fail = e =>
            {
                log.ExceptionReport(e);
                MessageBox.Show(e.Message, "Error");
                Application.Exit();
            };
            Application.ThreadException += (sender, e) => fail(e.Exception);
            try
            {
                DeviceConnector.Open(log);
                // The window closes itself once its work is done. Under Mono an error in its
                // timer leaves ShowDialog rather than reaching ThreadException.
                UpdateTypeForm.Instance().ShowDialog();
                DeviceConnector.Instance().Close();
            }
            catch (Exception e)
            {
                fail(e);
            }
        }
    }
}
