/*
 * Drives document-table operations through bridge.Ops and checks each effect by reading the
 * bridge's panel and catalog endpoints. It covers named views, construction planes, named
 * positions, layer states, linetypes, materials, blocks, notes, document text, lights and render
 * settings. Each test creates entries with distinctive prefixes and deletes them again in the
 * shared document. Direct RhinoCommon calls run through Bridge.OnUi.
 */
using System;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static Velrinex.Tests.EditTests;
using D = System.Collections.Generic.Dictionary<string, object>;
using L = System.Collections.Generic.List<object>;

namespace Velrinex.Tests;

[Collection("bridge")]
public class PanelOpsTests(Bridge bridge)
{
  /// <summary>
  /// For table panels the data is a list of row maps; for settings panels it is a single map.
  /// </summary>
  object Panel(string name) => bridge.Ok("panel", O("panel", name))["data"];
  System.Collections.Generic.List<D> Rows(string name) => ((L)Panel(name)).Cast<D>().ToList();
  /// <summary>
  /// Returns null when no row matches and throws when two rows match, so names must be unique.
  /// Equals compares the boxed values.
  /// </summary>
  D Row(string panel, string key, object value) => Rows(panel).SingleOrDefault(r => Equals(r[key], value));
  /// <summary>
  /// Reads a field from the first op's result in the reply.
  /// </summary>
  object Result(D reply, string key) => ((D)((L)reply["results"])[0])[key];
  D Perspective() => ((L)bridge.Ok("catalog", O())["views"]).Cast<D>().Single(v => (string)v["name"] == "Perspective");

  [Fact]
  public void NamedViewsPlanesPositionsAndLayerStates()
  {
    // Makes Perspective the active view, whose camera the named view saves.
    bridge.Ok("view", O("view", "Perspective"));
    bridge.Ops(O("op", "rh.namedview.save", "name", "pv-a"));
    var saved = Row("named_views", "name", "pv-a");
    // A far-off box makes zoom extents move the camera, so the restore has a difference to undo.
    bridge.Create("box", O("min", V(500, 500, 500), "max", V(501, 501, 501)));
    bridge.Ok("view", O("view", "Perspective", "zoom_extents", true));
    Assert.NotEqual(Nums(saved["camera"]), Nums(Perspective()["camera"]));
    bridge.Ops(O("op", "rh.namedview.restore", "index", saved["index"]));
    Assert.Equal(Nums(saved["camera"]), Nums(Perspective()["camera"]));
    bridge.Ops(O("op", "rh.namedview.rename", "index", saved["index"], "name", "pv-b"));
    Assert.Null(Row("named_views", "name", "pv-a"));
    bridge.Ops(O("op", "rh.namedview.delete", "index", Row("named_views", "name", "pv-b")["index"]));
    Assert.Null(Row("named_views", "name", "pv-b"));

    bridge.Ops(O("op", "rh.namedcplane.save", "name", "cp-a"));
    Bridge.OnUi(() =>
    {
      // Moves the construction plane's origin to z = 5 so the restore can be seen to bring it back
      // to the origin.
      bridge.Doc.Views.ActiveView.ActiveViewport.SetConstructionPlane(new ConstructionPlane { Plane = new Plane(new Point3d(0, 0, 5), Vector3d.XAxis, Vector3d.YAxis) });
      return 0;
    });
    Assert.Equal(V(0, 0, 5), Nums(((D)Perspective()["cplane"])["origin"]));
    bridge.Ops(O("op", "rh.namedcplane.restore", "index", Row("named_cplanes", "name", "cp-a")["index"]));
    Assert.Equal(V(0, 0, 0), Nums(((D)Perspective()["cplane"])["origin"]));
    bridge.Ops(O("op", "rh.namedcplane.rename", "index", Row("named_cplanes", "name", "cp-a")["index"], "name", "cp-b"));
    bridge.Ops(O("op", "rh.namedcplane.delete", "index", Row("named_cplanes", "name", "cp-b")["index"]));
    // Both cp-a and cp-b must be gone.
    Assert.DoesNotContain(Rows("named_cplanes"), r => ((string)r["name"]).StartsWith("cp-"));

    var box = bridge.Create("box", O("min", V(50, 0, 0), "max", V(51, 1, 1)));
    // Saves the box's position and returns the named position's id.
    var pos = (string)Result(bridge.Ops(O("op", "rh.namedposition.save", "name", "np-a", "ids", new L { box.ToString() })), "id");
    Assert.Equal(1.0, Row("named_positions", "id", pos)["objects"]);
    // A row-major 4×4 matrix that translates by 9 along x.
    var move = O("op", "rh.transform", "ids", new L { box.ToString() }, "matrix", V(1, 0, 0, 9, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1));
    bridge.Ops(move);
    bridge.Ops(O("op", "rh.namedposition.restore", "id", pos));
    // Reads the minimum x of the box's bounds from the records endpoint.
    double X() => Nums(((L)((D)((L)bridge.Ok("records", O("ids", new L { box.ToString() }))["objects"])[0])["bounds"])[0])[0];
    // The restore undid the move, bringing x back from 59 to 50.
    Assert.Equal(50, X(), 6);
    bridge.Ops(move);
    // Update stores the current position (x = 59) and rename runs in the same batch.
    bridge.Ops(O("op", "rh.namedposition.update", "id", pos), O("op", "rh.namedposition.rename", "id", pos, "name", "np-b"));
    bridge.Ops(move);
    bridge.Ops(O("op", "rh.namedposition.restore", "id", pos));
    // After another move to 68, the restore lands on 59, showing that update replaced the stored
    // position.
    Assert.Equal(59, X(), 6);
    Assert.Equal("np-b", Row("named_positions", "id", pos)["name"]);
    bridge.Ops(O("op", "rh.namedposition.delete", "id", pos));
    Assert.Null(Row("named_positions", "id", pos));

    var layer = (string)Result(bridge.Ops(O("op", "rh.layer.create", "name", "ls-layer")), "layer");
    D Layer() => ((L)bridge.Ok("catalog", O())["layers"]).Cast<D>().Single(l => (string)l["id"] == layer);
    // Saves the layer state while the new layer is still visible.
    bridge.Ops(O("op", "rh.layerstate.save", "name", "ls-a"));
    bridge.Ops(O("op", "rh.layer.update", "id", layer, "visible", false));
    Assert.False((bool)Layer()["visible"]);
    // The restore should make the layer visible again, and the rename in the same batch moves the
    // state to ls-b.
    bridge.Ops(O("op", "rh.layerstate.restore", "name", "ls-a"), O("op", "rh.layerstate.rename", "name", "ls-a", "to", "ls-b"));
    Assert.True((bool)Layer()["visible"]);
    Assert.Contains("ls-b", (L)Panel("layer_states"));
    bridge.Ops(O("op", "rh.layerstate.delete", "name", "ls-b"));
    Assert.DoesNotContain("ls-b", (L)Panel("layer_states"));
  }

  [Fact]
  public void LinetypesMaterialsBlocksNotesAndText()
  {
    // The pattern "2,1" gives a length of 3, the sum of its segments.
    var at = Result(bridge.Ops(O("op", "rh.linetype.create", "name", "lt-dash", "pattern", "2,1")), "at");
    Assert.Equal(3.0, Row("linetypes", "name", "lt-dash")["length"]);
    bridge.Ops(O("op", "rh.linetype.current", "index", at));
    Assert.True((bool)Row("linetypes", "name", "lt-dash")["current"]);
    // Makes linetype 0 current before deleting lt-dash, then restores the default linetypes.
    bridge.Ops(O("op", "rh.linetype.current", "index", 0.0), O("op", "rh.linetype.delete", "index", at), O("op", "rh.linetype.defaults"));
    Assert.Null(Row("linetypes", "name", "lt-dash"));
    Assert.True(Rows("linetypes").Count > 2);

    var id = (string)Result(bridge.Ops(O("op", "rh.material.create", "name", "mt-a", "color", V(10, 20, 30))), "id");
    Assert.Equal(V(10, 20, 30), Nums(Row("materials", "id", id)["color"]));
    bridge.Ops(O("op", "rh.material.update", "id", id, "name", "mt-b", "color", V(40, 50, 60), "transparency", 0.5));
    var m = Row("materials", "id", id);
    Assert.Equal(("mt-b", 0.5), ((string)m["name"], (double)m["transparency"]));
    Assert.Equal(V(40, 50, 60), Nums(m["color"]));
    bridge.Ops(O("op", "rh.material.delete", "id", id));
    Assert.Null(Row("materials", "id", id));

    var block = Bridge.OnUi(() =>
    {
      var doc = bridge.Doc;
      // A block of one point with a single instance placed 5 units along x, so the panel should
      // show 1 object and 1 instance.
      int index = doc.InstanceDefinitions.Add("bk-a", "a block", Point3d.Origin, new GeometryBase[] { new Point(new Point3d(1, 0, 0)) });
      doc.Objects.AddInstanceObject(index, Transform.Translation(new Vector3d(5, 0, 0)));
      return doc.InstanceDefinitions[index].Id.ToString();
    });
    Assert.Equal((1.0, 1.0), ((double)Row("blocks", "id", block)["objects"], (double)Row("blocks", "id", block)["instances"]));
    bridge.Ops(O("op", "rh.block.rename", "id", block, "name", "bk-b"));
    Assert.Equal("bk-b", Row("blocks", "id", block)["name"]);
    bridge.Ops(O("op", "rh.block.delete", "id", block));
    Assert.Null(Row("blocks", "id", block));

    // Sets the notes and two document-text keys in one batch.
    bridge.Ops(O("op", "rh.notes", "text", "note one"), O("op", "rh.doctext", "set", O("dk-a", "1", "dk-b", "2")));
    Assert.Equal("note one", ((D)Panel("notes"))["text"]);
    bridge.Ops(O("op", "rh.doctext", "remove", new L { "dk-b" }));
    // Only dk- keys are compared, since the document may hold other text entries.
    Assert.Equal(new[] { "dk-a=1" }, Rows("document_text").Select(r => $"{r["key"]}={r["value"]}").Where(s => s.StartsWith("dk-")));
  }

  [Fact]
  public void LightsSunGroundPlaneSafeFrameAndFocalBlur()
  {
    var light = Bridge.OnUi(() => bridge.Doc.Lights.ElementAt(bridge.Doc.Lights.Add(new Light())).Id.ToString());
    bridge.Ops(O("op", "rh.light.update", "id", light, "enabled", false, "intensity", 0.25, "color", V(200, 100, 0)));
    var l = Row("lights", "id", light);
    Assert.Equal((false, 0.25), ((bool)l["enabled"], (double)l["intensity"]));
    Assert.Equal(V(200, 100, 0), Nums(l["color"]));

    // Four settings ops run in one batch, and each panel is read back below.
    bridge.Ops(O("op", "rh.sun", "enabled", true, "manual", true, "azimuth", 120.0, "altitude", 35.0, "north", 10.0),
      O("op", "rh.groundplane", "enabled", true, "auto_altitude", false, "altitude", -2.0, "shadow_only", true),
      O("op", "rh.safeframe", "enabled", true, "action_x", 0.8, "title", true),
      O("op", "rh.focalblur", "on", true, "distance", 42.0, "aperture", 0.3, "samples", 7.0));
    var sun = (D)Panel("sun");
    Assert.Equal((true, true, 120.0, 35.0, 10.0), ((bool)sun["enabled"], (bool)sun["manual"], (double)sun["azimuth"], (double)sun["altitude"], (double)sun["north"]));
    var ground = (D)Panel("ground_plane");
    Assert.Equal((true, false, -2.0, true), ((bool)ground["enabled"], (bool)ground["auto_altitude"], (double)ground["altitude"], (bool)ground["shadow_only"]));
    var frame = (D)Panel("safe_frame");
    Assert.Equal((true, 0.8, true), ((bool)frame["enabled"], (double)frame["action_x"], (bool)frame["title"]));
    var blur = (D)Panel("focal_blur");
    Assert.Equal((true, 42.0, 0.3, 7.0), ((bool)blur["on"], (double)blur["distance"], (double)blur["aperture"], (double)blur["samples"]));
    // Sending only "on" turns focal blur off.
    bridge.Ops(O("op", "rh.focalblur", "on", false));
    Assert.False((bool)((D)Panel("focal_blur"))["on"]);
  }
}
