/*
 * Tests the bridge's 3D snapshot, capture, panel and open/save endpoints against files in a
 * temporary folder. xUnit builds a new instance for each test, so every test gets its own folder,
 * and Dispose deletes it. A snapshot can take several calls: Finish keeps posting the job id until
 * the reply says done. The GLB and PNG files are checked by reading their binary headers, and the
 * GLB's JSON chunk is parsed to count triangles and segments per node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.UI;
using Xunit;

namespace Velrinex.Tests;

using Map = Dictionary<string, object>;

[Collection("bridge")]
public class ExportTests(Bridge bridge) : IDisposable
{
  readonly string _dir = Directory.CreateTempSubdirectory("velrinex-out-").FullName;

  public void Dispose() => Directory.Delete(_dir, true);

  /// <summary>
  /// Names the folder and the file prefix; the tests expect the file at dir/prefix.glb.
  /// </summary>
  Map Output(string prefix) => new() { ["dir"] = _dir, ["prefix"] = prefix };

  /// <summary>
  /// Each extra call with the job id continues the same job until its reply has done = true.
  /// </summary>
  Map Finish(Map reply)
  {
    while (!(bool)reply["done"]) reply = bridge.Ok("snapshot/3d", new Map { ["job"] = reply["job"] });
    return reply;
  }

  static List<Guid> Ids(object list) => ((List<object>)list).Select(i => Guid.Parse((string)i)).ToList();

  [Fact]
  public void FullExportWritesAGlbWithANodePerObjectAndItsCounts()
  {
    var box = bridge.Create("box", new() { ["min"] = new[] { 0.0, 0, 0 }, ["max"] = new[] { 1.0, 2, 3 } });
    var sphere = bridge.Create("sphere", new() { ["center"] = new[] { 5.0, 0, 0 }, ["radius"] = 2.0 });
    var polyline = bridge.Create("polyline", new() { ["points"] = new[] { new[] { 0.0, 0, 0 }, new[] { 4.0, 0, 0 }, new[] { 4.0, 4, 0 } } });
    var point = bridge.Create("point", new() { ["point"] = new[] { 9.0, 9, 9 } });
    // With no ids and no budget this is a full export.
    var reply = Finish(bridge.Ok("snapshot/3d", new Map { ["output"] = Output("full") }));
    var path = Path.Combine(_dir, "full.glb");
    // patch = false marks a full export, as opposed to the id-limited patch in the next test.
    Assert.Equal((path, false), (reply["path"], reply["patch"]));
    // Subset is used because objects left by other tests in the shared document are exported too.
    Assert.Subset(Ids(reply["ids"]).ToHashSet(), new[] { box, sphere, polyline, point }.ToHashSet());

    var bytes = File.ReadAllBytes(path);
    // The GLB header holds the magic number at offset 0, version 2 at offset 4 and the total
    // length at offset 8, which must equal the file size.
    Assert.Equal(new uint[] { 0x46546C67, 2, (uint)bytes.Length }, new[] { 0, 4, 8 }.Select(at => BitConverter.ToUInt32(bytes, at)));
    // The JSON chunk's length sits at offset 12; its type takes 4 bytes, so the JSON text starts
    // at offset 20.
    var root = JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 20, BitConverter.ToInt32(bytes, 12))).RootElement;
    Assert.Equal("2.0", root.GetProperty("asset").GetProperty("version").GetString());
    int Count(JsonElement accessor) => root.GetProperty("accessors")[accessor.GetInt32()].GetProperty("count").GetInt32();
    // Mode 4 parts give their triangles, mode 1 parts their segments, for each node by name.
    var parts = root.GetProperty("nodes").EnumerateArray().ToDictionary(n => n.GetProperty("name").GetString()!, n =>
      root.GetProperty("meshes")[n.GetProperty("mesh").GetInt32()].GetProperty("primitives").EnumerateArray()
        .Select(p => p.GetProperty("mode").GetInt32() == 4
          ? (Triangles: Count(p.GetProperty("indices")) / 3, Segments: 0)
          : (Triangles: 0, Segments: Count(p.GetProperty("attributes").GetProperty("POSITION")) / 2)).ToList());
    Assert.Equal(Ids(reply["ids"]).Select(i => i.ToString()).ToHashSet(), parts.Keys.ToHashSet());
    // The reply's counts arrive as JSON doubles, so the sums are cast to double.
    Assert.Equal(reply["triangles"], (double)parts.Values.Sum(p => p.Sum(x => x.Triangles)));
    Assert.Equal(reply["segments"], (double)parts.Values.Sum(p => p.Sum(x => x.Segments)));
    foreach (var solid in new[] { box, sphere })
      Assert.True(parts[solid.ToString()].Sum(x => x.Triangles) > 0 && parts[solid.ToString()].Sum(x => x.Segments) > 0);
    // Three polyline points give two segments.
    Assert.Equal(2, parts[polyline.ToString()].Sum(x => x.Segments));
    Assert.Equal((0, 3), (parts[point.ToString()].Sum(x => x.Triangles), parts[point.ToString()].Sum(x => x.Segments)));
  }

  [Fact]
  public void APatchOfManyObjectsGoesInSlicesAndListsRemovedIds()
  {
    // Twelve unit spheres three units apart along x at y = 50, each created by its own rh.create
    // op in one batch.
    var spheres = Enumerable.Range(0, 12).Select(i => new Map
    { ["op"] = "rh.create", ["kind"] = "sphere", ["center"] = new[] { i * 3.0, 50, 0 }, ["radius"] = 1.0 }).ToArray();
    // Collects the ids from each op result's "created" list.
    var many = ((List<object>)bridge.Ops(spheres)["results"]).SelectMany(r => Ids(((Map)r)["created"])).ToList();
    // A point that is created and then deleted, so the patch must report it as removed.
    var gone = bridge.Create("point", new() { ["point"] = new[] { 0.0, -5, 0 } });
    bridge.Ops(new Map { ["op"] = "rh.delete", ["ids"] = new[] { gone } });
    try
    {
      var first = bridge.Ok("snapshot/3d", new Map
      { ["output"] = Output("patch"), ["ids"] = many.Append(gone).ToList(), ["budget_ms"] = 20.0 });
      Assert.Equal(false, first["done"]);
      // Some of the twelve spheres, but not necessarily all of them, are done after one slice.
      Assert.InRange((double)first["processed"], 1, many.Count);
      // No file exists until the job is finished.
      Assert.False(File.Exists(Path.Combine(_dir, "patch.glb")));
      var reply = Finish(first);
      Assert.Equal((true, Path.Combine(_dir, "patch.glb")), (reply["patch"], reply["path"]));
      Assert.True(File.Exists((string)reply["path"]));
      // The deleted point is missing from ids, in the order given, and appears only under removed.
      Assert.Equal(many, Ids(reply["ids"]));
      Assert.Equal(new[] { gone }, Ids(reply["removed"]));
      // A finished job is gone; a prefix that leaves the folder is refused.
      Assert.Equal(404, bridge.Call("snapshot/3d", new Map { ["job"] = first["job"] }).Status);
      // Each of these prefixes contains ".." or a path separator.
      foreach (var bad in new[] { "../up", "a/b", "a\\b" })
        Assert.Equal(400, bridge.Call("snapshot/3d", new Map { ["output"] = Output(bad) }).Status);
    }
    finally { bridge.Ops(new Map { ["op"] = "rh.delete", ["ids"] = many }); }
  }

  [Fact]
  public void CaptureWritesAPngOfTheAskedSize()
  {
    // The "shots" subfolder does not exist in the fresh folder, so capture has to create it.
    var png = Path.Combine(_dir, "shots", "view.png");
    var reply = bridge.Ok("capture", new Map { ["output"] = png, ["width"] = 321.0, ["height"] = 123.0 });
    Assert.Equal((png, 321.0, 123.0), (reply["path"], reply["width"], reply["height"]));
    var bytes = File.ReadAllBytes(png);
    // PNG stores integers big-endian.
    int BigEndian(int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
    Assert.Equal("\x89PNG\r\n\x1a\n", Encoding.Latin1.GetString(bytes, 0, 8));
    // The IHDR chunk type sits at offset 12, with width at 16 and height at 20.
    Assert.Equal(("IHDR", 321, 123), (Encoding.ASCII.GetString(bytes, 12, 4), BigEndian(16), BigEndian(20)));
    var (status, body) = bridge.Call("capture", new Map { ["output"] = png, ["view"] = "NoSuchView" });
    Assert.Equal((404, "not_found"), (status, body["code"]));
  }

  [Fact]
  public void PanelOpenTakesAnyCaseAndRefusesUnknownNames()
  {
    // The reply echoes the panel name in the casing it was given.
    Assert.Equal("LaYeRs", bridge.Ok("panel/open", new Map { ["panel"] = "LaYeRs" })["opened"]);
    Assert.True(Panels.IsPanelVisible(PanelIds.Layers));
    Assert.Equal(404, bridge.Call("panel/open", new Map { ["panel"] = "no_such_panel" }).Status);
  }

  [Fact]
  public void OpenedFilesAreAnnouncedSavedAndCounted()
  {
    var serial = (double)bridge.Doc.RuntimeSerialNumber;
    var (status, body) = bridge.Call("save", new Map { ["document"] = serial });
    // Saving a document that has no file path yet is refused with 409 and the code no_path.
    Assert.Equal((409, "no_path"), (status, body["code"]));
    var file = Path.Combine(_dir, "model.3dm");
    Assert.Equal(404, bridge.Call("open", new Map { ["path"] = file }).Status);
    // The content is not a real model; the check at the save step only needs the file to change.
    File.WriteAllText(file, "any file");

    using var events = new Listener();
    var sub = events.Subscribe(bridge, "/d");
    try
    {
      // The open is only posted; the document event below confirms it happened.
      Assert.Equal(true, bridge.Ok("open", new Map { ["path"] = file })["posted"]);
      var opened = events.Wait("/d", "document", e => (string)e["state"] == "opened" && (string)e["path"] == file);
      // Returns null while the status board has no entry for the path, and Poll.Until treats that
      // as "not yet".
      Map Listed() => ((List<object>)bridge.Ok("status")["documents"]).Cast<Map>().FirstOrDefault(d => (string)d["path"] == file)!;
      // The board lists the document under the same serial the event reported.
      Assert.Equal(opened["document"], Poll.Until(Listed, "the opened document on the board")["serial"]);
      Assert.Equal(0.0, Listed()["saves"]);

      Assert.Equal(file, bridge.Ok("save", new Map { ["document"] = opened["document"] })["path"]);
      Assert.NotEqual("any file", File.ReadAllText(file));
      // The saves counter is expected to go from 0 to 1.
      Poll.Until(() => (double)Listed()["saves"] == 1 ? "" : null, "the save on the board");
    }
    finally
    {
      bridge.Ok("events/unsubscribe", new Map { ["subscriber_id"] = sub });
      // Closes every document opened from this file on the UI thread; OnUi takes a function, hence
      // the 0.
      Bridge.OnUi(() => { foreach (var d in RhinoDoc.OpenDocuments().Where(d => d.Path == file)) d.Dispose(); return 0; });
    }
  }
}
