// Stand-in for RhinoCommon (Rhino's API): the application, its units and maths helpers, and the
// document with its events. The console host (stubs/Rhino) drives it through the internal hooks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

[assembly: InternalsVisibleTo("Rhino")]

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0, Angstroms = 12, Nanometers = 13, Microns = 1, Millimeters = 2, Centimeters = 3, Decimeters = 14, Meters = 4,
        Dekameters = 15, Hectometers = 16, Kilometers = 5, Megameters = 17, Gigameters = 18, Microinches = 6, Mils = 7,
        Inches = 8, Feet = 9, Yards = 19, Miles = 10, PrinterPoints = 20, PrinterPicas = 21, NauticalMiles = 22,
        AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, CustomUnits = 11, Unset = 255,
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321E+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119385e-8;
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x) && Math.Abs(x) < 1e300;
        public static double Clamp(double value, double bound1, double bound2) => Math.Max(Math.Min(bound1, bound2), Math.Min(value, Math.Max(bound1, bound2)));
        public static int Clamp(int value, int bound1, int bound2) => Math.Max(Math.Min(bound1, bound2), Math.Min(value, Math.Max(bound1, bound2)));

        private static double Metres(UnitSystem u) => u switch
        {
            UnitSystem.Angstroms => 1e-10, UnitSystem.Nanometers => 1e-9, UnitSystem.Microns => 1e-6, UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2, UnitSystem.Decimeters => 1e-1, UnitSystem.Meters => 1, UnitSystem.Dekameters => 10,
            UnitSystem.Hectometers => 100, UnitSystem.Kilometers => 1000, UnitSystem.Megameters => 1e6, UnitSystem.Gigameters => 1e9,
            UnitSystem.Microinches => 2.54e-8, UnitSystem.Mils => 2.54e-5, UnitSystem.Inches => 0.0254, UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144, UnitSystem.Miles => 1609.344, UnitSystem.PrinterPoints => 0.0254 / 72, UnitSystem.PrinterPicas => 0.0254 / 6,
            UnitSystem.NauticalMiles => 1852, UnitSystem.AstronomicalUnits => 1.495978707e11, UnitSystem.LightYears => 9.4607304725808e15,
            UnitSystem.Parsecs => 3.08567758149137e16, _ => 1,
        };

        /// <summary>Multiply a length in the first unit system by this to get it in the second.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);
    }

    public static class RhinoApp
    {
        public static event EventHandler Idle;
        public static Version Version { get; } = new Version(8, 0, 0, 0);
        public static string Name => "Rhino";

        /// <summary>Where command-line output goes; the host sets it.</summary>
        internal static Action<string> Output = Console.WriteLine;
        /// <summary>Runs a typed command line; the host sets it.</summary>
        internal static Func<string, bool> ScriptRunner;
        /// <summary>Told of every object added to a document, so the host can number it.</summary>
        internal static Action<RhinoObject> ObjectAdded;

        public static void WriteLine(string message) => Output?.Invoke(message);
        public static void WriteLine(string format, params object[] args) => Output?.Invoke(string.Format(format, args));
        /// <summary>
        /// With the default Output of Console.WriteLine this ends the line, unlike Rhino's
        /// RhinoApp.Write, which adds no line break.
        /// </summary>
        public static void Write(string message) => Output?.Invoke(message);
        /// <summary>
        /// echo is ignored here, while in Rhino it decides whether the script's command prompts are
        /// shown.
        /// </summary>
        public static bool RunScript(string script, bool echo) => ScriptRunner != null && ScriptRunner(script);
        /// <summary>
        /// The document serial number is ignored here, unlike Rhino, which runs the script in that
        /// document.
        /// </summary>
        public static bool RunScript(uint documentSerialNumber, string script, bool echo) => RunScript(script, echo);
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; internal set; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;

        private uint _undoSerial;
        private uint _openRecord;
        private readonly List<(uint record, Action undo)> _undoActions = new List<(uint, Action)>();

        internal RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Groups = new GroupTable(this);
            DimStyles = new DimStyleTable(this);
            Views = new ViewTable(this);
            Strings = new StringTable();
        }

        /// <summary>A new empty document made the active one.</summary>
        internal static RhinoDoc CreateActive()
        {
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public DimStyleTable DimStyles { get; }
        public ViewTable Views { get; }
        public StringTable Strings { get; }
        public string Name => "Untitled";
        /// <summary>
        /// Always 1 here, while Rhino gives each open document its own runtime serial number.
        /// </summary>
        public uint RuntimeSerialNumber => 1;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public UnitSystem PageUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public bool ModelSpaceAnnotationScalingEnabled { get; set; }
        public bool UndoActive { get; private set; }
        /// <summary>
        /// Always false here; Rhino reports true while a redo is running.
        /// </summary>
        public bool RedoActive => false;

        public uint BeginUndoRecord(string description)
        {
            if (_openRecord != 0) return 0;
            _openRecord = ++_undoSerial;
            return _openRecord;
        }
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _openRecord) return false;
            _openRecord = 0;
            return true;
        }

        internal void RecordUndo(Action undo)
        {
            // As in Rhino, only changes made while a command runs or an undo record is open can be undone.
            if (!UndoActive && _openRecord != 0) _undoActions.Add((_openRecord, undo));
        }

        /// <summary>Undoes the last undo record: every change made in it, newest first.</summary>
        public bool Undo()
        {
            if (_undoActions.Count == 0) return false;
            uint record = _undoActions[_undoActions.Count - 1].record;
            UndoActive = true;
            try
            {
                while (_undoActions.Count > 0 && _undoActions[_undoActions.Count - 1].record == record)
                {
                    var a = _undoActions[_undoActions.Count - 1];
                    _undoActions.RemoveAt(_undoActions.Count - 1);
                    a.undo();
                }
            }
            finally { UndoActive = false; }
            return true;
        }

        internal static void RaiseAdd(RhinoObject obj) => AddRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
        internal static void RaiseDelete(RhinoObject obj) => DeleteRhinoObject?.Invoke(obj.Document, new RhinoObjectEventArgs(obj));
        internal static void RaiseReplace(RhinoObject oldObj, RhinoObject newObj) => ReplaceRhinoObject?.Invoke(oldObj.Document, new RhinoReplaceObjectEventArgs(oldObj, newObj));
        internal static void RaiseModifyAttributes(RhinoObject obj, ObjectAttributes oldAttr, ObjectAttributes newAttr) =>
            ModifyObjectAttributes?.Invoke(obj.Document, new RhinoModifyObjectAttributesEventArgs(obj, oldAttr, newAttr));
        internal static void RaiseSelect(RhinoDoc doc, bool selected, RhinoObject[] objects)
        {
            var e = new RhinoObjectSelectionEventArgs(doc, selected, objects);
            if (selected) SelectObjects?.Invoke(doc, e); else DeselectObjects?.Invoke(doc, e);
        }
        internal static void RaiseDeselectAll(RhinoDoc doc, int count) => DeselectAllObjects?.Invoke(doc, new RhinoDeselectAllObjectsEventArgs(doc, count));
        internal static void RaiseLayer(RhinoDoc doc, LayerTableEventType type, int index) => LayerTableEvent?.Invoke(doc, new LayerTableEventArgs(doc, type, index));
    }
}

namespace Rhino.ApplicationSettings
{
    [Flags]
    public enum OsnapModes
    {
        None = 0, Near = 2, Focus = 8, Center = 32, Vertex = 64, Knot = 128, Quadrant = 512, Midpoint = 2048,
        Intersection = 8192, End = 131072, Perpendicular = 524288, Tangent = 2097152, Point = 134217728,
    }
}

namespace Rhino.FileIO
{
    /// <summary>Kept for the namespace the plug-in imports; files are not read or written here.</summary>
    public class File3dm { }
}
