using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Text.RegularExpressions;
using Common;

namespace PrivoVik.Faults
{
	/// <summary>
	/// Used as the single fault detail type for every service operation here.
	/// </summary>
	[DataContract]
	public class UpdateFault
	{
		private string[] _StackTrace;
		private string _Exception;

		#region Factory Methods
		/// <summary>
		/// Creates a new FaultException&lt;UpdateFault&gt; object, given the details of an exception to be
		/// encapsulated and rethrown back to a client.  Typically this would be the exception caught
		/// within a new, more generic exception created in a service implementation which you don't wish
		/// to leak internal details of.  This allows for the full exception traceback (and any InnerException
		/// hierarchy) to be maintained while appearing to be just a simple generic class
		/// </summary>
		/// <param name="e">Exception that has been caught that you wish to send to the client</param>
		/// <param name="reason">Optional FaultReason Text describing the reason we're rethrowing this exception</param>
		/// <param name="includeStack">Flag indicating whether you want to include the full exception stack to
		/// the UpdateFault object attached to the returned exception wrapper</param>
		/// <returns>FaultException&lt;UpdateFault&gt; object which can be used to Throw an exception containing
		/// the update fault information.
		/// </returns>
		/// <remarks>Example: throw UpdateFault.Throw(new Exception("Big trouble"), "Acme Incorporated", false);</remarks>
		public static FaultException<UpdateFault> Throw( Exception e, string reason = null, bool includeStack = true)
		{
			// Recurse the exception and grab each InnerException
			var exceptionStack = e.RecursiveEnumerable( n => n.InnerException );

			// Put together the long aggregation of exception messages in the stack into the main "Exception" field
			//tag ending: ". see inner exception"
			var regex = new Regex( @"\.\s+see\sinner\sexception\s*$", RegexOptions.IgnoreCase );

			// Example: "Outer. See inner exception for details" does not match because of the
			// trailing words, while "Outer. See inner exception" becomes "Outer", giving "Outer,
			// due to: Inner".
			var messages = string.Join( ", due to: ", exceptionStack.Select( n => regex.Replace( n.Message, "" ) ) );

			// Collect the stack traces from each of the exceptions involved
			string[] stackTraces = null;
			if (includeStack)
			{
				// Traces line up with the messages in order, outermost first; an exception that
				// was never thrown gives a null trace.
				stackTraces = exceptionStack.Select(fe => fe.StackTrace).ToArray();
			}
			// Show a message in the fault reason
			var faultReason = new FaultReason( reason == null ? "See detail" : reason );

			return new FaultException<UpdateFault>( new UpdateFault( messages, stackTraces ), faultReason );
		}

		/// <summary>
		/// Rethrow  remote's update fault.
		/// </summary>
		/// <param name="remoteException">UpdateFault exception that was thrown by a remote service</param>
		/// <param name="reason">Replacement fault reason text to attach</param>
		/// <param name="includeStack">Optional flag indicating if you want to preserve the original stack
		/// trace.  <c>False</c> by default</param>
		/// <returns>Replacement <see cref="FaultException{UpdateFault}"/> wrapped exception with appropriate
		/// fault reason and UpdateFault data</returns>
		public static FaultException<UpdateFault> Rethrow( FaultException<UpdateFault> remoteException,
							string reason, bool includeStack = false )
		{
			// Keep the remote's update fault detail data, but remove the stacktrace data if the caller doesn't want it
			var detail = remoteException.Detail;
			// A new UpdateFault is built rather than clearing StackTraces, so the received detail
			// object is left unchanged.
			if (!includeStack)
			{
				// detail is assumed non-null; a fault with no detail throws here.
				detail = new UpdateFault( detail.Exception, null );
			}

			// Create a new, locally adjusted exception
			return new FaultException<UpdateFault>(
						detail,
						new FaultReason( reason )
					);
		}
		#endregion

		/// <summary>
		/// Constructor w/ provided exception message and inner stack info
		/// </summary>
		public UpdateFault(string exception, string[] stackTraces = null)
		{
			Exception = exception;
			StackTraces = stackTraces;
		}

		#region Data Members
		[DataMember]
		public string[] StackTraces
		{
			get { return _StackTrace; }
			set { _StackTrace = value; }
		}

		[DataMember]
		public string Exception
		{
			get { return _Exception; }
			set { _Exception = value; }
		}
		#endregion
	}
}
