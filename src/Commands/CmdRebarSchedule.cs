/*
 * Builds a rebar schedule table from the rebar metadata stored on document objects and draws it as
 * grouped lines and text, either on a layout or in model space. The command asks for a partition,
 * and BuildRows merges the bars into rows keyed by partition, mark, diameter and rounded cut
 * length. GetScheduleOriginPoint previews the table outline while the user picks its top-left
 * corner, and DrawScheduleTable then adds the objects inside one undo record. Every object of a
 * table carries the same user strings (id, partition, scale) and the same new group, and TableKey
 * joins the id and group into the table's identity. The update, rescale and redraw helpers use
 * that key to find a table's objects, delete them, and draw the table again at the same top-left
 * corner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands;

/// <summary>
///   Draws a fully dynamic schedule of bars as editable 'Text' + 'Line' objects on the layout.
///   Each drawn table keeps its recipe (stored partition) and can be re-drawn later.
/// </summary>
public class CmdRebarSchedule : LicensedCommand
{
    /// <summary>
    /// Command name typed at the Rhino command line.
    /// </summary>
    public override string EnglishName => "rrSchedule";

    /// <summary>
    /// One aggregated line of the schedule; lengths are in mm for a single bar and in metres for
    /// the total.
    /// </summary>
    private sealed class ScheduleRow
    {
        public string Partition { get; set; }
        public string Mark { get; set; }
        public int Diameter { get; set; }
        public int TotalQuantity { get; set; }
         public double SingleLengthMm { get; set; }
        public double TotalLengthM { get; set; }
        public double TotalWeightKg { get; set; }
    }

    /// <summary>
    /// Headers and widths pair up index by index, and widths are in paper millimetres (they sum to
    /// 107) before scaling to document units.
    /// </summary>
    private static readonly string[] ColumnHeaders = { "Mark", "Dia (mm)", "Qty", "Length (mm)", "Total (m)", "Weight (kg)" };
    private static readonly double[] ColumnWidths = { 12.5, 16.5, 15.0, 21.0, 21.0, 21.0 };
    /// <summary>
    /// This width is placed in front of ColumnWidths only when every partition is scheduled, so
    /// that the Partition column fits.
    /// </summary>
    private const double PartitionColumnWidth = 30.0;
    private const double RowHeight = 6.25;

    /// <summary>
    /// Every object of a drawn table is stamped with these three keys, and TableKey,
    /// StoredPartition and StoredScale read them back later to find and re-create the table.
    /// </summary>
    private const string ScheduleIdKey = "RhinoRebar_ScheduleId";
    private const string SchedulePartitionKey = "RhinoRebar_SchedulePartition";
    private const string ScheduleScaleKey = "RhinoRebar_ScheduleScale";

    /// <summary>
    /// When allPartitions is false this returns the shared static array itself, so callers only
    /// read from it; DrawScheduleTable and the preview both take their widths from here, which
    /// keeps the two in step.
    /// </summary>
    private static double[] ColumnWidthsFor(bool allPartitions) =>
        allPartitions
            ? new[] { PartitionColumnWidth }.Concat(ColumnWidths).ToArray()
            : ColumnWidths;

    protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
    {
        string filterPartition = RebarMetadata.ResolveActivePartition(
            doc, RhinoRebarPlugin.Instance?.DefaultMetadata?.Partition ?? "Default");

        // A null result means the prompt ended without a partition, and the command returns the
        // result that Ask handed back through exit.
        filterPartition = PartitionPrompt.Ask(doc, "Partition to schedule", filterPartition, out Result exit);
        if (filterPartition is null) return exit;

        // Passed by ref because BuildRows may change the filter to "*" when the chosen partition
        // has no bars, and the title and column layout then follow that change.
        var rows = BuildRows(doc, ref filterPartition);
        // Null means no rebar metadata was found at all; an empty list, left when every bar is a
        // linked duplicate, still goes on to draw an empty table.
        if (rows is null)
        {
            RhinoApp.WriteLine("No RhinoRebar objects found in the document to schedule.");
            return Result.Nothing;
        }

        Guid pageViewport = DrawingSpace.ActivePageViewportId(doc);
        // Layout tables are sized in paper mm, so their scale is 1; in model space the annotation
        // scale multiplies every size, so at 1:50 with a mm-to-unit factor of 1 a 6.25 row becomes
        // 312.5 units high.
        double scale = pageViewport != Guid.Empty ? 1.0 : AnnotationScales.GetCurrentScale(doc);

        // The preview uses the same units-per-paper-mm factor that DrawScheduleTable computes, so
        // the outline matches the drawn table.
        var gp = new GetScheduleOriginPoint(rows.Count, filterPartition == "*",
            PaperMmToUnits(doc, pageViewport != Guid.Empty) * scale);
        gp.SetCommandPrompt(pageViewport != Guid.Empty
            ? "Pick top-left insertion point for Rebar Schedule table (on the layout)"
            : $"Pick top-left insertion point for Rebar Schedule table (scale 1:{AnnotationScales.Format(scale)})");

        if (gp.Get() != GetResult.Point) return gp.CommandResult();
        Point3d topLeft = gp.Point();

        var record = doc.BeginUndoRecord("Create RhinoRebar Schedule");
        try
        {
            DrawScheduleTable(doc, topLeft, filterPartition, rows, scale, pageViewport);
            doc.Views.Redraw();
        }
        finally
        {
            // The undo record is closed in finally even if drawing throws, and only when
            // BeginUndoRecord returned a valid serial number.
            if (record > 0) doc.EndUndoRecord(record);
        }

        return Result.Success;
    }

    /// <summary>
    /// Includes hidden and locked objects; used for finding table objects and for checking which
    /// bar groups exist.
    /// </summary>
    private static readonly ObjectEnumeratorSettings AllObjects = new()
    {
        NormalObjects = true,
        LockedObjects = true,
        HiddenObjects = true,
    };

    /// <summary>
    ///   Collects and aggregates rebar metadata for schedule rows. The requested partition takes
    ///   precedence; when no bars match it, falls back to all partitions and reports the change.
    /// </summary>
    private static List<ScheduleRow> BuildRows(RhinoDoc doc, ref string filterPartition)
    {
        // Keyed by RebarGroupId, so a bar set that is spread over several objects is counted once.
        var meta = new Dictionary<Guid, RebarMetadata>();
        void Collect(string onlyPartition)
        {
            meta.Clear();
            // Hidden objects are left out here, unlike AllObjects, so hidden bars do not appear in
            // the schedule.
            var set = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true, HiddenObjects = false };
            foreach (var obj in doc.Objects.GetObjectList(set))
            {
                if (!RebarMetadata.TryReadFrom(obj, out RebarMetadata m)) continue;
                // The first object read for a group supplies that group's metadata, and later
                // objects of the same group are skipped.
                if (meta.ContainsKey(m.RebarGroupId)) continue;
                // Partition matching ignores case, and "*" accepts every partition.
                if (onlyPartition != "*" && !string.Equals(m.Partition, onlyPartition, StringComparison.OrdinalIgnoreCase)) continue;
                meta[m.RebarGroupId] = m;
            }
        }

        Collect(filterPartition);
        if (meta.Count == 0 && filterPartition != "*")
        {
            RhinoApp.WriteLine($"RhinoRebar: no bars in partition '{filterPartition}', scheduling all partitions.");
            filterPartition = "*";
            Collect("*");
        }

        // Null tells callers that the document holds no matching rebar at all.
        if (meta.Count == 0) return null;

        // A linked bar whose master set is still in the model would count the same physical bar
        // twice, so it is dropped; a link whose master was deleted still schedules the bar on its own.
        var liveGroups = new HashSet<Guid>();
        // This scan covers hidden objects and every partition, so a master that is hidden or lives
        // in another partition still counts as present.
        foreach (var raw in doc.Objects.GetObjectList(AllObjects))
            if (RebarMetadata.TryReadFrom(raw, out RebarMetadata m)) liveGroups.Add(m.RebarGroupId);
        var staleLinks = new List<Guid>();
        foreach (var group in meta.Values.Where(m => m.IsLinked))
        {
            if (liveGroups.Contains(group.MasterGroupId)) staleLinks.Add(group.RebarGroupId);
            else RhinoApp.WriteLine($"RhinoRebar: bar [{group.Mark}] is linked to a bar that is no longer in the model; it is scheduled on its own.");
        }
        // Removed after the loop, because the dictionary cannot change while its values are being
        // enumerated.
        foreach (var stale in staleLinks) meta.Remove(stale);
        if (meta.Count == 0) return new List<ScheduleRow>();

        // Bars merge only when partition, mark, diameter and cut length rounded to whole mm all
        // match; a null partition becomes "Default" and a null mark becomes "1". Rows sort by
        // partition, then numeric marks ascending, then non-numeric marks by text, so "10", "2"
        // and "A" come out as 2, 10, A.
        return meta.Values
            .GroupBy(m => new
            {
                Partition = m.Partition ?? "Default",
                Mark = m.Mark ?? "1",
                m.Diameter,
                CutLengthMm = Math.Round(m.TotalLength, 0)
            })
            .OrderBy(g => g.Key.Partition)
            .ThenBy(g => int.TryParse(g.Key.Mark, out int mk) ? mk : int.MaxValue)
            .ThenBy(g => g.Key.Mark)
            .Select(g =>
            {
                // Each group member adds Quantity times Multiplier, with zero or negative values
                // clamped to 1: quantity 4 and multiplier 3 give 12, and quantity 0 with
                // multiplier 1 gives 1.
                int totalQty = g.Sum(x => Math.Max(1, x.Quantity) * Math.Max(1, x.Multiplier));
                double singleLenM = g.Key.CutLengthMm / 1000.0;
                double totalLenM = totalQty * singleLenM;
                // Unit mass in kg/m from the diameter in mm: for 12 mm, 144 / 162.2 gives about
                // 0.888 kg/m.
                double unitWeight = g.Key.Diameter * g.Key.Diameter / 162.2;
                // For example, 12 bars of 2.5 m give 30 m, and 30 × 0.888 is about 26.6 kg.
                double totalMass = totalLenM * unitWeight;
                return new ScheduleRow
                {
                    Partition = g.Key.Partition,
                    Mark = g.Key.Mark,
                    Diameter = g.Key.Diameter,
                    TotalQuantity = totalQty,
                    SingleLengthMm = g.Key.CutLengthMm,
                    TotalLengthM = totalLenM,
                    TotalWeightKg = totalMass,
                };
            })
            .ToList();
    }

    /// <summary>
    ///   Re-draws every placed schedule with its stored partition so it stays in sync
    ///   with the current rebar model. Returns the number of tables re-drawn.
    /// </summary>
    internal static int UpdatePlacedSchedules(RhinoDoc doc)
    {
        // Objects are collected per table key, so each placed table is redrawn once no matter how
        // many lines and texts it has.
        var groups = new Dictionary<string, List<RhinoObject>>();
        foreach (RhinoObject obj in doc.Objects.GetObjectList(AllObjects))
        {
            string key = TableKey(obj);
            if (key is null) continue;
            if (!groups.TryGetValue(key, out var list))
            {
                list = new List<RhinoObject>();
                groups[key] = list;
            }
            list.Add(obj);
        }

        int updated = 0;
        foreach (List<RhinoObject> group in groups.Values)
        {
            // Every object of a table carries the same partition string, so the first object is
            // enough; a missing value means all partitions.
            string storedPartition = group[0].Attributes.GetUserString(SchedulePartitionKey) ?? "*";
            // No scale is passed here, so RedrawTable falls back to the scale stamped on the
            // table.
            if (RedrawTable(doc, group, storedPartition) != null) updated++;
        }
        return updated;
    }

    /// <summary>
    ///   Re-draws the tables the given objects belong to at the given annotation scale.
    ///   Returns the number of tables re-drawn.
    /// </summary>
    internal static int RescaleTables(RhinoDoc doc, IEnumerable<RhinoObject> objects, double scale)
    {
        // The set removes duplicate keys, so selecting several objects of one table redraws that
        // table only once.
        var keys = new HashSet<string>();
        foreach (RhinoObject obj in objects)
        {
            string key = TableKey(obj);
            if (key != null) keys.Add(key);
        }
        int updated = 0;
        foreach (string key in keys)
        {
            // The table's objects are looked up in the document again, because the passed objects
            // may be only part of the table.
            var group = ObjectsOfTable(doc, key);
            if (group.Count == 0) continue;
            if (RedrawTable(doc, group, StoredPartition(group[0]), scale) != null) updated++;
        }
        return updated;
    }

    /// <summary>Document units per paper mm: model units on the model, layout units in a viewport.</summary>
    private static double PaperMmToUnits(RhinoDoc doc, bool onLayout)
    {
        if (!onLayout) return RebarUnits.MmToModel(doc);
        // The result is the page-unit length of one millimetre; a zero, NaN or infinite factor
        // falls back to 1.0.
        double f = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.PageUnitSystem);
        return f > 0 && !double.IsNaN(f) && !double.IsInfinity(f) ? f : 1.0;
    }

    /// <summary>The scale stamped on a table, falling back to the current annotation scale
    /// when none is stored.</summary>
    private static double StoredScale(RhinoDoc doc, RhinoObject obj) =>
        AnnotationScales.TryParse(obj?.Attributes.GetUserString(ScheduleScaleKey), out double s)
            ? s
            : AnnotationScales.GetCurrentScale(doc);

    /// <summary>
    ///   A table's own identity: the id stamped at draw time plus the first group
    ///   the object belongs to.
    /// </summary>
    internal static string TableKey(RhinoObject obj)
    {
        // Objects without a schedule id return null, and that is how callers skip everything that
        // is not a schedule.
        string id = obj?.Attributes.GetUserString(ScheduleIdKey);
        if (string.IsNullOrEmpty(id)) return null;
        int[] groups = obj.Attributes.GetGroupList();
        // The key is built as id + "#" + first group index, or -1 when the object has no group;
        // RedrawTable returns keys in the same form.
        return id + "#" + (groups is { Length: > 0 } ? groups[0] : -1);
    }

    /// <summary>The partition recipe a table was drawn with ("*" for all).</summary>
    internal static string StoredPartition(RhinoObject obj)
    {
        string p = obj?.Attributes.GetUserString(SchedulePartitionKey);
        return p ?? "*";
    }

    /// <summary>
    ///   Redraws one table in place for the given partition (used to switch a placed
    ///   table's partition without creating a new one). Keeps the top-left anchor.
    ///   Returns the new table key.
    /// </summary>
    internal static string RedrawSchedule(RhinoDoc doc, string tableKey, string partition) =>
        RedrawTable(doc, ObjectsOfTable(doc, tableKey), partition);

    /// <summary>The partition recipe of a placed table.</summary>
    internal static string PartitionOf(RhinoDoc doc, string tableKey)
    {
        // Returns null when no object has the key, and also when the first object has no stored
        // partition.
        var group = ObjectsOfTable(doc, tableKey);
        return group.Count > 0 ? group[0].Attributes.GetUserString(SchedulePartitionKey) : null;
    }

    /// <summary>
    /// Scans every document object for each call and compares the full keys.
    /// </summary>
    private static List<RhinoObject> ObjectsOfTable(RhinoDoc doc, string tableKey)
    {
        var result = new List<RhinoObject>();
        foreach (RhinoObject obj in doc.Objects.GetObjectList(AllObjects))
            if (TableKey(obj) == tableKey) result.Add(obj);
        return result;
    }

    /// <summary>Sorted list of partitions present in the document (used by the UI switcher).</summary>
    internal static List<string> DocumentPartitions(RhinoDoc doc)
    {
        // The set ignores case, so "Slab" and "slab" appear once, spelled as first seen; hidden
        // bars are not listed.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var obj in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = false }))
            if (RebarMetadata.TryReadFrom(obj, out RebarMetadata m)) set.Add(m.Partition ?? "Default");
        return set.ToList();
    }

    /// <summary>
    ///   Deletes every object of an existing table and redraws it at the same top-left spot
    ///   for the requested partition. Returns the new table key.
    /// </summary>
    private static string RedrawTable(RhinoDoc doc, List<RhinoObject> objects, string partition,
        double? scale = null)
    {
        // An empty object list means the table no longer exists, and null reports that no redraw
        // happened.
        if (objects.Count == 0) return null;

        Guid pageViewport = DrawingSpace.PageViewportOf(objects[0]);
        // A table on a layout always redraws at scale 1, so any requested scale only affects
        // tables in model space.
        double mmScale = pageViewport != Guid.Empty ? 1.0 : scale ?? StoredScale(doc, objects[0]);

        // Top-left is taken from the union of all bounding boxes as min X, max Y and min Z, the
        // same corner DrawScheduleTable starts from.
        var bb = objects.Aggregate(BoundingBox.Empty, (a, o) => { a.Union(o.Geometry.GetBoundingBox(true)); return a; });
        if (!bb.IsValid) return null;
        Point3d topLeft = new Point3d(bb.Min.X, bb.Max.Y, bb.Min.Z);
        // A stored partition that no longer has bars becomes "*" here; with no rebar left at all
        // the table is redrawn empty instead of vanishing.
        var rows = BuildRows(doc, ref partition) ?? new List<ScheduleRow>();

        // The old objects are deleted before the new table is drawn at the same spot.
        foreach (RhinoObject obj in objects) doc.Objects.Delete(obj, true, true);

        string key = Guid.NewGuid().ToString();
        int scheduleGroup = DrawScheduleTable(doc, topLeft, partition, rows, mmScale, pageViewport, key);
        // The new objects belong only to scheduleGroup, so this string equals what TableKey
        // returns for them.
        return key + "#" + scheduleGroup;
    }

    private static int DrawScheduleTable(RhinoDoc doc, Point3d topLeft, string titlePartition,
        List<ScheduleRow> rows, double scale, Guid pageViewportId, string scheduleId = null)
    {
        int layerIndex = LayerManager.GetLayerIndex(doc, LayerManager.TextLayer);
        // A fresh group per draw gives every table a distinct second part in its key.
        int scheduleGroup = doc.Groups.Add();

        bool onLayout = pageViewportId != Guid.Empty;
        // document units per paper mm at this scale
        double paperToModel = PaperMmToUnits(doc, onLayout) * scale;
        // On a layout the text gets a fixed 2.5 mm paper height; in model space the style's height is used.
        var style = AnnotationScales.GetOrCreateStyle(doc, scale);
        // A height of 0 in model space tells AddCellText to keep the style's own text height.
        double fixedTextHeight = onLayout ? AnnotationScales.PaperTextHeightMm * paperToModel : 0.0;
        bool allPartitions = titlePartition == "*";
        double[] widths = ColumnWidthsFor(allPartitions).Select(w => w * paperToModel).ToArray();
        string[] headers = allPartitions ? new[] { "Partition" }.Concat(ColumnHeaders).ToArray() : ColumnHeaders;
        double totalW = widths.Sum();
        double rH = RowHeight * paperToModel;
        // Three extra bands hold the title, the header and the footer: 5 data rows give 8 bands
        // and 9 horizontal lines.
        int totalRows = rows.Count + 3;
        double totalH = totalRows * rH;

        var attr = new ObjectAttributes
        {
            LayerIndex = layerIndex,
            Name = "RhinoRebar_Schedule",
            PlotColorSource = ObjectPlotColorSource.PlotColorFromObject,
            PlotColor = Color.Black,
        };
        // One attributes object is shared by every line and text, so all of them get the same
        // group, layer and stored keys.
        attr.AddToGroup(scheduleGroup);
        DrawingSpace.Apply(attr, pageViewportId);
        attr.SetUserString(ScheduleIdKey, scheduleId ?? Guid.NewGuid().ToString());
        attr.SetUserString(SchedulePartitionKey, titlePartition);
        attr.SetUserString(ScheduleScaleKey, AnnotationScales.Format(scale));

        // Horizontal lines
        for (int i = 0; i <= totalRows; i++)
        {
            double y = topLeft.Y - i * rH;
            var line = new LineCurve(new Point3d(topLeft.X, y, topLeft.Z),
                                     new Point3d(topLeft.X + totalW, y, topLeft.Z));
            DrawingSpace.Keep(doc, doc.Objects.AddCurve(line, attr), attr);
        }

        // Vertical lines
        DrawingSpace.Keep(doc, doc.Objects.AddCurve(new LineCurve(topLeft, new Point3d(topLeft.X, topLeft.Y - totalH, topLeft.Z)), attr), attr);
        DrawingSpace.Keep(doc, doc.Objects.AddCurve(new LineCurve(new Point3d(topLeft.X + totalW, topLeft.Y, topLeft.Z), new Point3d(topLeft.X + totalW, topLeft.Y - totalH, topLeft.Z)), attr), attr);

        // Inner dividers run from the bottom of the title band to the top of the footer band,
        // which leaves the title and footer as single full-width cells.
        double dividerX = topLeft.X;
        for (int i = 0; i < widths.Length - 1; i++)
        {
            dividerX += widths[i];
            var line = new LineCurve(new Point3d(dividerX, topLeft.Y - rH, topLeft.Z),
                                     new Point3d(dividerX, topLeft.Y - (rows.Count + 2) * rH, topLeft.Z));
            DrawingSpace.Keep(doc, doc.Objects.AddCurve(line, attr), attr);
        }

        // Title
        string titleText = titlePartition == "*" ? "REBAR SCHEDULE - ALL PARTITIONS" : $"REBAR SCHEDULE - PARTITION: {titlePartition}";
        // Centred in the first band, at 1.15 times the normal text height.
        AddCellText(doc, attr, new Point3d(topLeft.X + totalW * 0.5, topLeft.Y - rH * 0.5, topLeft.Z),
            titleText, style, fixedTextHeight, 1.15);

        // Header
        double headerX = topLeft.X;
        for (int c = 0; c < headers.Length; c++)
        {
            // Header texts sit at the middle of the second band, centred in each column.
            var pt = new Point3d(headerX + widths[c] * 0.5, topLeft.Y - rH * 1.5, topLeft.Z);
            AddCellText(doc, attr, pt, headers[c], style, fixedTextHeight);
            headerX += widths[c];
        }

        // Rows
        double accMass = 0;
        for (int r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            accMass += row.TotalWeightKg;
            // Data row r is centred 2.5 + r row heights below the top, right under the header.
            double y = topLeft.Y - rH * (2.5 + r);
            // The order here must match ColumnHeaders and ColumnWidths.
            string[] texts = new[]
            {
                row.Mark, $"Ø{row.Diameter}", row.TotalQuantity.ToString(), $"{row.SingleLengthMm:0}", $"{row.TotalLengthM:0.00}", $"{row.TotalWeightKg:0.0}"
            };
            // The partition text goes first, matching the extra header and width placed in front.
            if (allPartitions) texts = new[] { row.Partition }.Concat(texts).ToArray();
            double cellX = topLeft.X;
            for (int c = 0; c < texts.Length; c++)
            {
                var pt = new Point3d(cellX + widths[c] * 0.5, y, topLeft.Z);
                AddCellText(doc, attr, pt, texts[c], style, fixedTextHeight);
                cellX += widths[c];
            }
        }

        // Footer
        double footerY = topLeft.Y - rH * (rows.Count + 2.5);
        // Centred in the last band, at index rows.Count + 2.
        AddCellText(doc, attr, new Point3d(topLeft.X + totalW * 0.5, footerY, topLeft.Z),
            $"TOTAL STEEL MASS: {accMass:0.0} kg", style, fixedTextHeight, 1.05);

        return scheduleGroup;
    }

    private static void AddCellText(RhinoDoc doc, ObjectAttributes attr, Point3d center, string content,
        DimensionStyle style, double fixedTextHeight, double heightFactor = 1.0)
    {
        // The plane origin sits at the cell centre and the text is justified MiddleCenter, so each
        // text is centred in its cell.
        var plane = Plane.WorldXY;
        plane.Origin = center;
        var text = AnnotationScales.CreateText(
            content, plane, style, TextJustification.MiddleCenter, heightFactor);
        if (text is null) return;
        // A fixed height overrides the style's text height when given.
        if (fixedTextHeight > 0) text.TextHeight = fixedTextHeight * heightFactor;
        DrawingSpace.Keep(doc, doc.Objects.AddText(text, attr), attr);
    }

    /// <summary>
    /// Point getter that draws the table's outer rectangle at the cursor, sized from the row count
    /// and the partition mode.
    /// </summary>
    private sealed class GetScheduleOriginPoint : GetPoint
    {
        private readonly int _rowCount;
        private readonly bool _allPartitions;
        private readonly double _paperToModel;

        public GetScheduleOriginPoint(int rowCount, bool allPartitions, double paperToModel)
        {
            _rowCount = rowCount;
            _allPartitions = allPartitions;
            _paperToModel = paperToModel;
        }

        protected override void OnDynamicDraw(GetPointDrawEventArgs e)
        {
            base.OnDynamicDraw(e);
            // Width and height use the same formula as DrawScheduleTable: the column widths plus
            // rows + 3 bands, scaled by the paper-to-document factor.
            double w = ColumnWidthsFor(_allPartitions).Sum() * _paperToModel;
            double h = (_rowCount + 3) * RowHeight * _paperToModel;
            var p = e.CurrentPoint;
            var pTR = new Point3d(p.X + w, p.Y, p.Z);
            var pBR = new Point3d(p.X + w, p.Y - h, p.Z);
            var pBL = new Point3d(p.X, p.Y - h, p.Z);
            Color col = Color.FromArgb(40, 200, 100);
            e.Display.DrawPolyline(new[] { p, pTR, pBR, pBL, p }, col, 2);
        }
    }
}
