/*
 * Holds lists of Requirements and Specifications; the constructor leaves both null.
 */
using System.Collections.Generic;
using Ralbedor.DataAccess.Domain;

namespace FenreNia.ViewModel
{
	public class TimeStampedHistoryViewModel
	{
		public List<Requirements> RequirementList { get; set; }
		public List<Specifications> SpecificationList { get; set; }

		public TimeStampedHistoryViewModel()
		{
		}
	}
}
