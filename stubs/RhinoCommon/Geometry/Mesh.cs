// Part of the plain stand-in of RhinoCommon: Mesh, its lists, meshing and mass properties of Rhino.Geometry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public struct MeshFace
{
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public bool IsQuad => C != D;
}

public class MeshVertexList : List<Point3f>
{
    public int Add(float x, float y, float z) { base.Add(new Point3f(x, y, z)); return Count - 1; }
    public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
    public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
}

public class MeshFaceList : List<MeshFace>
{
    public int QuadCount => this.Count(f => f.IsQuad);
    public int AddFace(MeshFace face) { Add(face); return Count - 1; }
    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
}

public class MeshVertexNormalList : List<Vector3f>
{
    internal Mesh Mesh;
    internal MeshVertexNormalList(Mesh m) { Mesh = m; }
    // Area-weighted sum of the normals of the faces around each vertex.
    public bool ComputeNormals()
    {
        var n = new Vector3d[Mesh.Vertices.Count];
        foreach (var f in Mesh.Faces)
        {
            Point3d a = Mesh.Vertices[f.A], b = Mesh.Vertices[f.B], c = Mesh.Vertices[f.C], d = Mesh.Vertices[f.D];
            var w = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            n[f.A] += w; n[f.B] += w; n[f.C] += w; if (f.IsQuad) n[f.D] += w;
        }
        Clear();
        AddRange(n.Select(v => { v.Unitize(); return new Vector3f((float)v.X, (float)v.Y, (float)v.Z); }));
        return true;
    }
}

public class MeshingParameters
{
    public static MeshingParameters Default => new();
}

public class Mesh : GeometryBase, IFacets
{
    public Mesh() { Normals = new(this); }
    public MeshVertexList Vertices { get; private set; } = new();
    public MeshFaceList Faces { get; private set; } = new();
    public MeshVertexNormalList Normals { get; private set; }
    internal IEnumerable<(int, int, int)> Corners(MeshFace f)
    {
        yield return (f.A, f.B, f.C);
        if (f.IsQuad) yield return (f.A, f.C, f.D);
    }
    IEnumerable<(Point3d a, Point3d b, Point3d c)> IFacets.Tris() => Faces.SelectMany(Corners).Select(t => ((Point3d)Vertices[t.Item1], (Point3d)Vertices[t.Item2], (Point3d)Vertices[t.Item3]));
    // Closed when every side is shared by exactly two faces, vertices at one place counting as one.
    public bool IsClosed
    {
        get
        {
            var at = new Dictionary<Point3f, int>(); var id = Vertices.Select(v => at.TryGetValue(v, out int i) ? i : at[v] = at.Count).ToArray();
            var n = new Dictionary<(int, int), int>();
            foreach (var f in Faces)
            {
                var r = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                for (int i = 0; i < r.Length; i++) { int a = id[r[i]], b = id[r[(i + 1) % r.Length]]; var k = (Math.Min(a, b), Math.Max(a, b)); n[k] = n.GetValueOrDefault(k) + 1; }
            }
            return n.Count > 0 && n.Values.All(c => c == 2);
        }
    }
    public Point3d ClosestPoint(Point3d testPoint) => GeometryMath.Closest(((IFacets)this).Tris(), testPoint);
    public Mesh DuplicateMesh() => (Mesh)Duplicate();
    internal override void Deep()
    {
        var (v, f, n) = (Vertices, Faces, Normals);
        Vertices = new(); Vertices.AddRange(v); Faces = new(); Faces.AddRange(f); Normals = new(this); Normals.AddRange(n);
    }
    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Vertices.Count; i++) { var p = xform * (Point3d)Vertices[i]; Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z); }
        if (xform.Det3 < 0) for (int i = 0; i < Faces.Count; i++) { var f = Faces[i]; Faces[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B); }
        // Existing normals are recomputed from the moved faces, not carried through the transform,
        // so normals that were set directly are replaced; RhinoCommon transforms the stored vertex
        // normals instead.
        if (Normals.Count > 0) Normals.ComputeNormals();
        return true;
    }
    internal override IEnumerable<Point3d> BoxPoints() => Vertices.Select(v => (Point3d)v);
    internal override IEnumerable<double> Data() => BoxPoints().SelectMany(GeometryMath.Coordinates).Concat(Faces.SelectMany(f => new double[] { f.A, f.B, f.C, f.D }));

    // One mesh for the whole Brep: each face gets its own vertices and its plane's normal; a convex quad stays a quad.
    public static Mesh[]? CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        // meshingParameters is ignored in this stub, unlike RhinoCommon, where it sets the density
        // and quality of the meshing and where one mesh is returned for each Brep face.
        if (brep == null || !brep.IsValid) return null;
        var m = new Mesh();
        foreach (var q in brep.Loops())
        {
            var nd = GeometryMath.Newell(q).Unit; var n = new Vector3f((float)nd.X, (float)nd.Y, (float)nd.Z); int b = m.Vertices.Count;
            foreach (var p in q) { m.Vertices.Add(p); m.Normals.Add(n); }
            bool convex = Enumerable.Range(0, q.Length).All(i => Vector3d.CrossProduct(q[i] - q[(i + q.Length - 1) % q.Length], q[(i + 1) % q.Length] - q[i]) * nd > 0);
            if (q.Length == 4 && convex) { m.Faces.AddFace(b, b + 1, b + 2, b + 3); continue; }
            var t = GeometryMath.Tris(q);
            for (int i = 0; i + 2 < t.Count; i += 3) m.Faces.AddFace(b + t[i], b + t[i + 1], b + t[i + 2]);
        }
        return new[] { m };
    }
    // The control net stands in for the limit surface.
    public static Mesh? CreateFromSubD(SubD subd, int displayDensity)
    {
        // displayDensity is ignored in this stub, whereas RhinoCommon uses it to choose how finely
        // the SubD is subdivided before meshing.
        if (subd == null) return null;
        var m = subd.Mesh.DuplicateMesh(); m.Normals.ComputeNormals(); return m;
    }
}

public class AreaMassProperties
{
    public double Area { get; }
    AreaMassProperties(double area) { Area = area; }
    static AreaMassProperties? Of(IFacets f) => f == null ? null : new(f.Tris().Sum(t => Vector3d.CrossProduct(t.b - t.a, t.c - t.a).Length / 2));
    public static AreaMassProperties? Compute(Brep brep) => Of(brep);
    public static AreaMassProperties? Compute(Mesh mesh) => Of(mesh);
}

public class VolumeMassProperties
{
    public double Volume { get; }
    VolumeMassProperties(double volume) { Volume = volume; }
    static VolumeMassProperties? Of(IFacets f) => f == null ? null : new(Math.Abs(GeometryMath.Signed(f.Tris())));
    public static VolumeMassProperties? Compute(Brep brep) => Of(brep);
    public static VolumeMassProperties? Compute(Mesh mesh) => Of(mesh);
}
