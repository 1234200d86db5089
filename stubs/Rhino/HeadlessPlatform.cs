// Stand-in for the Eto platform that Rhino supplies: a headless platform. One handler serves every
// Eto handler interface (a DispatchProxy): it keeps property values, raises the widget's
// On<Property>Changed when a property is set (as a toolkit does when the user edits), queues
// AsyncInvoke actions for the next idle, keeps clipboard text, and answers modal dialogs and
// message boxes from the typed input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace RhinoHost
{
    public class HeadlessPlatform : Platform
    {
        public override string ID => "Headless";
        public override bool IsValid => true;
        public override PlatformFeatures SupportedFeatures => PlatformFeatures.None;

        /// <summary>Actions queued with AsyncInvoke, run by the host at the next idle.</summary>
        public static readonly Queue<Action> Pending = new Queue<Action>();
        /// <summary>Runs a modal dialog until it closes; set by the host.</summary>
        public static Action<Dialog, HeadlessHandler> RunModal = (d, h) => { };
        /// <summary>Answers a message box; set by the host. Returns the chosen button's text.</summary>
        public static Func<string, string[], string> AskMessage = (text, answers) => null;
        internal static string ClipboardText;

        public HeadlessPlatform()
        {
            var method = typeof(HeadlessHandler).GetMethod(nameof(HeadlessHandler.For));
            foreach (var type in typeof(Platform).Assembly.GetTypes().Where(t => t.IsInterface && t.Name == "IHandler" && t.IsNestedPublic && !t.ContainsGenericParameters))
            {
                var create = method.MakeGenericMethod(type);
                Add(type, () => create.Invoke(null, null));
            }
        }

        public static void RunPending()
        {
            while (Pending.Count > 0) Pending.Dequeue()();
        }
    }

    public class HeadlessHandler : DispatchProxy
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Widget Widget { get; private set; }
        public bool Closed { get; set; }
        private Type _interface;

        public static object For<T>() where T : class
        {
            var proxy = Create<T, HeadlessHandler>();
            ((HeadlessHandler)(object)proxy)._interface = typeof(T);
            return proxy;
        }

        public object Get(string name) => _values.TryGetValue(name, out var v) ? v : null;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            if (name == "get_Widget") return Widget;
            if (name == "set_Widget") { Widget = (Widget)args[0]; return null; }
            if (name.StartsWith("get_") && args.Length == 0)
            {
                string prop = name.Substring(4);
                if (_interface == typeof(Clipboard.IHandler) && prop == "Text") return HeadlessPlatform.ClipboardText;
                if (_values.TryGetValue(prop, out var v)) return v;
                return Default(prop, method.ReturnType);
            }
            if (name.StartsWith("set_") && args.Length == 1)
            {
                string prop = name.Substring(4);
                if (_interface == typeof(Clipboard.IHandler) && prop == "Text") { HeadlessPlatform.ClipboardText = (string)args[0]; return null; }
                // A stepper holds its value within its limits, as Eto's platforms do.
                if (_interface == typeof(NumericStepper.IHandler) && prop == "Value")
                    args[0] = Math.Clamp((double)args[0], Get("MinValue") as double? ?? double.MinValue, Get("MaxValue") as double? ?? double.MaxValue);
                _values.TryGetValue(prop, out var old);
                _values[prop] = args[0];
                if (!Equals(old, args[0])) RaiseChanged(prop);
                return null;
            }
            switch (name)
            {
                case "ShowModal":
                    if (Widget is Dialog dialog) { Load(dialog); Closed = false; HeadlessPlatform.RunModal(dialog, this); }
                    return null;
                case "Close":
                    Closed = true;
                    return null;
                case "AsyncInvoke":
                    HeadlessPlatform.Pending.Enqueue((Action)args[0]);
                    return null;
                case "Invoke":
                    ((Action)args[0])();
                    return null;
                case "ShowDialog" when _interface == typeof(MessageBox.IHandler):
                    return ShowMessage();
            }
            return method.ReturnType == typeof(void) ? null : Default(name, method.ReturnType);
        }

        private static object Default(string prop, Type type)
        {
            switch (prop)
            {
                case "Visible": case "Enabled": return true;
                case "SelectedIndex": return -1;
                case "Text" when type == typeof(string): return string.Empty;
            }
            if (type == typeof(string)) return null;
            if (type.IsValueType) return Activator.CreateInstance(type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            return null;
        }

        /// <summary>The widget hears of the change as it would from a user's edit.</summary>
        private void RaiseChanged(string prop)
        {
            if (Widget == null) return;
            var m = Widget.GetType().GetMethod("On" + prop + "Changed", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(EventArgs) }, null);
            m?.Invoke(Widget, new object[] { EventArgs.Empty });
        }

        /// <summary>Runs the load events a window's controls get when it is shown.</summary>
        public static void Load(Control control)
        {
            if (control.Loaded) return;
            foreach (string step in new[] { "TriggerPreLoad", "TriggerLoad", "TriggerLoadComplete" })
                typeof(Control).GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        }

        private object ShowMessage()
        {
            string[] answers = (MessageBoxButtons)(Get("Buttons") ?? MessageBoxButtons.OK) switch
            {
                MessageBoxButtons.OKCancel => new[] { "OK", "Cancel" },
                MessageBoxButtons.YesNo => new[] { "Yes", "No" },
                MessageBoxButtons.YesNoCancel => new[] { "Yes", "No", "Cancel" },
                _ => new[] { "OK" },
            };
            string answer = HeadlessPlatform.AskMessage($"[{Get("Caption")}] {Get("Text")}", answers);
            if (answer == null) return answers.Contains("Cancel") ? DialogResult.Cancel : answers.Contains("No") ? DialogResult.No : DialogResult.Ok;
            return answer.ToLowerInvariant() switch { "yes" => DialogResult.Yes, "no" => DialogResult.No, "cancel" => DialogResult.Cancel, _ => DialogResult.Ok };
        }
    }
}
