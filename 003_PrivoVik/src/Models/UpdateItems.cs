/*
 * Update items for data contract serialization. The KnownType attributes let a member typed as
 * UpdateItem carry either subclass, and ToString returns the metadata.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace PrivoVik.Models
{
	[DataContract,
	 KnownType( typeof( NamedUpdateItem ) ),
	 KnownType( typeof( UpdateItemWithBinaryData ) )]
	public class UpdateItem
	{
		[DataMember]
		public string Metadata { get; set; }

		public override string ToString()
		{
			return Metadata;
		}
	}

	[DataContract]
	public class UpdateItemWithBinaryData : UpdateItem
	{
		[DataMember]
		public byte[] Image { get; set; }
	}

	[DataContract]
	public class NamedUpdateItem : UpdateItem
	{
		[DataMember]
		public string Identifier { get; set; }
	}
}
