/*
 * Criteria node that holds child terms, in a list the constructor creates empty.
 */
using System.Collections.Generic;

namespace Elravo.Api.Criteria
{
	public abstract class CriteriaList : CriteriaNode
	{
		public List<CriteriaNode> Terms { get; private set; }

		protected CriteriaList()
		{
			Terms = new List<CriteriaNode>();
		}
	}
}
