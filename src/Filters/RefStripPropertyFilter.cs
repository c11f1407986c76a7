/*
 * Matches a property holding a list of references against the requested ids. Initialize copies
 * ObjectIds into a hash set and then runs the slot filter's Initialize. IsMatch unwraps the value
 * into a list, resolves each item with GetObjectId and answers the relation with list tests,
 * including ContainsAll.
 */
using System.Collections;
using System.Collections.Generic;
using Elravo.ModelFramework;
using Elravo.Models.General.ModelCustomization;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    public class RefStripPropertyFilter : RefSlotPropertyFilter
    {
        /// <summary>
        /// Set copy of ObjectIds for lookups during matching, rebuilt on every Initialize.
        /// </summary>
        private HashSet<ulong> mObjectSet;
        private bool mTerminalResult;

        public override void Initialize()
        {
            mObjectSet = new HashSet<ulong>(ObjectIds);
            mTerminalResult = Relation == CommonFilterRelation.NotEqual
                || Relation == CommonFilterRelation.ContainsNonOf
                || Relation == CommonFilterRelation.IsNotEmpty;
            base.Initialize();
        }

        public override bool IsMatch(BaseModel aCandidate)
        {
            object cntValue = ModelTypeRegistry.GetModelValue(aCandidate, Field);
            // A null or non-list value fails every relation, including IsEmpty and ContainsNonOf.
            if (cntValue == null) {
                return false;
            }

            IList cntList;
            // A reference strip collection is matched through its ModelDependencies list; any
            // other value must itself be an IList.
            if (cntValue is ReferenceStripTraitValueModelDependencyCollection) {
                cntList = (cntValue as ReferenceStripTraitValueModelDependencyCollection).ModelDependencies;
            } else {
                cntList = cntValue as IList;
            }
            if (cntList == null) {
                return false;
            }

            switch (Relation) {
                case CommonFilterRelation.IsEmpty:
                    return cntList.Count == 0;
                case CommonFilterRelation.IsNotEmpty:
                    return cntList.Count != 0;
                case CommonFilterRelation.Equal:
                    // Counts are compared first, then every item must resolve to a requested id;
                    // order is ignored and items are only checked for membership, so ids {3, 5}
                    // and list [3, 3] give true.
                    if (cntList.Count != ObjectIds.Count) {
                        return false;
                    }
                    foreach (object item in cntList) {
                        ulong id = GetObjectId(item);
                        if (id == 0 || !mObjectSet.Contains(id)) {
                            return false;
                        }
                    }
                    return true;
                case CommonFilterRelation.NotEqual:
                    // NotEqual is the exact inverse of the Equal test above.
                    if (cntList.Count != ObjectIds.Count) {
                        return true;
                    }
                    foreach (object item in cntList) {
                        ulong id = GetObjectId(item);
                        if (id == 0 || !mObjectSet.Contains(id)) {
                            return true;
                        }
                    }
                    return false;
                case CommonFilterRelation.ContainsAny:
                    // Unresolved items have id 0 and match only if 0 is among the requested ids.
                    foreach (object item in cntList) {
                        ulong id = GetObjectId(item);
                        if (mObjectSet.Contains(id)) {
                            return true;
                        }
                    }
                    return false;
                case CommonFilterRelation.ContainsNonOf:
                    foreach (object item in cntList) {
                        ulong id = GetObjectId(item);
                        if (mObjectSet.Contains(id)) {
                            return false;
                        }
                    }
                    return true;
                case CommonFilterRelation.ContainsAll:
                    // Collects the list's distinct nonzero ids and keeps only those requested.
                    // E.g. ids {3, 5} and list [5, 9, 3] leave {3, 5}, two of two, so it matches,
                    // and an empty id list matches every list.
                    HashSet<ulong> cntSet = new HashSet<ulong>();
                    foreach (object item in cntList) {
                        ulong id = GetObjectId(item);
                        if (id != 0) {
                            cntSet.Add(id);
                        }
                    }
                    cntSet.IntersectWith(mObjectSet);
                    return cntSet.Count == mObjectSet.Count;
                default:
                    DebugUtils.Fail("Unsupported reference strip filter-relation found: '{0}'", Relation);
                    return false;
            }
        }
    }
}
