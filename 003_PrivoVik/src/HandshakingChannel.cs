/*
 * Wraps a WCF client channel for IHandshaking. The channel is built lazily in CreateClient from a
 * fixed endpoint configuration name and rebuilt through ClientChannels.Usable after it faults.
 * NewToken and Negotiate forward to the remote service. A remote UpdateFault is rethrown with a
 * new reason and without remote stack traces, and any other exception is wrapped by
 * UpdateFault.Throw.
 */
using System;
using System.ComponentModel.Composition;
using System.ServiceModel;
using Common.Interfaces;
using PrivoVik.Exceptions;
using PrivoVik.Faults;
using PrivoVik.Models;

namespace PrivoVik
{
	[PartCreationPolicy(CreationPolicy.NonShared), Export(typeof(IHandshaking))]
	public class HandshakingChannel : IHandshaking, IDisposable
	{
		#region Member Variables
		private Lazy<IHandshaking> _Client;
		private ChannelFactory<IHandshaking> Factory;
		#endregion

		#region Properties
		[Import(RequiredCreationPolicy = CreationPolicy.Shared)]
		protected ILog Logger { get; set; }
		protected IHandshaking Client
		{
			get
			{
				// Once the channel faults, this aborts it and its factory and starts a new Lazy,
				// so the next call builds a new channel.
				_Client = ClientChannels.Usable(_Client, Factory, CreateClient);
				return _Client.Value;
			}
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Empty-Parameter Constructor
		/// </summary>
		[ImportingConstructor]
		public HandshakingChannel()
		{
			_Client = new Lazy<IHandshaking>( CreateClient );
		}
		#endregion

		#region Interface Implementation
		public string NewToken(string platform)
		{
			try
			{
				return Client.NewToken(platform);
			}
			catch (FaultException<UpdateFault> fe)
			{
				throw UpdateFault.Rethrow(fe, "New session failed on remote: " + fe.Reason.ToString());
			}
			catch ( Exception e )
			{
				throw UpdateFault.Throw( e, "Establishing session with the server failed" );
			}
		}

		public string Negotiate( string input, string context )
		{
			try
			{
				return Client.Negotiate( input, context );
			}
			catch (FaultException<UpdateFault> fe)
			{
				throw UpdateFault.Rethrow(fe, "Negotiate failed on remote: " + fe.Reason.ToString());
			}
			catch ( Exception e )
			{
				throw UpdateFault.Throw( e, "Encryption negotiation with the server failed" );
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
		private IHandshaking CreateClient()
		{
			// The endpoint name is fixed here; there is no BindingId property to change it.
			Factory = new ChannelFactory<IHandshaking>( "BasicHttpBinding_IHandshaking" );
			return Factory.CreateChannel();
		}
		#endregion
	}
}
