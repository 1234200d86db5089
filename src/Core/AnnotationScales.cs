using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    /// <summary>
    /// Drawing scale support for the annotation (leader) pieces.
    /// Instead of hard-coding position and size into each leader, every placed leader is
    /// bound to a Rhino dimension style named "RhinoRebar 1:N" (for example 1:20) and drawn
    /// with dimension scaling: positioned and sized as on an N-times smaller paper, so it
    /// reads correctly in a 1:N viewport at that scale.
    /// The current scale is a small document property, changed with rrSetScale.
    /// Styles ensure model-space annotation scaling is turned on when created or adjusted.
    /// </summary>
    public static class AnnotationScales
    {
        public const string StylePrefix = "RhinoRebar 1:";
        public const string MultiRebarStylePrefix = "RhinoRebar MultiRebar 1:";
        public const double MultiRebarFixedExtensionMm = 3.0;
        private const double OldFixedExtensionMm = 5.0;
        public const double MultiRebarLandingMm = 3.0;
        private const double TagLandingMm = 6.0;
        public const double PaperTextHeightMm = 2.5;
        public const double DefaultScale = 20;
        public const double MinScale = 0.01;
        public const double MaxScale = 10000;

        private const string CurrentScaleKey = "RhinoRebar_AnnotationScale";

        /// <summary>Raised after the current scale of a document changes.</summary>
        public static event Action<RhinoDoc> CurrentScaleChanged;

        /// <summary>Current annotation scale of the document (N of a 1:N style).</summary>
        public static double GetCurrentScale(RhinoDoc doc)
        {
            // A missing or unparsable document value falls back to 1:20, and with no document the
            // default is used as well.
            return TryParse(doc?.Strings.GetValue(CurrentScaleKey), out double scale)
                ? scale
                : DefaultScale;
        }

        public static void SetCurrentScale(RhinoDoc doc, double scale)
        {
            // Unchanged values (within 1e-9) are skipped, so listeners fire only on a real change.
            if (doc == null || !IsValid(scale) || Math.Abs(GetCurrentScale(doc) - scale) < 1e-9)
                return;
            doc.Strings.SetString(CurrentScaleKey, Format(scale));
            CurrentScaleChanged?.Invoke(doc);
        }

        /// <summary>
        /// NaN fails the range comparisons anyway; the explicit check states that rule.
        /// </summary>
        public static bool IsValid(double scale) => scale >= MinScale && scale <= MaxScale && !double.IsNaN(scale);

        /// <summary>Formats a scale for style names: 20 -> "20", 33.5 -> "33.5".</summary>
        public static string Format(double scale) => Math.Round(scale, 3).ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses "20", "1:20" or "1/20" into the N of a 1:N scale.
        /// </summary>
        public static bool TryParse(string text, out double scale)
        {
            scale = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // A comma is read as a decimal point, so "1:2,5" gives 2.5; spaces are removed first,
            // so "1 : 20" works.
            string s = text.Trim().Replace(" ", "").Replace(',', '.');
            int sep = s.IndexOfAny(new[] { ':', '/' });
            if (sep >= 0)
            {
                if (!double.TryParse(s.Substring(0, sep), NumberStyles.Float, CultureInfo.InvariantCulture, out double left) ||
                    !double.TryParse(s.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double right))
                    return false;
                if (left <= 0 || right <= 0)
                    return false;
                // The ratio is right over left, so "1:20" gives 20 and "2:50" gives 25; zero or
                // negative parts are refused above.
                scale = right / left;
            }
            else if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
            {
                return false;
            }
            return IsValid(scale);
        }

        public static string StyleName(double scale) => StylePrefix + Format(scale);

        /// <summary>Converts a size meant to read as millimetres on a 1:N paper into model units.</summary>
        public static double PaperToModel(RhinoDoc doc, double paperMm, double scale) =>
            paperMm * scale * RebarUnits.MmToModel(doc);

        /// <summary>The scale of a style: from its RhinoRebar name, else its DimensionScale, else the default scale.</summary>
        public static double ScaleOf(DimensionStyle style)
        {
            if (style == null)
                return DefaultScale;
            if (style.Name != null && style.Name.StartsWith(StylePrefix, StringComparison.Ordinal) &&
                TryParse(style.Name.Substring(StylePrefix.Length), out double fromName))
                return fromName;
            // Multi-rebar names are checked second; they do not start with StylePrefix, so the
            // first test cannot match them.
            if (IsMultiRebarStyle(style) &&
                TryParse(style.Name.Substring(MultiRebarStylePrefix.Length), out double fromMultiRebar))
                return fromMultiRebar;
            // For other styles the DimensionScale is used when it is in range, otherwise the
            // default.
            return IsValid(style.DimensionScale) ? style.DimensionScale : DefaultScale;
        }

        public static DimensionStyle CurrentStyle(RhinoDoc doc) => GetOrCreateStyle(doc, GetCurrentScale(doc));

        /// <summary>Finds or creates the "RhinoRebar 1:N" dimension style (scaled in model space).</summary>
        public static DimensionStyle GetOrCreateStyle(RhinoDoc doc, double scale)
        {
            if (doc == null || !IsValid(scale))
                return null;

            // Model-space scaling is turned on even when the style already exists, so
            // DimensionScale takes effect.
            EnsureModelSpaceScaling(doc);
            string name = StyleName(scale);
            var existing = doc.DimStyles.FindName(name);
            if (existing != null)
                return existing;

            // Base on the document's current dimension style.
            var current = doc.DimStyles.Current;
            // A new style is added first, then filled from a copy and written back with Modify,
            // because table entries are edited through copies.
            int index = doc.DimStyles.Add(name);
            if (index < 0)
                return null;

            var style = doc.DimStyles[index].Duplicate();
            // CopyFrom copies the source's settings, its scale included, but keeps this style's
            // name and Id, which the write-back below and the lookup by name rely on.
            if (current != null)
                style.CopyFrom(current);

            // Keep the inherited length factor but make the text readable as real
            // millimetres: scale from the inherited height.
            double f = style.LengthFactor;
            double paperTextModel = PaperTextHeightMm * RebarUnits.MmToModel(doc);
            if (style.TextHeight > 0)
                style.ScaleLengthValues(paperTextModel / style.TextHeight);
            style.TextHeight = paperTextModel;
            // The length factor is restored in case ScaleLengthValues changed it, so measured
            // values still read the same.
            style.LengthFactor = f;

            style.DimensionScale = scale;
            style.LeaderHasLanding = true;
            style.LeaderLandingLength = TagLandingMm * RebarUnits.MmToModel(doc);
            doc.DimStyles.Modify(style, style.Id, true);
            RhinoApp.WriteLine($"RhinoRebar: created annotation style \"{name}\".");
            // The style is fetched again by name so the caller gets the stored table entry, not
            // the edited copy.
            return doc.DimStyles.FindName(name);
        }

        public static DimensionStyle GetOrCreateMultiRebarStyle(RhinoDoc doc, double scale)
        {
            if (doc == null || !IsValid(scale))
                return null;

            string name = MultiRebarStyleName(scale);
            var existing = doc.DimStyles.FindName(name);
            if (existing != null)
            {
                double modelUnit = RebarUnits.MmToModel(doc);
                double oldFixed = OldFixedExtensionMm * modelUnit;
                double oldLanding = TagLandingMm * modelUnit;
                bool fixedUsesOldDefault = existing.FixedExtensionOn
                    && Math.Abs(existing.FixedExtensionLength - oldFixed) <= oldFixed * 1e-6;
                bool landingUsesOldDefault = Math.Abs(existing.LeaderLandingLength - oldLanding)
                    <= oldLanding * 1e-6;

                if (fixedUsesOldDefault || landingUsesOldDefault)
                {
                    var updated = existing.Duplicate();
                    if (fixedUsesOldDefault)
                        updated.FixedExtensionLength = MultiRebarFixedExtensionMm * modelUnit;
                    if (landingUsesOldDefault)
                        updated.LeaderLandingLength = MultiRebarLandingMm * modelUnit;
                    doc.DimStyles.Modify(updated, existing.Id, true);
                    existing = doc.DimStyles.FindName(name);
                }

                return existing;
            }

            // The plain 1:N style is created first if needed, so the multi-rebar style inherits
            // its text height and scaled settings and model-space scaling is on.
            var baseStyle = GetOrCreateStyle(doc, scale);
            int index = doc.DimStyles.Add(name);
            if (index < 0)
                return null;

            var style = doc.DimStyles[index].Duplicate();
            if (baseStyle != null)
                style.CopyFrom(baseStyle);

            double unit = RebarUnits.MmToModel(doc);
            // All sizes here are in paper millimetres converted to model units; the DimensionScale
            // below enlarges them to 1:N.
            style.ArrowType1 = DimensionStyle.ArrowType.Tick;
            style.ArrowType2 = DimensionStyle.ArrowType.Tick;
            style.ArrowLength = 2 * unit;
            style.ExtensionLineExtension = 1.5 * unit;
            style.ExtensionLineOffset = 1.0 * unit;
            style.DimensionLineExtension = 1.5 * unit;
            style.FixedExtensionOn = true;
            style.FixedExtensionLength = MultiRebarFixedExtensionMm * unit;
            style.LeaderHasLanding = true;
            style.LeaderLandingLength = MultiRebarLandingMm * unit;
            style.LeaderArrowType = DimensionStyle.ArrowType.Tick;
            style.LeaderArrowLength = 2 * unit;
            style.SuppressExtension1 = false;
            style.SuppressExtension2 = false;
            style.SuppressArrow1 = false;
            style.SuppressArrow2 = false;
            style.Prefix = "";
            style.Suffix = "";
            style.DrawTextMask = false;
            style.DimensionScale = scale;
            doc.DimStyles.Modify(style, style.Id, true);
            RhinoApp.WriteLine($"RhinoRebar: created multi-rebar style \"{name}\".");
            return doc.DimStyles.FindName(name);
        }

        public static string MultiRebarStyleName(double scale) => MultiRebarStylePrefix + Format(scale);

        public static bool IsMultiRebarStyle(DimensionStyle style) =>
            style != null && style.Name != null &&
            style.Name.StartsWith(MultiRebarStylePrefix, StringComparison.Ordinal);

        private static void EnsureModelSpaceScaling(RhinoDoc doc)
        {
            if (doc.ModelSpaceAnnotationScalingEnabled)
                return;
            doc.ModelSpaceAnnotationScalingEnabled = true;
            RhinoApp.WriteLine("RhinoRebar: turned on model space annotation scaling (Document Properties > Annotation Styles), so the RhinoRebar 1:N styles are drawn at their scale.");
        }

        /// <summary>Scales of the "RhinoRebar 1:N" styles already in the document, sorted.</summary>
        public static List<double> DocumentScales(RhinoDoc doc)
        {
            var found = new SortedSet<double>();
            if (doc == null)
                return new List<double>(found);

            foreach (var style in doc.DimStyles)
            {
                if (style != null && !style.IsDeleted && style.Name != null &&
                    style.Name.StartsWith(StylePrefix, StringComparison.Ordinal) && TryParse(style.Name.Substring(StylePrefix.Length), out double scale))
                    found.Add(Math.Round(scale, 3));
            }
            return new List<double>(found);
        }

        /// <summary>A Rhino text entity on the given plane, with the given style and justification.</summary>
        public static TextEntity CreateText(string content, Plane plane, DimensionStyle style, TextJustification justification, double heightFactor = 1.0)
        {
            var text = TextEntity.Create(content, plane, style, false, 0, 0);
            if (text == null)
                return null;
            text.Justification = justification;
            // The height is overridden only when the factor is not 1, so ordinary text keeps
            // following its style.
            if (Math.Abs(heightFactor - 1.0) > 1e-9 && style != null)
                text.TextHeight = style.TextHeight * heightFactor;
            return text;
        }

        /// <summary>Commonly used scales.</summary>
        public static readonly double[] CommonScales = { 1, 2, 5, 10, 20, 25, 50, 100, 200, 500 };
    }
}
