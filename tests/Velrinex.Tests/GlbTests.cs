/*
 * Builds a GLB in memory from a translucent two-triangle mesh node and a two-segment line node,
 * then reads the bytes back as glTF 2.0, checking the header, chunk layout and alignment, scene
 * and node extras, accessor counts, line bounds, material alpha modes and buffer-view bounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using NorraVia.Core;
using Xunit;

namespace Velrinex.Tests;

public class GlbTests
{
  [Fact]
  public void MeshAndLineNodesReadBackAsGltf2()
  {
    var a = new GlbNode { Id = "a", Extras = new() { ["layer"] = "L1" } };
    // Four vertices and two triangles that share the edge 1–2; alpha 0.5 should make the material
    // blend.
    a.Meshes.Add(new MeshPart
    {
      Positions = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0 },
      Normals = new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 },
      Indices = new uint[] { 0, 1, 2, 2, 1, 3 },
      Color = new[] { 1f, 0, 0, 0.5f },
    });
    var b = new GlbNode { Id = "b", Extras = new() { ["layer"] = "L2" } };
    // Four positions give two segments: (0,0,0)–(2,3,4) and (2,3,4)–(-1,5,0).
    b.Lines.Add(new LinePart { Positions = new float[] { 0, 0, 0, 2, 3, 4, 2, 3, 4, -1, 5, 0 }, Color = new[] { 0f, 0, 1, 1 } });
    var glb = new GlbBuilder();
    glb.Add(a);
    glb.Add(b);
    var stream = new MemoryStream();
    glb.Write(stream, new() { ["units"] = "Millimeters", ["unit_scale_m"] = 0.001, ["origin"] = new double[] { 1, 2, 3 } });

    var bytes = stream.ToArray();
    uint U(int at) => BitConverter.ToUInt32(bytes, at);
    // Checks the magic number, version 2 and total length, plus the JSON chunk's type tag at
    // offset 16.
    Assert.Equal(new uint[] { 0x46546C67, 2, (uint)bytes.Length, 0x4E4F534A }, new[] { U(0), U(4), U(8), U(16) });
    var jsonLength = (int)U(12);
    // The BIN chunk follows the JSON chunk: its length, then its type, then the data 8 bytes in.
    var binAt = 20 + jsonLength;
    Assert.Equal(0x004E4942u, U(binAt + 4));
    Assert.Equal(bytes.Length, binAt + 8 + (int)U(binAt));
    // GLB requires both chunk lengths to be multiples of 4.
    Assert.True(jsonLength % 4 == 0 && U(binAt) % 4 == 0);

    var root = JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 20, jsonLength)).RootElement;
    JsonElement At(string list, JsonElement index) => root.GetProperty(list)[index.GetInt32()];
    Assert.Equal("2.0", root.GetProperty("asset").GetProperty("version").GetString());
    var scene = At("scenes", root.GetProperty("scene"));
    Assert.Equal("Millimeters", scene.GetProperty("extras").GetProperty("units").GetString());
    var nodes = scene.GetProperty("nodes").EnumerateArray().Select(i => At("nodes", i)).ToArray();
    Assert.Equal(new[] { "a", "b" }, nodes.Select(n => n.GetProperty("name").GetString()));
    Assert.Equal(new[] { "L1", "L2" }, nodes.Select(n => n.GetProperty("extras").GetProperty("layer").GetString()));

    var tri = At("meshes", nodes[0].GetProperty("mesh")).GetProperty("primitives")[0];
    var line = At("meshes", nodes[1].GetProperty("mesh")).GetProperty("primitives")[0];
    JsonElement Acc(JsonElement prim, string name) => At("accessors", prim.GetProperty("attributes").GetProperty(name));
    int Count(JsonElement accessor) => accessor.GetProperty("count").GetInt32();
    // The mesh has 4 positions, 4 normals, 6 indices and mode 4 (triangles); the line part has 4
    // positions and mode 1 (lines).
    Assert.Equal(new[] { 4, 4, 6, 4, 4, 1 }, new[] { Count(Acc(tri, "POSITION")), Count(Acc(tri, "NORMAL")),
      Count(At("accessors", tri.GetProperty("indices"))), tri.GetProperty("mode").GetInt32(), Count(Acc(line, "POSITION")), line.GetProperty("mode").GetInt32() });
    double[] Vec(JsonElement e) => e.EnumerateArray().Select(x => x.GetDouble()).ToArray();
    // Per-axis bounds over the line points: x from -1 to 2, y from 0 to 5, z from 0 to 4.
    Assert.Equal(new double[] { -1, 0, 0, 2, 5, 4 }, Vec(Acc(line, "POSITION").GetProperty("min")).Concat(Vec(Acc(line, "POSITION").GetProperty("max"))));
    Assert.Equal("BLEND", At("materials", tri.GetProperty("material")).GetProperty("alphaMode").GetString());
    Assert.False(At("materials", line.GetProperty("material")).TryGetProperty("alphaMode", out _));

    var binLength = root.GetProperty("buffers")[0].GetProperty("byteLength").GetInt32();
    // The declared buffer may be shorter than the BIN chunk, which can carry padding.
    Assert.True(binLength <= U(binAt));
    foreach (var view in root.GetProperty("bufferViews").EnumerateArray())
      Assert.True(view.GetProperty("byteOffset").GetInt32() + view.GetProperty("byteLength").GetInt32() <= binLength);
  }
}
