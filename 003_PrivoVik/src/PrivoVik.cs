using System;
using System.ServiceModel;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace PrivoVik
{
	public static class DeviceFamilies
	{
		public const string F4 = "F4";
		public const string F5 = "F5";
		public const string PHOENIX = "Phoenix";
		public const string LORSATIX = "Lorsatix";
	}

	/// <summary>
	/// Service contract class presented as the Device update service
	/// </summary>
	[ServiceContract]
	public interface IUpdate
	{
		[OperationContract, FaultContract( typeof( UpdateFault ) )]
		Installation CheckForUpdates(string token, string jsonQuery);

		[OperationContract, FaultContract(typeof(UpdateFault))]
		string InstallationReceipt(string installationId, bool isSuccess, string metadata, string token );

		[OperationContract, FaultContract(typeof(UpdateFault))]
		void Log(string jsonQuery);
	}

	/// <summary>
	/// Data Service interface
	/// </summary>
	[ServiceContract]
	public interface IDataService
	{
		/// <summary>
		/// Drop a file into the remote update queue
		/// </summary>
		[OperationContract, FaultContract(typeof(UpdateFault))]
		DataReceipt SubmitAsync(StreamedFile request);

		/// <summary>
		/// The wire name is "xyz", so the server contract must use the same name; the method name
		/// is not sent.
		/// </summary>
		[OperationContract( Name="xyz" ), FaultContract(typeof(UpdateFault))]
		StreamedFile RetrieveAsync(FileRequest request);

		[OperationContract, FaultContract(typeof(UpdateFault))]
		DataReceipt Submit(ImmediateFile request);

		[OperationContract, FaultContract(typeof(UpdateFault))]
		string SubmitGeneric(string request);

		[OperationContract, FaultContract(typeof(UpdateFault))]
		RetrieveResult Retrieve(FileRequest request);

		[OperationContract, FaultContract(typeof(UpdateFault))]
		void MakeAssociations(string json);

		[OperationContract, FaultContract(typeof(UpdateFault))]
		void SetupPurchase(StoreRequestPackage pack);

		[OperationContract, FaultContract(typeof(UpdateFault))]
		string Query(string token, string jsonQuery);
	}

	/// <summary>
	/// Service contract responsible for handling negotiations between client and server
	/// </summary>
	[ServiceContract]
	public interface IHandshaking
	{
		[OperationContract, FaultContract(typeof(UpdateFault))]
		string NewToken( string platform );

		[OperationContract, FaultContract( typeof( UpdateFault ) )]
		string Negotiate(string input, string context);
	}

	/// <summary>
	/// Describes how the client/server should be wired
	/// </summary>
	public interface IWcfClientBinding
	{
		string BindingId { get; set; }
	}

	/// <summary>
	/// The lazily built channels of the channel classes.
	/// </summary>
	internal static class ClientChannels
	{
		/// <summary>
		/// The client, or a new one from create when it is faulted: a faulted channel takes no
		/// more calls, so it and its factory are aborted.
		/// </summary>
		public static Lazy<T> Usable<T>(Lazy<T> client, ChannelFactory<T> factory, Func<T> create)
		{
			if (!client.IsValueCreated || ((ICommunicationObject)client.Value).State != CommunicationState.Faulted)
				return client;
			((ICommunicationObject)client.Value).Abort();
			factory.Abort();
			return new Lazy<T>(create);
		}
	}

	public static class LoggingDiagnosticCategories
	{
		public const string PACKAGE_CONTENT = "PrivoVik.PackageContent";
	}
}
