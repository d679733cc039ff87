/*
 * Wraps a WCF client channel for IDataService, so each operation forwards to the remote service
 * and any failure reaches the caller as a FaultException<UpdateFault>. Every operation reads the
 * Client property. That property builds the channel on first use through the lazy field and
 * CreateClient, and replaces it through ClientChannels.Usable once the channel has faulted. A
 * remote UpdateFault is logged and rethrown with a new reason and without remote stack traces.
 * Other exceptions are logged and wrapped by UpdateFault.Throw. Two static helpers read a string
 * or a string array under a named key of a JSON object.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Common;
using Common.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoVik.Exceptions;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace PrivoVik
{
	/// <summary>
	/// NonShared means each importer gets its own instance, so each holds its own lazily built
	/// channel and factory, closed when the container releases the instance.
	/// </summary>
	[PartCreationPolicy(CreationPolicy.NonShared), Export(typeof(IDataService))]
	public class DataChannel : IDataService, IWcfClientBinding, IDisposable
	{
		#region Member Variables
		/// <summary>
		/// Null until CreateClient first runs; after that it holds the factory of the most recently
		/// built channel.
		/// </summary>
		private ChannelFactory<IDataService> Factory;
		private Lazy<IDataService> _Client;
		#endregion

		#region Properties
		[Import] private ILog Logger { get; set; }
		public string BindingId { get; set; }
		protected IDataService Client
		{
			get
			{
				// A faulted channel is aborted here and swapped for a fresh Lazy, so the call
				// after a fault reaches a new channel; the call that faulted still throws.
				_Client = ClientChannels.Usable(_Client, Factory, CreateClient);
				return _Client.Value;
			}
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Zero-parameter Constructor
		/// </summary>
		[ImportingConstructor]
		public DataChannel()
		{
			// Endpoint configuration name handed to the ChannelFactory; a change takes effect only
			// when a channel is next built.
			BindingId = "BasicHttpBinding_IDataService";
			// Client passes this field straight to Usable, which reads IsValueCreated, so it must
			// not be null.
			_Client = new Lazy<IDataService>(CreateClient);
		}
		#endregion

	    public static string ExtractResult(string jsonResult, string resultKey="Result")
	    {
            // The JSON must be an object, or the cast to the dictionary interface fails. For
            // {"Result":"ok"} the default key gives "ok", and a missing key gives null.
            var result = (IDictionary<string,JToken>)JsonConvert.DeserializeObject(jsonResult);
            if (!result.ContainsKey(resultKey))
            {
                return null;
            }
            return result[resultKey].Value<string>();
	    }

        public static string[] ExtractResults(string jsonResult, string resultKey="Results")
        {
            var result = (IDictionary<string, JToken>)JsonConvert.DeserializeObject(jsonResult);
            if (!result.ContainsKey(resultKey))
            {
                return null;
            }
            // Values<string> converts each child, so {"Results":["a","b"]} gives ["a","b"]; a
            // missing key gives null, not an empty array.
            return result[resultKey].Values<string>().ToArray();
        }

		#region Interface Implementation

		public DataReceipt SubmitAsync(StreamedFile request)
		{
			try
			{
				return Client.SubmitAsync(request);
			}
			catch (FaultException<UpdateFault> fe)
			{
				// The remote fault is caught ahead of the general handler, and an exception thrown
				// from here skips the catch below; Rethrow keeps the remote message but drops its
				// stack traces.
				Logger.ExceptionReport( fe.Detail, "SubmitAsync failed for " + request.Filename + " (" + fe.Message + ")" );
				throw UpdateFault.Rethrow( fe, "Submission failed on remote: " + fe.Reason.ToString() );
			}
			catch (Exception e)
			{
				// Any other failure, such as a transport error, is wrapped by Throw with local
				// stack traces and this reason text.
				Logger.ExceptionReport(e, "SubmitAsync failed for " + request.Filename);
				throw UpdateFault.Throw(e, "Cold submitting file to server failed");
			}
		}

		public StreamedFile RetrieveAsync(FileRequest request)
		{
			try
			{
				return Client.RetrieveAsync( request );
			}
			catch (FaultException<UpdateFault> fe)
			{
				Logger.ExceptionReport( fe.Detail, "RetrieveAsync failed for " + request.Filename + " (" + fe.Message + ")" );
				throw UpdateFault.Rethrow( fe, "Retrieval failed on remote: " + fe.Reason.ToString() );
			}
			catch ( Exception e )
			{
				Logger.ExceptionReport( e, "RetrieveAsync failed for " + request.Filename );
				throw UpdateFault.Throw( e, "Cold retrieving file from server failed" );
			}
		}

		public DataReceipt Submit(ImmediateFile request)
		{
			try
			{
				return Client.Submit( request );
			}
			catch (FaultException<UpdateFault> fe)
			{
				Logger.ExceptionReport(fe.Detail, "Submit failed for " + request.Filename + " (" + fe.Message + ")");
				throw UpdateFault.Rethrow(fe, "Submit failed on remote: " + fe.Reason.ToString());
			}
			catch (Exception e)
			{
				Logger.ExceptionReport( e, "Submit failed for " + request.Filename );
				throw UpdateFault.Throw( e, "Submitting file to server failed" );
			}
		}

		public string SubmitGeneric( string request )
		{
			try
			{
				return Client.SubmitGeneric( request );
			}
			catch (FaultException<UpdateFault> fe)
			{
				Logger.ExceptionReport( fe.Detail, "Submit failed for " + request + " (" + fe.Message + ")" );
				throw UpdateFault.Rethrow( fe, "Submit failed on remote: " + fe.Reason.ToString() );
			}
			catch (Exception e)
			{
				Logger.ExceptionReport( e, "Submit failed for " + request );
				throw UpdateFault.Throw( e, "Submitting file to server failed" );
			}
		}

		public RetrieveResult Retrieve(FileRequest request)
		{
			try
			{
				return Client.Retrieve( request );
			}
			catch (FaultException<UpdateFault> fe)
			{
				Logger.ExceptionReport( fe.Detail, "Retrieve failed for " + request.Filename + " (" + fe.Message + ")" );
				throw UpdateFault.Rethrow( fe, "Retrieve failed on remote: " + fe.Reason.ToString() );
			}
			catch (Exception e)
			{
				Logger.ExceptionReport( e, "Retrieve failed for " + request.Filename );
				throw UpdateFault.Throw( e, "Retrieving file from server failed" );
			}
		}

		public void MakeAssociations( string json )
		{
			try
			{
				// With a single catch here and in SetupPurchase, a remote UpdateFault is also
				// wrapped by Throw, so a new UpdateFault is built from the caught exception
				// instead of passing the remote detail on, and the reason is the default "See
				// detail".
				Client.MakeAssociations( json );
			}
			catch ( Exception e )
			{
				Logger.ExceptionReport(e, "MakeAssociations failed for " + json);
				throw UpdateFault.Throw(e);
			}
		}

		public void SetupPurchase( StoreRequestPackage pack )
		{
			try
			{
				Client.SetupPurchase( pack );
			}
			catch ( Exception e )
			{
				Logger.ExceptionReport( e, "SetupPurchase failed.  Error: " + e.ToString() );
				throw UpdateFault.Throw( e );
			}
		}

		public string Query(string token, string jsonQuery)
		{
			try
			{
				return Client.Query( token, jsonQuery );
			}
			catch (FaultException<UpdateFault> fe)
			{
				Logger.ExceptionReport(fe.Detail, "Query failed for " + jsonQuery + " (" + fe.Message + ")");
				throw UpdateFault.Rethrow(fe, "Query failed on remote: " + fe.Reason.ToString());
			}
			catch (Exception e)
			{
				Logger.ExceptionReport( e, "Query failed for " + jsonQuery );
				throw UpdateFault.Throw( e );
			}
		}

		/// <summary>
		/// Closes the factory, and with it the channel, if one was built.
		/// </summary>
		public void Dispose()
		{
			if (Factory != null)
				Factory.Abort();
		}
		#endregion

		#region Private Methods
		private IDataService CreateClient()
		{
			// The factory is stored in a field to keep it alive along with its channel, until
			// Dispose or a fault ends both.
			Factory = new ChannelFactory<IDataService>( BindingId );
			return Factory.CreateChannel();
		}
		#endregion
	}
}
