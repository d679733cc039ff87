using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using Common.Interfaces;
using NonWindowsCommon;

namespace Tests.PrivoVik
{
    /// <summary>
    /// Starts the update server stand-in (UpdateServer.exe under mono, on the client config's port)
    /// on a copy of its data folder in a temp dir, and kills it on Dispose.
    /// </summary>
    public class UpdateServerFixture : IDisposable
    {
        public const int Port = 8731;
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public string DataFolder { get; private set; }
        readonly Process Server;

        public UpdateServerFixture() : this(null)
        {
        }

        /// <summary>
        /// prepare may change the copied data folder before the server starts.
        /// </summary>
        protected UpdateServerFixture(Action<string> prepare)
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "updateserver-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(Bin, "UpdateServerData");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = DataFolder + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            if (prepare != null)
                prepare(DataFolder);

            Server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Bin, "UpdateServer.exe"), Port, DataFolder))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server writes its first line once it listens.
            var started = Server.StandardOutput.ReadLineAsync();
            if (!started.Wait(60000) || started.Result == null)
            {
                Dispose();
                throw new InvalidOperationException("The update server did not start");
            }
        }

        /// <summary>
        /// The channels composed as a program composes them: PrivoVik.dll from the program's folder
        /// and the program's log.
        /// </summary>
        public static CompositionContainer Compose(ILog log)
        {
            var container = new CompositionContainer(new SelectiveDirectoryCatalogBuilder(Bin, "PrivoVik.dll", new string[0]).BuildCatalog());
            var batch = new CompositionBatch();
            batch.AddPart(new ManualMefExport(typeof(ILog), CreationPolicy.Shared, log));
            container.Compose(batch);
            return container;
        }

        public void Dispose()
        {
            if (!Server.HasExited)
                Server.Kill();
            Server.WaitForExit();
            Server.Dispose();
            Directory.Delete(DataFolder, true);
        }
    }
}
