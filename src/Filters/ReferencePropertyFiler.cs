/*
 * Shared base for filters on reference-valued properties: it holds the requested object ids and
 * turns a stored value into an id. GetObjectId tries a model dependency, then a reference, then a
 * model itself, and returns 0, which callers treat as no reference, for anything else.
 */
using System.Collections.Generic;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Filters
{
    public abstract class ReferencePropertyFiler : PropertyFilter
    {
        public List<ulong> ObjectIds { get; private set; }

        protected ReferencePropertyFiler()
        {
            mCostClass = EvaluationCostClass.CrossJoinCost;
            mReductionLikelihood = ReductionLikelihood.Hopeless;
            ObjectIds = new List<ulong>();
        }

        protected ulong GetObjectId(object aValue)
        {
            ModelDependency prop = aValue as ModelDependency;
            if (prop != null)
            {
                return prop.CurrentModel.Id;
            }
            
            IModelReference refVal = aValue as IModelReference;
            if (refVal != null)
            {
                return refVal.Id;
            }
            
            BaseModel bm = aValue as BaseModel;
            if (bm != null)
            {
                return bm.Id;
            }
            return 0;
        }
    }
}
