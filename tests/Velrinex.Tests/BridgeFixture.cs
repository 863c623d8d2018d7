using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using NorraVia.Bridge;
using NorraVia.Core;
using Rhino;
using Rhino.PlugIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velrinex.Tests;

[CollectionDefinition("bridge")]
public sealed class BridgeCollection : ICollectionFixture<Bridge> { }

/// <summary>
/// The bridge set going as the program does: Rhino's UI thread, one document, the plug-in loaded
/// through the stand-in's loading, a data folder of the tests' own; requests go over HTTP.
/// </summary>
public sealed class Bridge
{
  public readonly string DataDir = Path.Combine(Path.GetTempPath(), "velrinex-" + Guid.NewGuid().ToString("N"));
  public readonly RhinoDoc Doc;
  public readonly string Token;
  readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

  public Bridge()
  {
    Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
    Doc = OnUi(() => RhinoDoc.Create(null));
    OnUi(() => PlugIn.Load(typeof(Host).Assembly));
    Token = File.ReadAllText(Path.Combine(Host.Dir, "token"));
    // The plug-in adopts the open documents on the UI thread; the board lists them after that.
    for (int i = 0; i < 100 && Documents.Find(Doc) is null; i++) Thread.Sleep(50);
  }

  public static T OnUi<T>(Func<T> work)
  {
    T result = default;
    Exception error = null;
    using var done = new ManualResetEventSlim();
    RhinoApp.InvokeOnUiThread(new Action(() =>
    {
      try { result = work(); }
      catch (Exception e) { error = e; }
      finally { done.Set(); }
    }));
    done.Wait();
    if (error != null) throw new InvalidOperationException("UI work failed", error);
    return result;
  }

  public (int Status, Dictionary<string, object> Body) Call(string route, object body = null, bool token = true)
  {
    using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post,
      $"http://127.0.0.1:{Host.Port}/velrinex/{route}");
    if (body != null) request.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
    if (token) request.Headers.Add("X-Velrinex-Token", Token);
    using var response = _http.Send(request);
    var text = response.Content.ReadAsStringAsync().Result;
    return ((int)response.StatusCode, (Dictionary<string, object>)Json.Parse(text));
  }

  /// <summary>A call that must answer 200.</summary>
  public Dictionary<string, object> Ok(string route, object body = null)
  {
    var (status, reply) = Call(route, body);
    Assert.True(status == 200, $"{route}: {status} {Json.Write(reply)}");
    return reply;
  }

  public Dictionary<string, object> Ops(params Dictionary<string, object>[] operations) =>
    Ok("ops", new Dictionary<string, object> { ["key"] = Guid.NewGuid().ToString("N"), ["operations"] = operations.ToList() });

  /// <summary>rh.create of one object; the fields follow the kind.</summary>
  public Guid Create(string kind, Dictionary<string, object> fields)
  {
    fields["op"] = "rh.create";
    fields["kind"] = kind;
    var result = (Dictionary<string, object>)((List<object>)Ops(fields)["results"])[0];
    return Guid.Parse((string)((List<object>)result["created"])[0]);
  }
}
