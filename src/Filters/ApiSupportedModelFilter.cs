/*
 * Keeps only models whose exact runtime type has a descriptor in ModelTypeRegistry.
 */
using System;

using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element is supported by the API and filters
    /// those elements that are not.
    /// </summary>
    public class ApiSupportedModelFilter : FilterBase
    {
        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            Type type = aCandidate.GetType();
            bool isSupported = (ModelTypeRegistry.GetDescriptor(type) != null);
            return isSupported;
        }
    }
}
