// Stand-in for RhinoCommon (Rhino's API): panels, message boxes and the Eto main window. A
// message box prints its text and buttons and takes the next typed token as the answer.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowMessageButton { OK = 0, OKCancel = 1, AbortRetryIgnore = 2, YesNoCancel = 3, YesNo = 4, RetryCancel = 5 }
    public enum ShowMessageIcon { None = 0, Error = 16, Question = 32, Warning = 48, Information = 64 }
    public enum ShowMessageResult { None = 0, OK = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    public static class Dialogs
    {
        /// <summary>Asks the host for one of the offered answers; the host returns null at the end of input.</summary>
        internal static Func<string, string[], string> Ask = (text, answers) => null;

        public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            string[] answers = buttons switch
            {
                ShowMessageButton.OKCancel => new[] { "OK", "Cancel" },
                ShowMessageButton.AbortRetryIgnore => new[] { "Abort", "Retry", "Ignore" },
                ShowMessageButton.YesNoCancel => new[] { "Yes", "No", "Cancel" },
                ShowMessageButton.YesNo => new[] { "Yes", "No" },
                ShowMessageButton.RetryCancel => new[] { "Retry", "Cancel" },
                _ => new[] { "OK" },
            };
            string answer = Ask($"[{title}] {message}", answers);
            if (answer == null)
                return answers.Contains("Cancel") ? ShowMessageResult.Cancel : answers.Contains("No") ? ShowMessageResult.No : ShowMessageResult.OK;
            return Enum.Parse<ShowMessageResult>(answer, true);
        }
        public static ShowMessageResult ShowMessage(string message, string title) => ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.None);
    }

    public static class Panels
    {
        internal sealed class Registration
        {
            public PlugIn PlugIn; public Type PanelType; public string Caption; public System.Drawing.Icon Icon;
        }
        internal static readonly List<Registration> Registered = new List<Registration>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            Registered.Add(new Registration { PlugIn = plugin, PanelType = panelType, Caption = caption, Icon = icon });
        }
    }

    public static class RhinoEtoApp
    {
        /// <summary>Rhino's main window; there is none here, so dialogs have no owner.</summary>
        public static Eto.Forms.Window MainWindow => null;
    }
}
