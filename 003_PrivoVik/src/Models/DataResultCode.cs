/*
 * Result codes for data service calls; each nonzero value is a single bit.
 */
namespace PrivoVik.Models
{
	public enum DataResultCode
	{
		Success = 0x00,
		InvalidPath = 0x01,
		UnknownFileType = 0x02,
		Pending = 4,
		RequestNotRecognized = 8,
		InvalidPassword = 16,
		InvalidSerialNumber = 32,
		MissingParameter = 64,
		ProcessingError = 128
	}
}
