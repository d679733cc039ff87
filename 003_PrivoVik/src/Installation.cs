/*
 * Result of an update check: installation id, package, a step pair, metadata and update items,
 * with Step starting at {1, 1}.
 */
using System.Collections.Generic;
using PrivoVik.Models;
using System.ServiceModel;

namespace PrivoVik
{
	public class Installation
	{
		public string InstallationId { get; set; }
		public string Package { get; set; }
		public int[] Step { get; set; }
		public string Metadata { get; set; }
		public List<UpdateItem> Items { get; set; }

		public Installation()
		{
			// default
			Step = new int[] { 1, 1 };
		}
	}
}
