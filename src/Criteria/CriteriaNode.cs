/*
 * Base of the filter-criteria tree: each node has a kind and a negation flag.
 */
namespace Elravo.Api.Criteria
{
	public abstract class CriteriaNode
	{
		public CriteriaType Type { get; set; }

		public bool Inverted { get; set; }

		protected CriteriaNode()
		{
		}
	}
}
