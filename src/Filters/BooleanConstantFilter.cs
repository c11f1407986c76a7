using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element passes an input criterion given
    /// directly as a bool value.
    /// </summary>
    public class BooleanConstantFilter : FilterBase
    {
        /// <summary>
        /// The fixed boolean value to check against.
        /// </summary>
        public bool Value { get; set; }

        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            // The candidate is ignored, so the filter passes every model or none.
            return Value;
        }
    }
}
