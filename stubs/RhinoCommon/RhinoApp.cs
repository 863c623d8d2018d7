// Part of the plain stand-in of RhinoCommon: the application (UI thread, command line, history), units and undo parts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using Rhino.Commands;

namespace Rhino
{
    // A table or setting that undo takes back: BeginUndoRecord saves it, Undo/Redo restore it.
    internal interface IUndoState { object SaveState(); void RestoreState(object state); }
    // A part that undo takes back item by item: what differs between the two states goes to the target.
    internal interface IUndoDelta { void Revert(object target, object other); }

    /// <summary>
    /// Only these eleven systems exist in this stub. RhinoCommon's UnitSystem has more members,
    /// such as Nanometers and CustomUnits, and gives them other numbers, so casting integers to or
    /// from this enum does not carry over.
    /// </summary>
    public enum UnitSystem { None, Microns, Millimeters, Centimeters, Decimeters, Meters, Kilometers, Inches, Feet, Yards, Miles }

    public static class RhinoMath
    {
        static readonly double[] Meters = { 1, 1e-6, 1e-3, 1e-2, 0.1, 1, 1e3, 0.0254, 0.3048, 0.9144, 1609.344 };
        public static double UnitScale(UnitSystem from, UnitSystem to) =>
            from == UnitSystem.None || to == UnitSystem.None ? 1 : Meters[(int)from] / Meters[(int)to];
    }

    public static class RhinoApp
    {
        static readonly BlockingCollection<Action> Queue = new();
        static Thread? _ui;
        static readonly object Gate = new();
        static readonly StringBuilder History = new();
        static readonly List<string> Captured = new();
        static volatile int _depth;
        static string _line = "";
        static Command? _last;

        public static Version Version { get; } = new(8, 0, 0, 0);
        public static int InCommand() => _depth;
        public static string CommandPrompt { get; private set; } = "Command";
        public static bool CommandWindowCaptureEnabled { get; set; }
        public static string CommandHistoryWindowText { get { lock (Gate) return History.ToString(); } }

        // Queues work on the one UI thread (started on first use); returns at once.
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            lock (Gate)
                if (_ui == null)
                {
                    // The stub starts its own background thread for queued work, whereas
                    // RhinoCommon runs such work on Rhino's main UI thread. Work queued here
                    // therefore runs alongside the caller, not on the thread that started the
                    // program.
                    _ui = new Thread(Loop) { IsBackground = true, Name = "Rhino UI" };
                    _ui.Start();
                }
            Queue.Add(method is Action a && (args == null || args.Length == 0) ? a : () => method.DynamicInvoke(args));
        }

        static void Loop()
        {
            foreach (var work in Queue.GetConsumingEnumerable())
                try { work(); }
                catch (Exception e) { Console.Error.WriteLine("UI work failed: " + (e is TargetInvocationException t ? t.InnerException : e)); }
        }

        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
            lock (Gate)
            {
                History.Append(message).Append('\n');
                if (CommandWindowCaptureEnabled) Captured.Add(message);
            }
        }

        public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));

        public static string[] CapturedCommandWindowStrings(bool clearBuffer)
        {
            lock (Gate)
            {
                var lines = Captured.ToArray();
                if (clearBuffer) Captured.Clear();
                return lines;
            }
        }

        // Runs each command the script names, in order; a leading _ - or ' is ignored.
        public static bool RunScript(string script, bool echo)
        {
            var ok = true;
            // Every word must be a command name here. Options and typed values such as coordinates
            // are not passed to the running command as Rhino's command line does, so a command
            // followed by a point runs the command and then fails at the point with "Unknown
            // command".
            foreach (var word in (script ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var command = Command.Find(word.TrimStart('_', '-', '\''));
                if (command == null) { WriteLine("Unknown command: " + word); return false; }
                ok &= Run(command, echo);
            }
            return ok;
        }

        static bool Run(Command command, bool echo)
        {
            if (echo) WriteLine("Command: " + command.EnglishName);
            if (_depth == 0) _last = command;
            var prompt = CommandPrompt;
            var doc = RhinoDoc.ActiveDoc;
            _depth++;
            CommandPrompt = command.EnglishName;
            Result result;
            try
            {
                Command.OnBegin(command);
                result = command.Go(doc, echo ? RunMode.Interactive : RunMode.Scripted);
            }
            catch (Exception e) { WriteLine(command.EnglishName + ": " + e.Message); result = Result.Failure; }
            finally { _depth--; CommandPrompt = prompt; }
            return result == Result.Success || result == Result.Nothing;
        }

        // Types at the command line; Enter on an empty line repeats the last command.
        public static void SendKeystrokes(string characters, bool appendReturn)
        {
            _line += characters ?? "";
            if (!appendReturn) return;
            var line = _line.Trim();
            _line = "";
            if (line.Length > 0) RunScript(line, true);
            else if (_last != null) Run(_last, true);
        }
    }
}
