/*
 * WCF message contracts for data service calls. File metadata travels in message headers, and the
 * payload, either a byte array or a stream, travels in the body. StreamedFile disposes its own
 * stream.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace PrivoVik.Models
{
	[MessageContract]
	public class DataReceipt
	{
		[MessageHeader]
		public int ReceiptCode;
		[MessageHeader]
		public int ResultCode;
	}

	[MessageContract]
	public class RetrieveResult
	{
		[MessageBodyMember]
		public byte[] Data;
	}

	[MessageContract]
	public class FileRequest
	{
		[MessageBodyMember]
		public string Token;
		[MessageBodyMember]
		public string Filename;
	}

	[MessageContract]
	public class DataServiceFileBase
	{
		[MessageHeader]
		public string Token;
		[MessageHeader]
		public string Filename;
		[MessageHeader]
		public long Length;
		[MessageHeader]
		public int Checksum;
		[MessageHeader]
		public string Metadata;
	}

	[MessageContract]
	public class ImmediateFile : DataServiceFileBase
	{
		[MessageBodyMember]
		public byte[] FileData;
	}

	[MessageContract]
	public class StreamedFile : DataServiceFileBase, IDisposable
	{
		[MessageBodyMember]
		public Stream Stream;

		public void Dispose()
		{
			// Setting Stream to null after disposing it means a second Dispose call does nothing.
			if ( Stream != null )
			{
				Stream.Dispose();
				Stream = null;
			}
		}
	}
}
