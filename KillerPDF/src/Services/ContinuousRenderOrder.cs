/*
 * Yields page indices starting at the center and moving outward, after before before, within
 * first..last; for example, center 5 in 3..6 gives 5, 6, 4, 3.
 */
using System.Collections.Generic;

namespace KillerPDF.Services;

/// <summary>Expands outward from the page at the logical viewport center.</summary>
internal static class ContinuousRenderOrder
{
    internal static IEnumerable<int> Around(int center, int first, int last)
    {
        if (first > last)
            yield break;

        // Clamping stops a center outside the range from yielding an index outside first..last.
        center = System.Math.Clamp(center, first, last);
        yield return center;
        for (var distance = 1; center + distance <= last || center - distance >= first; distance++)
        {
            if (center + distance <= last)
                yield return center + distance;
            if (center - distance >= first)
                yield return center - distance;
        }
    }
}
