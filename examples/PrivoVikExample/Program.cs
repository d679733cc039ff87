/*
 * Composes the PrivoVik services through MEF and asks the update server about one device. Main
 * takes a token and a negotiated cipher, then sends the device's versions as a JSON query. It
 * describes each target the server returns, can record the installation, and can round-trip a
 * file. Every later call reuses the token, so NewToken must come first. A server fault gives exit
 * code 1; other exceptions are not caught here.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.ServiceModel;
using Common;
using Common.Interfaces;
using Newtonsoft.Json;
using NonWindowsCommon;
using PrivoVik;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace PrivoVikExample
{
	/// <summary>
	/// Composes PrivoVik's channels as a program does and asks the update server (the endpoints in
	/// App.config) about the device given on the command line.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 4)
			{
				Console.WriteLine("usage: PrivoVikExample.exe serial firmwareVersion calibrationVersion partNumber [--installed] [file]");
				return 2;
			}

			// Every DLL beside the executable except System.* and Newtonsoft.* is scanned for
			// exports. The log is added by hand before composing, so parts that import ILog can be
			// satisfied.
			var catalog = new SelectiveDirectoryCatalogBuilder(AppDomain.CurrentDomain.BaseDirectory, "*.dll", new[] { "System.*", "Newtonsoft.*" }).BuildCatalog();
			var container = new CompositionContainer(catalog);
			var batch = new CompositionBatch();
			batch.AddPart(new ManualMefExport(typeof(ILog), CreationPolicy.Shared, new TextLog(Console.Out)));
			container.Compose(batch);
			var handshaking = container.GetExportedValue<IHandshaking>();
			var update = container.GetExportedValue<IUpdate>();
			var data = container.GetExportedValue<IDataService>();

			try
			{
				string token = handshaking.NewToken("PrivoVikExample");
				Console.WriteLine("Token {0}, cipher {1}", token, handshaking.Negotiate("AES256,AES128", token));

				string query = JsonConvert.SerializeObject(new { Serial = args[0], FirmwareVersion = args[1], CalibrationVersion = args[2], PartNumber = args[3] });
				var installation = update.CheckForUpdates(token, query);
				if (installation.Items.Count == 0)
					Console.WriteLine("Device {0} is current", args[0]);
				// The server names the firmware target first, then the calibration target.
				string[] kinds = { "Firmware", "Calibration" };
				for (int i = 0; i < installation.Items.Count; i++)
				{
					var item = (NamedUpdateItem)installation.Items[i];
					// The identifier goes in unquoted as the JSON value, so identifier 7 on the
					// first item gives the query {"Firmware":7}.
					string description = DataChannel.ExtractResult(data.Query(token, "{\"" + kinds[i] + "\":" + item.Identifier + "}"));
					Console.WriteLine("{0} target {1}, file {2}: {3}", kinds[i], item.Identifier, item.Metadata, description);
				}
				if (installation.InstallationId != null && args.Contains("--installed"))
					Console.WriteLine("Installation {0} recorded: {1}", installation.InstallationId,
						DataChannel.ExtractResult(update.InstallationReceipt(installation.InstallationId, true, "PrivoVikExample", token)));

				// Skips the four fixed arguments and takes the first one left that is not the
				// flag, so --installed may come before or after the file name.
				string file = args.Skip(4).FirstOrDefault(a => a != "--installed");
				if (file != null)
					RoundTrip(data, token, file);
				return 0;
			}
			catch (FaultException<UpdateFault> fe)
			{
				Console.WriteLine("{0}: {1}", fe.Reason, fe.Detail.Exception);
				return 1;
			}
		}

		/// <summary>
		/// Submits the file, streamed, and retrieves it again.
		/// </summary>
		private static void RoundTrip(IDataService data, string token, string file)
		{
			byte[] bytes = File.ReadAllBytes(file);
			string name = Path.GetFileName(file);
			// The CRC-32 is reinterpreted as a signed int without overflow checks, so a hash of
			// 0xFFFFFFFF is sent as -1.
			var receipt = data.SubmitAsync(new StreamedFile
			{
				Token = token, Filename = name, Length = bytes.Length,
				Checksum = unchecked((int)Crc32.HashToUInt32(bytes)), Stream = new MemoryStream(bytes)
			});
			Console.WriteLine("Submitted {0}: receipt {1}, {2}", name, receipt.ReceiptCode, (DataResultCode)receipt.ResultCode);

			// The retrieved stream is copied whole and compared byte for byte with the file read
			// earlier; the reported Length and Checksum are only printed.
			using (var back = data.RetrieveAsync(new FileRequest { Token = token, Filename = name }))
			{
				var got = new MemoryStream();
				back.Stream.CopyTo(got);
				Console.WriteLine("Retrieved {0}: {1} bytes, checksum {2:X8}, {3}", name, back.Length, back.Checksum,
					got.ToArray().SequenceEqual(bytes) ? "same content" : "content differs");
			}
		}
	}
}
