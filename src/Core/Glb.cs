using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace NorraVia.Core;

// Positions and normals are x, y, z floats per vertex; Color is r, g, b, a in 0..1.
public sealed class MeshPart
{
  public float[] Positions { get; set; } = Array.Empty<float>();
  public float[] Normals { get; set; } = Array.Empty<float>();
  public uint[] Indices { get; set; } = Array.Empty<uint>();
  public float[] Color { get; set; } = { 1, 1, 1, 1 };
}

// Two points (six floats) per segment.
public sealed class LinePart
{
  public float[] Positions { get; set; } = Array.Empty<float>();
  public float[] Color { get; set; } = { 1, 1, 1, 1 };
}

public sealed class GlbNode
{
  public string Id { get; set; } = "";
  public Dictionary<string, object?> Extras { get; set; } = new();
  public List<LinePart> Lines { get; } = new();
  public List<MeshPart> Meshes { get; } = new();
  public bool Empty => Lines.Count == 0 && Meshes.Count == 0;
}

// Writes the added nodes as one binary glTF 2.0 file.
public sealed class GlbBuilder
{
  readonly List<GlbNode> _nodes = new();

  public void Add(GlbNode node) => _nodes.Add(node);

  public void Write(Stream stream, Dictionary<string, object?> extras)
  {
    var bin = new MemoryStream();
    List<object> views = new(), accessors = new(), materials = new(), meshes = new(), nodes = new();
    var colors = new Dictionary<(float, float, float, float), int>();

    int View<T>(T[] data, int target) where T : struct
    {
      var offset = (int)bin.Length;
      bin.Write(MemoryMarshal.AsBytes(data.AsSpan()));
      views.Add(new D { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = (int)bin.Length - offset, ["target"] = target });
      return views.Count - 1;
    }
    int Accessor(int view, int type, int count, string shape, D? more = null)
    {
      var a = new D { ["bufferView"] = view, ["componentType"] = type, ["count"] = count, ["type"] = shape };
      if (more is not null) foreach (var kv in more) a[kv.Key] = kv.Value;
      accessors.Add(a);
      return accessors.Count - 1;
    }
    int Vec3(float[] data, bool bounds)
    {
      D? more = null;
      if (bounds)
      {
        double[] min = { double.MaxValue, double.MaxValue, double.MaxValue }, max = { double.MinValue, double.MinValue, double.MinValue };
        for (var i = 0; i < data.Length; i++)
        {
          min[i % 3] = Math.Min(min[i % 3], data[i]);
          max[i % 3] = Math.Max(max[i % 3], data[i]);
        }
        more = new D { ["min"] = min, ["max"] = max };
      }
      return Accessor(View(data, 34962), 5126, data.Length / 3, "VEC3", more);
    }
    int Material(float[] c)
    {
      var key = (c[0], c[1], c[2], c[3]);
      if (colors.TryGetValue(key, out var index)) return index;
      var m = new D
      {
        ["pbrMetallicRoughness"] = new D
        {
          ["baseColorFactor"] = c.Take(4).Select(x => (double)x).ToArray(),
          ["metallicFactor"] = 0,
          ["roughnessFactor"] = 1,
        },
        ["doubleSided"] = true,
      };
      if (c[3] < 1) m["alphaMode"] = "BLEND";
      materials.Add(m);
      return colors[key] = materials.Count - 1;
    }

    foreach (var node in _nodes)
    {
      var n = new D { ["name"] = node.Id, ["extras"] = node.Extras };
      var primitives = new List<object>();
      foreach (var p in node.Meshes)
        primitives.Add(new D
        {
          ["attributes"] = new D { ["POSITION"] = Vec3(p.Positions, true), ["NORMAL"] = Vec3(p.Normals, false) },
          ["indices"] = Accessor(View(p.Indices, 34963), 5125, p.Indices.Length, "SCALAR"),
          ["material"] = Material(p.Color),
          ["mode"] = 4,
        });
      foreach (var l in node.Lines)
        primitives.Add(new D
        {
          ["attributes"] = new D { ["POSITION"] = Vec3(l.Positions, true) },
          ["material"] = Material(l.Color),
          ["mode"] = 1,
        });
      if (primitives.Count > 0)
      {
        meshes.Add(new D { ["primitives"] = primitives });
        n["mesh"] = meshes.Count - 1;
      }
      nodes.Add(n);
    }

    // glTF refuses empty arrays, so an empty scene leaves them out.
    var scene = new D { ["extras"] = extras };
    if (nodes.Count > 0) scene["nodes"] = Enumerable.Range(0, nodes.Count).ToArray();
    var root = new D { ["asset"] = new D { ["version"] = "2.0" }, ["scene"] = 0, ["scenes"] = new[] { scene } };
    void Put(string key, List<object> list) { if (list.Count > 0) root[key] = list; }
    Put("nodes", nodes);
    Put("meshes", meshes);
    Put("materials", materials);
    Put("accessors", accessors);
    Put("bufferViews", views);
    if (bin.Length > 0) root["buffers"] = new[] { new D { ["byteLength"] = (int)bin.Length } };

    var json = Encoding.UTF8.GetBytes(Json.Write(root));
    int Pad(int length) => (length + 3) & ~3;
    var jsonLength = Pad(json.Length);
    var binLength = Pad((int)bin.Length);
    using var w = new BinaryWriter(stream, Encoding.UTF8, true);
    w.Write(0x46546C67u); // "glTF"
    w.Write(2u);
    w.Write((uint)(12 + 8 + jsonLength + (binLength > 0 ? 8 + binLength : 0)));
    w.Write((uint)jsonLength);
    w.Write(0x4E4F534Au); // "JSON"
    w.Write(json);
    for (var i = json.Length; i < jsonLength; i++) w.Write((byte)' ');
    if (binLength == 0) return;
    w.Write((uint)binLength);
    w.Write(0x004E4942u); // "BIN"
    w.Write(bin.GetBuffer(), 0, (int)bin.Length);
    for (var i = (int)bin.Length; i < binLength; i++) w.Write((byte)0);
  }
}
