/*
 * Matches a candidate from which the model with TargetId is reached by walking upward, within
 * MinDistance to MaxDistance steps. The walk starts at the candidate and follows
 * HierarchicalModel.Parent when AscendField is null or prints as "Parent"; otherwise it reads
 * AscendField through an ObjectProxy and unwraps the result. It stops at the target, at a Project,
 * or where no next step exists, counting one step per move.
 */
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Models.General;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element is an descendant of a target,
    /// considering a maximum hierarchy distance or minimum distance.
    /// </summary>
    public class IsDescendantOfFilter : FilterBase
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
        public IsDescendantOfFilter()
        {
            // With these defaults the target itself is never its own descendant, and there is no
            // upper bound.
            MinDistance = 1;
            MaxDistance = int.MaxValue;
        }

        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            int distance = 0;
            bool isMatch = false;

            BaseModel itModel = aCandidate;
            bool followParent = ((AscendField == null) || (AscendField.ToString() == "Parent"));
            while (true)
            {
                // The Id check comes before the Project check, so a Project whose Id is TargetId
                // can still end the walk as a match.
                if (itModel.Id == TargetId)
                {
                    isMatch = true;
                    break;
                }

                bool isRootHierarchy = (itModel.GetType() == typeof (Project));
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
            // A candidate whose parent is the target has distance 1 and matches with the defaults.
            // The target itself has distance 0 and is excluded unless MinDistance is 0 or less.
            return (isMatch && ((distance <= MaxDistance) && (!(distance < MinDistance))));
        }
    }
}
