/*
 * Runs undo and redo through registered Rhino commands. UndoRoute.Run stores the document's
 * runtime serial, clears Outcome and runs the _VelrinexUndo or _VelrinexRedo script. That command
 * calls Step, which finds the document by serial, steps it and stores the result in Outcome for
 * Run to return. Because Run and Step share these static fields, Step has to run between the reset
 * and the read; a document that cannot be found leaves Outcome null, which Run reports as false.
 */
using System;
using Rhino;
using Rhino.Commands;

namespace NorraVia.Bridge
{
    public sealed class VelrinexStatusCommand : Command
    {
        public override string EnglishName { get { return "VelrinexStatus"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Prints the bridge version and port to the command line.
            RhinoApp.WriteLine("Velrinex bridge {0}, protocol {1}, port {2}",
                Host.Version, 1, Host.Port);
            return Result.Success;
        }
    }

    internal static class UndoRoute
    {
        public static uint Target;
        public static bool? Outcome;

        public static bool Run(RhinoDoc doc, bool redo)
        {
            Target = doc.RuntimeSerialNumber;
            Outcome = null;
            RhinoApp.RunScript(redo ? "_VelrinexRedo" : "_VelrinexUndo", false);
            return Outcome ?? false;
        }

        public static Result Step(bool redo)
        {
            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(Target);
            if (doc == null) return Result.Failure;
            Outcome = redo ? doc.Redo() : doc.Undo();
            doc.Views.Redraw();
            // Step always returns Result.Nothing once the document is found, and the real outcome
            // travels back through Outcome.
            return Result.Nothing;
        }
    }

    public sealed class VelrinexUndoCommand : Command
    {
        public override string EnglishName { get { return "VelrinexUndo"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return UndoRoute.Step(false);
        }
    }

    public sealed class VelrinexRedoCommand : Command
    {
        public override string EnglishName { get { return "VelrinexRedo"; } }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return UndoRoute.Step(true);
        }
    }
}
