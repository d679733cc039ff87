/*
 * Wraps a WCF client channel for IUpdate. The channel is built lazily from the BindingId endpoint
 * configuration and rebuilt through ClientChannels.Usable after it faults. Each operation logs any
 * failure before passing it on. A remote UpdateFault is rethrown with a new reason and with its
 * remote stack traces kept; any other exception is rethrown unchanged rather than wrapped.
 */
using System;
using System.ComponentModel.Composition;
using System.ServiceModel;
using Common;
using Common.Interfaces;
using PrivoVik.Exceptions;
using PrivoVik.Faults;

namespace PrivoVik
{
	[PartCreationPolicy(CreationPolicy.NonShared), Export(typeof(IUpdate))]
	public class UpdateChannel : IUpdate, IWcfClientBinding, IDisposable
	{
		/// <summary>
		/// Null until CreateClient first runs, which is why Dispose checks it before aborting.
		/// </summary>
		private ChannelFactory<IUpdate> Factory;
		private Lazy<IUpdate> _Client;

		#region Properties
		public string BindingId { get; set; }
		protected IUpdate Client
		{
			get
			{
				_Client = ClientChannels.Usable(_Client, Factory, CreateClient);
				return _Client.Value;
			}
		}
		[Import(RequiredCreationPolicy = CreationPolicy.Shared)]
		protected ILog Logger { get; set; }
		#endregion

		/// <summary>
		/// Zero-Parameter Constructor
		/// </summary>
		[ImportingConstructor]
		public UpdateChannel()
		{
			// Set before the first call; a later change reaches only channels built after a fault.
			BindingId = "BasicHttpBinding_IUpdate";

			// Initialize the lazy client iface object
			_Client = new Lazy<IUpdate>( CreateClient );
		}

		#region Interface Implementations

		public Installation CheckForUpdates(string token, string jsonQuery)
		{
			try
			{
				return Client.CheckForUpdates( token, jsonQuery );
			}
			catch ( FaultException<UpdateFault> uf )
			{
				// The whole FaultException is logged here, not its Detail, and the true passed
				// below keeps the remote stack traces in the new fault.
				Logger.ExceptionReport( uf, "UpdateChannel caught exception running remote CheckForUpdates!" );
				throw UpdateFault.Rethrow( uf, "CheckForUpdates Failed on Server", true );
			}
			catch (Exception e)
			{
				Logger.ExceptionReport( e, "UpdateChannel caught exception running remote CheckForUpdates!" );
				// A bare throw keeps the original exception and its stack, so callers see
				// transport errors directly rather than as an UpdateFault.
				throw;
			}
		}

		public string InstallationReceipt(string installationId, bool isSuccess, string metadata, string token)
		{
			try
			{
				return Client.InstallationReceipt( installationId, isSuccess, metadata, token );
			}
			catch (FaultException<UpdateFault> uf)
			{
				Logger.ExceptionReport( uf, "UpdateChannel caught exception running remote InstallationReceipt!" );
				throw UpdateFault.Rethrow( uf, "CheckForUpdates Failed on Server", true );
			}
			catch ( Exception e )
			{
				Logger.ExceptionReport( e, "UpdateChannel caught exception running remote InstallationReceipt!" );
				throw;
			}
		}

		public void Log( string jsonQuery )
		{
			try
			{
				Client.Log( jsonQuery );
			}
			catch ( FaultException<UpdateFault> uf )
			{
				Logger.ExceptionReport( uf, "UpdateChannel caught exception running remote Log!" );
				throw UpdateFault.Rethrow( uf, "CheckForUpdates Failed on Server", true );
			}
			catch ( Exception e )
			{
				Logger.ExceptionReport( e, "UpdateChannel caught exception running remote Log!" );
				throw;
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
		private IUpdate CreateClient()
		{
			// Called by Lazy, again after a fault; the factory is kept in a field along with the
			// channel, until Dispose or a fault ends both.
			Factory = new ChannelFactory<IUpdate>( BindingId );
			return Factory.CreateChannel();
		}
		#endregion
	}
}
