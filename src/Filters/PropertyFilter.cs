/*
 * Abstract base that holds the field a property filter reads and the relation it compares with.
 * The subclasses shown read the field with ModelTypeRegistry.GetModelValue and interpret Relation
 * themselves.
 */
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// Base class for all filters, that are able to read field infomation
    /// using reflection.
    /// </summary>
    public abstract class PropertyFilter : FilterBase
    {
        /// <summary>
        /// The field we need to check against the filter.
        /// </summary>
        public Parsing.FieldDescriptor Field
        {
            get;
            set;
        }

        /// <summary>
        /// How should the value be compared to the input.
        /// </summary>
        public CommonFilterRelation Relation
        {
            get;
            set;
        }
    }
}
