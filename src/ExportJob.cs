/*
 * Exports the live objects of a Rhino document, or a given list of object ids, to one GLB file in
 * steps. Begin builds a job and stores it in a lock-guarded static table. The caller then calls
 * Slice repeatedly until it returns true, may poll Progress, and ends with Finish, which removes
 * the job from the table and writes the file. Each object becomes a node: block instances are
 * expanded recursively, curves, hatches, text and points become line segments, and solids and
 * meshes become triangle parts, all shifted by an origin, scaled to meters and turned Y-up.
 * Triangle and segment counts and the exported, empty and vanished id lists build up across
 * slices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using NorraVia.Core;

namespace NorraVia.Bridge;

/// <summary>
/// An in-flight GLB export. The tessellation runs on the Rhino UI thread because
/// Rhino geometry is not thread-safe, but it is sliced: `Slice` quantizes geometry
/// into the shared accumulator until a millisecond budget runs out, so a 20&nbsp;000
/// object scene does not freeze the Rhino window.
/// </summary>
internal sealed class ExportJob
{
  /// <summary>
  /// Five degrees, passed as the angle tolerance when a curved curve is turned into a polyline.
  /// </summary>
  const double ChordAngleRadians = 5.0 * Math.PI / 180.0;
  /// <summary>
  /// Instances nested this deep are skipped whole, which also ends recursion through a definition
  /// that contains itself.
  /// </summary>
  const int MaxBlockDepth = 8;
  /// <summary>
  /// A polyline with more points than this is dropped in favour of a fixed 64-part division of the
  /// curve.
  /// </summary>
  const int MaxLinePointsPerCurve = 4_000;
  /// <summary>
  /// Cached render meshes whose face counts add up to more than this are not used; FacesOf meshes
  /// the geometry afresh instead.
  /// </summary>
  const int MaxCachedFaces = 4_000;
  const int SubDDensity = 2;

  /// <summary>
  /// Gate guards Jobs, the table of unfinished exports keyed by Id that Begin, Find and Forget
  /// share.
  /// </summary>
  static readonly object Gate = new();
  static readonly Dictionary<string, ExportJob> Jobs = new();

  readonly GlbBuilder _glb = new();
  /// <summary>
  /// Objects to visit, in order; _cursor is the index of the next one.
  /// </summary>
  readonly List<Guid> _ids;
  readonly List<Guid> _nodes = new();
  readonly List<Guid> _empty = new();
  readonly List<Guid> _removed = new();
  /// <summary>
  /// True when the caller supplied an explicit id list; it is only reported back by Finish.
  /// </summary>
  readonly bool _patch;
  readonly string _dir, _prefix;
  readonly double[] _origin;
  readonly double _scale, _tolerance, _pointSize;
  readonly string _units;
  /// <summary>
  /// The document is kept by runtime serial number and looked up again on each Slice, so a closed
  /// document is detected rather than used.
  /// </summary>
  readonly uint _serial;
  /// <summary>
  /// Advanced before each object is processed, so an object whose conversion throws is not retried
  /// by the next Slice.
  /// </summary>
  int _cursor;
  long _triangles, _segments;

  public string Id { get; }

  ExportJob(RhinoDoc doc, List<Guid>? ids, Dictionary<string, object?> output, double[]? origin)
  {
    // Format "N" gives 32 hex digits without dashes; the id also names the temporary output file.
    Id = Guid.NewGuid().ToString("N");
    _serial = doc.RuntimeSerialNumber;
    _patch = ids is not null;
    _dir = JsonFields.NeedStr(output, "dir");
    _prefix = JsonFields.Str(output, "prefix", "model");
    // The prefix becomes the file name under _dir, so any slash, backslash or ".." anywhere in it
    // is refused with a bad-request error.
    if (_prefix.IndexOfAny(new[] { '/', '\\' }) >= 0 || _prefix.Contains(".."))
      throw BridgeError.BadRequest("Bad output prefix");
    // Without an id list, the live ids are copied now; objects added after Begin are not exported.
    _ids = ids ?? Documents.LiveIds(doc).ToList();
    // Factor from model units to meters, applied in Place: millimeters give 0.001.
    _scale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
    _units = doc.ModelUnitSystem.ToString();
    // Ten times the model tolerance with a floor of 1e-6: a tolerance of 0.001 gives 0.01.
    _tolerance = Math.Max(doc.ModelAbsoluteTolerance * 10.0, 1e-6);
    var box = doc.Objects.BoundingBoxVisible;
    _origin = origin ?? ChooseOrigin(box);
    // With nothing visible the box is invalid and the diagonal falls back to 1000 times the
    // tolerance. The point cross arm is 0.2% of it, floored at ten tolerances: a diagonal of 50
    // gives 0.1.
    var diag = box.IsValid ? box.Diagonal.Length : 1000.0 * doc.ModelAbsoluteTolerance;
    _pointSize = Math.Max(diag * 0.002, doc.ModelAbsoluteTolerance * 10.0);
  }

  /// <summary>
  /// A model far from the world origin is recentred on its rounded middle,
  /// so its float32 positions keep their precision; otherwise the origin stays at zero.
  /// </summary>
  static double[] ChooseOrigin(BoundingBox box)
  {
    if (!box.IsValid) return new double[] { 0, 0, 0 };
    var center = box.Center;
    // The largest absolute coordinate of the centre decides. A centre at (250000.4, 10, -3)
    // reaches 100000, so the origin becomes (250000, 10, -3).
    var extent = Math.Max(Math.Abs(center.X), Math.Max(Math.Abs(center.Y), Math.Abs(center.Z)));
    return extent < 100_000.0
      ? new double[] { 0, 0, 0 }
      : new double[] { Math.Round(center.X), Math.Round(center.Y), Math.Round(center.Z) };
  }

  public static ExportJob Begin(RhinoDoc doc, List<Guid>? ids, Dictionary<string, object?> output, double[]? origin)
  {
    var job = new ExportJob(doc, ids, output, origin);
    // The job is reachable through Find only after construction succeeds; a bad prefix or missing
    // dir throws before registration.
    lock (Gate) Jobs[job.Id] = job;
    return job;
  }

  public static ExportJob Find(string id)
  {
    // An unknown id, or one already passed to Finish, gives a 404 error.
    lock (Gate)
      return Jobs.TryGetValue(id, out var job)
        ? job
        : throw new BridgeError(404, "not_found", "No such export");
  }

  static void Forget(string id)
  {
    lock (Gate) Jobs.Remove(id);
  }

  /// <summary>Quantize objects until the budget is spent; returns true once everything is geometry.</summary>
  public bool Slice(int budgetMs)
  {
    // If the document closed, every call throws and the job stays in the table.
    var doc = RhinoDoc.FromRuntimeSerialNumber(_serial)
      ?? throw new BridgeError(404, "no_document", "The document closed during the export.");
    var watch = Stopwatch.StartNew();
    while (_cursor < _ids.Count)
    {
      var id = _ids[_cursor++];
      var obj = doc.Objects.FindId(id);
      // Ids that no longer resolve, or resolve to a deleted object, are listed as removed.
      if (obj is null || obj.IsDeleted) { _removed.Add(id); continue; }
      var node = NodeFor(doc, obj);
      // An object that yields no geometry, such as an unhandled type, is listed as empty and adds
      // no node.
      if (node.Empty) _empty.Add(id); else { _glb.Add(node); _nodes.Add(id); }
      // The budget is checked only after an object, so each call handles at least one object even
      // with a zero budget, and one slow object can overrun it.
      if (watch.ElapsedMilliseconds >= budgetMs) break;
    }
    return _cursor >= _ids.Count;
  }

  /// <summary>
  /// "processed" counts exported, empty and removed ids alike, so it reaches "total" exactly when
  /// Slice returns true.
  /// </summary>
  public Dictionary<string, object?> Progress() => new()
  {
    ["done"] = false,
    ["job"] = Id,
    ["processed"] = _cursor,
    ["total"] = _ids.Count,
  };

  public Dictionary<string, object?> Finish(string revision, long counter)
  {
    // The job is forgotten first, so it cannot be found again even if writing fails.
    Forget(Id);
    Directory.CreateDirectory(_dir);
    var path = Path.Combine(_dir, _prefix + ".glb");
    // The file is written under a name that contains the job id and then moved onto the target, so
    // the target is never partly written.
    var temp = path + "." + Id + ".tmp";
    using (var stream = File.Create(temp))
      _glb.Write(stream, new() { ["units"] = _units, ["unit_scale_m"] = _scale, ["origin"] = _origin });
    if (File.Exists(path)) File.Delete(path);
    File.Move(temp, path);
    return new Dictionary<string, object?>
    {
      ["done"] = true,
      ["path"] = path,
      ["bytes"] = new FileInfo(path).Length,
      ["ids"] = _nodes,
      ["empty"] = _empty,
      ["removed"] = _removed,
      ["triangles"] = _triangles,
      ["segments"] = _segments,
      ["units"] = _units,
      ["unit_scale_m"] = _scale,
      ["origin"] = _origin,
      ["patch"] = _patch,
      ["revision"] = revision,
      ["counter"] = counter,
    };
  }

  GlbNode NodeFor(RhinoDoc doc, RhinoObject obj)
  {
    var attributes = obj.Attributes;
    // An out-of-range layer index leaves the layer null, and the layer fields become empty
    // strings.
    var layer = attributes.LayerIndex >= 0 && attributes.LayerIndex < doc.Layers.Count
      ? doc.Layers[attributes.LayerIndex]
      : null;
    var node = new GlbNode
    {
      Id = obj.Id.ToString(),
      Extras = new()
      {
        ["id"] = obj.Id.ToString(),
        ["name"] = attributes.Name ?? "",
        ["layer"] = layer?.FullPath ?? "",
        ["layer_id"] = layer?.Id.ToString() ?? "",
        ["type"] = obj.ObjectType.ToString(),
        ["hidden"] = obj.IsHidden,
      },
    };
    Append(doc, node, obj, Transform.Identity, 0);
    return node;
  }

  /// <summary>
  /// Adds the geometry of one object to node. For an instance, the child transforms compose as
  /// outer times instance transform, and each child takes its own colour from ColorOf.
  /// </summary>
  void Append(RhinoDoc doc, GlbNode node, RhinoObject obj, Transform xform, int depth)
  {
    if (obj is InstanceObject instance)
    {
      if (depth >= MaxBlockDepth || instance.InstanceDefinition is null) return;
      var placed = xform * instance.InstanceXform;
      foreach (var child in instance.InstanceDefinition.GetObjects()) Append(doc, node, child, placed, depth + 1);
      return;
    }
    var color = ColorOf(doc, obj);
    switch (obj.Geometry)
    {
      case Curve curve:
        AddLines(node, CurvePolylines(new[] { curve }), xform, color);
        break;
      case Point point:
        AddPoint(node, point.Location, xform, color);
        break;
      case Hatch hatch:
        AddLines(node, CurvePolylines(hatch.Get3dCurves(true)), xform, color);
        break;
      // TextEntity must be tested before AnnotationBase, from which it derives, or text would get
      // only its box.
      case TextEntity text:
      {
        var outlines = text.Explode();
        if (outlines is not null) AddLines(node, CurvePolylines(outlines), xform, color);
        break;
      }
      case AnnotationBase annotation:
        // Other annotations are drawn as the bottom rectangle of their bounding box.
        AddBoxLines(node, annotation.GetBoundingBox(true), xform, color);
        break;
      case Brep brep:
        // Breps and extrusions get shaded faces plus darker edge lines; plain meshes, SubDs and
        // surfaces get faces only.
        AddMeshes(node, obj, xform, Face(color));
        AddLines(node, CurvePolylines(brep.DuplicateEdgeCurves(false)), xform, Edge(color));
        break;
      case Extrusion extrusion:
        AddMeshes(node, obj, xform, Face(color));
        AddLines(node, CurvePolylines(extrusion.GetWireframe()), xform, Edge(color));
        break;
      case Mesh:
      case SubD:
      case Surface:
        AddMeshes(node, obj, xform, Face(color));
        break;
      default:
        break;
    }
  }

  /// <summary>
  /// Pure black is swapped for a light grey with the same alpha; any other colour passes through.
  /// </summary>
  static float[] Face(float[] c) => c[0] == 0 && c[1] == 0 && c[2] == 0 ? new[] { 200 / 255f, 203 / 255f, 210 / 255f, c[3] } : c;
  /// <summary>
  /// Edges are 35% of the face colour and opaque: the grey's 200/255 red becomes 70/255.
  /// </summary>
  static float[] Edge(float[] c) { var f = Face(c); return new[] { f[0] * 0.35f, f[1] * 0.35f, f[2] * 0.35f, 1f }; }

  static float[] ColorOf(RhinoDoc doc, RhinoObject obj)
  {
    var attributes = obj.Attributes;
    var color = attributes.DrawColor(doc);
    float alpha = 1f;
    // A material replaces the display colour when the object does not take it from its layer or
    // names a material index; its transparency becomes alpha.
    if (attributes.MaterialSource != ObjectMaterialSource.MaterialFromLayer || attributes.MaterialIndex >= 0)
    {
      var material = obj.GetMaterial(true);
      if (material is not null && material.Index >= 0)
      {
        color = material.DiffuseColor;
        alpha = (float)(1.0 - material.Transparency);
      }
    }
    // Alpha is floored at 0.05: a material with transparency 1 still gets 0.05.
    return new[] { color.R / 255f, color.G / 255f, color.B / 255f, Math.Max(0.05f, alpha) };
  }

  /// <summary>
  /// Each curve gets the cheapest form: two points if straight within tolerance, else a tolerance
  /// polyline of at most 4000 points, else a division into 64 parts. Null curves and failed
  /// divisions add nothing.
  /// </summary>
  List<Point3d[]> CurvePolylines(IEnumerable<Curve>? curves)
  {
    var lines = new List<Point3d[]>();
    if (curves is null) return lines;
    foreach (var curve in curves)
    {
      if (curve is null) continue;
      if (curve.IsLinear(_tolerance)) { lines.Add(new[] { curve.PointAtStart, curve.PointAtEnd }); continue; }
      var converted = curve.ToPolyline(_tolerance, ChordAngleRadians, 0.0, 0.0);
      if (converted is not null && converted.TryGetPolyline(out var polyline) && polyline.Count <= MaxLinePointsPerCurve)
      {
        lines.Add(polyline.ToArray());
        continue;
      }
      var t = curve.DivideByCount(64, true);
      if (t is not null) lines.Add(t.Select(curve.PointAt).ToArray());
    }
    return lines;
  }

  void AddLines(GlbNode node, List<Point3d[]> polylines, Transform xform, float[] color)
  {
    // Output is a line list with both endpoints per segment: a 4-point polyline is 3 segments and
    // 18 floats.
    var segments = polylines.Sum(l => Math.Max(0, l.Length - 1));
    if (segments == 0) return;
    var positions = new float[segments * 6];
    var i = 0;
    foreach (var line in polylines)
      for (var k = 0; k + 1 < line.Length; k++)
      {
        Write(positions, ref i, line[k], xform);
        Write(positions, ref i, line[k + 1], xform);
      }
    node.Lines.Add(new() { Positions = positions, Color = color });
    _segments += segments;
  }

  void AddBoxLines(GlbNode node, BoundingBox box, Transform xform, float[] color)
  {
    if (!box.IsValid) return;
    var c = box.GetCorners();
    // Corners 0 to 3 and back to 0 close a loop of four segments.
    AddLines(node, new() { new[] { c[0], c[1], c[2], c[3], c[0] } }, xform, color);
  }

  /// <summary>A point is drawn as a three-axis cross sized from the scene extent.</summary>
  void AddPoint(GlbNode node, Point3d p, Transform xform, float[] color)
  {
    var s = _pointSize;
    AddLines(node, new()
    {
      new[] { p + new Vector3d(-s, 0, 0), p + new Vector3d(s, 0, 0) },
      new[] { p + new Vector3d(0, -s, 0), p + new Vector3d(0, s, 0) },
      new[] { p + new Vector3d(0, 0, -s), p + new Vector3d(0, 0, s) },
    }, xform, color);
  }

  static Mesh[]? FacesOf(RhinoObject obj)
  {
    // A mesh object's own mesh is returned, not a copy, so AddMeshes duplicates it before changing
    // it.
    if (obj.Geometry is Mesh single) return new[] { single };
    // The cached render meshes, unless they are missing or too dense;
    // otherwise a fresh mesh from the geometry itself.
    var meshes = obj.GetMeshes(MeshType.Render);
    if (meshes is not null && meshes.Length > 0 && meshes.Sum(m => m?.Faces.Count ?? 0) <= MaxCachedFaces)
      return meshes;
    switch (obj.Geometry)
    {
      case Brep brep: return Mesh.CreateFromBrep(brep, MeshingParameters.Default);
      case Extrusion extrusion:
        var b = extrusion.ToBrep();
        return b is null ? null : Mesh.CreateFromBrep(b, MeshingParameters.Default);
      case Surface surface:
        var s = surface.ToBrep();
        return s is null ? null : Mesh.CreateFromBrep(s, MeshingParameters.Default);
      case SubD subD:
        var mesh = Mesh.CreateFromSubD(subD, SubDDensity);
        return mesh is null ? null : new[] { mesh };
      default:
        // Other types keep their cached meshes even if dense, or nothing if none exist.
        return meshes;
    }
  }

  void AddMeshes(GlbNode node, RhinoObject obj, Transform xform, float[] color)
  {
    var meshes = FacesOf(obj);
    if (meshes is null) return;
    foreach (var source in meshes)
    {
      if (source is null || source.Faces.Count == 0) continue;
      var mesh = source;
      if (!xform.IsIdentity)
      {
        mesh = source.DuplicateMesh();
        mesh.Transform(xform);
      }
      if (mesh.Normals.Count != mesh.Vertices.Count)
      {
        // A mesh is duplicated at most once, so the object's mesh or cache is never transformed or
        // given normals.
        if (ReferenceEquals(mesh, source)) mesh = source.DuplicateMesh();
        mesh.Normals.ComputeNormals();
      }
      node.Meshes.Add(MeshPartOf(mesh, color));
    }
  }

  /// <summary>
  /// Normals use the same axis swap as positions but no origin or scale, since they are directions.
  /// </summary>
  MeshPart MeshPartOf(Mesh mesh, float[] color)
  {
    var count = mesh.Vertices.Count;
    var positions = new float[count * 3];
    var normals = new float[count * 3];
    for (var i = 0; i < count; i++)
    {
      var v = mesh.Vertices[i];
      var n = mesh.Normals[i];
      var o = i * 3;
      Place(positions, ref o, v.X, v.Y, v.Z);
      normals[i * 3] = n.X;
      normals[i * 3 + 1] = n.Z;
      normals[i * 3 + 2] = -n.Y;
    }
    // Each quad is split along its A–C diagonal into ABC and ACD, so 10 faces with 4 quads need 14
    // triangles and 42 indices.
    var indices = new uint[(mesh.Faces.Count + mesh.Faces.QuadCount) * 3];
    var k = 0;
    for (var f = 0; f < mesh.Faces.Count; f++)
    {
      var face = mesh.Faces[f];
      indices[k++] = (uint)face.A;
      indices[k++] = (uint)face.B;
      indices[k++] = (uint)face.C;
      if (face.IsQuad)
      {
        indices[k++] = (uint)face.A;
        indices[k++] = (uint)face.C;
        indices[k++] = (uint)face.D;
      }
    }
    _triangles += k / 3;
    return new() { Positions = positions, Normals = normals, Indices = indices, Color = color };
  }

  /// <summary>
  /// The identity check skips the transform for objects outside blocks.
  /// </summary>
  void Write(float[] target, ref int i, Point3d point, Transform xform)
  {
    var p = xform.IsIdentity ? point : xform * point;
    Place(target, ref i, p.X, p.Y, p.Z);
  }

  /// <summary>
  /// Rhino is Z-up right-handed, glTF is Y-up right-handed: the map is
  /// (x, y, z) -> (x, z, -y).
  /// </summary>
  void Place(float[] target, ref int i, double x, double y, double z)
  {
    // Origin is subtracted before scaling: (250010, 5, 2) mm with origin (250000, 0, 0) maps to
    // (0.01, 0.002, -0.005).
    target[i++] = (float)((x - _origin[0]) * _scale);
    target[i++] = (float)((z - _origin[2]) * _scale);
    target[i++] = (float)(-(y - _origin[1]) * _scale);
  }
}
