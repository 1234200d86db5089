using Rhino.Geometry;

namespace RhinoRebar.Core
{
    public enum RebarShapeType
    {
        /// <summary>
        /// Letters in parentheses are the option keys as the panel uses them.
        /// </summary>
        Stirrup,            // closed rectangular stirrup (q), u=1/2 = 135 deg hooks
        CircularStirrup,    // circular loop with 2 overlapping 135 deg tails (r)
        FreeBar,            // single straight bar (f)
        Longitudinal,       // straight bar along a line (o)
        CircularBars,       // bars at even angles (multiply option)
    }

    public enum PlacementMode
    {
        /// <summary>
        /// The first member, so it is the default value of an unset field.
        /// </summary>
        AlongLine,          // bar axis strictly along the input line - no side offset (default)
        /// <summary>
        /// Only the side offset differs from AlongLine. The direction comes from the placement
        /// vector.
        /// </summary>
        LeftOrInside,       // legacy: push toward left/inside of elements along placement vector
        RightOrOutside,     // legacy: push toward right/outside of elements along placement vector
    }

    // Hook type for stirrup ends - matches the rebar hooks panel options.
    //   Hook135 = 135 deg hooks, u=1/2 (closed stirrup - default)
    //   Hook90  = 90 deg hooks, u=1/4 (straight cut)
    public enum StirrupHookType
    {
        /// <summary>
        /// Explicit values keep the mapping to panel options stable if members are reordered.
        /// </summary>
        Hook135 = 0,
        Hook90 = 1,
    }
}
