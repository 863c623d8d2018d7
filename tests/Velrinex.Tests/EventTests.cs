/*
 * Tests the bridge's event stream, its command endpoints and the standalone Rhino program. A
 * Listener opens a loopback TCP port and subscribes to the bridge with that port and a path. A
 * background thread then records each POSTed JSON event, and tests poll that record through
 * Poll.Until, which retries a probe every 20 ms for up to five seconds. The tests share the Bridge
 * injected through the "bridge" collection, so each one unsubscribes and clears the selection in
 * finally blocks. The last test starts the Rhino program as a child process and reads its console
 * output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NorraVia.Bridge;
using NorraVia.Core;
using Xunit;

namespace Velrinex.Tests;

using Map = Dictionary<string, object>;

// Takes the bridge's event POSTs on a port of its own; answers 200 and keeps (path, body).
sealed class Listener : IDisposable
{
  /// <summary>
  /// Port 0 lets the OS pick a free port; Port reads the chosen one back once Start has run.
  /// </summary>
  readonly TcpListener _tcp = new(IPAddress.Loopback, 0);
  /// <summary>
  /// The accept thread and the test thread both use this list, so every access locks it.
  /// </summary>
  readonly List<(string Path, Map Body)> _got = new();
  public int Port => ((IPEndPoint)_tcp.LocalEndpoint).Port;

  public Listener()
  {
    _tcp.Start();
    // Handles one connection at a time: read the path, read the headers up to the blank line, read
    // the body, answer 200 with Connection: close, then record the event.
    new Thread(() =>
    {
      // Dispose stops the TcpListener, which makes the blocked AcceptTcpClient throw; the catch
      // below lets the thread end quietly.
      try
      {
        while (true)
        {
          using var client = _tcp.AcceptTcpClient();
          var stream = client.GetStream();
          var reader = new StreamReader(stream, Encoding.UTF8);
          // A request line reads "METHOD path VERSION", so element 1 is the path.
          var path = reader.ReadLine()!.Split(' ')[1];
          int length = 0;
          for (string line; (line = reader.ReadLine()!) != "";)
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..]);
          var body = new char[length];
          reader.ReadBlock(body, 0, length);
          // The bridge gets its 200 before the event becomes visible to Find.
          stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
          lock (_got) _got.Add((path, (Map)Json.Parse(new string(body))));
        }
      }
      catch (Exception) { } // stopped
    }) { IsBackground = true }.Start();
  }

  /// <summary>
  /// Returns null when nothing matches, because FirstOrDefault yields a default tuple whose Body is
  /// null.
  /// </summary>
  public Map? Find(string path, Func<Map, bool> match)
  {
    lock (_got) return _got.FirstOrDefault(g => g.Path == path && match(g.Body)).Body;
  }

  /// <summary>
  /// Adds a match on the event's "type" field and throws TimeoutException if no such event arrives
  /// within five seconds.
  /// </summary>
  public Map Wait(string path, string type, Func<Map, bool> match) =>
    Poll.Until(() => Find(path, e => (string)e["type"] == type && match(e)), $"a {type} event at {path}");

  /// <summary>
  /// The returned id is what events/unsubscribe needs later.
  /// </summary>
  public string Subscribe(Bridge bridge, string path) =>
    (string)bridge.Ok("events/subscribe", new Map { ["port"] = Port, ["path"] = path })["subscriber_id"];

  public void Dispose() => _tcp.Stop();

  /// <summary>
  /// Parsed JSON arrays hold strings, so the Guid is compared in its default string form.
  /// </summary>
  public static bool Names(object ids, Guid id) => ((List<object>)ids).Contains(id.ToString());
}

static class Poll
{
  /// <summary>
  /// A null from the probe means "not yet", which is why T must be a class; callers with no natural
  /// result return "" to signal success. Time is checked before each probe, so the last probe can
  /// start just under 5000 ms.
  /// </summary>
  public static T Until<T>(Func<T?> probe, string what) where T : class
  {
    for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000; Thread.Sleep(20))
      if (probe() is { } found) return found;
    throw new TimeoutException("Waited in vain for " + what);
  }
}

[Collection("bridge")]
public class EventTests(Bridge bridge)
{
  [Fact]
  public void SubscribersGetEditsAndSelectionsUntilTheyUnsubscribe()
  {
    using var events = new Listener();
    var a = events.Subscribe(bridge, "/a");
    var b = events.Subscribe(bridge, "/b");
    try
    {
      var p1 = bridge.Create("point", new() { ["point"] = new[] { 1.0, 2, 3 } });
      var changed = events.Wait("/a", "doc-changed", e => Listener.Names(e["changed"], p1));
      // Parsed JSON numbers are doubles, so the serial number is cast to double before comparing.
      Assert.Equal((double)bridge.Doc.RuntimeSerialNumber, changed["document"]);
      bridge.Ok("select", new Map { ["ids"] = new[] { p1 } });
      events.Wait("/a", "selection", e => Listener.Names(e["ids"], p1));

      // After this, only /b should receive anything about p2.
      bridge.Ok("events/unsubscribe", new Map { ["subscriber_id"] = a });
      var p2 = bridge.Create("point", new() { ["point"] = new[] { 4.0, 5, 6 } });
      bridge.Ok("select", new Map { ["ids"] = new[] { p2 } });
      // One thread delivers events in order: once /b has the selection, /a would have had the edit.
      events.Wait("/b", "doc-changed", e => Listener.Names(e["changed"], p2));
      events.Wait("/b", "selection", e => Listener.Names(e["ids"], p2));
      // Searches the whole serialized body of every /a event for p2's id, so this covers both
      // event types at once.
      Assert.Null(events.Find("/a", e => Json.Write(e).Contains(p2.ToString())));
    }
    finally
    {
      // Clears the selection so later tests in the collection start with nothing selected.
      bridge.Ok("events/unsubscribe", new Map { ["subscriber_id"] = b });
      bridge.Ok("select", new Map { ["ids"] = new List<object>() });
    }
  }

  [Fact]
  public void CommandsReportTheirOutputAndEnterRepeatsTheLast()
  {
    using var events = new Listener();
    var sub = events.Subscribe(bridge, "/c");
    try
    {
      // A fresh key lets the test pick out its own command-finished event.
      var key = Guid.NewGuid().ToString("N");
      var posted = bridge.Ok("command", new Map { ["script"] = "VelrinexStatus", ["key"] = key });
      Assert.Equal((true, key), (posted["posted"], posted["key"]));
      var done = events.Wait("/c", "command-finished", e => (string)e["key"] == key);
      Assert.Equal(true, done["ok"]);
      // The line VelrinexStatus is expected to print, built from the in-process Host's version and
      // port.
      var line = $"Velrinex bridge {Host.Version}, protocol 1, port {Host.Port}";
      Assert.Contains(line, (List<object>)done["output"]);

      // When no key is sent, the bridge supplies one in the reply, and that key is used to find
      // the event.
      var bad = (string)bridge.Ok("command", new Map { ["script"] = "NoSuchCommand" })["key"];
      var failed = events.Wait("/c", "command-finished", e => (string)e["key"] == bad);
      Assert.Equal(false, failed["ok"]);
      Assert.Contains("Unknown command: NoSuchCommand", (List<object>)failed["output"]);

      // Counts the status lines in the history panel's text; Regex.Escape keeps the dots in the
      // version literal.
      int Runs() => Regex.Matches((string)bridge.Ok("panel", new Map { ["panel"] = "history" })["data"], Regex.Escape(line)).Count;
      var before = Runs();
      Assert.Equal(true, bridge.Ok("command/enter", new Map())["posted"]);
      // Passes once the history holds one more status line than before, showing that Enter reran
      // the last command.
      Poll.Until(() => Runs() > before ? "" : null, "Enter to repeat VelrinexStatus");
    }
    finally { bridge.Ok("events/unsubscribe", new Map { ["subscriber_id"] = sub }); }
  }

  [Fact]
  public async System.Threading.Tasks.Task VelrinexStatusTypedInTheRhinoProgramPrintsVersionProtocolAndPort()
  {
    // TrimEnd makes Name the last folder rather than an empty string.
    var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
    var root = bin;
    while (!File.Exists(Path.Combine(root.FullName, "Velrinex.sln"))) root = root.Parent!;
    // The stub Rhino.dll comes from the same configuration and framework folders as the tests: for
    // example, …/bin/Debug/net8.0 leads to stubs/Rhino/bin/Debug/net8.0/Rhino.dll.
    var rhino = Path.Combine(root.FullName, "stubs", "Rhino", "bin", bin.Parent!.Name, bin.Name, "Rhino.dll");
    // XDG_DATA_HOME below points the child at this temporary folder, so its token file lands here
    // and is deleted afterwards.
    var data = Directory.CreateTempSubdirectory("velrinex-rhino-").FullName;
    // Uses the dotnet host named by DOTNET_HOST_PATH when it is set, and otherwise "dotnet" from
    // PATH.
    var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
    { RedirectStandardInput = true, RedirectStandardOutput = true };
    start.ArgumentList.Add(rhino);
    start.ArgumentList.Add(Path.Combine(bin.FullName, "Velrinex.dll"));
    start.Environment["XDG_DATA_HOME"] = data;
    using var rhinoProcess = Process.Start(start)!;
    try
    {
      // Reading starts before any input is written, so a full output pipe cannot stall the child.
      var output = rhinoProcess.StandardOutput.ReadToEndAsync();
      rhinoProcess.StandardInput.WriteLine("VelrinexStatus");
      // Exit ends the program, which lets ReadToEndAsync complete.
      rhinoProcess.StandardInput.WriteLine("Exit");
      Assert.True(rhinoProcess.WaitForExit(30_000), "the Rhino program did not exit");
      var text = await output;
      var status = Regex.Match(text, @"Velrinex bridge (\S+), protocol (\d+), port (\d+)");
      Assert.True(status.Success, text);
      Assert.Equal((Host.Version, "1"), (status.Groups[1].Value, status.Groups[2].Value));
      Assert.InRange(int.Parse(status.Groups[3].Value), Host.FirstPort, Host.LastPort);
      // The child must report a port in the allowed range that differs from the port of the bridge
      // running inside the test process.
      Assert.NotEqual(Host.Port, int.Parse(status.Groups[3].Value));
      // A token under the temporary folder shows that the child honoured XDG_DATA_HOME.
      Assert.True(File.Exists(Path.Combine(data, "Velrinex", "rhino", "token")));
    }
    finally
    {
      // Kills the child if it is still running, for example after the 30-second wait failed.
      if (!rhinoProcess.HasExited) rhinoProcess.Kill();
      Directory.Delete(data, true);
    }
  }
}
