/*
 * Integration tests for the bridge's read endpoints (catalog, objects, records, details, snaps,
 * closest, panel, changes), run against one live document shared by the "bridge" collection. Each
 * test first calls Fill at its own x offset, so its geometry never overlaps another test's. Some
 * tests then add more through ops or directly on the UI thread. Each test then reads the results
 * back as parsed JSON. D, L and P build request bodies in that parsed shape, and Maps and Xyz cast
 * replies back. Numbers always travel as doubles, which is why counts are compared as 1.0, 6.0 and
 * so on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVia.Core;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Velrinex.Tests;

[Collection("bridge")]
public class ReadTests(Bridge bridge)
{
  /// <summary>
  /// Builds a map from alternating key and value arguments. A later duplicate key overwrites an
  /// earlier one, and an odd argument count makes kv[i + 1] throw IndexOutOfRangeException.
  /// </summary>
  static Dictionary<string, object> D(params object[] kv)
  {
    var d = new Dictionary<string, object>();
    for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
    return d;
  }
  static List<object> L(params object[] items) => items.ToList();
  static List<object> P(double x, double y, double z) => L(x, y, z);
  /// <summary>
  /// ToList forces the Cast, so any element that is not a map throws InvalidCastException here
  /// rather than later.
  /// </summary>
  static List<Dictionary<string, object>> Maps(object list) => ((List<object>)list).Cast<Dictionary<string, object>>().ToList();
  /// <summary>
  /// Unboxes each coordinate as a double, which works because the wire format returns every number
  /// as a double.
  /// </summary>
  static double[] Xyz(object p) => ((List<object>)p).Cast<double>().ToArray();

  // A box, a circle, a polyline, a line, a point and a sphere, away from everyone else's objects.
  (Guid Box, Guid Circle, Guid Polyline, Guid Line, Guid Point, Guid Sphere) Fill(double x) =>
    (bridge.Create("box", D("min", P(x, 0, 0), "max", P(x + 1, 2, 3))),
      bridge.Create("circle", D("center", P(x, 10, 0), "radius", 2.0)),
      bridge.Create("polyline", D("points", L(P(x, 20, 0), P(x + 4, 20, 0), P(x + 4, 23, 0)))),
      bridge.Create("line", D("from", P(x, 30, 0), "to", P(x + 3, 34, 0))),
      bridge.Create("point", D("point", P(x, 40, 5))),
      bridge.Create("sphere", D("center", P(x, 50, 0), "radius", 1.0)));

  /// <summary>
  /// Creates a uniquely named layer with a child, a group, a material and a named view. It then
  /// checks that catalog reports each of them, and that commands appear only on request.
  /// </summary>
  [Fact]
  public void CatalogListsTheDocumentsTablesViewsAndCommands()
  {
    // An eight-hex suffix from a fresh Guid keeps names distinct on the shared document.
    var name = "Read" + Guid.NewGuid().ToString("N")[..8];
    var o = Fill(100);
    // The layer op's result carries the new layer's id, which becomes the child's parent.
    var parent = (string)Maps(bridge.Ops(D("op", "rh.layer.create", "name", name, "color", P(10, 20, 30)))["results"])[0]["layer"];
    // Results come back in op order, so [0] belongs to the group op.
    var group = Maps(bridge.Ops(D("op", "rh.group", "ids", L(o.Box.ToString(), o.Circle.ToString())),
      D("op", "rh.layer.create", "name", "Child", "parent", parent),
      D("op", "rh.material.create", "name", name, "color", P(200, 100, 50)),
      D("op", "rh.namedview.save", "name", name))["results"])[0]["group"];
    // "commands": true opts into the command list; without it the key is absent, as the last
    // assertion checks.
    var c = bridge.Ok("catalog", D("commands", true));
    var layers = Maps(c["layers"]);
    var top = layers.Single(l => (string)l["path"] == name);
    Assert.Equal(L(10.0, 20.0, 30.0), top["color"]);
    // Child paths join parent and child with "::".
    Assert.Equal(parent, layers.Single(l => (string)l["path"] == name + "::Child")["parent"]);
    Assert.Single(layers, l => (bool)l["current"]);
    Assert.NotEmpty(Maps(c["linetypes"]));
    Assert.Equal(L(200.0, 100.0, 50.0), Maps(c["render_materials"]).Single(m => (string)m["name"] == name)["color"]);
    Assert.Contains(Maps(c["groups"]), g => g["index"].Equals(group));
    Assert.Contains(name, (List<object>)c["named_views"]);
    var views = Maps(c["views"]);
    Assert.Equal(4, views.Count);
    Assert.All(views, v => { Assert.Equal(3, Xyz(v["camera"]).Length); Assert.Equal(3, Xyz(((Dictionary<string, object>)v["cplane"])["origin"]).Length); });
    Assert.Contains("Perspective", views.Select(v => v["name"]));
    Assert.NotEmpty(Maps(c["display_modes"]));
    var commands = (List<object>)c["commands"];
    // The three commands must all be among those the catalog lists.
    Assert.Subset(commands.ToHashSet(), new HashSet<object> { "VelrinexStatus", "VelrinexUndo", "VelrinexRedo" });
    Assert.False(bridge.Ok("catalog", D()).ContainsKey("commands"));
  }

  /// <summary>
  /// Checks that paging over objects matches the document's own live count, and that records drops
  /// ids it cannot find.
  /// </summary>
  [Fact]
  public void ObjectsPagesOverAllLiveObjectsAndRecordsDropUnknownIds()
  {
    var o = Fill(200);
    // The live count, read on the UI thread, is the reference for "total".
    int live = Bridge.OnUi(() => NorraVia.Bridge.Documents.LiveObjects(bridge.Doc).Count());
    // A limit of 5000 lets one page return the whole listing.
    var all = bridge.Ok("objects", D("limit", 5000.0));
    Assert.Equal((double)live, all["total"]);
    var ids = Maps(all["objects"]).Select(r => (string)r["id"]).ToList();
    Assert.Equal(live, ids.Count);
    Assert.Contains(o.Sphere.ToString(), ids);
    // Starting two before the end with limit 5 leaves only two objects, which must be the last two
    // ids of the full listing in the same order.
    var page = bridge.Ok("objects", D("offset", (double)live - 2, "limit", 5.0));
    Assert.Equal(ids.Skip(live - 2), Maps(page["objects"]).Select(r => (string)r["id"]));
    Assert.Equal((double)live, page["total"]);
    // An offset past the end yields an empty list, not an error.
    Assert.Empty((List<object>)bridge.Ok("objects", D("offset", (double)live + 10))["objects"]);
    Assert.Equal(2, Maps(bridge.Ok("objects", D("offset", 1.0, "limit", 2.0))["objects"]).Count);

    // The random Guid matches nothing and is dropped; the other two keep their request order.
    var records = Maps(bridge.Ok("records", D("ids", L(o.Line.ToString(), Guid.NewGuid().ToString(), o.Box.ToString())))["objects"]);
    Assert.Equal(new[] { o.Line.ToString(), o.Box.ToString() }, records.Select(r => (string)r["id"]));
    // Fill(200)'s box spans (200,0,0) to (201,2,3), reported as [min, max].
    Assert.Equal(L(L(200.0, 0.0, 0.0), L(201.0, 2.0, 3.0)), records[1]["bounds"]);
    // A records call with no ids is refused with 400.
    Assert.Equal(400, bridge.Call("records", D()).Status);
  }

  [Fact]
  public void DetailsGiveGeometryFactsAttributesAndTheReport()
  {
    var o = Fill(300);
    var list = Maps(bridge.Ok("details", D("ids", L(o.Box.ToString(), o.Line.ToString(), o.Circle.ToString())))["objects"]);
    var box = (Dictionary<string, object>)list[0]["geometry"];
    // A 1×2×3 box: 6 faces, 12 edges, 8 vertices, closed.
    Assert.Equal((6.0, 12.0, 8.0, true), ((double)box["faces"], (double)box["edges"], (double)box["vertices"], (bool)box["closed"]));
    // Area is 2(1·2 + 2·3 + 1·3) = 22, and volume is 1·2·3 = 6.
    Assert.Equal(22, (double)box["area"], 6);
    Assert.Equal(6, (double)box["volume"], 6);
    // The line runs (3, 4, 0) from its start, a 3-4-5 triangle, so its length is 5.
    Assert.Equal(5, (double)((Dictionary<string, object>)list[1]["geometry"])["length"], 9);
    // A circle of radius 2 has circumference 4π.
    Assert.Equal(4 * Math.PI, (double)((Dictionary<string, object>)list[2]["geometry"])["length"], 6);
    var attributes = (Dictionary<string, object>)list[0]["attributes"];
    Assert.Equal("layer", attributes["color_source"]);
    Assert.Equal("layer", attributes["material_source"]);
    Assert.Contains(o.Box.ToString(), (string)list[0]["report"]);
    // A mesh as a user's model holds one: a unit cube of six quads.
    var cube = new Mesh();
    // Bits of i pick the corner: bit 0 adds to x, bit 1 gives y, bit 2 gives z. For example, i = 5
    // gives (301, 0, 1). Shift binds tighter than &.
    for (int i = 0; i < 8; i++) cube.Vertices.Add(300 + (i & 1), i >> 1 & 1, i >> 2);
    // Each quad joins the four corners that share one coordinate; (0, 2, 3, 1) is the z = 0 face.
    foreach (var f in new[] { (0, 2, 3, 1), (4, 5, 7, 6), (0, 1, 5, 4), (2, 6, 7, 3), (0, 4, 6, 2), (1, 3, 7, 5) })
      cube.Faces.AddFace(f.Item1, f.Item2, f.Item3, f.Item4);
    // Added straight to the document on the UI thread, not through an op.
    var mesh = Bridge.OnUi(() => bridge.Doc.Objects.AddMesh(cube));
    var facts = (Dictionary<string, object>)Maps(bridge.Ok("details", D("ids", L(mesh.ToString())))["objects"])[0]["geometry"];
    Assert.Equal((8.0, 6.0, true), ((double)facts["vertices"], (double)facts["faces"], (bool)facts["closed"]));
    // Rounding to 9 places absorbs floating error for the unit cube's area of 6 and volume of 1.
    Assert.Equal((6.0, 1.0), (Math.Round((double)facts["area"], 9), Math.Round((double)facts["volume"], 9)));
    // A request with 201 ids is refused as bad_request.
    var (status, body) = bridge.Call("details", D("ids", Enumerable.Range(0, 201).Select(_ => (object)Guid.NewGuid().ToString()).ToList()));
    Assert.Equal((400, "bad_request"), (status, body["code"]));
  }

  [Fact]
  public void SnapsGiveVerticesMidsCentresAndQuadrants()
  {
    var o = Fill(400);
    // The random Guid is dropped, leaving three entries.
    var snaps = Maps(bridge.Ok("snaps", D("ids", L(o.Box.ToString(), o.Circle.ToString(), o.Polyline.ToString(), Guid.NewGuid().ToString())))["objects"]);
    Assert.Equal(3, snaps.Count);
    // Flattens the i-th object's snap points into (kind, xyz) pairs.
    List<(string, double[])> Of(int i) => Maps(snaps[i]["points"]).Select(p => ((string)p["kind"], Xyz(p["p"]))).ToList();
    var box = Of(0);
    // The box gives 8 corner vertices and 12 edge midpoints.
    Assert.Equal(8, box.Count(p => p.Item1 == "vertex"));
    Assert.Equal(12, box.Count(p => p.Item1 == "mid"));
    // (401,2,3) is the max corner, and (400.5,0,0) is the midpoint of the bottom edge along x.
    Assert.Contains(box, p => p.Item1 == "vertex" && p.Item2.SequenceEqual(new[] { 401.0, 2, 3 }));
    Assert.Contains(box, p => p.Item1 == "mid" && p.Item2.SequenceEqual(new[] { 400.5, 0, 0 }));
    var circle = Of(1);
    // The centre comes first, then four quadrant points.
    Assert.Equal(new[] { "center", "quad", "quad", "quad", "quad" }, circle.Select(p => p.Item1));
    Assert.Equal(new[] { 400.0, 10, 0 }, circle[0].Item2);
    // Radius 2 about (400,10,0) puts quadrants at (400,12,0) and (398,10,0).
    Assert.Contains(circle, p => Near(p.Item2, 400, 12, 0));
    Assert.Contains(circle, p => Near(p.Item2, 398, 10, 0));
    var polyline = Of(2);
    // The polyline ends at (404,23,0). Its segment midpoints are (402,20,0) and (404,21.5,0).
    Assert.Contains(polyline, p => p.Item1 == "end" && Near(p.Item2, 404, 23, 0));
    Assert.Contains(polyline, p => p.Item1 == "mid" && Near(p.Item2, 402, 20, 0));
    Assert.Contains(polyline, p => p.Item1 == "mid" && Near(p.Item2, 404, 21.5, 0));
  }

  /// <summary>
  /// Sum of absolute coordinate differences, which must stay below 1e-9.
  /// </summary>
  static bool Near(double[] p, double x, double y, double z) => Math.Abs(p[0] - x) + Math.Abs(p[1] - y) + Math.Abs(p[2] - z) < 1e-9;

  [Fact]
  public void ClosestFindsTheNearestObjectOrNone()
  {
    var o = Fill(500);
    var ids = L(o.Box.ToString(), o.Circle.ToString(), o.Line.ToString(), o.Point.ToString());
    // The point sits 2 above the box's top face at z = 3, inside its x/y extent. The nearest hit
    // is therefore the box at (500.5,1,3), closer than the other three objects.
    var hit = bridge.Ok("closest", D("ids", ids, "point", P(500.5, 1, 5)));
    Assert.Equal((true, o.Box.ToString()), ((bool)hit["found"], (string)hit["id"]));
    Assert.Equal(2, (double)hit["distance"], 9);
    Assert.True(Near(Xyz(hit["point"]), 500.5, 1, 3));
    // The circle's nearest point to (500,13,0) is (500,12,0), so the distance is 1.
    hit = bridge.Ok("closest", D("ids", ids, "point", P(500, 13, 0)));
    Assert.Equal(o.Circle.ToString(), hit["id"]);
    Assert.Equal(1, (double)hit["distance"], 6);
    // Only unknown ids gives found = false rather than an error.
    Assert.Equal(false, bridge.Ok("closest", D("ids", L(Guid.NewGuid().ToString()), "point", P(0, 0, 0)))["found"]);
    // Omitting "point" is a 400.
    Assert.Equal(400, bridge.Call("closest", D("ids", ids)).Status);
  }

  /// <summary>
  /// Seeds every panel with values tagged by a unique name, then checks each panel reports them.
  /// </summary>
  [Fact]
  public void EveryPanelAnswersFromTheDocument()
  {
    var name = "Read" + Guid.NewGuid().ToString("N")[..8];
    var o = Fill(600);
    // One ops batch saves the named items and sets the sun, ground plane, safe frame and focal
    // blur to recognisable values.
    bridge.Ops(D("op", "rh.namedview.save", "name", name), D("op", "rh.namedcplane.save", "name", name),
      D("op", "rh.namedposition.save", "name", name, "ids", L(o.Box.ToString())), D("op", "rh.layerstate.save", "name", name),
      D("op", "rh.material.create", "name", name), D("op", "rh.notes", "text", name), D("op", "rh.doctext", "set", D(name, "v")),
      D("op", "rh.sun", "azimuth", 33.0), D("op", "rh.groundplane", "altitude", 4.0), D("op", "rh.safeframe", "title_x", 0.7),
      D("op", "rh.focalblur", "distance", 9.0));
    // A block and a light, which no op makes, put in as a user's model holds them and taken out after.
    var (block, light) = Bridge.OnUi(() =>
    {
      var d = bridge.Doc;
      // A block definition holding one point at the origin, with one instance placed at identity.
      int b = d.InstanceDefinitions.Add(name, "", Point3d.Origin, new[] { new Point(Point3d.Origin) });
      d.Objects.AddInstanceObject(b, Transform.Identity);
      // Lights.Add returns a table index, which ElementAt turns into the light whose Id is needed
      // for cleanup.
      return (b, d.Lights.ElementAt(d.Lights.Add(new Light { Intensity = 0.25 }, new ObjectAttributes { Name = name })).Id);
    });
    object Data(string panel) => bridge.Ok("panel", D("panel", panel))["data"];
    bool Named(string panel) => Maps(Data(panel)).Any(x => (string)x["name"] == name);
    Assert.True(Named("named_views"));
    Assert.True(Named("named_cplanes"));
    // The named position was saved with one object.
    Assert.Equal(1.0, Maps(Data("named_positions")).Single(x => (string)x["name"] == name)["objects"]);
    Assert.Contains(name, (List<object>)Data("layer_states"));
    Assert.Single(Maps(Data("linetypes")), x => (bool)x["current"]);
    Assert.True(Named("materials"));
    Assert.Equal(1.0, Maps(Data("blocks")).Single(x => (string)x["name"] == name)["instances"]);
    // For layouts and history only the data type is checked.
    Assert.IsType<List<object>>(Data("layouts"));
    Assert.Equal(name, ((Dictionary<string, object>)Data("notes"))["text"]);
    Assert.Contains(Maps(Data("document_text")), x => (string)x["key"] == name && (string)x["value"] == "v");
    Assert.IsType<string>(Data("history"));
    Assert.Equal(0.25, Maps(Data("lights")).Single(x => (string)x["name"] == name)["intensity"]);
    Assert.Equal(33.0, ((Dictionary<string, object>)Data("sun"))["azimuth"]);
    Assert.Equal(4.0, ((Dictionary<string, object>)Data("ground_plane"))["altitude"]);
    Assert.Equal(0.7, ((Dictionary<string, object>)Data("safe_frame"))["title_x"]);
    Assert.Equal(9.0, ((Dictionary<string, object>)Data("focal_blur"))["distance"]);
    // "Notes" is not found while "notes" works, so panel names match exactly.
    var (status, body) = bridge.Call("panel", D("panel", "Notes"));
    Assert.Equal((404, "not_found"), (status, body["code"]));
    // Removes the block with its instance, then the light. If the first delete returns false, &&
    // skips the second.
    Assert.True(Bridge.OnUi(() => bridge.Doc.InstanceDefinitions.Delete(block, true, true) && bridge.Doc.Objects.Delete(light, true)));
  }

  [Fact]
  public void ChangesGiveTheSetsAfterACounter()
  {
    // The counter reported after one create is the baseline; the next two creates each add one
    // set.
    var since = (double)bridge.Ops(D("op", "rh.create", "kind", "point", "point", P(700, 0, 0)))["counter"];
    var a = bridge.Create("line", D("from", P(700, 0, 0), "to", P(701, 0, 0)));
    var b = bridge.Create("box", D("min", P(700, 0, 0), "max", P(701, 1, 1)));
    var c = bridge.Ok($"changes?document={bridge.Doc.RuntimeSerialNumber}&since={since}");
    Assert.True((bool)c["complete"]);
    var sets = Maps(c["sets"]);
    // Sets are numbered on from since + 1, and the last one matches the reply's counter.
    Assert.Equal(since + 1, sets[0]["counter"]);
    Assert.Equal(c["counter"], sets[^1]["counter"]);
    // Each create's set lists exactly the new object's id.
    Assert.Equal(L(a.ToString()), sets[0]["changed"]);
    Assert.Equal(L(b.ToString()), sets[1]["changed"]);
    // Asking from the latest counter returns no sets.
    Assert.Empty((List<object>)bridge.Ok($"changes?document={bridge.Doc.RuntimeSerialNumber}&since={c["counter"]}")["sets"]);
    // An unknown document serial is a 404.
    Assert.Equal(404, bridge.Call("changes?document=987654&since=0").Status);
  }

  [Fact]
  public void WithTwoDocumentsOpenTheBodyMustNameOne()
  {
    // Opens a second document, so requests can no longer default to one.
    var second = Bridge.OnUi(() => RhinoDoc.Create(null));
    try
    {
      var (status, body) = bridge.Call("catalog", D());
      // With two documents open, a body naming none is refused as document_required.
      Assert.Equal((400, "document_required"), (status, body["code"]));
      (status, body) = bridge.Call("catalog", D("document", 987654.0));
      Assert.Equal((404, "no_document"), (status, body["code"]));
      // Naming the second document by serial succeeds, and the reply echoes that serial.
      Assert.Equal((double)second.RuntimeSerialNumber, bridge.Ok("catalog", D("document", (double)second.RuntimeSerialNumber))["document"]);
    }
    finally { Bridge.OnUi(() => { second.Dispose(); return 0; }); }
  }
}
