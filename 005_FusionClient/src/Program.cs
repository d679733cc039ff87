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
            Application.ThreadException += (sender, e) =>
            {
                log.ExceptionReport(e.Exception);
                MessageBox.Show(e.Exception.Message, "Error");
                Application.Exit();
            };
            UpdateTypeForm form;
            try
            {
                DeviceConnector.Open(log);
                form = UpdateTypeForm.Instance();
            }
            catch (Exception e)
            {
                log.ExceptionReport(e);
                MessageBox.Show(e.Message, "Error");
                return;
            }
            // The window closes itself once its work is done.
            form.ShowDialog();
            DeviceConnector.Instance().Close();
        }
    }
}
