// The plain stand-in of the Rhino program: `dotnet Rhino.dll PLUGIN.dll...` runs the UI thread, opens one new
// document, loads each plug-in named, then runs each line typed on standard input as a command script.
// `Exit` ends it after the plug-ins' OnShutdown; the end of input keeps it running, so it can run in the background.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Rhino;
using Rhino.PlugIns;

var doc = OnUi(() => RhinoDoc.Create(null));
foreach (var path in args)
    if (OnUi(() => PlugIn.Load(Assembly.LoadFrom(Path.GetFullPath(path)))) == null)
        Console.Error.WriteLine("Rhino stand-in: could not load " + path);
Console.WriteLine($"Rhino stand-in ready: document {doc.RuntimeSerialNumber}, {args.Length} plug-in(s); type a command, or Exit.");

for (string? line; (line = Console.ReadLine()) != null;)
{
    var script = line.Trim();
    if (script.TrimStart('_', '-').Equals("Exit", StringComparison.OrdinalIgnoreCase))
    {
        OnUi<object?>(() => { PlugIn.ShutdownAll(); return null; });
        Environment.Exit(0);
    }
    if (script.Length > 0) OnUi(() => RhinoApp.RunScript(script, true));
}
Thread.Sleep(Timeout.Infinite);

// Runs work on the UI thread and waits for it; a failure is printed and gives the default.
static T? OnUi<T>(Func<T> work)
{
    T? result = default;
    using var done = new ManualResetEventSlim();
    RhinoApp.InvokeOnUiThread(new Action(() =>
    {
        try { result = work(); }
        catch (Exception e) { Console.Error.WriteLine("Rhino stand-in: " + e); }
        finally { done.Set(); }
    }));
    done.Wait();
    return result;
}
