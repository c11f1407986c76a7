/*
 * The kinds of node in the filter-criteria tree.
 */
namespace Elravo.Api.Criteria
{
	public enum CriteriaType
	{
		Filter,
		AndNodeList,
		OrNodeList,
	}
}
