using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Rebuilds placed schedule tables from the document's current rebar bars. A table is drawn geometry,
    /// so it does not follow later numbering, quantity or recipe changes.
    /// </summary>
    public class CmdUpdateSchedule : LicensedCommand
    {
        public override string EnglishName => "rrUpdateSchedule";

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            // The undo record makes all rebuilt tables one undo step, and try/finally closes it
            // even if the update throws.
            uint undo = doc.BeginUndoRecord("Update RhinoRebar Schedules");
            int updated;
            try
            {
                updated = CmdRebarSchedule.UpdatePlacedSchedules(doc);
            }
            finally
            {
                if (undo > 0)
                {
                    doc.EndUndoRecord(undo);
                }
            }

            doc.Views.Redraw();
            // Zero means no recognisable table was found, so the command returns Nothing and tells
            // the user how to place one.
            if (updated == 0)
            {
                RhinoApp.WriteLine("RhinoRebar: no schedule table found. Place one with rrSchedule first (tables placed before this update are not recognised).");
                return Result.Nothing;
            }

            RhinoApp.WriteLine($"RhinoRebar: updated {updated} schedule table(s).");
            return Result.Success;
        }
    }
}
