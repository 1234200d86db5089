using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace RhinoRebar.Core
{
    /// <summary>Assigns bar marks; bars with the same quantitative signature share a mark within a partition.</summary>
    public static class MarkManager
    {
        /// <summary>Quantitative identity signature (shape + diameter + length + segmentation), excluding the Mark.</summary>
        public static string Signature(RebarMetadata meta)
        {
            // Null metadata gives an empty signature, which matches any other null or empty
            // signature.
            if (meta == null) return string.Empty;

            // Lengths are rounded to whole units, so 1000.4 and 999.6 both give 1000 and share a
            // mark.
            var segs = meta.SegmentLengths == null ? string.Empty
                : string.Join(";", meta.SegmentLengths.Select(l => Math.Round(l).ToString(CultureInfo.InvariantCulture)));
            // Stirrups with 90° hooks get their own shape id so they do not share a signature with
            // plain stirrups; every other shape uses its shape type name.
            string shapeSignature =
                meta.GetShapeTypeEnum() == RebarShapeType.Stirrup &&
                meta.GetHookTypeEnum() == StirrupHookType.Hook90
                    ? "Stirrup90"
                    : meta.GetShapeTypeEnum().ToString();
            // The diameter is not rounded, so 12 and 12.0000001 give different signatures.
            return string.Join("|", new[]
            {
                shapeSignature,
                meta.Diameter.ToString(CultureInfo.InvariantCulture),
                Math.Round(meta.TotalLength).ToString(CultureInfo.InvariantCulture),
                segs
            });
        }

        /// <summary>One metadata per rebar group within the partition ("*" = all), excluding linked copies.</summary>
        private static IEnumerable<RebarMetadata> GroupsInPartition(RhinoDoc doc, string partitionName, Guid excludeGroupId)
        {
            var result = new Dictionary<Guid, RebarMetadata>();
            if (doc == null) return result.Values;
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true
            };

            foreach (var rhObj in doc.Objects.GetObjectList(settings))
            {
                if (!RebarMetadata.TryReadFrom(rhObj, out var m) || m.RebarGroupId == Guid.Empty ||
                    m.RebarGroupId == excludeGroupId || m.IsLinked || result.ContainsKey(m.RebarGroupId)) continue;
                // A null partition on either side is treated as "Default", compared
                // case-insensitively.
                if (partitionName != "*" && !string.Equals(m.Partition ?? "Default", partitionName ?? "Default", StringComparison.OrdinalIgnoreCase))
                    continue;
                result[m.RebarGroupId] = m;
            }

            return result.Values;
        }

        /// <summary>Creation label: the mark of an identical bar within the partition, otherwise maximum integer label +1.</summary>
        public static string MarkForNewBar(RhinoDoc doc, RebarMetadata meta)
        {
            var others = GroupsInPartition(doc, meta.Partition, meta.RebarGroupId);
            string sameSignature = FindIdenticalMark(others, meta);
            if (sameSignature != null) return sameSignature;
            // Only positive integer marks count; with no numbered bars the first mark is "1".
            return (others.Select(m => NumericMark(m.Mark)).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// After a shape change: adopt the mark of an identical bar; otherwise keep the own mark if no
        /// other bar uses it, else take the lowest free number.
        /// </summary>
        public static string MarkAfterShapeChange(RhinoDoc doc, RebarMetadata meta, string oldSignature)
        {
            // An unchanged signature keeps the mark even if another bar has meanwhile taken the
            // same one.
            if (Signature(meta) == oldSignature) return meta.Mark; // signature unchanged
            var others = GroupsInPartition(doc, meta.Partition, meta.RebarGroupId);
            string sameSignature = FindIdenticalMark(others, meta);
            if (sameSignature != null) return sameSignature;
            // The other bar holding this mark keeps it; the changed bar gets a fresh number.
            if (!others.Any(m => string.Equals(m.Mark, meta.Mark, StringComparison.OrdinalIgnoreCase)))
                return meta.Mark; // not shared with anybody; keep the unique mark
            var used = new HashSet<int>(others.Select(m => NumericMark(m.Mark)));
            // Unlike creation, this fills gaps: with marks 1, 2 and 4 in use the result is 3.
            int desired = 1;
            while (used.Contains(desired)) desired++;
            return desired.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Renumbers all bar groups of <paramref name="partition"/> from the start value.
        /// Order: diameter, then length, then current mark; bars with the same signature share a number.
        /// Returns the number of changed groups.
        /// </summary>
        public static int Renumber(RhinoDoc doc, string partition, int startNumber = 1,
                                   bool diameterDescending = false, bool lengthDescending = false)
        {
            var groups = GroupsInPartition(doc, partition, Guid.Empty).ToList();
            int changed = 0;
            // A start below 1 is raised to 1 so every new mark is positive.
            if (startNumber < 1) startNumber = 1;

            // Each partition is numbered independently from the start value.
            var grouped = groups.GroupBy(
                m => m.Partition ?? "Default",
                StringComparer.OrdinalIgnoreCase);
            foreach (var part in grouped)
            {
                var ordered = part.GroupBy(Signature).ToList()
                    .OrderBy(g => diameterDescending ? -g.First().Diameter : g.First().Diameter);
                ordered = lengthDescending
                    ? ordered.ThenByDescending(g => Math.Round(g.First().TotalLength))
                    : ordered.ThenBy(g => Math.Round(g.First().TotalLength));
                // The tie-break uses the lowest current numeric mark; groups with only non-numeric
                // marks sort last.
                ordered = ordered.ThenBy(g => g.Min(m => NumericMark(m.Mark) > 0 ? NumericMark(m.Mark) : int.MaxValue));
                int next = startNumber;
                foreach (var identity in ordered)
                {
                    string newMark = next.ToString(CultureInfo.InvariantCulture); next++;
                    foreach (var meta in identity)
                    {
                        if (meta.Mark == newMark) continue;
                        meta.Mark = newMark;
                        // When the full rebuild fails, the mark is still written to the metadata
                        // and its linked representations.
                        if (!RebarUpdater.UpdateRebarObject(doc, meta, false)) { RebarUpdater.RewriteMetadata(doc, meta); RebarLinks.SyncRepresentations(doc, meta); }
                        changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>In the same partition, another bar with the same signature is chosen by the lowest numeric label.</summary>
        private static string FindIdenticalMark(IEnumerable<RebarMetadata> others, RebarMetadata meta)
        {
            string signature = Signature(meta);
            return others.Where(m => Signature(m) == signature)
                         .OrderBy(m => NumericMark(m.Mark) > 0 ? NumericMark(m.Mark) : int.MaxValue)
                         .Select(m => m.Mark).FirstOrDefault();
        }

        /// <summary>Positive integer mark; non-numeric or non-positive = 0.</summary>
        private static int NumericMark(string mark)
        {
            // "0", "-2", "A" and null all give 0, which the mark counters treat as unnumbered.
            return int.TryParse(mark, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n > 0 ? n : 0;
        }
    }
}
