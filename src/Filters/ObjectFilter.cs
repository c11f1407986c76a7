/*
 * Abstract filter base adding the Relation that subclasses switch on when matching.
 */
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Filters
{
    public abstract class ObjectFilter : FilterBase
    {
        public CommonFilterRelation Relation { get; set; }

        protected ObjectFilter()
        {
        }
    }
}
