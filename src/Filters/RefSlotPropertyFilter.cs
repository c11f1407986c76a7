/*
 * Matches a property holding one reference against ObjectIds. Initialize must run first: it fixes
 * the primary id and the results for null values, and then IsMatch reads the value, resolves it
 * with GetObjectId and applies the relation.
 */
using System.Linq;
using Elravo.ModelFramework;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    public class RefSlotPropertyFilter : ReferencePropertyFiler
    {
        private ulong mPrimaryObjectId;
        private bool mTerminalResult;
        private bool mNullResult;

        public override void Initialize()
        {
            // The first id is the one Equal and NotEqual compare against; with no ids it is 0.
            mPrimaryObjectId = ObjectIds.Count > 0 ? ObjectIds.First() : 0;
            // Only IsNotSet, NotEqual and ContainsNonOf match a candidate whose value is null.
            mTerminalResult = Relation == CommonFilterRelation.IsNotSet || Relation == CommonFilterRelation.NotEqual || Relation == CommonFilterRelation.ContainsNonOf;
            mNullResult = Relation == CommonFilterRelation.Equal;
            base.Initialize();
        }

        public override bool IsMatch(BaseModel aCandidate)
        {
            object cntValue = ModelTypeRegistry.GetModelValue(aCandidate, Field);

            // A supplied list whose first id is 0 turns the filter into a null test: e.g.
            // ObjectIds {0, 7} with Equal matches only null values, and other relations match
            // nothing.
            if (ObjectIds.Count > 0 && mPrimaryObjectId == 0) {
                return cntValue == null && mNullResult;
            }

            if (cntValue == null) {
                return mTerminalResult;
            }

            ulong cntId = GetObjectId(cntValue);
            switch (Relation) {
                case CommonFilterRelation.IsSet:
                    return (cntId != 0);
                case CommonFilterRelation.IsNotSet:
                    return (cntId == 0);
                case CommonFilterRelation.Equal:
                    return cntId == mPrimaryObjectId;
                case CommonFilterRelation.NotEqual:
                    return cntId != mPrimaryObjectId;
                case CommonFilterRelation.ContainsAny:
                    // An unresolved value, id 0, never matches ContainsAny, while ContainsNonOf
                    // below accepts it.
                    if (cntId == 0) {
                        return false;
                    }
                    foreach (ulong id in ObjectIds) {
                        if (cntId == id) {
                            return true;
                        }
                    }
                    return false;
                case CommonFilterRelation.ContainsNonOf:
                    if (cntId == 0) {
                        return true;
                    }
                    foreach (ulong id in ObjectIds) {
                        if (cntId == id) {
                            return false;
                        }
                    }
                    return true;
                default:
                    DebugUtils.Fail("Unsupported reference slot filter-relation found: '{0}'", Relation);
                    return false;
            }
        }
    }
}
