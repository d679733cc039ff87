// Part of the update server stand-in (see Program.cs): the work of IUpdate, IDataService and
// IHandshaking on the server's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.ServiceModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik;
using PrivoVik.Exceptions;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace UpdateServer
{
	/// <summary>
	/// The data folder holds catalog.json (what each part number should run), files/ (firmware,
	/// calibration and submitted files), state.json (what the server has recorded since) and
	/// log.txt (the Log lines). Tokens last as long as the server runs.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
	public class UpdateService : IUpdate, IDataService, IHandshaking
	{
		private static readonly string[] Ciphers = { "AES256", "AES128" };
		private readonly string Data;
		private readonly Catalog Catalog;
		private readonly State State;
		private readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

		public UpdateService(string data)
		{
			Data = data;
			Catalog = JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(In("catalog.json")));
			State = File.Exists(In("state.json")) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(In("state.json"))) : new State();
			Directory.CreateDirectory(In("files"));
		}

		/// <summary>
		/// The CRC-32 (IEEE) of the bytes, as DataServiceFileBase.Checksum carries it.
		/// </summary>
		public static int Checksum(byte[] data)
		{
			return unchecked((int)Crc32.HashToUInt32(data));
		}

		#region IHandshaking
		public string NewToken(string platform)
		{
			string token = Guid.NewGuid().ToString("N");
			Tokens[token] = platform;
			return token;
		}

		/// <summary>
		/// input: the ciphers that the client offers, comma-separated, best first; context: its
		/// token. Answers the first offer that this server supports.
		/// </summary>
		public string Negotiate(string input, string context)
		{
			CheckToken(context);
			string chosen = (input ?? "").Split(',').Select(c => c.Trim()).FirstOrDefault(c => Ciphers.Contains(c));
			if (chosen == null)
				throw Fault("None of the offered ciphers (" + input + ") is supported", "Negotiation failed");
			return chosen;
		}
		#endregion

		#region IUpdate
		/// <summary>
		/// jsonQuery: {"Serial", "FirmwareVersion", "CalibrationVersion", "PartNumber"}. A device is
		/// current when it reports the catalog's versions for its part number, or when its serial
		/// had these targets installed with a successful receipt. Otherwise Items are the firmware
		/// target then the calibration target, each a NamedUpdateItem (Identifier: the ID, Metadata:
		/// the file name to retrieve), and InstallationId is what InstallationReceipt takes.
		/// </summary>
		public Installation CheckForUpdates(string token, string jsonQuery)
		{
			CheckToken(token);
			var query = Parse(jsonQuery);
			string serial = (string)query["Serial"], part = (string)query["PartNumber"];
			Targets targets, installed;
			if (serial == null || part == null || !Catalog.Parts.TryGetValue(part, out targets))
				throw Fault("No update is known for part number " + part + " (serial " + serial + ")", "Unknown device");

			var installation = new Installation { Package = part, Metadata = serial, Items = new List<UpdateItem>() };
			bool current = (string)query["FirmwareVersion"] == Catalog.Firmware[targets.Firmware].Version
				&& (string)query["CalibrationVersion"] == Catalog.Calibration[targets.Calibration].Version
				|| State.Devices.TryGetValue(serial, out installed)
				&& installed.Firmware == targets.Firmware && installed.Calibration == targets.Calibration;
			if (current)
				return installation;

			installation.InstallationId = Guid.NewGuid().ToString("N");
			installation.Items.Add(new NamedUpdateItem { Identifier = targets.Firmware.ToString(), Metadata = Catalog.Firmware[targets.Firmware].File });
			installation.Items.Add(new NamedUpdateItem { Identifier = targets.Calibration.ToString(), Metadata = Catalog.Calibration[targets.Calibration].File });
			State.Installations[installation.InstallationId] = new InstallationRecord
			{
				Serial = serial, Firmware = targets.Firmware, Calibration = targets.Calibration, Outcome = "Pending"
			};
			Save();
			return installation;
		}

		/// <summary>
		/// Records the outcome ("Success" or "Failure") and metadata of an installation that
		/// CheckForUpdates offered; on success its device is current from then on. Answers
		/// {"Result": outcome}.
		/// </summary>
		public string InstallationReceipt(string installationId, bool isSuccess, string metadata, string token)
		{
			CheckToken(token);
			InstallationRecord record;
			if (installationId == null || !State.Installations.TryGetValue(installationId, out record))
				throw Fault("No installation " + installationId + " was offered", "Unknown installation");
			record.Outcome = isSuccess ? "Success" : "Failure";
			record.Metadata = metadata;
			if (isSuccess)
				State.Devices[record.Serial] = new Targets { Firmware = record.Firmware, Calibration = record.Calibration };
			Save();
			return Result(record.Outcome);
		}

		public void Log(string jsonQuery)
		{
			File.AppendAllText(In("log.txt"), DateTime.Now.ToString("s") + " " + jsonQuery + Environment.NewLine);
		}
		#endregion

		#region IDataService
		public DataReceipt SubmitAsync(StreamedFile request)
		{
			var data = new MemoryStream();
			request.Stream.CopyTo(data);
			return Store(request, data.ToArray());
		}

		public DataReceipt Submit(ImmediateFile request)
		{
			return Store(request, request.FileData);
		}

		public RetrieveResult Retrieve(FileRequest request)
		{
			return new RetrieveResult { Data = File.ReadAllBytes(Stored(request)) };
		}

		public StreamedFile RetrieveAsync(FileRequest request)
		{
			byte[] data = File.ReadAllBytes(Stored(request));
			return new StreamedFile { Filename = request.Filename, Length = data.Length, Checksum = Checksum(data), Stream = new MemoryStream(data) };
		}

		/// <summary>
		/// Keeps any JSON object and answers {"Result": its number}, which Query takes back.
		/// </summary>
		public string SubmitGeneric(string request)
		{
			Parse(request);
			State.Generic.Add(request);
			Save();
			return Result(State.Generic.Count.ToString());
		}

		/// <summary>
		/// json: {"Serial": "...", "Products": ["...", ...]}; the products are associated with the
		/// device from then on.
		/// </summary>
		public void MakeAssociations(string json)
		{
			var request = Parse(json);
			string serial = (string)request["Serial"];
			var products = request["Products"] as JArray;
			if (serial == null || products == null)
				throw Fault("An association needs a Serial and Products: " + json, "Bad association");
			List<string> list;
			if (!State.Associations.TryGetValue(serial, out list))
				State.Associations[serial] = list = new List<string>();
			list.AddRange(products.Values<string>().Except(list).ToList());
			Save();
		}

		/// <summary>
		/// Billing: nothing here takes a payment, so every purchase is answered unpaid.
		/// </summary>
		public void SetupPurchase(StoreRequestPackage pack)
		{
			var unpaid = new PurchaseProductException("The purchase of " + pack.ProductId + " for serial " + pack.Serial + " is unpaid", pack.Serial, pack.ProductId);
			throw UpdateFault.Throw(unpaid, "Purchase unpaid", false);
		}

		/// <summary>
		/// {"Firmware": ID} or {"Calibration": ID}: {"Result": its description}; {"Associations":
		/// serial}: {"Results": [its products]}; {"Generic": number}: {"Result": that submission}.
		/// </summary>
		public string Query(string token, string jsonQuery)
		{
			CheckToken(token);
			var asked = Parse(jsonQuery).Properties().FirstOrDefault() ?? new JProperty("", "");
			string value = (string)asked.Value;
			int id;
			Target target;
			List<string> products;
			switch (asked.Name)
			{
				case "Firmware":
				case "Calibration":
					if (int.TryParse(value, out id) && (asked.Name == "Firmware" ? Catalog.Firmware : Catalog.Calibration).TryGetValue(id, out target))
						return Result(target.Description);
					break;
				case "Associations":
					return JsonConvert.SerializeObject(new { Results = State.Associations.TryGetValue(value, out products) ? products : new List<string>() });
				case "Generic":
					if (int.TryParse(value, out id) && id >= 1 && id <= State.Generic.Count)
						return Result(State.Generic[id - 1]);
					break;
			}
			throw Fault("Nothing answers the query " + jsonQuery, "Unknown query");
		}
		#endregion

		#region Private Methods
		private DataReceipt Store(DataServiceFileBase file, byte[] data)
		{
			CheckToken(file.Token);
			var receipt = new DataReceipt();
			if (string.IsNullOrEmpty(file.Filename) || Path.GetFileName(file.Filename) != file.Filename)
				receipt.ResultCode = (int)DataResultCode.InvalidPath;
			else if (data == null)
				receipt.ResultCode = (int)DataResultCode.MissingParameter;
			else if (data.Length != file.Length || Checksum(data) != file.Checksum)
				receipt.ResultCode = (int)DataResultCode.ProcessingError;
			else
			{
				File.WriteAllBytes(In("files", file.Filename), data);
				receipt.ReceiptCode = ++State.Receipts;
				Save();
			}
			return receipt;
		}

		private string Stored(FileRequest request)
		{
			CheckToken(request.Token);
			string path = In("files", Path.GetFileName(request.Filename ?? ""));
			if (!File.Exists(path))
				throw Fault("No file named " + request.Filename + " is stored", "File not found");
			return path;
		}

		private void CheckToken(string token)
		{
			if (token == null || !Tokens.ContainsKey(token))
				throw Fault("The token " + token + " was not issued by this server", "Token refused");
		}

		private static JObject Parse(string json)
		{
			try
			{
				return JObject.Parse(json);
			}
			catch (Exception e)
			{
				throw UpdateFault.Throw(e, "Not a JSON object: " + json);
			}
		}

		private static string Result(string text)
		{
			return JsonConvert.SerializeObject(new { Result = text });
		}

		private static FaultException<UpdateFault> Fault(string message, string reason)
		{
			return UpdateFault.Throw(new InvalidOperationException(message), reason, false);
		}

		private void Save()
		{
			File.WriteAllText(In("state.json"), JsonConvert.SerializeObject(State, Formatting.Indented));
		}

		private string In(params string[] names)
		{
			return Path.Combine(new[] { Data }.Concat(names).ToArray());
		}
		#endregion
	}

	/// <summary>
	/// catalog.json: Parts maps a part number to its firmware and calibration IDs; Firmware and
	/// Calibration map an ID to its version, file (in files/) and description.
	/// </summary>
	public class Catalog
	{
		public Dictionary<string, Targets> Parts;
		public Dictionary<int, Target> Firmware, Calibration;
	}

	public class Target
	{
		public string Version, File, Description;
	}

	public class Targets
	{
		public int Firmware, Calibration;
	}

	public class InstallationRecord : Targets
	{
		public string Serial, Outcome, Metadata;
	}

	/// <summary>
	/// state.json: the targets installed per serial, the installations offered, the products
	/// associated per serial, the generic submissions and the count of stored files.
	/// </summary>
	public class State
	{
		public Dictionary<string, Targets> Devices = new Dictionary<string, Targets>();
		public Dictionary<string, InstallationRecord> Installations = new Dictionary<string, InstallationRecord>();
		public Dictionary<string, List<string>> Associations = new Dictionary<string, List<string>>();
		public List<string> Generic = new List<string>();
		public int Receipts;
	}
}
