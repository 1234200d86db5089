/*
 * Links one picked master rebar drawing to other drawings of the same bar, or removes such links
 * through the Unlink option. The master pick and the drawings pick both accept only curves
 * carrying readable rebar metadata, and the drawings pick also leaves out the master's own group.
 * The drawings are reduced to one per group, and each is passed to RebarLinks.Link inside a single
 * undo record. If the master is a section bar and exactly one other group was picked that is
 * neither a section bar nor linked, the two swap roles so the plan bar becomes the master.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands;

/// <summary>
/// Links several drawings of the same bar into one schedule entry: the bar that counts
/// is picked, then the other drawings (section circles, plan polylines) of that bar.
/// </summary>
public class CmdLinkRebar : LicensedCommand
{
    public override string EnglishName => "rrLink";

    protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
    {
        var go = new GetObject();
        go.SetCommandPrompt("Select the bar that counts (master)");
        go.GeometryFilter = ObjectType.Curve;
        go.SubObjectSelect = false;
        // Only curves whose rebar metadata can be read are offered for the master pick.
        go.SetCustomGeometryFilter(IsRebar);
        var unlinkOption = go.AddOption("Unlink");
        var res = go.Get();
        // Choosing Unlink hands the whole command to RunUnlink before any master is picked.
        if (res == GetResult.Option && go.OptionIndex() == unlinkOption)
        {
            return RunUnlink(doc);
        }
        if (res != GetResult.Object)
        {
            return go.CommandResult();
        }

        // The metadata is read again to get the record itself, since the filter only answered yes
        // or no.
        if (!RebarMetadata.TryReadFrom(go.Object(0).Object(), out var master))
        {
            return Result.Failure;
        }

        var getDrawings = new GetObject();
        getDrawings.SetCommandPrompt($"Select the other drawings of bar [{master.Mark}] (section or view)");
        getDrawings.GeometryFilter = ObjectType.Curve;
        getDrawings.SubObjectSelect = false;
        // Allow window-selecting whole contents; only valid drawings remain selectable.
        getDrawings.GroupSelect = true;
        // Pre-selection is turned off, so drawings are always picked after this prompt and the
        // master stays out of the set.
        getDrawings.EnablePreSelect(false, true);
        getDrawings.DeselectAllBeforePostSelect = false;
        // Captured so the filter rejects every drawing in the master's group, including the master
        // itself.
        var masterGroupId = master.RebarGroupId;
        getDrawings.SetCustomGeometryFilter((obj, geom, ci) =>
            RebarMetadata.TryReadFrom(obj, out var m) && m.RebarGroupId != masterGroupId);
        // At least one drawing is required and there is no upper limit.
        if (getDrawings.GetMultiple(1, 0) != GetResult.Object)
        {
            return getDrawings.CommandResult();
        }

        // One link per bar: drawings of the same bar are linked to each other already.
        var byGroup = new Dictionary<Guid, RebarMetadata>();
        foreach (var oref in getDrawings.Objects())
        {
            // Only the first drawing seen per group is kept. For example, two circles of group A
            // and one polyline of group B give two Link calls.
            if (RebarMetadata.TryReadFrom(oref.Object(), out var m) && !byGroup.ContainsKey(m.RebarGroupId))
            {
                byGroup[m.RebarGroupId] = m;
            }
        }

        // A selected section view of a bar whose plan line exists wins as master:
        // the counted bar is the one that has a bar length, the section's is 0.
        if (master.IsSectionBar && byGroup.Count == 1)
        {
            RebarMetadata? planMaster = null;
            // With exactly one entry, this loop just takes the single value, so the null-forgiving
            // dereference below always has a value.
            foreach (var candidate in byGroup.Values)
            {
                planMaster = candidate;
            }

            if (!planMaster!.IsSectionBar && !planMaster.IsLinked)
            {
                RhinoApp.WriteLine($"RhinoRebar: [{planMaster.Mark}] has the bar's length, so it is the master and [{master.Mark}] is linked to it.");
                // After the swap, the old master is the only drawing left to link, and it is
                // linked to the plan bar.
                byGroup.Clear();
                byGroup[master.RebarGroupId] = master;
                master = planMaster;
            }
        }

        int linked = 0;
        var undo = doc.BeginUndoRecord("Link RhinoRebar Drawings");
        try
        {
            foreach (var other in byGroup.Values)
            {
                var mark = other.Mark;
                // Link returns null on success, or a reason text when it refuses.
                var reason = RebarLinks.Link(doc, master, other);
                if (reason != null)
                {
                    RhinoApp.WriteLine($"RhinoRebar: [{mark}] not linked: {reason}.");
                }
                else
                {
                    linked++;
                }
            }
        }
        finally
        {
            // The record is ended only when BeginUndoRecord returned a non-zero serial number.
            if (undo > 0)
            {
                doc.EndUndoRecord(undo);
            }
        }

        doc.Views.Redraw();
        if (linked > 0)
        {
            RhinoApp.WriteLine($"RhinoRebar: linked {linked} drawing(s) to bar [{master.Mark}]; only [{master.Mark}] is counted in the schedule.");
        }

        // Nothing is returned when every link was refused.
        return linked > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>
    /// Unlinks bars picked through any of their linked drawings, once per group, inside one undo
    /// record.
    /// </summary>
    private static Result RunUnlink(RhinoDoc doc)
    {
        var go = new GetObject();
        go.SetCommandPrompt("Select linked drawings to unlink");
        go.GeometryFilter = ObjectType.Curve;
        go.SubObjectSelect = false;
        go.GroupSelect = true;
        // Only drawings already marked as linked can be picked.
        go.SetCustomGeometryFilter((obj, geom, ci) =>
            RebarMetadata.TryReadFrom(obj, out var m) && m.IsLinked);
        if (go.GetMultiple(1, 0) != GetResult.Object)
        {
            return go.CommandResult();
        }

        // Any selected linked drawing names the bar; unlink them all once per bar.
        var byGroup = new Dictionary<Guid, RebarMetadata>();
        foreach (var oref in go.Objects())
        {
            if (RebarMetadata.TryReadFrom(oref.Object(), out var m) && !byGroup.ContainsKey(m.RebarGroupId))
            {
                byGroup[m.RebarGroupId] = m;
            }
        }

        var names = new List<string>();
        var undo = doc.BeginUndoRecord("Unlink RhinoRebar Drawings");
        try
        {
            foreach (var linkedBar in byGroup.Values)
            {
                // Only groups where Unlink reports a change get their mark listed.
                if (RebarLinks.Unlink(doc, linkedBar))
                {
                    names.Add($"[{linkedBar.Mark}]");
                }
            }
        }
        finally
        {
            if (undo > 0)
            {
                doc.EndUndoRecord(undo);
            }
        }

        doc.Views.Redraw();
        // The message is printed even when nothing was unlinked, in which case the list is empty.
        RhinoApp.WriteLine($"RhinoRebar: unlinked {names.Count} drawing(s); now bar(s) {string.Join(", ", names)}.");
        return names.Count > 0 ? Result.Success : Result.Nothing;
    }

    /// <summary>
    /// Geometry filter for the master pick. It accepts any object whose rebar metadata reads.
    /// </summary>
    private static bool IsRebar(RhinoObject obj, GeometryBase geom, ComponentIndex ci)
    {
        return RebarMetadata.TryReadFrom(obj, out _);
    }
}
