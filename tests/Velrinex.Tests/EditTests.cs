/*
 * Runs the bridge's HTTP routes end to end through the shared Bridge fixture: each test changes
 * the document with ops requests, then reads the result back through the records, details and
 * catalog routes. O, V and Ids build the loosely typed JSON bodies, and replies come back in the
 * same shapes (dictionaries of string to object, lists of object), so every number arrives as a
 * double and must be cast or converted. The tests share one document through the "bridge"
 * collection, so each places its boxes at its own x offset and names its layers with an edit-
 * prefix to keep them apart.
 */
using System;
using System.Linq;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;
using L = System.Collections.Generic.List<object>;

namespace Velrinex.Tests;

[Collection("bridge")]
public class EditTests(Bridge bridge)
{
  /// <summary>
  /// Pairs alternating arguments into keys and values, so O("a", 1, "b", 2) gives {a: 1, b: 2}; an
  /// odd count throws on kv[i + 1], and a repeated key keeps its last value.
  /// </summary>
  internal static D O(params object[] kv)
  {
    var d = new D();
    for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
    return d;
  }
  internal static double[] V(params double[] v) => v;
  /// <summary>
  /// Ids are sent as strings, the form in which the replies list them.
  /// </summary>
  static L Ids(params Guid[] ids) => ids.Select(i => (object)i.ToString()).ToList();
  /// <summary>
  /// SingleOrDefault gives null when the records reply lists no object for the id, which is how the
  /// tests check deletion; it throws if the id is listed twice.
  /// </summary>
  D Rec(Guid id) => ((L)bridge.Ok("records", O("ids", Ids(id)))["objects"]).Cast<D>().SingleOrDefault();
  /// <summary>
  /// Takes the first entry without checking, so an id that details does not list throws.
  /// </summary>
  D Det(Guid id) => (D)((L)bridge.Ok("details", O("ids", Ids(id)))["objects"])[0];
  /// <summary>
  /// Reads results[i].created[0], the first id made by the i-th operation of an ops reply.
  /// </summary>
  static Guid Made(D reply, int i) => Guid.Parse((string)((L)((D)((L)reply["results"])[i])["created"])[0]);
  static string Json(object o) => NorraVia.Core.Json.Write(o);
  internal static double[] Nums(object list) => ((L)list).Select(Convert.ToDouble).ToArray();
  /// <summary>
  /// Returns null when the catalog has no layer with that id.
  /// </summary>
  D Layer(Guid id) => ((L)bridge.Ok("catalog", O())["layers"]).Cast<D>().SingleOrDefault(l => (string)l["id"] == id.ToString());
  /// <summary>
  /// Sends parent only when one is given.
  /// </summary>
  Guid NewLayer(string name, Guid? parent = null) => Guid.Parse((string)((D)((L)bridge.Ops(parent == null
    ? O("op", "rh.layer.create", "name", name) : O("op", "rh.layer.create", "name", name, "parent", parent.ToString()))["results"])[0])["layer"]);
  /// <summary>
  /// A unit cube whose min corner is (x, 0, 0), so bounds[0] reads back x and shows where later
  /// moves put it.
  /// </summary>
  Guid Box(double x) => bridge.Create("box", O("min", V(x, 0, 0), "max", V(x + 1, 1, 1)));
  /// <summary>
  /// The 16 numbers are a row-major 4x4 matrix with dx in the first row's last column, so it shifts
  /// along x: Box(10) moved by 5 reads back (15, 0, 0).
  /// </summary>
  static D Move(double dx, params Guid[] ids) => O("op", "rh.transform", "ids", Ids(ids),
    "matrix", V(1, 0, 0, dx, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1));

  [Fact]
  public void CreateMakesEachKind()
  {
    // The circle is made in its own request so its id can be the curve of the extrude op below.
    var circle = bridge.Create("circle", O("center", V(0, 0, 0), "radius", 1.0));
    var reply = bridge.Ops(
      O("op", "rh.create", "kind", "point", "point", V(1, 2, 3), "name", "p13"),
      O("op", "rh.create", "kind", "line", "from", V(0, 0, 0), "to", V(3, 4, 0)),
      O("op", "rh.create", "kind", "polyline", "points", new L { V(0, 0, 0), V(1, 0, 0), V(1, 1, 0) }, "closed", true),
      O("op", "rh.create", "kind", "circle", "center", V(0, 0, 0), "radius", 2.0),
      O("op", "rh.create", "kind", "arc", "start", V(1, 0, 0), "through", V(0, 1, 0), "end", V(-1, 0, 0)),
      O("op", "rh.create", "kind", "ellipse", "center", V(0, 0, 0), "radius_x", 2.0, "radius_y", 1.0),
      O("op", "rh.create", "kind", "curve", "points", new L { V(0, 0, 0), V(1, 1, 0), V(2, 0, 0), V(3, 1, 0) }),
      O("op", "rh.create", "kind", "box", "min", V(0, 0, 0), "max", V(1, 2, 3)),
      O("op", "rh.create", "kind", "sphere", "center", V(0, 0, 0), "radius", 1.0),
      O("op", "rh.create", "kind", "cylinder", "center", V(0, 0, 0), "radius", 1.0, "height", 2.0),
      O("op", "rh.create", "kind", "cone", "center", V(0, 0, 0), "radius", 1.0, "height", 3.0),
      O("op", "rh.create", "kind", "surface", "points", new L { V(0, 0, 0), V(2, 0, 0), V(2, 3, 0), V(0, 3, 0) }),
      O("op", "rh.create", "kind", "extrude", "curve", circle.ToString(), "vector", V(0, 0, 2)));
    // g holds the geometry details of the 13 objects in the order of their ops.
    var g = Enumerable.Range(0, 13).Select(i => (D)Det(Made(reply, i))["geometry"]).ToArray();
    Assert.Equal("p13", Rec(Made(reply, 0))["name"]);
    Assert.Equal(V(1, 2, 3), Nums(g[0]["location"]));
    double Len(int i) => (double)g[i]["length"];
    double Num(int i, string k) => (double)g[i][k];
    // The line from (0,0,0) to (3,4,0) is the 3-4-5 triangle's hypotenuse.
    Assert.Equal(5, Len(1), 6);
    // Two unit sides plus the closing segment from (1,1,0) back to the origin, of length sqrt 2.
    Assert.Equal(2 + Math.Sqrt(2), Len(2), 6);
    Assert.True((bool)g[2]["closed"]);
    // Circumference of radius 2 is 4π; the half circle through (1,0,0), (0,1,0) and (-1,0,0) below
    // has length π.
    Assert.Equal(4 * Math.PI, Len(3), 6);
    Assert.Equal(Math.PI, Len(4), 6);
    Assert.InRange(Len(5), 9.6, 9.8); // ellipse 2 x 1: about 9.69
    // A loose range, since the length depends on the curve fitted through the points; the straight
    // path through them is about 4.24.
    Assert.InRange(Len(6), 3, 5);
    // Box volume 1 × 2 × 3 = 6; the sphere, cylinder (π · 1² · 2), cone (π · 1² · 3 / 3) and
    // extrusion are checked to one decimal place.
    Assert.Equal(6, Num(7, "volume"), 6);
    Assert.Equal(4 / 3.0 * Math.PI, Num(8, "volume"), 1);
    Assert.Equal(2 * Math.PI, Num(9, "volume"), 1);
    Assert.Equal(Math.PI, Num(10, "volume"), 1);
    // The surface's four corners span a 2 by 3 rectangle, area 6.
    Assert.Equal(6, Num(11, "area"), 6);
    // The unit circle extruded 2 along z has the cylinder's volume, 2π.
    Assert.Equal(2 * Math.PI, Num(12, "volume"), 1);
    // Indices are the box, sphere, cylinder, cone and extrusion.
    Assert.All(new[] { 7, 8, 9, 10, 12 }, i => Assert.True((bool)g[i]["closed"]));
  }

  [Fact]
  public void ObjectOpsChangeWhatTheyName()
  {
    Guid a = Box(10), b = Box(12);
    // The second op has 7 in the second row's last column and copy set, so b stays at (12, 0, 0)
    // and a new copy lands at (12, 7, 0).
    var copy = bridge.Ops(Move(5, a), O("op", "rh.transform", "ids", Ids(b), "copy", true,
      "matrix", V(1, 0, 0, 0, 0, 1, 0, 7, 0, 0, 1, 0, 0, 0, 0, 1)));
    Assert.Equal(V(15, 0, 0), Nums(((L)Rec(a)["bounds"])[0]));
    // c is the object made by the second op, the copy.
    var c = Made(copy, 1);
    Assert.Equal(V(12, 7, 0), Nums(((L)Rec(c)["bounds"])[0]));
    Assert.Equal(V(12, 0, 0), Nums(((L)Rec(b)["bounds"])[0]));

    var layer = NewLayer("edit-objects");
    var mat = (string)((D)((L)bridge.Ops(O("op", "rh.material.create", "name", "edit-red"))["results"])[0])["id"];
    bridge.Ops(O("op", "rh.attributes", "ids", Ids(a), "set", O("name", "A", "layer", layer.ToString(), "color", V(255, 0, 0),
      "material", 0.0, "color_source", "object", "linetype_scale", 2.0, "plot_color", V(1, 2, 3), "plot_weight", 0.5,
      "url", "http://x", "casts_shadows", false, "wire_density", 3.0, "render_material", mat)));
    var r = Rec(a);
    Assert.Equal(("A", layer.ToString(), "ColorFromObject"), ((string)r["name"], (string)r["layer"], (string)r["color_source"]));
    Assert.Equal(V(255, 0, 0), Nums(r["color"]));
    Assert.Equal("MaterialFromObject", r["material_source"]);
    var at = (D)Det(a)["attributes"];
    Assert.Equal((2.0, 0.5, "http://x", false, 3.0, mat), ((double)at["linetype_scale"], (double)at["plot_weight"],
      (string)at["url"], (bool)at["casts_shadows"], (double)at["wire_density"], (string)at["render_material"]));
    Assert.Equal(V(1, 2, 3), Nums(at["plot_color"]));

    // Ops in one request apply in order, so k2 is set and then removed, leaving only k1.
    bridge.Ops(O("op", "rh.visibility", "ids", Ids(b), "hidden", true),
      O("op", "rh.usertext", "ids", Ids(b), "set", O("k1", "v1", "k2", "v2")),
      O("op", "rh.usertext", "ids", Ids(b), "remove", new L { "k2" }));
    r = Rec(b);
    Assert.Equal((true, false), ((bool)r["hidden"], (bool)r["locked"]));
    Assert.Equal(new D { ["k1"] = "v1" }, (D)r["user_text"]);
    bridge.Ops(O("op", "rh.visibility", "ids", Ids(b), "hidden", false, "locked", true));
    Assert.Equal((false, true), ((bool)Rec(b)["hidden"], (bool)Rec(b)["locked"]));
    // b is unlocked again before the group and copy steps below act on it.
    bridge.Ops(O("op", "rh.visibility", "ids", Ids(b), "locked", false));

    // The group comes back as a number, and c's groups list must hold exactly that number.
    var group = (double)((D)((L)bridge.Ops(O("op", "rh.group", "ids", Ids(b, c)))["results"])[0])["group"];
    Assert.Equal(new L { group }, (L)Rec(c)["groups"]);
    bridge.Ops(O("op", "rh.ungroup", "ids", Ids(b, c)));
    Assert.Empty((L)Rec(c)["groups"]);

    // The copy takes the new layer but keeps b's place, min corner (12, 0, 0).
    var copies = (L)((D)((L)bridge.Ops(O("op", "rh.copy_to_layer", "ids", Ids(b), "layer", layer.ToString()))["results"])[0])["ids"];
    Assert.Equal(layer.ToString(), Rec(Guid.Parse((string)copies.Single()))["layer"]);
    Assert.Equal(V(12, 0, 0), Nums(((L)Rec(Guid.Parse((string)copies[0]))["bounds"])[0]));

    // Matching from a gives c a's layer and colour, as the asserts below check.
    bridge.Ops(O("op", "rh.match", "ids", Ids(c), "source", a.ToString()),
      O("op", "rh.render_mesh", "ids", Ids(c), "custom", true));
    r = Rec(c);
    Assert.Equal((layer.ToString(), "ColorFromObject"), ((string)r["layer"], (string)r["color_source"]));
    Assert.Equal(V(255, 0, 0), Nums(r["color"]));
    Assert.True((bool)((D)Det(c)["attributes"])["custom_mesh"]);

    bridge.Ops(O("op", "rh.delete", "ids", Ids(a, c)));
    Assert.Null(Rec(a));
    Assert.Null(Rec(c));
  }

  [Fact]
  public void LayerOpsChangeTheTree()
  {
    var parent = NewLayer("edit-parent");
    var child = NewLayer("edit-child", parent);
    var second = NewLayer("edit-second", parent);
    Assert.Equal(parent.ToString(), Layer(child)["parent"]);
    // A sublayer's path joins the parent's name and its own with "::".
    Assert.Equal("edit-parent::edit-child", Layer(child)["path"]);

    bridge.Ops(O("op", "rh.layer.update", "id", child.ToString(), "name", "edit-kid", "color", V(0, 0, 255), "locked", true,
      "plot_weight", 0.7));
    var l = Layer(child);
    Assert.Equal(("edit-kid", true, 0.7), ((string)l["name"], (bool)l["locked"], (double)l["plot_weight"]));
    Assert.Equal(V(0, 0, 255), Nums(l["color"]));

    // Match copies the child's colour and plot weight onto the targets.
    bridge.Ops(O("op", "rh.layer.match", "source", child.ToString(), "targets", Ids(second)));
    Assert.Equal(V(0, 0, 255), Nums(Layer(second)["color"]));
    Assert.Equal(0.7, (double)Layer(second)["plot_weight"]);

    // Lists the parent's sublayers in catalog order, which is how their order is checked.
    var children = () => ((L)bridge.Ok("catalog", O())["layers"]).Cast<D>()
      .Where(x => (string)x["parent"] == parent.ToString()).Select(x => (string)x["id"]).ToList();
    Assert.Equal(new[] { child.ToString(), second.ToString() }, children());
    // Moving second up puts it ahead of child; moving it out below leaves it with no parent, since
    // edit-parent is top level.
    bridge.Ops(O("op", "rh.layer.move", "id", second.ToString(), "direction", "up"));
    Assert.Equal(new[] { second.ToString(), child.ToString() }, children());
    bridge.Ops(O("op", "rh.layer.move", "id", second.ToString(), "direction", "out"));
    Assert.Null(Layer(second)["parent"]);

    var dup = (string)((D)((L)bridge.Ops(O("op", "rh.layer.duplicate", "id", parent.ToString()))["results"])[0])["layer"];
    Assert.NotEqual(parent.ToString(), dup);
    Assert.NotNull(Layer(Guid.Parse(dup)));

    // One-on leaves only the named layer and its parent visible and makes it current; all-on then
    // shows every layer.
    bridge.Ops(O("op", "rh.layer.one_on", "id", child.ToString()));
    Assert.All(((L)bridge.Ok("catalog", O())["layers"]).Cast<D>(), x => Assert.Equal(x["id"] is string s && (s == child.ToString() || s == parent.ToString()), (bool)x["visible"]));
    Assert.True((bool)Layer(child)["current"]);
    bridge.Ops(O("op", "rh.layer.all_on"));
    Assert.All((L)bridge.Ok("catalog", O())["layers"], x => Assert.True((bool)((D)x)["visible"]));

    // Takes the first top-level layer other than child and makes it current before second is
    // deleted.
    var current = ((L)bridge.Ok("catalog", O())["layers"]).Cast<D>().First(x => (string)x["id"] != child.ToString() && x["parent"] == null);
    bridge.Ops(O("op", "rh.layer.update", "id", (string)current["id"], "current", true));
    bridge.Ops(O("op", "rh.layer.delete", "id", second.ToString()));
    Assert.Null(Layer(second));
  }

  [Fact]
  public void ApplyRules()
  {
    var a = Box(20);
    var ops = new L { Move(1, a) };
    var key = Guid.NewGuid().ToString("N");
    var first = bridge.Ok("ops", O("key", key, "operations", ops));
    var changes = (D)first["changes"];
    Assert.Equal(("editor", key), ((string)changes["source"], (string)changes["key"]));
    Assert.Contains(a.ToString(), (L)changes["changed"]);
    // Replaying the same key with the same ops returns the stored reply and does not move a again:
    // it reads 21, not 22.
    Assert.Equal(Json(first), Json(bridge.Ok("ops", O("key", key, "operations", ops))));
    // The stored reply can also be fetched by key alone.
    Assert.Equal(Json(first), Json(bridge.Ok("ops/" + key)));
    Assert.Equal(V(21, 0, 0), Nums(((L)Rec(a)["bounds"])[0]));
    // Reusing a key with different ops is refused with 409 key_reused.
    var (status, body) = bridge.Call("ops", O("key", key, "operations", new L { Move(2, a) }));
    Assert.Equal((409, "key_reused"), (status, (string)body["code"]));

    // The first reply's counter is out of date once another edit lands, so an op that expects it
    // gets 409 stale.
    var counter = (double)first["counter"];
    bridge.Ops(Move(1, a));
    (status, body) = bridge.Call("ops", O("key", Guid.NewGuid().ToString("N"), "operations", new L { Move(1, a) },
      "expected", O("counter", counter)));
    Assert.Equal((409, "stale"), (status, (string)body["code"]));
    // Expecting the counter just read from records succeeds; a has moved 20 → 21 → 22 → 23.
    bridge.Ok("ops", O("key", Guid.NewGuid().ToString("N"), "operations", new L { Move(1, a) }, "expected",
      O("counter", (double)bridge.Ok("records", O("ids", Ids(a)))["counter"])));
    Assert.Equal(V(23, 0, 0), Nums(((L)Rec(a)["bounds"])[0]));

    var failKey = Guid.NewGuid().ToString("N");
    var before = (double)bridge.Ok("records", O("ids", Ids(a)))["counter"];
    (status, _) = bridge.Call("ops", O("key", failKey, "operations", new L { Move(5, a),
      O("op", "rh.create", "kind", "point", "point", V(0, 0, 0)), O("op", "rh.delete", "ids", Ids(Guid.NewGuid())) }));
    Assert.Equal(404, status);
    Assert.Equal(V(23, 0, 0), Nums(((L)Rec(a)["bounds"])[0]));
    var sets = ((L)bridge.Ok($"changes?document={bridge.Doc.RuntimeSerialNumber}&since={before}")["sets"]).Cast<D>();
    Assert.DoesNotContain(sets, s => (string)s["key"] == failKey || (string)s["source"] == "editor");
    // A failed batch's key has no stored reply.
    Assert.Equal(404, bridge.Call("ops/" + failKey).Status);
    var (kept, locked) = (Box(24), Box(26));
    bridge.Ops(O("op", "rh.visibility", "ids", Ids(locked), "locked", true));
    // Deleting a locked object fails the whole batch with 422, so kept survives too.
    Assert.Equal(422, bridge.Call("ops", O("key", Guid.NewGuid().ToString("N"), "operations",
      new L { O("op", "rh.delete", "ids", Ids(kept, locked)) })).Status);
    Assert.NotNull(Rec(kept));

    (status, body) = bridge.Call("ops", O("key", Guid.NewGuid().ToString("N"), "operations", new L { O("op", "rh.nothing") }));
    Assert.Equal((422, "unsupported"), (status, (string)body["code"]));
  }

  [Fact]
  public void UndoAndRedoTakeTheLastEditBackAndPutItAgain()
  {
    var a = Box(30);
    // The undo takes back the box's creation, and redo puts it back and lists it as changed.
    bridge.Ok("undo", O());
    Assert.Null(Rec(a));
    var redo = bridge.Ok("redo", O());
    Assert.NotNull(Rec(a));
    Assert.Contains(a.ToString(), (L)((D)redo["changes"])["changed"]);
    int status = 200;
    // Undoes until a reply is not 200, at most 1000 times, so the next undo finds nothing and gets
    // 409 undo_unavailable.
    for (int i = 0; i < 1000 && status == 200; i++) status = bridge.Call("undo", O()).Status;
    var (last, body) = bridge.Call("undo", O());
    Assert.Equal((409, "undo_unavailable"), (last, (string)body["code"]));
  }

  [Fact]
  public void SelectAndView()
  {
    Guid a = Box(40), b = Box(42), c = Box(44);
    // selected counts only the objects this call selects; add keeps the earlier two, giving three
    // in the document.
    Assert.Equal(2.0, bridge.Ok("select", O("ids", Ids(a, b)))["selected"]);
    Assert.Equal(1.0, bridge.Ok("select", O("ids", Ids(c), "add", true))["selected"]);
    var selected = Bridge.OnUi(() => bridge.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList());
    Assert.Equal(new[] { a, b, c }.OrderBy(x => x), selected.OrderBy(x => x));
    // Without add the selection is replaced, leaving only c.
    Assert.Equal(1.0, bridge.Ok("select", O("ids", Ids(c)))["selected"]);
    Assert.Equal(new[] { c }, Bridge.OnUi(() => bridge.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList()));

    // Zooming the top view to c, the box spanning x 44 to 45, puts the camera target at x 44.5.
    Assert.Equal("Top", bridge.Ok("view", O("view", "top", "zoom_selected", true))["view"]);
    var top = Bridge.OnUi(() => bridge.Doc.Views.ActiveView.ActiveViewport);
    Assert.Equal("Top", top.Name);
    Assert.Equal(44.5, Bridge.OnUi(() => top.CameraTarget.X), 3);
    bridge.Ok("view", O("view", "Perspective", "zoom_extents", true));
    Assert.Equal("Perspective", Bridge.OnUi(() => bridge.Doc.Views.ActiveView.ActiveViewport.Name));
    // An unknown view name answers 404.
    Assert.Equal(404, bridge.Call("view", O("view", "Nowhere")).Status);
    bridge.Ok("select", O());
  }
}
