/*
 * Applies a drawing scale to picked objects. The selection comes first, then a scale string parsed
 * by AnnotationScales; a string that fails to parse ends the command before any undo record opens.
 * Inside one undo record and RebarUpdater.RunLocked, each object takes one of four routes:
 * schedule table, pull-out sketch, part of a multi-rebar annotation, or plain annotation.
 * Everything else counts as ignored. Tables and sketches are collected in the loop and handled as
 * sets afterwards. The document's current scale is stored only when the plain style was obtained.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoRebar.Core;
using RhinoRebar.Licensing;

namespace RhinoRebar.Commands
{
    /// <summary>
    /// Sets the drawing scale of picked annotations. Each annotation has its property overrides cleared
    /// and its dimension style swapped for the one that makes it dimension at the chosen scale.
    /// </summary>
    public class CmdSetScale : LicensedCommand
    {
        public override string EnglishName => "rrSetScale";

        protected override Result RunLicensedCommand(RhinoDoc doc, RunMode mode)
        {
            var picker = new GetObject();
            picker.SetCommandPrompt("Select texts, tags, dimensions, pull-out sketches or schedules (other objects are ignored)");
            // Preselected objects are accepted; GetMultiple(1, 0) needs at least one object and
            // sets no upper limit.
            picker.EnablePreSelect(true, true);
            picker.SubObjectSelect = false;
            picker.GroupSelect = true;
            picker.GetMultiple(1, 0);
            if (picker.CommandResult() != Result.Success)
            {
                return picker.CommandResult();
            }

            // Selections whose RhinoObject cannot be resolved are dropped before sorting.
            var selected = picker.Objects()
                .Select(r => r.Object())
                .Where(o => o != null)
                .ToList();

            double current = AnnotationScales.GetCurrentScale(doc);
            var scalePicker = new GetString();
            scalePicker.SetCommandPrompt("Drawing scale (e.g. 1:20, 1:33 or 50)");
            // The default shows the current scale, for example 20 as "1:20"; pressing Enter
            // (Nothing) reuses the same text.
            scalePicker.SetDefaultString("1:" + AnnotationScales.Format(current));
            scalePicker.AcceptNothing(true);
            GetResult result = scalePicker.Get();
            // Any other result, such as cancel, ends the command with the getter's own result.
            if (result != GetResult.String && result != GetResult.Nothing)
            {
                return scalePicker.CommandResult();
            }

            string typed = result == GetResult.String ? scalePicker.StringResult() : "1:" + AnnotationScales.Format(current);
            if (!AnnotationScales.TryParse(typed, out double scale))
            {
                RhinoApp.WriteLine("RhinoRebar: \"" + typed + "\" is not a scale. Type it as 1:20, 1:33 or 50.");
                return Result.Failure;
            }

            // ignored counts objects that fit no route, plus annotations whose Restyle failed.
            int restyled = 0, sketches = 0, tables = 0, ignored = 0;
            uint undo = doc.BeginUndoRecord("Set RhinoRebar Annotation Scale");
            try
            {
                // The plain style is fetched or created before any edit; when it is null the
                // command fails, and the finally still closes the undo record.
                DimensionStyle style = AnnotationScales.GetOrCreateStyle(doc, scale);
                if (style == null)
                {
                    RhinoApp.WriteLine("RhinoRebar: the annotation style could not be created.");
                    return Result.Failure;
                }

                RebarUpdater.RunLocked(() =>
                {
                    // Pull-out sketches are remeasured and redrawn as a set (RedrawPullOutSketches), so a
                    // selected sketch must not only get its style swapped like any other annotation.
                    var pullOutSketches = new List<RhinoObject>();
                    var tableObjects = new List<RhinoObject>();
                    foreach (RhinoObject obj in selected)
                    {
                        // The order of the checks matters: a table object is never tested as a
                        // sketch or annotation, and a sketch is never restyled on its own.
                        if (CmdRebarSchedule.TableKey(obj) != null)
                        {
                            tableObjects.Add(obj);
                            continue;
                        }

                        if (RebarMetadata.TryGetSketchAssociation(obj.Geometry, out _, out _))
                        {
                            pullOutSketches.Add(obj);
                            continue;
                        }

                        // A multi-rebar part counts as ignored when no group style is available or
                        // its Restyle fails.
                        if (obj.Geometry is AnnotationBase multi && MultiRebarAnnotation.TryGetAssociation(multi, out _))
                        {
                            // Part of a multi-rebar annotation: it gets the multi-rebar style for this scale.
                            if (AnnotationScales.GetOrCreateMultiRebarStyle(doc, scale) is { } groupStyle
                                && Restyle(doc, obj, multi, groupStyle))
                            {
                                restyled++;
                            }
                            else
                            {
                                ignored++;
                            }

                            continue;
                        }

                        if (obj.Geometry is AnnotationBase annotation && Restyle(doc, obj, annotation, style))
                        {
                            restyled++;
                        }
                        else
                        {
                            ignored++;
                        }
                    }

                    // Sketches receive the plain scale style, not the multi-rebar one.
                    sketches = RebarUpdater.RedrawPullOutSketches(doc, pullOutSketches, style);
                    // Tables are rescaled by the numeric scale rather than by a dimension style.
                    tables = CmdRebarSchedule.RescaleTables(doc, tableObjects, scale);
                });
            }
            finally
            {
                if (undo > 0)
                {
                    doc.EndUndoRecord(undo);
                }
            }

            AnnotationScales.SetCurrentScale(doc, scale);
            doc.Views.Redraw();

            string styleName = AnnotationScales.StyleName(scale);
            RhinoApp.WriteLine(
                $"RhinoRebar: set {restyled} annotation(s), {sketches} pull-out sketch(es) and {tables} schedule table(s) " +
                $"to \"{styleName}\"" +
                (ignored > 0 ? $"; {ignored} other object(s) left as they are." : "."));
            // Returns Nothing when nothing changed; for example, selecting only plain curves gives
            // 0 + 0 + 0.
            return restyled + sketches + tables > 0 ? Result.Success : Result.Nothing;
        }

        /// <summary>
        /// Edits a duplicate and swaps it in with Replace, so the document object changes only if
        /// Replace succeeds. Returns false when the duplicate is not an annotation or the replace
        /// fails.
        /// </summary>
        private static bool Restyle(RhinoDoc doc, RhinoObject obj, AnnotationBase annotation, DimensionStyle style)
        {
            var copy = annotation.Duplicate() as AnnotationBase;
            if (copy == null)
            {
                return false;
            }

            // Overrides are cleared first so that every property comes from the newly assigned
            // style.
            copy.ClearPropertyOverrides();
            copy.DimensionStyleId = style.Id;

            // A three-point tag leader whose last two points are level is collapsed into the two-point form.
            if (copy is Leader leader && RebarMetadata.TryGetTagAssociation(leader, out _))
            {
                Point3d[] pts = leader.Points3D;
                // Applies only to leaders carrying a tag association. For example, with tolerance
                // 0.001, points (0,0), (5,3), (9,3.0005) keep the first two.
                if (pts != null && pts.Length == 3
                    && System.Math.Abs(pts[1].Y - pts[2].Y) <= doc.ModelAbsoluteTolerance)
                {
                    leader.Points3D = new[] { pts[0], pts[1] };
                }
            }

            return doc.Objects.Replace(obj.Id, copy, true);
        }
    }
}
