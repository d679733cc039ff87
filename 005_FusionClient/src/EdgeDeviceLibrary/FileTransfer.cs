using System;
using System.ComponentModel;
using System.IO;
using System.IO.Hashing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using PrivoVik.Models;

namespace EdgeDeviceLibrary
{
    /// <summary>
    /// A transfer of one file with the update server's data service.
    /// </summary>
    public class FileTransfer : BackgroundWorker
    {
        public event EventHandler ChunkSizeChanged;

        public string RemoteFileName { get; set; }

        /// <summary>
        /// Bytes moved between progress reports and cancellation checks.
        /// </summary>
        protected int ChunkSize { get; private set; }

        public FileTransfer()
        {
            ChunkSize = 16384;
        }

        protected void SetChunkSize(int size)
        {
            if (size == ChunkSize)
                return;
            ChunkSize = size;
            var handler = ChunkSizeChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Downloads RemoteFileName through the data service.
    /// </summary>
    public class FileTransferDownload : FileTransfer
    {
        /// <summary>
        /// Sets the chunk size to a hundredth of the file (at least 1 KB), so progress moves by a
        /// percent at a time.
        /// </summary>
        public bool AutoSetChunkSize { get; set; }

        public bool IncludeHashVerification { get; set; }

        /// <summary>
        /// Folder that keeps a copy of each downloaded file.
        /// </summary>
        public string LocalSaveFolder { get; set; }

        /// <summary>
        /// Downloads the file into ms on a worker thread and waits for it, reporting progress,
        /// until done or CancelAsync; checks the server's checksum when IncludeHashVerification
        /// is set. A window thread keeps handling its messages while it waits, so progress is
        /// drawn and Cancel is acted on.
        /// </summary>
        public void RunWorkerSync(ref MemoryStream ms)
        {
            var target = ms;
            ExceptionDispatchInfo error = null;
            var worker = new Thread(() =>
            {
                try
                {
                    Download(target);
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            worker.Name = "Download Thread";
            worker.IsBackground = true;
            worker.Start();
            while (!worker.Join(50))
            {
                if (Application.MessageLoop)
                    Application.DoEvents();
            }
            if (error != null)
                error.Throw();
        }

        private void Download(MemoryStream ms)
        {
            var connector = DeviceConnector.Instance();
            using (var file = connector.DataService.RetrieveAsync(new FileRequest { Token = connector.Token, Filename = RemoteFileName }))
            {
                if (AutoSetChunkSize)
                    SetChunkSize((int)Math.Max(1024, file.Length / 100));
                var buffer = new byte[ChunkSize];
                long done = 0;
                int read;
                while (!CancellationPending && (read = file.Stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                    done += read;
                    OnProgressChanged(new ProgressChangedEventArgs((int)(100 * done / Math.Max(1, file.Length)), RemoteFileName));
                }
                if (CancellationPending)
                    return;

                byte[] data = ms.ToArray();
                if (IncludeHashVerification && unchecked((int)Crc32.HashToUInt32(data)) != file.Checksum)
                    throw new InvalidDataException("The download of " + RemoteFileName + " is damaged: its checksum does not match the server's");
                Directory.CreateDirectory(LocalSaveFolder);
                File.WriteAllBytes(Path.Combine(LocalSaveFolder, RemoteFileName), data);
                ms.Position = 0;
            }
        }
    }

    /// <summary>
    /// The upload side of a file transfer; the updater sets it up and sends nothing with it.
    /// </summary>
    public class FileTransferUpload : FileTransfer
    {
    }
}
