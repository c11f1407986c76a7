/*
 * Matches a candidate that is reached by walking upward from the model with TargetId, within
 * MinDistance to MaxDistance steps. The walk follows HierarchicalModel.Parent when AscendField is
 * null or prints as "Parent"; otherwise it reads AscendField through an ObjectProxy wrapper and
 * unwraps the result. It stops at the candidate, at a Project, or where no next step exists,
 * counting one step per move.
 */
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Models.General;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element is an ancestor of a target,
    /// considering a maximum hierarchy distance or minimum distance.
    /// </summary>
    public class IsAncestorOfFilter : FilterBase
    {
        /// <summary>
        /// Name of the property to use to move along the hierarchy.
        /// Null if not used.
        /// </summary>
        public Parsing.FieldDescriptor AscendField
        {
            get;
            set;
        }

        /// <summary>
        /// The minimum distance from the origin.
        /// </summary>
        public int MinDistance
        {
            get;
            set;
        }

        /// <summary>
        /// The maximum hierarchy distance from the origin.
        /// </summary>
        public int MaxDistance
        {
            get;
            set;
        }

        /// <summary>
        /// The id of the object to compare against.
        /// </summary>
        public ulong TargetId
        {
            get;
            set;
        }

        /// <inheritdoc/>
        public IsAncestorOfFilter()
        {
            // With these defaults the target itself (distance 0) never matches, and there is no
            // upper bound.
            MinDistance = 1;
            MaxDistance = int.MaxValue;
        }

        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            int distance = 0;
            bool retVal = false;

            // The target is looked up again on each call, and an unknown TargetId matches nothing.
            BaseModel itModel = ModelRepository.Instance.GetModel(TargetId);
            if (itModel == null)
            {
                return false;
            }

            bool followParent = (AscendField == null) || (AscendField.ToString() == "Parent");
            while (true)
            {
                // The Id comparison comes before the Project check, so a Project candidate can
                // still match once the walk reaches it.
                if (itModel.Id == aCandidate.Id)
                {
                    retVal = true;
                    break;
                }

                bool isRootHierarchy = (itModel.GetType() == typeof(Project));
                if (isRootHierarchy)
                {
                    break;
                }

                if (followParent)
                {
                    var itHModel = itModel as HierarchicalModel;
                    if (itHModel == null)
                    {
                        break;
                    }

                    itModel = itHModel.Parent;
                }
                else
                {
                    ObjectProxy mod = ApiHelper.WrapModel(itModel);
                    var nextOne = mod.GetValue(AscendField);
                    if (nextOne == null)
                    {
                        break;
                    }
                    itModel = ApiHelper.UnwrapModel(nextOne as ObjectProxy);
                }
                distance++;
            }
            // If the candidate is the target's grandparent, distance is 2: it matches with
            // MinDistance 1 and MaxDistance 2, but not with MaxDistance 1.
            return (retVal && ((distance <= MaxDistance) && (!(distance < MinDistance))));
        }
    }
}
