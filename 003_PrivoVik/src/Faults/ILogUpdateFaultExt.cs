using System.Diagnostics;
using Common;
using Common.Interfaces;

namespace PrivoVik.Faults
{
	public static class ILogUpdateFaultExt
	{
		/// <summary>
		/// Dumps the relevant information from an UpdateFault returned in a remote fault to a given log
		/// in the "Common.Exception" diagnostic category
		/// </summary>
		/// <param name="logger">Log instance to write output to</param>
		/// <param name="updateFault">UpdateFault element from a remote exchange that is of interest</param>
		/// <param name="warnMessage">Optional warn message prepended to the exception message</param>
		public static void ExceptionReport(this ILog logger, UpdateFault updateFault, string warnMessage = null)
		{
			// Diag the leader warning text, plus the exception that the UpdateFault is carrying
			logger.Diag( "Common.Exception", "{0}{1}",
						 ( warnMessage == null ) ? "" : warnMessage + ": ",
						 updateFault.Exception );

			// Optionally, it may contain a stack of exception messages whose traces were already carried
			// with the UpdateFault...
			if (updateFault.StackTraces != null)
			{
				// The stack text is passed as the format string, so braces in a trace may break
				// formatting, depending on what Diag does.
				updateFault.StackTraces.ForEach(
					st => logger.Diag( "Common.StackTrace", st )
				);
			}
		}
	}
}
