/*
 * Runs a device update in a borderless-button dialog and shows its progress as it goes. OnLoad
 * subscribes to the DeviceConnector singleton's progress events and starts a one-shot timer, and
 * the timer runs DoFormWork on the UI thread. DoFormWork works in order: an optional SKU-change
 * preparation, a firmware download, a calibration download, sending both to the device, then
 * settings restore, device reset or recovery, building ResultString and closing. Long steps run
 * either on a background thread while the UI thread pumps messages, or synchronously with event
 * handlers that call Application.DoEvents. The labels and progress bars are shared between these
 * paths, and the erase-to-upload label switch depends on the exact step text DoFormWork sets.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ProteusCommand;
using EdgeDeviceLibrary;
using EdgeDeviceLibrary.Communicator;

namespace FusionClient.Forms
{
    public class DoUpdateForm : BaseForm
    {
        #region Private Data

        /// <summary>
        /// Kept in fields so OnClosing can remove the same handlers from the singleton. They stay
        /// null if OnLoad returns early in design mode, which is why OnClosing checks for null.
        /// </summary>
        private EdgeDeviceLibrary.DeviceConnector.ProgressReportEventHandler _progressHandler;
        private EdgeDeviceLibrary.DeviceConnector.ProgressReportEventHandler _overallProgressHandler;

        /// <summary>
        /// once we erase the external flash, we need to move to the upload message
        /// </summary>
        protected bool HasErasedExternalFlash;

        /// <summary>
        /// Owns the tool tip and the timer, since both are constructed with it, so Dispose releases
        /// them through this container.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private EdgeDeviceLibrary.FileTransferDownload fileTransferDownload1;
        private EdgeDeviceLibrary.FileTransferUpload fileTransferUpload1;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.ComponentModel.BackgroundWorker workerFileHash;
        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
        private System.Windows.Forms.Label labelSecondaryStatus;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// progressBar1 and labelSecondaryStatus show progress within the current step;
        /// progressBar2 and labelWriteFile in the status strip show the overall file progress
        /// reported by the connector.
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelPrimaryStatus;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripProgressBar progressBar2;
        private System.Windows.Forms.ToolStripStatusLabel labelWriteFile;
        private System.Windows.Forms.Button buttonCancel;

        #endregion Private Data
        #region Public/Protected Members

        /// <summary>
        /// Stays empty unless DoFormWork finishes both device transfers or the Cancel button
        /// replaces it. A failed or cancelled download, or any exception, leaves the earlier value.
        /// </summary>
        public string ResultString = "";

        #endregion Public/Protected Members
        #region Constructors

        public DoUpdateForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Raises the Closing event.
        /// </summary>
        /// <param name="e">System.ComponentModel.CancelEventArgs.</param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Detaches this form from the process-wide connector so its events no longer reach a
            // closed form.
            var connector = DeviceConnector.Instance();

            if (_progressHandler != null) {
                connector.ProgressReportEvent -= _progressHandler;
            }

            if (_overallProgressHandler != null) {
                connector.OverallProgressReportEvent -= _overallProgressHandler;
            }

            base.OnClosing(e);
        }


        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // In the designer no device work is wanted, so no handlers are attached and the timer
            // never starts.
            if (DesignMode) { return; }

            var connector = DeviceConnector.Instance();
            // ProgressReportEvent drives the per-step bar and label; OverallProgressReportEvent
            // drives the status strip.
            _progressHandler = new DeviceConnector.ProgressReportEventHandler(workerUploadFirmwareCalibration_ProgressChanged);
            _overallProgressHandler = new DeviceConnector.ProgressReportEventHandler(workerUploadFirmwareCalibration_FileProgressChanged);
            connector.ProgressReportEvent += _progressHandler;
            connector.OverallProgressReportEvent += _overallProgressHandler;

            // Download progress goes to the same progressBar1 that device progress uses; each
            // phase overwrites the other's values.
            fileTransferDownload1.ProgressChanged += new ProgressChangedEventHandler(fileTransferDownload1_ProgressChanged);

            // The work starts from a timer tick instead of inside Load, so Load returns and the
            // form can be shown before DoFormWork blocks the UI thread.
            timer1.Interval = 100; // .1 seconds
            timer1.Enabled = true;
        }


        /// <summary>
        /// progress of file download
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fileTransferDownload1_ProgressChanged(object sender, ProgressChangedEventArgs e) {
          // The calibration download runs on cal_thread, so progress can arrive off the UI thread.
          // BeginInvoke queues the same call on the UI thread without waiting, and there
          // InvokeRequired is false.
          if (InvokeRequired) {
            BeginInvoke((MethodInvoker)delegate {
              fileTransferDownload1_ProgressChanged(sender, e);
            });
            return;
          }
          // ProgressBar rejects values outside Minimum..Maximum (0..100 by default) with
          // ArgumentOutOfRangeException.
          progressBar1.Value = e.ProgressPercentage;
        }

        #endregion Constructors
        #region Member Functions

        /// <summary>
        /// Copies the overall task name and percentage into the status strip. Continuous style is
        /// forced because DoFormWork sets Marquee during its waits. DoEvents runs only when
        /// something changed, which repaints the form while the UI thread is inside a synchronous
        /// send. For example, a repeat event with the same task and 40% changes nothing and pumps
        /// nothing.
        /// </summary>
        private void workerUploadFirmwareCalibration_FileProgressChanged(object sender, DeviceConnector.ProgressReportEventArgs e)
        {
          bool needsRefresh = false;

          // handle progress bar 2
          if (labelWriteFile.Text.CompareTo(e.task) != 0) {
            labelWriteFile.Text = e.task;
            needsRefresh = true;
          }

          if (progressBar2.Style != System.Windows.Forms.ProgressBarStyle.Continuous) {
            progressBar2.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            needsRefresh = true;
          }

          if (progressBar2.Value != e.percentComplete) {
            progressBar2.Value = e.percentComplete;
            needsRefresh = true;
          }

          if (needsRefresh) Application.DoEvents();
        }

        /// <summary>
        /// Status text is applied only when both status and task are non-null and the text differs.
        /// The exact status "Please wait..." switches progressBar1 to Marquee and records the
        /// erase. Any later, different status returns it to Blocks and, if the primary label still
        /// reads the step 4 text, relabels it as step 5. Sequence: "Please wait..." → marquee and
        /// flag set; next status → blocks, "Step 5 of 5".
        /// </summary>
        private void workerUploadFirmwareCalibration_ProgressChanged(object sender, DeviceConnector.ProgressReportEventArgs e)
        {
          bool needsRefresh = false;

          // handle progress bar 1
          if (e.status != null && e.task != null && labelSecondaryStatus.Text.CompareTo(e.status) != 0) {
            SetSecondaryStatusLabel(e.status);
            needsRefresh = true;

            // Reads the label back instead of e.status, so it sees the text just written by
            // SetSecondaryStatusLabel when that ran directly on this thread.
            if (labelSecondaryStatus.Text == "Please wait..."){
              progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
              HasErasedExternalFlash = true;
            } else {
              progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Blocks;

              // The step 5 label only replaces this exact step 4 text, and only after the erase
              // status has been seen. Changing either string in DoFormWork or here breaks the
              // switch.
              if (HasErasedExternalFlash && labelPrimaryStatus.Text == "Step 4 of 5: Clearing calibration") {
                //move to the upload message after the delay
                SetPrimaryStatusLabel("Step 5 of 5: Uploading calibration");
              }
            }
          }

          // Checked separately so the percentage still updates when status or task is null.
          if (e.percentComplete != progressBar1.Value) {
            progressBar1.Value = e.percentComplete;
            needsRefresh = true;
          }

          if (needsRefresh) Application.DoEvents();
        }


        /// <summary>
        /// Set the text and its position for the label which is purely for displaying top-level progress.
        /// </summary>
        /// <param name="text">The text to display</param>
        protected void SetPrimaryStatusLabel(string text)
        {
            // AutoSize labels resize when Text changes, so the new width is used for centering.
            // With Width 640 and a 424-pixel label, X = (640 - 424) / 2 = 108; Y is unchanged.
            labelPrimaryStatus.Text = text;
            labelPrimaryStatus.Location = new Point((Width - labelPrimaryStatus.Width) / 2, labelPrimaryStatus.Location.Y);
            // Forces an immediate repaint, because the UI thread may not reach the message loop
            // again until a long step ends.
            Refresh();
        }


        /// <summary>
        /// Set the text and its position for the label which is purely for displaying lower level progress.
        /// </summary>
        /// <param name="text">The text to display</param>
        protected void SetSecondaryStatusLabel(string text)
        {
            // When called from a worker thread the update is only queued, so the label changes
            // after the caller has moved on.
            if (InvokeRequired) {
                BeginInvoke((MethodInvoker)delegate { SetSecondaryStatusLabel(text); });
                return;
            }
            labelSecondaryStatus.Text = text;
            labelSecondaryStatus.Location = new Point((Width - labelSecondaryStatus.Width) / 2, labelSecondaryStatus.Location.Y);
            Refresh();
        }


        /// <summary>
        /// Uploads the firmware or the calibration held in the stream to the device.
        /// </summary>
        /// <param name="ms">The downloaded file contents.</param>
        /// <param name="IsFirmware">True for firmware, false for calibration.</param>
        private void workerUploadFirmwareCalibration_DoWork(ref MemoryStream ms, bool IsFirmware)
        {
            // Runs synchronously on the caller's thread, which is the UI thread when DoFormWork
            // calls it. Any failure is logged and rethrown with the original as InnerException, so
            // DoFormWork stops before later steps.
            DeviceConnector connector = DeviceConnector.Instance();

            // handle the case differently if an encrypted S19 file since we don't know the version number and there's already packet for sending it
            if (connector.communicator.IsFileFormatEncryptedS19) {
                // Taken for both calls whenever the communicator reports an encrypted S19 format,
                // whatever IsFirmware says.
                connector.communicator.SendEncryptedS19File(ref ms);
            } else  if (IsFirmware) {
                try {
                    // Firmware and calibration differ only in the numeric argument (0x6000u or 0u)
                    // and the flash area passed.
                    if (!connector.communicator.SendEncryptedBinFile(ref ms, 0x6000u, (byte)MiniAppCommands.FlashArea.Firmware)) {
                        // This exception is caught just below and wrapped again, so the final
                        // message reads "Unable to update firmware: Unable to update firmware".
                        throw new Exception("Unable to update firmware");
                    }
                } catch (Exception ex) {
                    // log the exception
                    connector.Log("Unable to update firmware - " + ex.Message);

                    // re-raise the exception so that it stops the download
                    throw new Exception("Unable to update firmware: " + ex.Message, ex);
                }
            } else {
                try {
                    if (!connector.communicator.SendEncryptedBinFile(ref ms, 0u, (byte)MiniAppCommands.FlashArea.Calibration)) {
                        throw new Exception("Unable to update calibration");
                    }
                } catch (Exception ex) {
                    // log the exception
                    connector.Log("Unable to update calibration - " + ex.Message);

                    // re-raise the exception so that it stops the download
                    throw new Exception("Unable to update calibration: " + ex.Message, ex);
                }
            }
        }


        /// <summary>
        /// Sets placeholder text before the first timer tick; DoFormWork replaces both labels when
        /// it starts.
        /// </summary>
        private void DoUpdateForm_Load(object sender, System.EventArgs e)
        {
            SetPrimaryStatusLabel("Step 1 of 4: Downloading firmware from the Internet");
            SetSecondaryStatusLabel("Downloading Firmware...");
        }


        private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            Close();
        }


        /// <summary>
        /// Configures the shared download component and runs it synchronously into ms, with hash
        /// verification on and "Data" as the save folder, relative to the current directory. The
        /// result only reflects cancellation: it is true unless CancelAsync set CancellationPending
        /// during or before the run.
        /// </summary>
        private bool Download(string filename, long offset, ref MemoryStream ms)
        {
            fileTransferDownload1.AutoSetChunkSize = true;
            fileTransferDownload1.RemoteFileName = filename;
            fileTransferDownload1.LocalSaveFolder = @"Data";
            fileTransferDownload1.IncludeHashVerification = true;

            fileTransferDownload1.RunWorkerSync(ref ms);
            return !fileTransferDownload1.CancellationPending;
        }


        private void fileTransfer_ChunkSizeChanged(object sender, EventArgs e)
        {
        }
        private delegate void fileTransfer_ChunkSizeChangedDelegate(object sender, EventArgs e);


        private void fileTransferDownload1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }


        private void fileTransfer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }


        private void fileTransferUpload1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }


        /// <summary>
        /// Runs the whole update on the UI thread. Each phase resets the connector's progress, sets
        /// the step labels, and either pumps messages itself or relies on the progress handlers'
        /// DoEvents. A false download result ends the sequence quietly. Device exceptions propagate
        /// out through timer1_Tick.
        /// </summary>
        private void DoFormWork()
        {
          DeviceConnector connector = DeviceConnector.Instance();

          try
          {
            // handle the case where we've changed sku...
            if (connector.communicator.HasSkuChanged()) {
                // The step labels are set to fixed text here; the switch from step 4 to step 5 in
                // the progress handler compares against one of these strings.
                SetPrimaryStatusLabel("Preparing for upgrade");
                SetSecondaryStatusLabel("Cleaning up files...");
                Refresh();

                // A marquee shows activity while the preparation thread gives no percentage.
                progressBar2.Style = System.Windows.Forms.ProgressBarStyle.Marquee;

                // create the prepare-for-upgrade worker thread
                Thread thread = new Thread(delegate() {
                    connector.communicator.PrepareForSkuChange();
                });

                thread.Name = "Prepare For Upgrade Thread";
                thread.IsBackground = true;
                thread.Start();
                // Pump the message loop while the worker thread runs, so the form keeps repainting
                // and stays responsive. Join only runs once the thread has stopped, so it returns
                // at once. IsAlive, since a stopped background thread's state keeps its Background
                // flag.
                while (thread.IsAlive)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                thread.Join();
                
                // Called between every phase so the next one starts from a reset display.
                connector.ResetProgressBar();
            }
            // end prepare for upgrade step

            buttonCancel.Visible = true;
            // Cancel is visible only while downloads run. It is hidden before anything is written
            // to the device, and the finally block hides it on every exit.
            SetPrimaryStatusLabel("Step 1 of 5: Downloading firmware from the Internet");
            SetSecondaryStatusLabel("Downloading Firmware...");
            Refresh();
            
            // The firmware is held in memory until the calibration has also downloaded, so nothing
            // is sent unless both downloads succeed.
            MemoryStream msFirmware = new MemoryStream();
            // The UI thread waits for the firmware download while handling its messages. Its progress reaches
            // progressBar1 through fileTransferDownload1_ProgressChanged.
            if (Download(connector.FirmwareIDTargetPath, 0, ref msFirmware))
            {
                connector.ResetProgressBar();
                SetPrimaryStatusLabel("Step 2 of 5: Downloading calibration from the Internet");
                SetSecondaryStatusLabel("Downloading Calibration...");
                Refresh();
                MemoryStream msCalibration = new MemoryStream();

                // The closure captures CalDownloaded and msCalibration and writes them on
                // cal_thread. They are read only after the IsAlive loop and Join, so the thread
                // has finished writing them.
                progressBar2.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
                bool CalDownloaded = false;
                Thread cal_thread = new Thread(delegate() {
                    CalDownloaded = Download(connector.CalibrationIDTargetPath, 0, ref msCalibration);
                });
                cal_thread.Name = "Calibration Download Thread";
                cal_thread.IsBackground = true;
                cal_thread.Start();
                while (cal_thread.IsAlive)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                cal_thread.Join();

                progressBar2.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                // False only when the download was cancelled. The method then skips to finally
                // without touching the device.
                if (CalDownloaded)
                { 
                    connector.ResetProgressBar();
                    // CancelAsync targets only the download component, so hiding the button here
                    // keeps a click from reporting a cancel that could not stop the device
                    // transfer.
                    buttonCancel.Visible = false;

                    SetPrimaryStatusLabel("Step 3 of 5: Preparing and transferring firmware");

                    // Firmware goes before calibration. The step 4 label must be set before the
                    // calibration send, because the progress handler looks for that exact text to
                    // move to step 5.
                    workerUploadFirmwareCalibration_DoWork(ref msFirmware, true);
                    connector.ResetProgressBar();
                    SetPrimaryStatusLabel("Step 4 of 5: Clearing calibration");
                    Refresh();

                    workerUploadFirmwareCalibration_DoWork(ref msCalibration, false);

                    connector.Log("Firmware and Calibration");

                    // first check and restore settings if the "MakeStockWriterSet" EAS config has been set
                    if (connector.communicator.IsMakeStockWriterSet()) {
                        if (connector.communicator.RestoreSettings())
                        {
                            connector.Log("Settings restored");  // keep this message -- it's actually important now!
                        } else {
                            connector.Log("Tried to restore settings, but failed.  This is usually caused by blank settings.");
                        }
                        //now set the ProgrammingInterrupted Flag
                        if (connector.communicator.SetProgrammingInterruptedFlag()) {
                            connector.Log("Set ProgrammingInterruptedFlag");  // keep this message -- it's actually important now!
                        } else {
                            connector.Log("Tried to set the WriteStock flag, but failed.  This is usually caused by blank settings.");
                        }
                        connector.communicator.ClearMakeStockWriter();
                    }

                    //handle the reset necessary flag...
                    if (connector.communicator.IsResetNecessary)
                    {
                        bool resetResult = false;
                        // The overlay stays up only for the ResetDevice call; any exception counts
                        // as a failed reset.
                        using (DisplayMessageOverlayForm f = new DisplayMessageOverlayForm())
                        {
                            f.Show(this);
                            Application.DoEvents();

                            #region Try to Reset Remote Device If Applicable

                            try {
                                resetResult = connector.communicator.ResetDevice(60000);
                            } catch {
                                resetResult = false;    // do nothing, it's okay if the typical reset fails...
                            }

                            #endregion Try to Reset Remote Device If Applicable
                        }

                        // allow user to attempt recovery if reset failed or the device requires user intervention at this point
                        for (int recoveryAttempts = 0; recoveryAttempts < 2; recoveryAttempts++) {   // allow 2 tries
                            // At most two passes. A pass runs when the last reset or reconnect
                            // failed, or when the communicator reports that an unplug is needed.
                            // After a failure WaitForDeviceReconnect gets null; otherwise it gets
                            // 60000. For example, reset fails → pass 0 waits with null → success
                            // with no unplug needed → pass 1 is skipped. The code continues after
                            // two passes whatever the result.
                            if (resetResult == false || connector.communicator.IsUnplugResetNecessary) {

                                using (DisplayUnplugReplugMessageForm f = new DisplayUnplugReplugMessageForm())
                                {
                                    // The attempt number is set only on the retry, so the second
                                    // form receives 1.
                                    if (recoveryAttempts > 0) {
                                        f.SetAttempt(recoveryAttempts);
                                    }
                                    
                                    f.Show(this);
                                    Application.DoEvents();

                                    // play the system sounds to help notify user that they should take an action:
                                    System.Media.SystemSounds.Beep.Play();

                                    #region Wait For Device to Appear In Safe Mode
                                    
                                    try {
                                        resetResult = connector.communicator.WaitForDeviceReconnect(resetResult == false ? (int?)null : 60000);
                                    } catch {
                                        resetResult = false;    // do nothing, it's okay if the typical reset fails...
                                    }
                                    
                                    #endregion Wait For Device to Appear In Safe Mode
                                }
                            }
                        }
                    }

                    // Reached only after both sends succeed, whatever the reset outcome. "\r\n"
                    // pairs give Windows line breaks.
                    ResultString = string.Format("Firmware Description:\r\n\r\n{0}\r\n\r\nCalibration Description:\r\n\r\n{1}",
                        connector.communicator.GetFirmwareDescription(connector.FirmwareIDTarget),
                        connector.communicator.GetCalibrationDescription(connector.CalibrationIDTarget));

                    connector.SetUpdateComplete();
                    SetSecondaryStatusLabel("Finalizing...");
                    Application.DoEvents();

                    // Blocks the UI thread for five seconds after "Finalizing..." has been
                    // painted, then closes the form.
                    Thread.Sleep(5000);
                    Close();
                }
            }
          }
          catch(ProteusCommand.ProteusCmdException e)
          {
            // The device-busy command error is turned into a user message. Other
            // ProteusCmdException values are passed on as they are.
            if (e.Category == ProteusCommand.ProteusCmdErrorCategory.COMMAND &&
                e.Error == ProteusCommand.ProteusCmdError.USB_NOT_AVAILABLE)
            {
              // The original exception is kept as InnerException.
              throw new System.ApplicationException("The device may be in demo mode and/or still connected to the vehicle."+
              "  If connected to the vehicle, please disconnect the device from the vehicle and the computer then reconnect"+
              " the device to the computer and reopen Fusion.  If in demo mode, please disconnect and reconnect the device"+
              " making sure to avoid pressing a button or touching the screen then reopen Fusion.", e);
            }
            // A bare rethrow keeps the original stack trace for every other command error.
            throw;
          }
          finally
          {
            // Runs on success, early return and exception alike.
            buttonCancel.Visible = false;
          }
        }


        /// <summary>
        /// Do the form work once the form has been loaded.
        /// </summary>
        /// <param name="sender">Instance of the caller.</param>
        /// <param name="e">Event arguments.</param>
        private void timer1_Tick(object sender, System.EventArgs e)
        {
            if (DesignMode) { return; }

            // Disabled before the work starts, because DoFormWork pumps messages with DoEvents and
            // a still-enabled timer would tick and start the sequence again.
            timer1.Enabled = false;

            DoFormWork();
        }


        /// <summary>
        /// Reached while DoFormWork is pumping messages during a download. DoEvents paints the
        /// cancel text before the component is told to stop, and Download then returns false.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            SetSecondaryStatusLabel("Canceling Download...");
            Application.DoEvents();
            fileTransferDownload1.CancelAsync();
            ResultString = "Update Canceled by you.";
            DeviceConnector connector = DeviceConnector.Instance();
            connector.SetUpdateCancelled();
            Close();
        }

 
        #endregion Member Functions
        #region Container Functions

        /// <summary>
        /// Controls are disposed by the base form; this only releases the components container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if( disposing && (components != null) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Builds the fixed-size dialog with no control box, so it can only be closed by code paths
        /// in this class. Cancel starts hidden, and both transfer components share one chunk-size
        /// handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DoUpdateForm));
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.workerFileHash = new System.ComponentModel.BackgroundWorker();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.labelSecondaryStatus = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelPrimaryStatus = new System.Windows.Forms.Label();
            this.fileTransferDownload1 = new EdgeDeviceLibrary.FileTransferDownload();
            this.fileTransferUpload1 = new EdgeDeviceLibrary.FileTransferUpload();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.progressBar2 = new System.Windows.Forms.ToolStripProgressBar();
            this.labelWriteFile = new System.Windows.Forms.ToolStripStatusLabel();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // folderBrowserDialog1
            // 
            this.folderBrowserDialog1.Description = "Select Save Folder";
            // 
            // labelSecondaryStatus
            // 
            this.labelSecondaryStatus.AutoSize = true;
            this.labelSecondaryStatus.BackColor = System.Drawing.Color.Transparent;
            this.labelSecondaryStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelSecondaryStatus.ForeColor = System.Drawing.Color.Black;
            this.labelSecondaryStatus.Location = new System.Drawing.Point(95, 215);
            this.labelSecondaryStatus.Name = "labelSecondaryStatus";
            this.labelSecondaryStatus.Size = new System.Drawing.Size(448, 22);
            this.labelSecondaryStatus.TabIndex = 17;
            this.labelSecondaryStatus.Text = "This is the secondary description of what is happening.";
            this.labelSecondaryStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.Transparent;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.Black;
            this.label1.Location = new System.Drawing.Point(171, 349);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(292, 20);
            this.label1.TabIndex = 18;
            this.label1.Text = "Warning: Do not disconnect your device.";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(151, 176);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(341, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 19;
            // 
            // labelPrimaryStatus
            // 
            this.labelPrimaryStatus.AutoSize = true;
            this.labelPrimaryStatus.BackColor = System.Drawing.Color.Transparent;
            this.labelPrimaryStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPrimaryStatus.ForeColor = System.Drawing.Color.Black;
            this.labelPrimaryStatus.Location = new System.Drawing.Point(106, 142);
            this.labelPrimaryStatus.Name = "labelPrimaryStatus";
            this.labelPrimaryStatus.Size = new System.Drawing.Size(424, 22);
            this.labelPrimaryStatus.TabIndex = 20;
            this.labelPrimaryStatus.Text = "This is the primary description of what is happening.";
            this.labelPrimaryStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // fileTransferDownload1
            // 
            this.fileTransferDownload1.WorkerReportsProgress = true;
            this.fileTransferDownload1.WorkerSupportsCancellation = true;
            this.fileTransferDownload1.ChunkSizeChanged += new System.EventHandler(this.fileTransfer_ChunkSizeChanged);
            // 
            // fileTransferUpload1
            // 
            this.fileTransferUpload1.RemoteFileName = null;
            this.fileTransferUpload1.WorkerReportsProgress = true;
            this.fileTransferUpload1.WorkerSupportsCancellation = true;
            this.fileTransferUpload1.ChunkSizeChanged += new System.EventHandler(this.fileTransfer_ChunkSizeChanged);
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // statusStrip1
            // 
            this.statusStrip1.BackColor = System.Drawing.Color.Transparent;
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.progressBar2,
            this.labelWriteFile});
            this.statusStrip1.Location = new System.Drawing.Point(0, 434);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(634, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 21;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // progressBar2
            // 
            this.progressBar2.ForeColor = System.Drawing.Color.White;
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Size = new System.Drawing.Size(101, 16);
            // 
            // labelWriteFile
            // 
            this.labelWriteFile.ForeColor = System.Drawing.Color.Black;
            this.labelWriteFile.Name = "labelWriteFile";
            this.labelWriteFile.Size = new System.Drawing.Size(0, 17);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(282, 323);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 22;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Visible = false;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // DoUpdateForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(634, 456);
            this.ControlBox = false;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.labelPrimaryStatus);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelSecondaryStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(640, 480);
            this.Name = "DoUpdateForm";
            this.ShowIcon = true;
            this.ShowInTaskbar = false;
            this.Load += new System.EventHandler(this.DoUpdateForm_Load);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion Container Functions
    }
}
