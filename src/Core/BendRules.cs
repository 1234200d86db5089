namespace RhinoRebar.Core
{
    /// <summary>
    /// Bend radius and hook length rules for rebar, derived from the bar diameter.
    /// </summary>
    public static class BendRules
    {
        /// <summary>Bars at or below this diameter use the small mandrel factor.</summary>
        public const double SmallBarLimit = 16.0;
        public const double MandrelSmall = 4.0;
        public const double MandrelLarge = 7.0;
        /// <summary>Hook leg length as a multiple of the diameter.</summary>
        public const double HookLegFactor = 7.0;

        /// <summary>
        /// Bend radius: half the mandrel diameter, which is 4 × diameter for bars up to
        /// SmallBarLimit and 7 × diameter for larger ones.
        /// </summary>
        public static double BendRadius(double diameter)
        {
            // Example: a 12 mm bar gives 12 × 4 / 2 = 24 mm, and a 20 mm bar gives 20 × 7 / 2 = 70
            // mm. A bar of exactly 16 mm still uses the small factor.
            return diameter * (diameter <= SmallBarLimit ? MandrelSmall : MandrelLarge) / 2.0;
        }

        /// <summary>Hook leg length: HookLegFactor × diameter.</summary>
        public static double HookLength(double diameter)
        {
            // Example: a 12 mm bar has an 84 mm hook leg. The result is in the same unit as the
            // diameter.
            return HookLegFactor * diameter;
        }
    }
}
