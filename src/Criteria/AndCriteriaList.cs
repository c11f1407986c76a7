/*
 * Criteria list node that tags itself with the AND-list type.
 */
using System;

namespace Elravo.Api.Criteria 
{
	public class AndCriteriaList : CriteriaList
	{
		public AndCriteriaList()
		{
			Type = CriteriaType.AndNodeList;
		}
	}
}
