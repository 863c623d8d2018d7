// Part of the plain stand-in of RhinoCommon: commands, plug-in loading and the text log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure, UnknownCommand }
    public enum RunMode { Interactive, Scripted }

    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command c) { CommandEnglishName = c.EnglishName; }
        public string CommandEnglishName { get; }
    }

    public abstract class Command
    {
        static readonly Dictionary<string, Command> Registered = new(StringComparer.OrdinalIgnoreCase);
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        public static event EventHandler<CommandEventArgs>? BeginCommand;

        public static string[] GetCommandNames(bool english, bool loaded) { lock (Registered) return Registered.Values.Select(c => c.EnglishName).ToArray(); }
        internal static Command? Find(string name) { lock (Registered) return Registered.TryGetValue(name, out var c) ? c : null; }
        internal static void Register(Command c, bool add) { lock (Registered) if (add) Registered[c.EnglishName] = c; else Registered.Remove(c.EnglishName); }
        internal static void OnBegin(Command c) => BeginCommand?.Invoke(c, new CommandEventArgs(c));
        internal Result Go(RhinoDoc? d, RunMode m) => RunCommand(d!, m);
    }
}

namespace Rhino.PlugIns
{
    using Rhino.Commands;

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> Loaded = new();
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        // Loads a plug-in assembly as Rhino does: its PlugIn subclass, then every command, then OnLoad.
        // Call it on the UI thread. An assembly already loaded hands back its plug-in.
        public static PlugIn? Load(Assembly assembly)
        {
            lock (Loaded)
            {
                var had = Loaded.FirstOrDefault(p => p.GetType().Assembly == assembly);
                if (had != null) return had;
            }
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var type = types.FirstOrDefault(t => t.IsSubclassOf(typeof(PlugIn)));
            if (type == null) { RhinoApp.WriteLine("No plug-in in " + assembly.GetName().Name); return null; }
            var plugIn = (PlugIn)Activator.CreateInstance(type, true)!;
            var commands = types.Where(t => t.IsSubclassOf(typeof(Command)))
                .Select(t => (Command)Activator.CreateInstance(t, true)!).ToList();
            foreach (var c in commands) Command.Register(c, true);
            var message = "";
            if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
            {
                foreach (var c in commands) Command.Register(c, false);
                RhinoApp.WriteLine("Unable to load " + assembly.GetName().Name + ". " + message);
                return null;
            }
            lock (Loaded) Loaded.Add(plugIn);
            return plugIn;
        }

        public static void ShutdownAll()
        {
            PlugIn[] all;
            lock (Loaded) { all = Loaded.ToArray(); Loaded.Clear(); }
            foreach (var p in all) p.OnShutdown();
        }
    }
}

namespace Rhino.FileIO
{
    public class TextLog
    {
        readonly StringBuilder _text = new();
        public void Print(string text) => _text.Append(text);
        public override string ToString() => _text.ToString();
    }
}
