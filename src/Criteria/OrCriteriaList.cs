/*
 * Criteria list node that tags itself with the OR-list type.
 */
using System;

namespace Elravo.Api.Criteria
{
	public class OrCriteriaList : CriteriaList
	{
		public OrCriteriaList()
		{
			Type = CriteriaType.OrNodeList;
		}
	}
}
