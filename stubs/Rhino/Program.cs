// Stand-in for the Rhino program: a console host. It loads RhinoRebar.dll as Rhino loads a plug-in
// (finds the PlugIn subclass, creates it, calls OnLoad, registers every Command under its
// EnglishName, creates the registered panels), then runs typed command lines from standard input
// or from a script file, printing the command-line output. RhinoApp.Idle is raised after each
// command. See BuiltIns.cs for the host's own commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    public static class Program
    {
        private static readonly LinkedList<string> Tokens = new LinkedList<string>();
        private static TextReader _reader;
        private static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The panels created at start, as Rhino creates registered panels.</summary>
        public static readonly List<object> PanelInstances = new List<object>();
        public static PlugIn PlugIn { get; private set; }

        public static int Main(string[] args)
        {
            string script = null, pluginPath = Path.Combine(AppContext.BaseDirectory, "RhinoRebar.dll");
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--plugin" && i + 1 < args.Length) pluginPath = args[++i];
                else script = args[i];
            }
            if (!Start(pluginPath)) return 1;
            Execute(script != null ? new StreamReader(script) : Console.In);
            PlugIn.Shutdown();
            return 0;
        }

        /// <summary>Runs the command lines read from the input until it ends.</summary>
        public static void Execute(TextReader input)
        {
            _reader = input;
            while (true)
            {
                string token = NextToken(null, true);
                if (token == null) break;
                RunCommand(token);
                Idle();
            }
        }

        public static bool Start(string pluginPath)
        {
            new Eto.Forms.Application(new HeadlessPlatform());
            HeadlessPlatform.RunModal = RunModal;
            HeadlessPlatform.AskMessage = Ask;
            Dialogs.Ask = Ask;
            GetBaseClass.ReadToken = prompt => NextToken(prompt, false);
            RhinoApp.ScriptRunner = RunScript;
            RhinoApp.ObjectAdded = obj => RhinoApp.WriteLine($"#{obj.RuntimeSerialNumber} added: {BuiltIns.Kind(obj)} {obj.Id}");
            RhinoDoc.CreateActive();

            var assembly = Assembly.LoadFrom(pluginPath);
            var pluginType = assembly.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (pluginType == null) { Console.Error.WriteLine($"No plug-in in {pluginPath}"); return false; }
            PlugIn = (PlugIn)Activator.CreateInstance(pluginType);
            string error = null;
            if (PlugIn.Load(ref error) != LoadReturnCode.Success)
            {
                Console.Error.WriteLine($"Plug-in failed to load: {error}");
                return false;
            }
            foreach (var type in assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var command = (Command)Activator.CreateInstance(type);
                Commands[command.EnglishName] = command;
            }
            // Each registered panel is created and shown, as Rhino shows a docked panel.
            foreach (var panel in Panels.Registered)
            {
                var instance = (Eto.Forms.Control)Activator.CreateInstance(panel.PanelType);
                HeadlessHandler.Load(instance);
                PanelInstances.Add(instance);
            }
            Idle();
            return true;
        }

        /// <summary>Rhino's idle: queued UI actions run, then the Idle event is raised.</summary>
        public static void Idle()
        {
            HeadlessPlatform.RunPending();
            RhinoApp.RaiseIdle();
            HeadlessPlatform.RunPending();
        }

        /// <summary>Splits a line into tokens: spaces separate, "double quotes" make one token.</summary>
        public static List<string> Tokenize(string line)
        {
            var result = new List<string>();
            var current = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) result.Add(current.ToString());
                    current.Clear(); any = false;
                    continue;
                }
                current.Append(c); any = true;
            }
            if (any) result.Add(current.ToString());
            return result;
        }

        /// <summary>The next token: from the current line, else the next line (an empty line answers Enter). Null at the end of input.</summary>
        private static string NextToken(string prompt, bool atCommand)
        {
            while (Tokens.Count == 0)
            {
                string line = _reader?.ReadLine();
                if (line == null) return null;
                var parts = Tokenize(line);
                if (parts.Count == 0)
                {
                    if (atCommand) continue;
                    parts.Add("_Enter");
                }
                foreach (var p in parts) Tokens.AddLast(p);
            }
            string token = Tokens.First.Value;
            Tokens.RemoveFirst();
            if (prompt != null) RhinoApp.WriteLine($"{prompt}: {token}");
            return token;
        }

        public static Result RunCommand(string token)
        {
            var mode = token.StartsWith("-") ? RunMode.Scripted : RunMode.Interactive;
            string name = token.TrimStart('-', '_');
            RhinoApp.WriteLine($"Command: {token}");
            var doc = RhinoDoc.ActiveDoc;
            if (Commands.TryGetValue(name, out var command))
            {
                try
                {
                    return command.Run(doc, mode);
                }
                catch (Exception ex)
                {
                    // Rhino reports a command's exception and goes on; so does the host.
                    RhinoApp.WriteLine($"{name} failed: {ex}");
                    return Result.Failure;
                }
            }
            if (BuiltIns.TryRun(name, doc, out var result)) return result;
            RhinoApp.WriteLine($"Unknown command: {name}");
            return Result.UnknownCommand;
        }

        /// <summary>Runs the commands of a macro now; prompts it leaves open read on from the input.</summary>
        private static bool RunScript(string script)
        {
            var tokens = Tokenize(script);
            for (int i = tokens.Count - 1; i >= 0; i--) Tokens.AddFirst(tokens[i]);
            int stopAt = Tokens.Count - tokens.Count;
            while (Tokens.Count > stopAt) RunCommand(NextToken(null, true));
            return true;
        }

        private static string Ask(string text, string[] answers)
        {
            RhinoApp.WriteLine($"{text} ({string.Join("/", answers)})");
            while (true)
            {
                string token = NextToken("Answer", false);
                if (token == null) return null;
                if (token.Equals("_Cancel", StringComparison.OrdinalIgnoreCase)) return answers.FirstOrDefault(a => a == "Cancel" || a == "No") ?? answers.Last();
                if (token.Equals("_Enter", StringComparison.OrdinalIgnoreCase)) return answers[0];
                var match = answers.FirstOrDefault(a => a.Equals(token.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
        }

        /// <summary>
        /// A modal Eto dialog: its title and buttons are printed, then tokens are taken until it
        /// closes. _Enter presses the default button, _Cancel the abort button, a button's text
        /// presses that button; any other token goes, in layout order, to the next editable
        /// control that takes it, as a user tabbing through the dialog.
        /// </summary>
        private static void RunModal(Eto.Forms.Dialog dialog, HeadlessHandler handler)
        {
            var buttons = dialog.Children.OfType<Eto.Forms.Button>().Where(b => b.Visible && b.Enabled).Select(b => b.Text).ToList();
            RhinoApp.WriteLine($"Dialog: {dialog.Title} [{string.Join(" | ", buttons)}]");
            int next = 0;
            while (!handler.Closed)
            {
                // What the dialog's labels say after each answer is shown, as a screen would.
                var before = dialog.Children.OfType<Eto.Forms.Label>().ToDictionary(l => l, l => l.Text);
                Answer(dialog, handler, ref next);
                foreach (var label in dialog.Children.OfType<Eto.Forms.Label>())
                    if (before.TryGetValue(label, out var old) && old != label.Text && !string.IsNullOrWhiteSpace(label.Text))
                        RhinoApp.WriteLine($"{dialog.Title}: {label.Text}");
            }
        }

        private static void Answer(Eto.Forms.Dialog dialog, HeadlessHandler handler, ref int next)
        {
            string token = NextToken(dialog.Title, false);
            if (token == null || token.Equals("_Cancel", StringComparison.OrdinalIgnoreCase))
            {
                dialog.AbortButton?.PerformClick();
                if (!handler.Closed) dialog.Close();
                return;
            }
            if (token.Equals("_Enter", StringComparison.OrdinalIgnoreCase))
            {
                if (dialog.DefaultButton != null) dialog.DefaultButton.PerformClick(); else dialog.Close();
                return;
            }
            var button = dialog.Children.OfType<Eto.Forms.Button>().FirstOrDefault(b => b.Visible && b.Enabled && string.Equals(b.Text, token, StringComparison.OrdinalIgnoreCase));
            if (button != null) { button.PerformClick(); return; }
            var controls = dialog.Children.Where(c => c.Visible && c.Enabled).ToList();
            for (int k = 0; k < controls.Count; k++)
            {
                int at = (next + k) % controls.Count;
                if (Take(controls[at], token)) { next = at + 1; return; }
            }
            RhinoApp.WriteLine($"Nothing in the dialog takes '{token}'.");
        }

        /// <summary>Gives the token to an editable control that takes it: a text, a number within the stepper's limits, an item's text, on/off.</summary>
        private static bool Take(Eto.Forms.Control control, string token)
        {
            switch (control)
            {
                case Eto.Forms.TextBox box when !box.ReadOnly: box.Text = token; return true;
                case Eto.Forms.TextArea area when !area.ReadOnly: area.Text = token; return true;
                case Eto.Forms.NumericStepper stepper when !stepper.ReadOnly && double.TryParse(token, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value):
                    stepper.Value = value; return true;
                case Eto.Forms.DropDown list:
                    int index = list.DataStore?.ToList().FindIndex(item => string.Equals(list.ItemTextBinding.GetValue(item), token, StringComparison.OrdinalIgnoreCase)) ?? -1;
                    if (index >= 0) list.SelectedIndex = index;
                    return index >= 0;
                case Eto.Forms.CheckBox check when token.Equals("on", StringComparison.OrdinalIgnoreCase) || token.Equals("off", StringComparison.OrdinalIgnoreCase):
                    check.Checked = token.Equals("on", StringComparison.OrdinalIgnoreCase); return true;
            }
            return false;
        }
    }
}
