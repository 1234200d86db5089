// Stand-in for RhinoCommon (Rhino's API): command-line getters. Each prompt takes the next typed
// token from the host: a point, a number, a string, an object reference (an id, #N, or a point
// that picks the nearest object as a click does), an option name or
// Name=value, _Enter (Nothing) or _Cancel (Escape); at the end of input a prompt answers Escape.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult
    {
        NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8, Point2d = 9,
        Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15, Circle = 16, Plane = 17,
        Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23, User1 = 0xFFFFFFF, ExitRhino = 0x0FFFFFFF,
    }

    public static class RhinoGet
    {
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            var gp = new Custom.GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(acceptNothing);
            var r = gp.Get();
            point = r == GetResult.Point ? gp.Point() : Point3d.Unset;
            return r == GetResult.Point ? Result.Success : r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
        }
    }
}

namespace Rhino.Input.Custom
{
    [Flags]
    public enum GeometryAttributeFilter
    {
        WireCurve = 1, EdgeCurve = 2, ClosedCurve = 4, OpenCurve = 8, SeamEdge = 16, ManifoldEdge = 32, NonManifoldEdge = 64,
        MatedEdge = 114, SurfaceBoundaryEdge = 128, TrimmingBoundaryEdge = 256, BoundaryEdge = 384, ClosedSurface = 512,
        OpenSurface = 1024, ClosedPolysrf = 2048, OpenPolysrf = 4096, AcceptAllAttributes = 0,
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class OptionInteger
    {
        public OptionInteger(int initialValue) { CurrentValue = initialValue; }
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
        internal int? Lower, Upper;
        public int CurrentValue { get; set; }
    }

    public class OptionDouble
    {
        public OptionDouble(double initialValue) { CurrentValue = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { CurrentValue = initialValue; Lower = lowerLimit; Upper = upperLimit; }
        internal double? Lower, Upper;
        public double CurrentValue { get; set; }
    }

    public class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; Off = offValue; On = onValue; }
        internal string Off, On;
        public bool CurrentValue { get; set; }
    }

    public class CommandLineOption
    {
        internal OptionInteger Int; internal OptionDouble Dbl; internal OptionToggle Toggle; internal string[] List;
        public int Index { get; internal set; }
        public string EnglishName { get; internal set; }
        /// <summary>
        /// This stub does no translation, so the local name is always the English one, where Rhino
        /// gives the name in the user's language.
        /// </summary>
        public string LocalName => EnglishName;
        public int CurrentListOptionIndex { get; internal set; } = -1;
        internal string Display()
        {
            if (Int != null) return $"{EnglishName}={Int.CurrentValue}";
            if (Dbl != null) return string.Format(CultureInfo.InvariantCulture, "{0}={1}", EnglishName, Dbl.CurrentValue);
            if (Toggle != null) return $"{EnglishName}={(Toggle.CurrentValue ? Toggle.On : Toggle.Off)}";
            if (List != null) return $"{EnglishName}={(CurrentListOptionIndex >= 0 && CurrentListOptionIndex < List.Length ? List[CurrentListOptionIndex] : "")}";
            return EnglishName;
        }
    }

    public struct ComponentIndex
    {
        public static ComponentIndex Unset => new ComponentIndex { Index = -1 };
        public int Index;
    }

    /// <summary>The prompt machinery shared by every getter.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        /// <summary>The host's token reader: the next token, or null at the end of input.</summary>
        internal static Func<string, string> ReadToken = prompt => null;

        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        private string _prompt = "";
        private bool _acceptNothing;
        private int _optionIndex = -1;
        internal GetResult LastResult = GetResult.NoResult;
        protected string _string;
        protected double _number = RhinoMath.UnsetValue;

        public void SetCommandPrompt(string prompt) { _prompt = prompt; }
        public void AcceptNothing(bool enable) { _acceptNothing = enable; }
        public void ClearCommandOptions() { _options.Clear(); }

        private int Add(CommandLineOption o)
        {
            o.Index = _options.Count + 1;
            _options.Add(o);
            return o.Index;
        }
        public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption });
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => Add(new CommandLineOption { EnglishName = englishName, Int = intValue });
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(new CommandLineOption { EnglishName = englishName, Dbl = numberValue });
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue });
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) =>
            Add(new CommandLineOption { EnglishName = englishOptionName, List = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });

        public int OptionIndex() => _optionIndex;
        public CommandLineOption Option() => _options.FirstOrDefault(o => o.Index == _optionIndex);
        public CommandLineOption[] Options => _options.ToArray();
        public string StringResult() => _string;
        public double Number() => _number;

        public Result CommandResult() => LastResult switch
        {
            GetResult.Cancel => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            GetResult.NoResult => Result.Cancel,
            _ => Result.Success,
        };

        /// <summary>Reads tokens until one answers the prompt.</summary>
        internal GetResult Prompt(Func<string, GetResult?> answer, bool defaultOnEnter = false)
        {
            while (true)
            {
                string opts = _options.Count > 0 ? " ( " + string.Join(" ", _options.Select(o => o.Display())) + " )" : "";
                string token = ReadToken(_prompt + opts);
                if (token == null || token.Equals("_Cancel", StringComparison.OrdinalIgnoreCase) || token.Equals("Cancel", StringComparison.OrdinalIgnoreCase) && !_options.Any(o => o.EnglishName == "Cancel"))
                    return LastResult = GetResult.Cancel;
                if (token.Length == 0 || token.Equals("_Enter", StringComparison.OrdinalIgnoreCase))
                {
                    if (defaultOnEnter) return LastResult = answer(null) ?? GetResult.Nothing;
                    if (_acceptNothing) return LastResult = GetResult.Nothing;
                    continue;
                }
                var opt = MatchOption(token, out string value);
                if (opt != null)
                {
                    if (ApplyOption(opt, value)) { _optionIndex = opt.Index; return LastResult = GetResult.Option; }
                    continue;
                }
                var r = answer(token.TrimStart('_'));
                if (r.HasValue) return LastResult = r.Value;
                RhinoApp.WriteLine($"Unknown command option or value: {token}");
            }
        }

        private CommandLineOption MatchOption(string token, out string value)
        {
            value = null;
            string name = token.TrimStart('_');
            int eq = name.IndexOf('=');
            if (eq > 0) { value = name.Substring(eq + 1); name = name.Substring(0, eq); }
            var exact = _options.FirstOrDefault(o => o.EnglishName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var prefixed = _options.Where(o => o.EnglishName.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToList();
            return prefixed.Count == 1 && name.Length > 0 && !char.IsDigit(name[0]) && name[0] != '-' && name[0] != '#' ? prefixed[0] : null;
        }

        private bool ApplyOption(CommandLineOption o, string value)
        {
            if (o.Int == null && o.Dbl == null && o.Toggle == null && o.List == null) return true;
            if (o.Toggle != null)
            {
                if (value == null) o.Toggle.CurrentValue = !o.Toggle.CurrentValue;
                else if (value.Equals(o.Toggle.On, StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = true;
                else if (value.Equals(o.Toggle.Off, StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = false;
                else return false;
                return true;
            }
            value ??= ReadToken($"{o.EnglishName} <{o.Display().Split('=').Last()}>");
            if (value == null) return false;
            if (o.List != null)
            {
                int i = Array.FindIndex(o.List, v => v.Equals(value, StringComparison.OrdinalIgnoreCase));
                if (i < 0) return false;
                o.CurrentListOptionIndex = i;
                return true;
            }
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return false;
            if (o.Int != null)
            {
                int v = (int)Math.Round(d);
                if (v < o.Int.Lower || v > o.Int.Upper) { RhinoApp.WriteLine($"{o.EnglishName} must be between {o.Int.Lower} and {o.Int.Upper}."); return false; }
                o.Int.CurrentValue = v;
            }
            else
            {
                if (d < o.Dbl.Lower || d > o.Dbl.Upper) { RhinoApp.WriteLine($"{o.EnglishName} must be between {o.Dbl.Lower} and {o.Dbl.Upper}."); return false; }
                o.Dbl.CurrentValue = d;
            }
            return true;
        }

        /// <summary>
        /// Nothing is freed here; in RhinoCommon disposing a getter releases its native getter
        /// object.
        /// </summary>
        public void Dispose() { }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Prompt(_ => null);
    }

    public class GetString : GetBaseClass
    {
        private string _default;
        public void SetDefaultString(string defaultValue) { _default = defaultValue; }
        public GetResult Get() => Prompt(t =>
        {
            _string = t ?? _default;
            return _string == null ? GetResult.Nothing : GetResult.String;
        }, _default != null);
    }

    public class GetNumber : GetBaseClass
    {
        private double? _default, _lower;
        private bool _lowerStrict;
        public void SetDefaultNumber(double defaultNumber) { _default = defaultNumber; }
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { _lower = lowerLimit; _lowerStrict = strictlyGreaterThan; }
        public GetResult Get() => GetValue(false);

        /// <summary>A typed number within the limits (a whole one for integers), or the default on Enter.</summary>
        internal GetResult GetValue(bool integer) => Prompt(t =>
        {
            if (t == null) { if (!_default.HasValue) return null; _number = _default.Value; return GetResult.Number; }
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || integer && d != Math.Round(d)) return null;
            if (_lower.HasValue && (_lowerStrict ? d <= _lower : d < _lower))
            {
                RhinoApp.WriteLine("The value is out of range.");
                return null;
            }
            _number = d;
            return GetResult.Number;
        }, _default.HasValue);
    }

    public class GetInteger : GetNumber
    {
        public void SetDefaultInteger(int defaultValue) => SetDefaultNumber(defaultValue);
        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) => base.SetLowerLimit(lowerLimit, strictlyGreaterThan);
        public new int Number() => (int)_number;
        public new GetResult Get() => GetValue(true);
    }

    public class GetPointMouseEventArgs : EventArgs
    {
        internal GetPointMouseEventArgs(Point3d p) { Point = p; }
        public Point3d Point { get; }
        public Display.RhinoViewport Viewport => RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport;
    }

    public class GetPointDrawEventArgs : Display.DrawEventArgs
    {
        internal GetPointDrawEventArgs(Display.DisplayPipeline display, Point3d p) : base(display, display.Viewport, RhinoDoc.ActiveDoc) { CurrentPoint = p; }
        public Point3d CurrentPoint { get; }
    }

    public class GetPoint : GetBaseClass
    {
        private Point3d _point = Point3d.Unset;
        private Point3d _basePoint = Point3d.Unset;


        /// <summary>
        /// showDistanceInStatusBar is ignored and only the base point is kept, while Rhino shows
        /// the distance from this point as the cursor moves.
        /// </summary>
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) { _basePoint = basePoint; }
        /// <summary>
        /// The body is empty, so no line is drawn from startPoint to the cursor, as Rhino does
        /// while the point is being picked.
        /// </summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }
        public Point3d Point() => _point;
        /// <summary>Typed coordinates snap to nothing.</summary>
        public OsnapModes OsnapEventType => OsnapModes.None;
        /// <summary>
        /// This always gives null, since a typed point is never constrained to an object; in Rhino
        /// it gives the object the picked point lies on, or null when there is none.
        /// </summary>
        public ObjRef PointOnObject() => null;

        protected virtual void OnMouseMove(GetPointMouseEventArgs e) { }
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { }

        public GetResult Get() => Get(false);
        /// <summary>
        /// onMouseUp is ignored because a typed token has no mouse button, while Rhino uses it to
        /// take the point on button release rather than on press.
        /// </summary>
        public GetResult Get(bool onMouseUp) => Prompt(t =>
        {
            if (!Point3d.TryParse(t, out Point3d p)) return null;
            // The typed point passes through the live-preview hooks as a moving cursor would.
            OnMouseMove(new GetPointMouseEventArgs(p));
            var pipeline = new Display.DisplayPipeline { Viewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewport };
            OnDynamicDraw(new GetPointDrawEventArgs(pipeline, p));
            _point = p;
            return GetResult.Point;
        });
    }

    public class GetObject : GetBaseClass
    {
        private readonly List<ObjRef> _picked = new List<ObjRef>();
        private GetObjectGeometryFilter _custom;
        private bool _preSelect = true;

        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        /// <summary>
        /// This is stored but never read, so picks always give whole objects and the custom filter
        /// always gets ComponentIndex.Unset; Rhino lets sub-objects such as edges or faces be
        /// picked when this is true.
        /// </summary>
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        public bool DeselectAllBeforePostSelect { get; set; } = true;
        /// <summary>
        /// ignoreUnacceptablePreselectedObjects is not used, and GetMultiple always drops
        /// preselected objects that fail Accepts and keeps the rest; RhinoCommon uses it to choose
        /// between skipping such objects and discarding the whole preselection.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { _preSelect = enable; }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { _custom = filter; }
        public int ObjectCount => _picked.Count;
        public ObjRef Object(int index) => _picked[index];
        public ObjRef[] Objects() => _picked.ToArray();

        private bool Accepts(RhinoObject obj)
        {
            if (obj == null || obj.IsDeleted) return false;
            if ((obj.ObjectType & GeometryFilter) == 0) return false;
            // Of the attribute flags, only ClosedCurve and OpenCurve are checked, and only on
            // curves; RhinoCommon also filters by the edge, surface and polysurface flags.
            if (obj.Geometry is Curve c)
            {
                if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.ClosedCurve) && !GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.OpenCurve) && !c.IsClosed) return false;
                if (GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.OpenCurve) && !GeometryAttributeFilter.HasFlag(GeometryAttributeFilter.ClosedCurve) && c.IsClosed) return false;
            }
            return _custom == null || _custom(obj, obj.Geometry, ComponentIndex.Unset);
        }

        public GetResult Get() => GetMultiple(1, 1);

        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            _picked.Clear();
            var doc = RhinoDoc.ActiveDoc;
            if (_preSelect && doc != null)
            {
                var pre = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
                if (pre.Count >= Math.Max(1, minimumNumber) && (maximumNumber <= 0 || pre.Count <= maximumNumber))
                {
                    _picked.AddRange(pre.Select(o => new ObjRef(o)));
                    return LastResult = GetResult.Object;
                }
            }
            if (doc != null && DeselectAllBeforePostSelect) doc.Objects.UnselectAll();
            bool single = maximumNumber == 1;
            while (true)
            {
                bool canFinish = _picked.Count >= Math.Max(1, minimumNumber);
                var r = Prompt(t =>
                {
                    var obj = FindObject(doc, t);
                    Point3d at = Point3d.Unset;
                    if (obj == null && doc != null && Point3d.TryParse(t, out at))
                    {
                        obj = Nearest(doc, at);
                        if (obj == null) { RhinoApp.WriteLine("No object there to select."); return GetResult.Miss; }
                    }
                    if (obj == null) return null;
                    if (!Accepts(obj)) { RhinoApp.WriteLine("That object cannot be selected here."); return GetResult.Miss; }
                    // With GroupSelect a pick takes the whole group, as a click does.
                    var groups = GroupSelect ? obj.Attributes.GetGroupList() : null;
                    var members = groups == null ? Enumerable.Empty<RhinoObject>()
                        : doc.Objects.Where(o => o != obj && groups.Intersect(o.Attributes.GetGroupList() ?? Array.Empty<int>()).Any() && Accepts(o));
                    foreach (var o in members.Prepend(obj).Where(o => !_picked.Any(p => p.ObjectId == o.Id)))
                        _picked.Add(new ObjRef(o, o == obj ? at : Point3d.Unset));
                    return GetResult.Object;
                }, !single && canFinish);
                if (r == GetResult.Miss) continue;
                if (r == GetResult.Object && !single && (maximumNumber <= 0 || _picked.Count < maximumNumber)) continue;
                if (r == GetResult.Nothing && !single && canFinish) return LastResult = GetResult.Object;
                if (r == GetResult.Object) return r;
                _picked.Clear();
                return r;
            }
        }

        /// <summary>A typed point picks as a click does: the selectable object passing nearest it, within 50 mm.</summary>
        private RhinoObject Nearest(RhinoDoc doc, Point3d point)
        {
            double pickDistance = 50 * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            return doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).Where(Accepts)
                .Select(o => (o, d: Distance(o.Geometry, point))).Where(x => x.d <= pickDistance)
                .OrderBy(x => x.d).Select(x => x.o).FirstOrDefault();
        }

        private static double Distance(GeometryBase geometry, Point3d p)
        {
            if (geometry is Curve c) return c.ClosestPoint(p, out double t) ? c.PointAt(t).DistanceTo(p) : double.MaxValue;
            var b = geometry.GetBoundingBox(true);
            return new Point3d(Math.Clamp(p.X, b.Min.X, b.Max.X), Math.Clamp(p.Y, b.Min.Y, b.Max.Y), Math.Clamp(p.Z, b.Min.Z, b.Max.Z)).DistanceTo(p);
        }

        /// <summary>An object reference typed as its id or as #N, the number the host printed.</summary>
        internal static RhinoObject FindObject(RhinoDoc doc, string token)
        {
            if (doc == null || token == null) return null;
            if (token.StartsWith("#") && int.TryParse(token.Substring(1), out int n)) return doc.Objects.FindSerial(n);
            return Guid.TryParse(token, out Guid id) ? doc.Objects.FindId(id) : null;
        }
    }
}
