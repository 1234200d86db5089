/*
 * Holds the attributes of one rebar group, derives its bar count and lengths, and round-trips them
 * through an ArchivableDictionary kept under a fixed key in a geometry's user dictionary. Writing
 * goes through ToDictionary and WriteTo. Reading goes through TryReadFrom, which tries the
 * object's geometry before its attributes, and then FromDictionary, which gives each missing key
 * the default that the property starts with. Leader tags and sketches point back at a group by
 * storing its RebarGroupId under their own keys, so that id is the link between the three kinds of
 * object.
 */
using System;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.Geometry;

namespace RhinoRebar.Core
{
    // Define stirrup hook types (0 = 135 standard hook, 1 = 90 standard hook).
    // Custom hook angles are stored as metadata HookAngle (degrees). Legacy HookCornerIndex*45 is still honored.
    public static class StirrupHookNames
    {
        /// <summary>
        /// Options and Labels are parallel arrays: index 0 is the 135° hook and index 1 the 90°
        /// hook, matching the HookType values.
        /// </summary>
        public static readonly string[] Options = { "Hook135", "Hook90" };
        public static readonly string[] Labels = { "135°", "90°" };
        /// <summary>
        /// Only the Hook90 value yields the 90° label. Any other integer, including out-of-range
        /// ones, falls back to the 135° label, which is the same fallback GetHookTypeEnum uses.
        /// </summary>
        public static string Display(int hookType) => hookType == (int)StirrupHookType.Hook90 ? Labels[1] : Labels[0];
    }

    /// <summary>
    /// Mutable record of one rebar group. It is the unit that is cloned, serialized to a dictionary
    /// and attached to geometry, and sizes and lengths in it are in millimetres where marked so.
    /// </summary>
    public class RebarMetadata
    {
        /// <summary>
        /// Three distinct keys keep rebar data, tag links and sketch links apart in user
        /// dictionaries. Changing any key leaves data already stored under the old key unreadable
        /// by these methods.
        /// </summary>
        public const string DictionaryKey = "RhinoRebar_Data";
        public const string TagDictionaryKey = "RhinoRebar_TagData";
        public const string SketchDictionaryKey = "RhinoRebar_SketchData";

        /// <summary>
        /// Each new instance gets a fresh id. Clone keeps the id, so a clone belongs to the same
        /// group, and FromDictionary replaces a stored empty id with a new one.
        /// </summary>
        public Guid RebarGroupId { get; set; } = Guid.NewGuid();
        public string Mark { get; set; } = "1";
        public string Partition { get; set; } = "Default";
        /// <summary>
        /// Stored as text so it serializes as a string; read it through GetShapeTypeEnum.
        /// </summary>
        public string ShapeType { get; set; } = RebarShapeType.Stirrup.ToString();
        public int Diameter { get; set; } = 10; // mm
        public double Cover { get; set; } = 30.0; // mm
        public double Spacing { get; set; } = 150.0; // mm
        public int Quantity { get; set; } = 1;       // Number of bars in the group
        public int Multiplier { get; set; } = 1;     // Master Multiplier
        public int HookCornerIndex { get; set; } = 0; // Legacy hook angle index, angle = Index*45°
        public int HookType { get; set; } = 0;       // Stirrup: 0 = Hook135, 1 = Hook90
        /// <summary>Hook angle in degrees (negative = use legacy HookCornerIndex).</summary>
        public double HookAngle { get; set; } = -1.0;
        public int PlacementSide { get; set; } = 1;
        public Guid HostCurveId { get; set; } = Guid.Empty;
        public int HostSegmentIndex { get; set; } = -1;
        public double StartNormParam { get; set; } = 0.0;
        public double EndNormParam { get; set; } = 1.0;
        public Point3d StartPoint { get; set; } = Point3d.Unset;
        public Point3d EndPoint { get; set; } = Point3d.Unset;
        /// <summary>
        /// Defaults to the Z axis, and FromDictionary keeps this default when the stored vector is
        /// missing or zero.
        /// </summary>
        public Vector3d PlaneNormal { get; set; } = Vector3d.ZAxis;
        public bool DistributeBySpacing { get; set; } = false;
        /// <summary>
        /// Filled by ApplyShapeLengths. Clone deep-copies it, and a null value becomes an empty
        /// array both there and in ToDictionary.
        /// </summary>
        public double[] SegmentLengths { get; set; } = Array.Empty<double>();
        /// <summary>Sum of segment lengths (mm).</summary>
        public double TotalLength { get; set; } = 0.0;
        /// <summary>Theoretical straight/bar length from geometry (mm).</summary>
        public double BarLength { get; set; } = 0.0;
        /// <summary>Distribution length used to derive the bar count (mm); 0 = N/A.</summary>
        public double DistributionLength { get; set; } = 0.0;
        /// <summary>Base centerline stored with the rebar.</summary>
        public Curve BaseCurve { get; set; }
        /// <summary>
        /// Group this rebar is linked to; Guid.Empty when not linked.
        /// </summary>
        public Guid MasterGroupId { get; set; } = Guid.Empty;
        public double StartLengthOffset { get; set; }
        public double EndLengthOffset { get; set; }
        /// <summary>
        /// Derived only from MasterGroupId, so setting that id to Guid.Empty unlinks the rebar.
        /// </summary>
        public bool IsLinked => MasterGroupId != Guid.Empty;
        public string Comment { get; set; } = string.Empty;

        public RebarShapeType GetShapeTypeEnum()
        {
            // Parsing ignores case, and a null, empty or unrecognised name falls back to Stirrup
            // instead of throwing.
            return Enum.TryParse(ShapeType, true, out RebarShapeType shape) ? shape : RebarShapeType.Stirrup;
        }
        public StirrupHookType GetHookTypeEnum() => HookType == (int)StirrupHookType.Hook90 ? StirrupHookType.Hook90 : StirrupHookType.Hook135;

        public double GetHoopHookAngle()
        {
            // A non-negative HookAngle wins. Otherwise the legacy index is wrapped into 0..7
            // before scaling: -1 gives ((-1 % 8) + 8) % 8 = 7, which is 315°, and 10 gives 2,
            // which is 90°.
            double angle = HookAngle >= 0 ? HookAngle : ((HookCornerIndex % 8) + 8) % 8 * 45.0;
            // Wraps explicit angles into the range below 360, so 405 becomes 45 and 360 becomes 0.
            return angle % 360;
        }

        public bool IsSectionBar
        {
            get
            {
                var s = GetShapeTypeEnum();
                // Longitudinal and circular bars count as section bars. They take their length
                // from BarLength and never derive a count from DistributionLength.
                return s == RebarShapeType.Longitudinal || s == RebarShapeType.CircularBars;
            }
        }

        public bool HasDistributionLength => DistributionLength > 0 && !IsSectionBar;

        public static int QuantityForLength(double length, double spacing)
        {
            // Spacings below 1, including zero and negatives, are treated as 1 so the division
            // stays finite and positive.
            double s = Math.Max(1.0, spacing);
            // Counts bars along the run including both ends. For example, 1500 at 150 gives
            // ceil(10 - 1e-6) + 1 = 11, and 1510 gives 11 + 1 = 12. The 1e-6 keeps a ratio such as
            // 10.0000000001 from floating-point noise from adding a bar, and zero or negative
            // lengths still yield one bar.
            return Math.Max(1, (int)Math.Ceiling(length / s - 1e-6) + 1);
        }

        public void ApplyDistributionLength()
        {
            // Quantity is overwritten only when a positive distribution length applies; otherwise
            // the count already set is kept.
            if (HasDistributionLength)
                Quantity = QuantityForLength(DistributionLength, Spacing);
        }

        public void ApplyShapeLengths(RebarShapeResult shape)
        {
            // Section bars ignore the shape and report their straight BarLength as a single
            // segment.
            if (IsSectionBar)
            {
                SegmentLengths = new[] { BarLength };
                TotalLength = BarLength;
                return;
            }

            // A null shape sets the lengths to an empty array and zero, so no earlier values
            // remain.
            SegmentLengths = shape?.SegmentLengths ?? Array.Empty<double>();
            TotalLength = shape?.TotalLength ?? 0.0;
        }

        /// <summary>Page/layout name of the active view, otherwise the default partition.</summary>
        public static string ResolveActivePartition(RhinoDoc doc, string defaultPartition = "Default")
        {
            // Only a page view with a non-blank name supplies the partition. Model views, a null
            // document and a view without a name all fall to the default, and a blank default
            // becomes "Default".
            if (doc?.Views?.ActiveView is RhinoPageView page && !string.IsNullOrWhiteSpace(page.PageName))
                return page.PageName;
            return string.IsNullOrWhiteSpace(defaultPartition) ? "Default" : defaultPartition;
        }

        public void SyncPartitionFromActiveView(RhinoDoc doc)
        {
            // Unlike ResolveActivePartition, this never resets Partition: outside a named page
            // view the current value is left unchanged.
            if (doc?.Views?.ActiveView is RhinoPageView page && !string.IsNullOrWhiteSpace(page.PageName))
                Partition = page.PageName;
        }

        public RebarMetadata Clone()
        {
            // Copies every property. SegmentLengths and BaseCurve are duplicated so that edits to
            // the clone's array or curve do not reach the original. RebarGroupId is kept, so the
            // clone stays in the same group.
            return new RebarMetadata
            {
                RebarGroupId = RebarGroupId,
                Mark = Mark,
                Partition = Partition,
                ShapeType = ShapeType,
                Diameter = Diameter,
                Cover = Cover,
                Spacing = Spacing,
                Quantity = Quantity,
                Multiplier = Multiplier,
                HookCornerIndex = HookCornerIndex,
                HookType = HookType,
                HookAngle = HookAngle,
                PlacementSide = PlacementSide,
                HostCurveId = HostCurveId,
                HostSegmentIndex = HostSegmentIndex,
                StartNormParam = StartNormParam,
                EndNormParam = EndNormParam,
                StartPoint = StartPoint,
                EndPoint = EndPoint,
                PlaneNormal = PlaneNormal,
                DistributeBySpacing = DistributeBySpacing,
                SegmentLengths = SegmentLengths != null ? (double[])SegmentLengths.Clone() : Array.Empty<double>(),
                TotalLength = TotalLength,
                BarLength = BarLength,
                DistributionLength = DistributionLength,
                BaseCurve = BaseCurve?.DuplicateCurve(),
                StartLengthOffset = StartLengthOffset,
                EndLengthOffset = EndLengthOffset,
                MasterGroupId = MasterGroupId,
                Comment = Comment
            };
        }

        public ArchivableDictionary ToDictionary()
        {
            ArchivableDictionary dict = new ArchivableDictionary();
            dict.Set("RebarGroupId", RebarGroupId);
            // Null strings are written as their defaults, so the dictionary holds no null for
            // these keys.
            dict.Set("Mark", Mark ?? "1");
            dict.Set("Partition", Partition ?? "Default");
            dict.Set("ShapeType", ShapeType ?? RebarShapeType.Stirrup.ToString());
            dict.Set("Diameter", Diameter);
            dict.Set("Cover", Cover);
            dict.Set("Spacing", Spacing);
            dict.Set("Quantity", Quantity);
            dict.Set("Multiplier", Multiplier);
            dict.Set("HookCornerIndex", HookCornerIndex);
            dict.Set("HookType", HookType);
            dict.Set("HookAngle", HookAngle);
            dict.Set("PlacementSide", PlacementSide);
            dict.Set("HostCurveId", HostCurveId);
            dict.Set("HostSegmentIndex", HostSegmentIndex);
            dict.Set("StartNormParam", StartNormParam);
            dict.Set("EndNormParam", EndNormParam);
            dict.Set("StartPoint", StartPoint);
            dict.Set("EndPoint", EndPoint);
            dict.Set("PlaneNormal", PlaneNormal);
            dict.Set("DistributeBySpacing", DistributeBySpacing);
            dict.Set("SegmentLengths", SegmentLengths ?? Array.Empty<double>());
            dict.Set("TotalLength", TotalLength);
            dict.Set("BarLength", BarLength);
            dict.Set("DistributionLength", DistributionLength);
            // The keys from here on are written only when they differ from their defaults.
            // FromDictionary restores the same defaults when a key is absent, so leaving it out
            // still round-trips.
            if (BaseCurve != null)
                dict.Set("BaseCurve", BaseCurve);
            if (StartLengthOffset != 0) dict.Set("StartLengthOffset", StartLengthOffset);
            if (EndLengthOffset != 0) dict.Set("EndLengthOffset", EndLengthOffset);
            if (MasterGroupId != Guid.Empty) dict.Set("MasterGroupId", MasterGroupId);
            // The comment is stored trimmed. A whitespace-only comment is not written and reads
            // back as an empty string.
            if (!string.IsNullOrWhiteSpace(Comment)) dict.Set("Comment", Comment.Trim());
            return dict;
        }

        /// <summary>Writes metadata onto the geometry's UserDictionary.</summary>
        public void WriteTo(GeometryBase geometry)
        {
            if (geometry == null) return;
            // Replaces any earlier rebar entry on this geometry; a null geometry is ignored
            // without error.
            geometry.UserDictionary.Set(DictionaryKey, ToDictionary());
        }

        public static bool TryReadFrom(Rhino.DocObjects.RhinoObject rhObj, out RebarMetadata metadata)
        {
            metadata = null;
            if (rhObj == null) return false;
            // Geometry user data is checked first. The object's attribute dictionary, under the
            // same key, is used only when the geometry has no entry.
            if (TryReadFrom(rhObj.Geometry, out metadata)) return true;
            if (rhObj.Attributes?.HasUserData == true && rhObj.Attributes.UserDictionary != null
                && rhObj.Attributes.UserDictionary.TryGetDictionary(DictionaryKey, out ArchivableDictionary legacy))
            {
                metadata = FromDictionary(legacy);
                return metadata != null;
            }
            return false;
        }

        public static bool TryReadFrom(GeometryBase geometry, out RebarMetadata metadata)
        {
            metadata = null;
            // Geometry without user data, or without an entry under DictionaryKey, gives false and
            // leaves metadata null.
            if (geometry == null || !geometry.HasUserData || geometry.UserDictionary == null)
                return false;
            if (geometry.UserDictionary.TryGetDictionary(DictionaryKey, out ArchivableDictionary dict) && dict != null)
            {
                metadata = FromDictionary(dict);
                return metadata != null;
            }
            return false;
        }

        public static RebarMetadata FromDictionary(ArchivableDictionary dict)
        {
            if (dict == null) return null;
            // Each missing key takes the property's own default, except RebarGroupId, which is
            // read as empty and then replaced below.
            RebarMetadata meta = new RebarMetadata
            {
                RebarGroupId = dict.GetGuid("RebarGroupId", Guid.Empty),
                Mark = dict.GetString("Mark", "1"),
                Partition = dict.GetString("Partition", "Default"),
                ShapeType = dict.GetString("ShapeType", RebarShapeType.Stirrup.ToString()),
                Diameter = dict.GetInteger("Diameter", 10),
                Cover = dict.GetDouble("Cover", 30.0),
                Spacing = dict.GetDouble("Spacing", 150.0),
                Quantity = dict.GetInteger("Quantity", 1),
                Multiplier = dict.GetInteger("Multiplier", 1),
                HookCornerIndex = dict.GetInteger("HookCornerIndex", 0),
                HookType = dict.GetInteger("HookType", 0),
                HookAngle = dict.GetDouble("HookAngle", -1.0),
                PlacementSide = dict.GetInteger("PlacementSide", 1),
                HostCurveId = dict.GetGuid("HostCurveId", Guid.Empty),
                HostSegmentIndex = dict.GetInteger("HostSegmentIndex", -1),
                StartNormParam = dict.GetDouble("StartNormParam", 0.0),
                EndNormParam = dict.GetDouble("EndNormParam", 1.0),
                StartPoint = dict.GetPoint3d("StartPoint", Point3d.Unset),
                EndPoint = dict.GetPoint3d("EndPoint", Point3d.Unset),
                DistributeBySpacing = dict.GetBool("DistributeBySpacing", false),
                TotalLength = dict.GetDouble("TotalLength", 0.0),
                DistributionLength = dict.GetDouble("DistributionLength", 0.0),
                StartLengthOffset = dict.GetDouble("StartLengthOffset", 0.0),
                EndLengthOffset = dict.GetDouble("EndLengthOffset", 0.0),
                MasterGroupId = dict.GetGuid("MasterGroupId", Guid.Empty),
                Comment = dict.GetString("Comment", string.Empty)
            };
            // BarLength falls back to the stored TotalLength, so a dictionary without it still
            // yields a usable bar length.
            meta.BarLength = dict.GetDouble("BarLength", meta.TotalLength);
            // PlaneNormal is read by type check rather than a typed getter. A missing, non-vector
            // or zero value keeps the Z-axis default.
            if (dict.TryGetValue("PlaneNormal", out object planeObj) && planeObj is Vector3d planeVec && !planeVec.IsZero)
                meta.PlaneNormal = planeVec;
            // Only a stored double array is accepted; any other type gives an empty array.
            if (dict.TryGetValue("SegmentLengths", out object segObj) && segObj is double[] segArr)
                meta.SegmentLengths = segArr;
            else
                meta.SegmentLengths = Array.Empty<double>();
            // The curve is duplicated, so the metadata does not share the dictionary's curve
            // instance.
            if (dict.TryGetValue("BaseCurve", out object baseObj) && baseObj is Curve baseCurve)
                meta.BaseCurve = baseCurve.DuplicateCurve();
            if (meta.RebarGroupId == Guid.Empty)
                meta.RebarGroupId = Guid.NewGuid();
            return meta;
        }

        public string FormatTagText()
        {
            // With Mark "A", Quantity 11, Diameter 10 and Spacing 152.6 this gives "[A] 11
            // Ø10/153", since the spacing is rounded to a whole number.
            string txt = $"[{Mark}] {Quantity} Ø{Diameter}/{Spacing:0}";
            if (!string.IsNullOrWhiteSpace(Comment))
                txt += $"\r\n{Comment.Trim()}";
            return txt;
        }

        public static void SetTagAssociation(GeometryBase leaderGeom, Guid targetRebarGroupId)
        {
            if (leaderGeom == null) return;
            var tagDict = new ArchivableDictionary();
            tagDict.Set("TargetRebarGroupId", targetRebarGroupId);
            // Overwrites any earlier tag link on the leader, and stores only the target group id.
            leaderGeom.UserDictionary.Set(TagDictionaryKey, tagDict);
        }

        public static bool TryGetTagAssociation(GeometryBase geom, out Guid targetRebarGroupId)
        {
            targetRebarGroupId = Guid.Empty;
            if (geom == null || !geom.HasUserData || geom.UserDictionary == null) return false;
            if (geom.UserDictionary.TryGetDictionary(TagDictionaryKey, out ArchivableDictionary tagDict) && tagDict != null)
            {
                targetRebarGroupId = tagDict.GetGuid("TargetRebarGroupId", Guid.Empty);
                // An empty stored id counts as no link, so a tag set with Guid.Empty reads back as
                // not associated.
                return targetRebarGroupId != Guid.Empty;
            }
            return false;
        }

        public static void SetSketchAssociation(GeometryBase sketchGeom, Guid targetRebarGroupId, Point3d insertionPoint,
            double barLength = 0.0)
        {
            if (sketchGeom == null) return;
            var dict = new ArchivableDictionary();
            dict.Set("TargetRebarGroupId", targetRebarGroupId);
            dict.Set("InsertionPoint", insertionPoint);
            // A bar length is stored only when it is positive, and GetSketchBarLength reads a
            // missing one as 0.
            if (barLength > 0) dict.Set("BarLength", barLength);
            sketchGeom.UserDictionary.Set(SketchDictionaryKey, dict);
        }

        public static double GetSketchBarLength(GeometryBase geom)
        {
            // Returns 0 when the geometry or its dictionary is null, when there is no sketch
            // entry, or when the entry holds no BarLength.
            if (geom?.UserDictionary != null && geom.UserDictionary.TryGetDictionary(SketchDictionaryKey, out ArchivableDictionary dict) && dict != null)
                return dict.GetDouble("BarLength", 0.0);
            return 0.0;
        }

        public static bool TryGetSketchAssociation(GeometryBase geom, out Guid targetRebarGroupId, out Point3d insertionPoint)
        {
            targetRebarGroupId = Guid.Empty;
            insertionPoint = Point3d.Unset;
            if (geom == null || !geom.HasUserData || geom.UserDictionary == null) return false;
            if (geom.UserDictionary.TryGetDictionary(SketchDictionaryKey, out ArchivableDictionary dict) && dict != null)
            {
                targetRebarGroupId = dict.GetGuid("TargetRebarGroupId", Guid.Empty);
                insertionPoint = dict.GetPoint3d("InsertionPoint", Point3d.Unset);
                // Success depends only on the group id, so insertionPoint can still be
                // Point3d.Unset when this returns true.
                return targetRebarGroupId != Guid.Empty;
            }
            return false;
        }
    }
}
