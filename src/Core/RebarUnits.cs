using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace RhinoRebar.Core;

/// <summary>
/// Unit handling: bar sizes are entered in mm but the geometry is generated in the
/// document's own unit system.
/// </summary>
public static class RebarUnits
{
    /// <summary>A face wider or deeper than this, in millimetres, looks like a section drawn in the wrong units.</summary>
    public const double SuspiciousSectionMm = 2000.0;

    /// <summary>Multiply a length given in millimetres by this to get a length in the model's unit system.</summary>
    public static double MmToModel(RhinoDoc doc)
    {
        if (doc == null)
            return 1.0;
        // Gives the model units per millimetre; for metres this is 0.001.
        double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
        // A zero, negative or non-finite scale falls back to 1, which treats the model as
        // millimetres.
        return scale > 0 && !double.IsNaN(scale) && !double.IsInfinity(scale) ? scale : 1.0;
    }

    /// <summary>Name of the document's model unit system, for messages.</summary>
    public static string ModelUnitName(RhinoDoc doc)
    {
        return doc != null ? doc.ModelUnitSystem.ToString().ToLowerInvariant() : "millimeters";
    }

    /// <summary>
    /// When the document is not in millimetres, the cover and bar diameter are still entered in millimetres.
    /// Ask before building when the section looks too large, so the user can catch a section whose
    /// dimensions do not match how it was drawn. Returns true to continue.
    /// </summary>
    public static bool ConfirmSectionSize(RhinoDoc doc, Curve section)
    {
        // A millimetre document needs no check, and missing input is not blocked here.
        if (doc == null || section == null || doc.ModelUnitSystem == UnitSystem.Millimeters)
            return true;

        double mmPerUnit = MmToModel(doc);

        // Sections that are not planar or have no valid box skip the check and continue without
        // asking.
        if (!section.TryGetPlane(out var plane, doc.ModelAbsoluteTolerance))
            return true;
        section.GetBoundingBox(plane, out Box box);
        if (!box.IsValid)
            return true;

        double widthUnits  = box.X.Length;
        double heightUnits = box.Y.Length;
        // Only the smaller side is checked, so one long dimension alone does not trigger the
        // prompt. Dividing model units by model units per mm gives millimetres.
        double smallerMm   = System.Math.Min(widthUnits, heightUnits) / mmPerUnit;
        if (smallerMm <= SuspiciousSectionMm)
            return true;

        string unit = ModelUnitName(doc);
        string message =
            $"The model units are {unit}, and this section measures {widthUnits:0.###} x {heightUnits:0.###} {unit}.\n\n" +
            $"Diameter, cover and spacing are entered in mm and scaled to {unit}, so the section should be drawn in {unit} too.\n" +
            "Verify the dimensions. Continue anyway?";
        // The warning also goes to the command line, so it is recorded whatever the dialog answer
        // is.
        RhinoApp.WriteLine($"Warning: model units are {unit} and the section is {widthUnits:0.###} x {heightUnits:0.###} {unit}. Verify the dimensions.");
        return Dialogs.ShowMessage(
                   message,
                   "RhinoRebar: check units",
                   ShowMessageButton.YesNo,
                   ShowMessageIcon.Warning)
               == ShowMessageResult.Yes;
    }
}
