/*
 * Compares two zoom-corner lists to decide whether syncing work can be skipped.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace ViewSync.Extensions
{
    internal static class ListExtensions
    {
        //for determining whether calculation is required
        internal static bool CornersMatch(this IList<XYZ> cornersList, IList<XYZ> newCorners)
        {
            // Anything other than exactly two new corners counts as a match, so no recalculation
            // follows; otherwise both corners must be almost equal pairwise.
            if (newCorners.Count != 2)
            {
                return true;
            }

            if (newCorners[0].IsAlmostEqualTo(cornersList[0])
                && newCorners[1].IsAlmostEqualTo(cornersList[1]))
            {
                return true;
            }
            return false;
        }
    }
}
