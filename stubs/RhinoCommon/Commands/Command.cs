// Stand-in for RhinoCommon (Rhino's API): commands and their results.
using System;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModalDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string englishName, Result result, RhinoDoc doc) { CommandEnglishName = englishName; CommandResult = result; Document = doc; }
        public string CommandEnglishName { get; }
        public Result CommandResult { get; }
        public RhinoDoc Document { get; }
    }

    public abstract class Command
    {
        public static event EventHandler<CommandEventArgs> BeginCommand;
        public static event EventHandler<CommandEventArgs> EndCommand;

        public abstract string EnglishName { get; }
        public virtual string LocalName => EnglishName;
        /// <summary>
        /// This is a new random id for each instance. RhinoCommon takes a command's id from the
        /// Guid attribute of its class.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => Run(EnglishName, doc, () => RunCommand(doc, mode));

        /// <summary>Runs a command's body as Rhino does, with its begin and end events and its changes in one undo record.</summary>
        internal static Result Run(string englishName, RhinoDoc doc, Func<Result> body)
        {
            uint record = doc.BeginUndoRecord(englishName);
            BeginCommand?.Invoke(null, new CommandEventArgs(englishName, Result.Nothing, doc));
            Result r = Result.Failure;
            try { r = body(); }
            finally { doc.EndUndoRecord(record); EndCommand?.Invoke(null, new CommandEventArgs(englishName, r, doc)); }
            return r;
        }
    }
}
