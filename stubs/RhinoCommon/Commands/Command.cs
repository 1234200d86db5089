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
        public Guid Id { get; } = Guid.NewGuid();
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>Runs a command as Rhino does, with its begin and end events and its changes in one undo record.</summary>
        internal Result Run(RhinoDoc doc, RunMode mode)
        {
            uint record = doc.BeginUndoRecord(EnglishName);
            RaiseBegin(EnglishName, doc);
            Result r = Result.Failure;
            try { r = RunCommand(doc, mode); }
            finally { doc.EndUndoRecord(record); RaiseEnd(EnglishName, r, doc); }
            return r;
        }

        internal static void RaiseBegin(string name, RhinoDoc doc) => BeginCommand?.Invoke(null, new CommandEventArgs(name, Result.Nothing, doc));
        internal static void RaiseEnd(string name, Result result, RhinoDoc doc) => EndCommand?.Invoke(null, new CommandEventArgs(name, result, doc));
    }
}
