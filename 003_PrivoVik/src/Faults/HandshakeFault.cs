/*
 * Fault detail for handshake failures: Throw packs an error message and a token, cut to 50
 * characters, into a FaultException that serializes both as data members.
 */
using System.Runtime.Serialization;
using System.ServiceModel;

namespace PrivoVik.Faults
{
	/// <summary>
	/// FaultException used by the Handshaking Service
	/// </summary>
	[DataContract]
    public class HandshakeFault
    {
		private string _Token;
		private string _ErrorMessage = null;

		#region Factory Methods
		public static FaultException<HandshakeFault> Throw(string errorMessage, string token)
		{
			string tokenToWrite;
			// A null token stays null; a 60-character token keeps only its first 50.
			if (token != null && token.Length > 50)
			{
				tokenToWrite = token.Substring(0, 50);
			}
			else
			{
				tokenToWrite = token;
			}

			HandshakeFault faultData = new HandshakeFault() { ErrorMessage = errorMessage, Token = tokenToWrite };

			return new FaultException<HandshakeFault>( faultData );
		}
		#endregion

		#region Data Members
		[DataMember]
		public string ErrorMessage
		{
			get { return _ErrorMessage; }
			set { _ErrorMessage = value; }
		}

		[DataMember]
		public string Token
		{
			get { return _Token; }
			set { _Token = value; }
		}
		#endregion
    }
}
