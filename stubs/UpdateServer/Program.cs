// Stand-in for the update/data server that PrivoVik's channels call: a WCF ServiceHost over
// BasicHttpBinding on 127.0.0.1 serving IUpdate, IDataService and IHandshaking from PrivoVik's own
// contracts, working on a data folder (see UpdateService).
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using PrivoVik;

namespace UpdateServer
{
	public static class Program
	{
		/// <summary>
		/// Arguments: [port] [data folder]; by default 8731 and the UpdateServerData folder beside
		/// the program. Runs until it is killed.
		/// </summary>
		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 8731;
			string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServerData");

			var host = new ServiceHost(new UpdateService(Path.GetFullPath(data)), new Uri("http://127.0.0.1:" + port + "/"));
			host.AddServiceEndpoint(typeof(IUpdate), new BasicHttpBinding(), "Update");
			host.AddServiceEndpoint(typeof(IDataService), new BasicHttpBinding("BasicHttpBinding_IDataService"), "Data");
			host.AddServiceEndpoint(typeof(IHandshaking), new BasicHttpBinding(), "Handshaking");
			host.Open();

			// The test fixture waits for this line before it calls.
			Console.WriteLine("UpdateServer listening on {0}, data in {1}", host.BaseAddresses[0], Path.GetFullPath(data));
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
