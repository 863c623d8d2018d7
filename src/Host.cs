/*
 * Starts and stops the bridge. Start chooses a per-user data folder, loads or creates an access
 * token there, installs document tracking, starts the HTTP server on the port range 48910 to 48929
 * and starts a notifier. A 250 ms timer then posts Documents.Tick to the UI, with at most one tick
 * waiting at a time. Log appends timestamped lines to a per-process file in the data folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Rhino;
using NorraVia.Core;

namespace NorraVia.Bridge;

internal static class Host
{
  public const int Protocol = 1;
  public const int FirstPort = 48910;
  public const int LastPort = 48929;

  static HttpServer? _server;
  static Timer? _ticker;
  /// <summary>
  /// 1 while a tick is posted but has not yet run, so a busy UI does not pile up ticks.
  /// </summary>
  static int _tickQueued;
  static readonly object LogGate = new();

  public static string Version => typeof(Host).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
  public static int Port => _server?.Port ?? 0;
  public static string Token { get; private set; }
  public static string Dir { get; private set; }

  public static void Start()
  {
    Dir = DataDir();
    Directory.CreateDirectory(Dir);
    Token = LoadToken(Path.Combine(Dir, "token"));
    Documents.Install();
    _server = new HttpServer(Router.Handle, Log);
    var port = _server.Start(FirstPort, LastPort);
    Notifier.Start();
    Log("listening on " + port + ", version " + Version + ", rhino " + Rhino.RhinoApp.Version);
    // First fires after 250 ms, then every 250 ms, on a thread-pool thread.
    _ticker = new Timer(_ => QueueTick(), null, 250, 250);
  }

  public static void Stop()
  {
    // The timer is stopped first so no tick is queued while the server shuts down.
    _ticker?.Dispose();
    _server?.Stop();
    Notifier.Stop();
  }

  static void QueueTick()
  {
    if (Interlocked.CompareExchange(ref _tickQueued, 1, 0) != 0) return;
    try
    {
      Ui.Post(() =>
      {
        // Cleared before Tick runs, so a timer firing during a long tick can queue the next one.
        Volatile.Write(ref _tickQueued, 0);
        Documents.Tick();
      });
    }
    catch (Exception e)
    {
      // A failed post resets the flag, otherwise no tick could ever be queued again.
      Volatile.Write(ref _tickQueued, 0);
      Log("tick: " + e.Message);
    }
  }

  public static void Log(string message)
  {
    try
    {
      lock (LogGate)
      {
        // Messages logged before Start sets Dir are dropped.
        if (Dir == null) return;
        var logs = Path.Combine(Dir, "logs");
        Directory.CreateDirectory(logs);
        File.AppendAllText(Path.Combine(logs, "bridge-" + Environment.ProcessId + ".log"),
          DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine);
      }
    }
    catch (Exception)
    {
      // Logging must never throw into a request.
    }
  }

  static string DataDir()
  {
    if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
    {
      var home = Environment.GetEnvironmentVariable("HOME") ?? "";
      return Path.Combine(home, "Library", "Application Support", "Velrinex", "rhino");
    }
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Velrinex", "rhino");
  }

  static string LoadToken(string file)
  {
    if (File.Exists(file))
    {
      var existing = File.ReadAllText(file).Trim();
      // A stored token of 32 or more characters is reused; a shorter or missing one is replaced.
      if (existing.Length >= 32) return existing;
    }
    var bytes = new byte[16];
    using (var rng = RandomNumberGenerator.Create())
      rng.GetBytes(bytes);
    // 16 random bytes give 32 lowercase hex characters, which passes the length check on the next
    // start.
    var token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    File.WriteAllText(file, token);
    if (!OperatingSystem.IsWindows())
      File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    return token;
  }
}
