/*
 * Leaf criteria node that wraps one search filter and is tagged with the Filter type.
 */
using System;

using Elravo.ModelFramework.Search;

namespace Elravo.Api.Criteria
{
	public class FilterCriteria : CriteriaNode 
	{
		public FilterBase SearchFilter { get; set; }

		public FilterCriteria()
		{
			Type = CriteriaType.Filter;
		}
	}
}
