/*
 * An exception that carries the serial and product id of a failed purchase, with an optional inner
 * cause.
 */
using System;

namespace PrivoVik.Exceptions
{
	public class PurchaseProductException : Exception
	{
		public string Serial { get; private set; }
		public string ProductId { get; private set; }

		public PurchaseProductException(string message, string serial, string productId, Exception innerException = null)
			: base(message, innerException)
		{
			Serial = serial;
			ProductId = productId;
		}
	}
}
