using System;
using System.Linq;

namespace PrivoVik.Exceptions
{
	public class ChannelException: Exception
	{
		public string ErrorMessage { get; private set; }
		/// <summary>
		/// This hides Exception.StackTrace; reading it through an Exception reference gives the
		/// base value instead.
		/// </summary>
		public string StackTrace { get; private set; }

		public ChannelException(string message, string exceptionMessage, string stackTrace)
			: base(exceptionMessage)
		{
			this.ErrorMessage = message;
			this.StackTrace = stackTrace;
		}
	}

	public class DataServiceExceptionGroup: Exception
	{
		/// <summary>
		/// The collection of exception instances that are groups together under this exception
		/// </summary>
		public readonly Exception[] ExceptionsGroup;

		/// <summary>
		/// Main Constructor
		/// </summary>
		/// <param name="message">Message describing this grouping (shown as this exception's message)</param>
		/// <param name="innerExceptions">All of the Exceptions in this collection</param>
		public DataServiceExceptionGroup( string message, Exception[] innerExceptions )
			: base( message, FirstOf( innerExceptions ) )
		{
			ExceptionsGroup = innerExceptions;
		}

		static Exception FirstOf( Exception[] xs )
		{
			if (xs == null)
				return null;
			return xs.FirstOrDefault();
		}
	}
}
