/*
 * Purchase request data; setting ProductId also fills Products by splitting the value on commas.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivoVik.Models
{
	public class StoreRequestPackage
	{
		private string productId;

		public string UserId { get; set; }
		public string Serial { get; set; }
		public string SKU { get; set; }

		public string ProductId
		{
			get
			{
				return productId;
			}
			set
			{
				productId = value;
				// A ProductId of "a,b" gives Products ["a", "b"], and "a" gives ["a"]; assigning
				// Products directly afterwards replaces that list.
				SplitList( productId );
			}
		}

		public List<string> Products { get; set; }

		public string UserEmail { get; set; }
		public string UserFirstName { get; set; }
		public string UserLastName { get; set; }

		private void SplitList(string pid)
		{
			if (ProductId.Contains(','))
			{
				Products = pid.Split( ',' ).ToList();
			}
			else
			{
				Products = new List<string>();
				Products.Add( pid );
			}
		}
	}
}
