// Stand-in for the Rhino program: the host's own commands, only those needed to make input
// geometry and the edits whose events the plug-in handles. Each raises Command.BeginCommand and
// EndCommand, keeps its changes in one undo record and changes the document through its tables,
// which raise the document events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace RhinoHost
{
    public static class BuiltIns
    {
        /// <summary>
        /// Only these names are commands of the host itself; Rhino has many more, and a name found
        /// neither here nor among the plug-in's commands is printed as unknown.
        /// </summary>
        private static readonly Dictionary<string, Func<RhinoDoc, Result>> Table = new Dictionary<string, Func<RhinoDoc, Result>>(StringComparer.OrdinalIgnoreCase)
        {
            ["Line"] = Line, ["Polyline"] = Polyline, ["Rectangle"] = Rectangle, ["Circle"] = Circle,
            ["Move"] = doc => Transform(doc, "move", false), ["Copy"] = doc => Transform(doc, "copy", true),
            ["Delete"] = Delete, ["Explode"] = Explode, ["Ungroup"] = Ungroup,
            ["SelAll"] = SelAll, ["SelNone"] = doc => { doc.Objects.UnselectAll(); return Result.Success; }, ["SelID"] = SelId,
            ["Units"] = Units, ["Layout"] = Layout, ["List"] = List,
            ["Undo"] = doc => doc.Undo() ? Result.Success : Result.Nothing,
        };

        public static bool TryRun(string name, RhinoDoc doc, out Result result)
        {
            result = Result.UnknownCommand;
            if (!Table.TryGetValue(name, out var run)) return false;
            string english = Table.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
            result = Command.Run(english, doc, () => run(doc));
            return true;
        }

        public static string Kind(RhinoObject obj) => obj.Geometry switch
        {
            LinearDimension _ => "dimension",
            Leader _ => "leader",
            TextEntity _ => "text",
            Curve _ => "curve",
            _ => "object",
        };

        private static bool GetPoint(string prompt, out Point3d point, Point3d? basePoint = null, bool acceptNothing = false)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(acceptNothing);
            if (basePoint.HasValue) gp.SetBasePoint(basePoint.Value, true);
            point = gp.Get() == GetResult.Point ? gp.Point() : Point3d.Unset;
            return point.IsValid;
        }

        private static Result Add(RhinoDoc doc, Curve curve)
        {
            return doc.Objects.AddCurve(curve) != Guid.Empty ? Result.Success : Result.Failure;
        }

        private static Result Line(RhinoDoc doc)
        {
            if (!GetPoint("Start of line", out var a) || !GetPoint("End of line", out var b, a)) return Result.Cancel;
            return Add(doc, new LineCurve(a, b));
        }

        private static Result Polyline(RhinoDoc doc)
        {
            var points = new Polyline();
            while (true)
            {
                var gp = new GetPoint();
                gp.SetCommandPrompt(points.Count == 0 ? "Start of polyline" : "Next point of polyline");
                int close = points.Count >= 3 ? gp.AddOption("Close") : -1;
                gp.AcceptNothing(points.Count >= 2);
                var r = gp.Get();
                if (r == GetResult.Point) { points.Add(gp.Point()); continue; }
                if (r == GetResult.Option && gp.OptionIndex() == close) { points.Add(points[0]); break; }
                if (r == GetResult.Nothing) break;
                return Result.Cancel;
            }
            return Add(doc, new PolylineCurve(points));
        }

        private static Result Rectangle(RhinoDoc doc)
        {
            if (!GetPoint("First corner of rectangle", out var a) || !GetPoint("Other corner", out var b, a)) return Result.Cancel;
            // The corners run along world X and Y at the first corner's height, whereas Rhino
            // draws a rectangle in the active construction plane.
            var pts = new[] { a, new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z), a };
            return Add(doc, new PolylineCurve(pts));
        }

        private static Result Circle(RhinoDoc doc)
        {
            if (!GetPoint("Center of circle", out var c)) return Result.Cancel;
            // The radius can only be typed as a number here; Rhino's Circle also takes a picked
            // point or a diameter.
            var gn = new GetNumber();
            gn.SetCommandPrompt("Radius");
            gn.SetLowerLimit(0, true);
            if (gn.Get() != GetResult.Number) return Result.Cancel;
            return Add(doc, new ArcCurve(new Circle(new Plane(c, Vector3d.ZAxis), gn.Number())));
        }

        private static List<RhinoObject> Pick(string verb)
        {
            var go = new GetObject { GroupSelect = true };
            go.SetCommandPrompt($"Select objects to {verb}");
            if (go.GetMultiple(1, 0) != GetResult.Object) return null;
            return go.Objects().Select(r => r.Object()).ToList();
        }

        private static Result Transform(RhinoDoc doc, string verb, bool copy)
        {
            var objects = Pick(verb);
            if (objects == null || !GetPoint("Point to " + verb + " from", out var from)) return Result.Cancel;
            do
            {
                if (!GetPoint("Point to " + verb + " to", out var to, from, copy)) return copy ? Result.Success : Result.Cancel;
                var xf = Rhino.Geometry.Transform.Translation(to - from);
                var newGroups = new Dictionary<int, int>();
                foreach (var obj in objects)
                {
                    if (!copy || obj.Attributes.GroupCount == 0) { doc.Objects.Transform(obj.Id, xf, !copy); continue; }
                    // The copies of grouped objects go into new groups of their own, one for each original group.
                    var geometry = obj.Geometry.Duplicate();
                    geometry.Transform(xf);
                    var attr = obj.Attributes.Duplicate();
                    attr.ObjectId = Guid.Empty;
                    attr.RemoveFromAllGroups();
                    foreach (int g in obj.Attributes.GetGroupList())
                        attr.AddToGroup(newGroups.TryGetValue(g, out int n) ? n : newGroups[g] = doc.Groups.Add());
                    doc.Objects.Add(geometry, attr);
                }
            } while (copy);
            return Result.Success;
        }

        private static Result Delete(RhinoDoc doc)
        {
            var objects = Pick("delete");
            if (objects == null) return Result.Cancel;
            foreach (var obj in objects) doc.Objects.Delete(obj, true);
            return Result.Success;
        }

        /// <summary>Curves made of several pieces become one curve a piece, with the object's attributes.</summary>
        private static Result Explode(RhinoDoc doc)
        {
            var objects = Pick("explode");
            if (objects == null) return Result.Cancel;
            foreach (var obj in objects)
            {
                if (!(obj.Geometry is Curve curve) || curve.DuplicateSegments().Length < 2) continue;
                var pieces = curve.DuplicateSegments();
                doc.Objects.Delete(obj, true);
                foreach (var piece in pieces)
                {
                    foreach (var kv in curve.UserDictionary)
                        if (kv.Value is ArchivableDictionary d) piece.UserDictionary.Set(kv.Key, d);
                    var attr = obj.Attributes.Duplicate();
                    attr.ObjectId = Guid.Empty;
                    doc.Objects.AddCurve(piece, attr);
                }
            }
            return Result.Success;
        }

        private static Result Ungroup(RhinoDoc doc)
        {
            var objects = Pick("ungroup");
            if (objects == null) return Result.Cancel;
            foreach (var obj in objects.Where(o => o.Attributes.GroupCount > 0))
            {
                var attr = obj.Attributes.Duplicate();
                attr.RemoveFromAllGroups();
                doc.Objects.ModifyAttributes(obj, attr, true);
            }
            return Result.Success;
        }

        private static Result SelAll(RhinoDoc doc)
        {
            foreach (var obj in doc.Objects.GetObjectList(new ObjectEnumeratorSettings())) doc.Objects.Select(obj.Id, true);
            return Result.Success;
        }

        private static Result SelId(RhinoDoc doc)
        {
            var gs = new GetString();
            gs.SetCommandPrompt("Object ID to select");
            if (gs.Get() != GetResult.String) return Result.Cancel;
            var obj = GetObject.FindObject(doc, gs.StringResult());
            if (obj == null) { RhinoApp.WriteLine("No object with that ID."); return Result.Failure; }
            doc.Objects.Select(obj.Id, true);
            return Result.Success;
        }

        private static Result Units(RhinoDoc doc)
        {
            var gs = new GetString();
            gs.SetCommandPrompt($"Model units <{doc.ModelUnitSystem}>");
            // A UnitSystem name typed at the prompt, in any case, sets the model units at once,
            // where Rhino's Units command opens the document properties dialog; any other answer
            // cancels.
            if (gs.Get() != GetResult.String || !Enum.TryParse(gs.StringResult(), true, out UnitSystem units)) return Result.Cancel;
            doc.ModelUnitSystem = units;
            RhinoApp.WriteLine($"Model units: {units}");
            return Result.Success;
        }

        /// <summary>Makes the named page view (created when missing) the active view, its page active.</summary>
        private static Result Layout(RhinoDoc doc)
        {
            var gs = new GetString();
            gs.SetCommandPrompt("Layout name");
            if (gs.Get() != GetResult.String) return Result.Cancel;
            string name = gs.StringResult();
            // An existing page view with this name is reused, whereas Rhino's Layout command adds
            // a new layout and asks for its details in a dialog.
            var page = doc.Views.GetPageViews().FirstOrDefault(p => p.PageName == name) ?? doc.Views.AddPageView(name);
            doc.Views.ActiveView = page;
            RhinoApp.WriteLine($"Layout \"{name}\" is the active view.");
            return Result.Success;
        }

        private static Result List(RhinoDoc doc)
        {
            // Each object gets this host's own one-line summary and its user data, not the full
            // geometry report that Rhino's List command prints.
            foreach (var obj in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }))
            {
                var layer = doc.Layers.FindIndex(obj.Attributes.LayerIndex);
                string line = $"#{obj.RuntimeSerialNumber} {obj.Id} {Kind(obj)} layer={layer?.FullPath}";
                if (obj.Attributes.Space == ActiveSpace.PageSpace) line += " space=page";
                if (obj.Attributes.GroupCount > 0) line += " groups=" + string.Join(",", obj.Attributes.GetGroupList());
                if (obj.Geometry is Curve c)
                {
                    var box = c.GetBoundingBox(true);
                    line += string.Format(CultureInfo.InvariantCulture, " length={0:0.###} {1} box={2:0.###},{3:0.###}..{4:0.###},{5:0.###}",
                        c.GetLength(), c.IsClosed ? "closed" : "open", box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
                }
                if (obj.Geometry is AnnotationBase a) line += $" text=\"{a.PlainText.Replace("\r", "").Replace("\n", "\\n")}\"";
                RhinoApp.WriteLine(line);
                Dump("  data", obj.Geometry.UserDictionary);
                Dump("  attr", obj.Attributes.UserDictionary);
                var strings = obj.Attributes.GetUserStrings();
                foreach (string key in strings.AllKeys) RhinoApp.WriteLine($"  string {key}={strings[key]}");
            }
            return Result.Success;
        }

        private static void Dump(string prefix, ArchivableDictionary dict)
        {
            foreach (var kv in dict)
            {
                if (kv.Value is ArchivableDictionary inner) { Dump($"{prefix} {kv.Key}", inner); continue; }
                RhinoApp.WriteLine($"{prefix} {kv.Key}={Format(kv.Value)}");
            }
        }

        private static string Format(object value) => value switch
        {
            double d => d.ToString("0.###", CultureInfo.InvariantCulture),
            double[] a => "[" + string.Join(", ", a.Select(d => d.ToString("0.###", CultureInfo.InvariantCulture))) + "]",
            Curve c => string.Format(CultureInfo.InvariantCulture, "curve(length={0:0.###})", c.GetLength()),
            Array arr => "[" + string.Join(", ", arr.Cast<object>()) + "]",
            null => "null",
            _ => value.ToString(),
        };
    }
}
