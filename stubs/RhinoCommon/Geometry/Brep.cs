// Part of the plain stand-in of RhinoCommon: Brep, Surface, Extrusion and SubD of Rhino.Geometry as plain faceted shapes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

internal interface IFacets { IEnumerable<(Point3d a, Point3d b, Point3d c)> Tris(); }

public class BrepVertex : Point
{
    internal BrepVertex(Point3d location) : base(location) { }
}

/// <summary>
/// Edges here are always straight segments between two vertices, whereas in RhinoCommon BrepEdge
/// derives from CurveProxy and can follow any curve.
/// </summary>
public class BrepEdge : LineCurve
{
    internal BrepEdge(Point3d a, Point3d b, int uses) : base(a, b) { Uses = uses; }
    internal int Uses { get; }
}

/// <summary>
/// Carries no surface or data here, unlike RhinoCommon, where BrepFace derives from SurfaceProxy.
/// </summary>
public class BrepFace
{
    internal BrepFace() { }
}

// A Brep here is a list of planar polygon faces over shared welded vertices; edges are the faces' sides.
public class Brep : GeometryBase, IFacets
{
    List<Point3d> Points = new(); List<int[]> Polygons = new();
    (int a, int b)[]? e; int[]? use; Dictionary<(int, int), int>? em;
    Brep() { }

    internal static Brep? Make(IEnumerable<IList<Point3d>> facets)
    {
        var all = facets.Where(f => f != null).ToList(); var b = new Brep();
        var box = new BoundingBox(all.SelectMany(f => f));
        if (!box.IsValid) return null;
        double q = 1e-9 * Math.Max(1, box.Diagonal.Length); var keys = new Dictionary<(long, long, long), int>();
        foreach (var f in all)
        {
            var loop = new List<int>();
            foreach (var p in f)
            {
                var key = ((long)Math.Round(p.X / q), (long)Math.Round(p.Y / q), (long)Math.Round(p.Z / q));
                if (!keys.TryGetValue(key, out int i)) { i = b.Points.Count; keys[key] = i; b.Points.Add(p); }
                if (loop.Count == 0 || loop[^1] != i) loop.Add(i);
            }
            while (loop.Count > 1 && loop[0] == loop[^1]) loop.RemoveAt(loop.Count - 1);
            if (loop.Count >= 3) b.Polygons.Add(loop.ToArray());
        }
        if (b.Polygons.Count == 0) return null;
        if (b.IsSolid && GeometryMath.Signed(b.Tris()) < 0) b.Flip();
        return b;
    }

    internal static Brep? Grid(int nu, int nv, Func<int, int, Point3d> f, bool capBottom = false, bool capTop = false)
    {
        var fs = new List<IList<Point3d>>();
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++) fs.Add(new[] { f(i, j), f((i + 1) % nu, j), f((i + 1) % nu, j + 1), f(i, j + 1) });
        if (capBottom) fs.Add(Enumerable.Range(0, nu).Reverse().Select(i => f(i, 0)).ToArray());
        if (capTop) fs.Add(Enumerable.Range(0, nu).Select(i => f(i, nv)).ToArray());
        return Make(fs);
    }

    void Flip() => Polygons = Polygons.Select(f => Enumerable.Reverse(f).ToArray()).ToList();
    void Topo()
    {
        if (e != null) return;
        var map = new Dictionary<(int, int), int>(); var el = new List<(int, int)>(); var u = new List<int>();
        foreach (var f in Polygons)
            for (int i = 0; i < f.Length; i++)
            {
                int a = f[i], c = f[(i + 1) % f.Length]; var k = (Math.Min(a, c), Math.Max(a, c));
                if (!map.TryGetValue(k, out int j)) { j = el.Count; map[k] = j; el.Add(k); u.Add(0); }
                u[j]++;
            }
        em = map; use = u.ToArray(); e = el.ToArray();
    }
    internal IEnumerable<Point3d[]> Loops() => Polygons.Select(f => f.Select(i => Points[i]).ToArray());
    IEnumerable<(Point3d a, Point3d b, Point3d c)> IFacets.Tris() => Tris();
    internal IEnumerable<(Point3d a, Point3d b, Point3d c)> Tris()
    {
        foreach (var q in Loops()) { var t = GeometryMath.Tris(q); for (int i = 0; i + 2 < t.Count; i += 3) yield return (q[t[i]], q[t[i + 1]], q[t[i + 2]]); }
    }

    public IReadOnlyList<BrepVertex> Vertices => Points.Select(p => new BrepVertex(p)).ToList();
    public IReadOnlyList<BrepEdge> Edges { get { Topo(); return e!.Select((x, i) => new BrepEdge(Points[x.a], Points[x.b], use![i])).ToList(); } }
    public IReadOnlyList<BrepFace> Faces => Polygons.Select(f => new BrepFace()).ToList();
    public bool IsSolid { get { Topo(); return Polygons.Count > 0 && use!.All(c => c == 2); } }
    /// <summary>
    /// Here this only checks that at least one face exists, while RhinoCommon's IsValid tests the
    /// whole topology and geometry.
    /// </summary>
    public bool IsValid => Polygons.Count > 0;
    public Point3d ClosestPoint(Point3d testPoint) => GeometryMath.Closest(Tris(), testPoint);
    public Curve[] DuplicateEdgeCurves(bool nakedOnly) => Edges.Where(x => !nakedOnly || x.Uses == 1).Select(x => (Curve)new LineCurve(x.Line)).ToArray();

    // Closes each planar loop of naked edges with one face (none for a loop through every vertex).
    public Brep? CapPlanarHoles(double tolerance)
    {
        Topo(); var nx = new Dictionary<int, int>();
        foreach (var f in Polygons)
            for (int i = 0; i < f.Length; i++)
            {
                int a = f[i], c = f[(i + 1) % f.Length];
                if (use![em![(Math.Min(a, c), Math.Max(a, c))]] == 1) nx[c] = a;
            }
        var caps = new List<IList<Point3d>>(); var seen = new HashSet<int>();
        foreach (int s in nx.Keys)
        {
            if (seen.Contains(s)) continue;
            var l = new List<int>(); int v = s;
            while (seen.Add(v) && nx.TryGetValue(v, out int w)) { l.Add(v); v = w; }
            var pts = l.Select(i => Points[i]).ToList();
            if (v == s && l.Count >= 3 && l.Count < Points.Count && GeometryMath.Planar(pts, Math.Max(tolerance, 1e-9), out _)) caps.Add(pts);
        }
        return caps.Count == 0 ? null : Make(Loops().Cast<IList<Point3d>>().Concat(caps));
    }

    public static Brep? CreateFromBox(BoundingBox box)
    {
        var d = box.Diagonal;
        if (!box.IsValid || !(d.X > 0 && d.Y > 0 && d.Z > 0)) return null;
        var c = box.GetCorners();
        int[][] f = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
        return Make(f.Select(x => (IList<Point3d>)x.Select(i => c[i]).ToArray()));
    }
    /// <summary>
    /// The tolerance is ignored here, and four corners give one polygon face with straight sides,
    /// where RhinoCommon builds a bilinear surface through them.
    /// </summary>
    public static Brep? CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance) => Corners(corner1, corner2, corner3);
    public static Brep? CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance) => Corners(corner1, corner2, corner3, corner4);
    static Brep? Corners(params Point3d[] q)
    {
        double per = q.Select((p, i) => p.DistanceTo(q[(i + 1) % q.Length])).Sum();
        return q.All(p => p.IsValid) && GeometryMath.Newell(q).Length > 1e-12 * per * per ? Make(new[] { q }) : null;
    }

    public override bool Transform(Transform xform)
    {
        Points = Points.Select(p => xform * p).ToList();
        if (xform.Det3 < 0) Flip();
        return true;
    }
    internal override void Deep() { Points = new(Points); Polygons = new(Polygons); }
    internal override IEnumerable<Point3d> BoxPoints() => Points;
    internal override IEnumerable<double> Data() => GeometryMath.Coordinates(Points).Concat(Polygons.SelectMany(f => f.Select(i => (double)i).Append(-1)));
}

public class Surface : GeometryBase
{
    internal Brep Brep;
    internal Surface(Brep b) { Brep = b; }
    // The profile's polyline swept along the direction: one planar quad per segment.
    public static Surface? CreateExtrusion(Curve profile, Vector3d direction)
    {
        if (profile == null || !direction.IsValid || direction.IsZero) return null;
        profile.ToPolyline(0, Math.PI / 24, 0, 0).TryGetPolyline(out var p);
        var b = Brep.Make(Enumerable.Range(0, p.Count - 1).Select(i => (IList<Point3d>)new[] { p[i], p[i + 1], p[i + 1] + direction, p[i] + direction }));
        return b == null ? null : new Surface(b);
    }
    public Brep ToBrep() => (Brep)Brep.Duplicate();
    internal override void Deep() => Brep = (Brep)Brep.Duplicate();
    public override bool Transform(Transform xform) => Brep.Transform(xform);
    internal override IEnumerable<Point3d> BoxPoints() => Brep.BoxPoints();
    internal override IEnumerable<double> Data() => Brep.Data();
}

public class Extrusion : Surface
{
    internal Extrusion(Brep b) : base(b) { }
    public Curve[] GetWireframe() => Brep.DuplicateEdgeCurves(false);
}

// A SubD is held as its control net.
public class SubD : GeometryBase
{
    internal Mesh Mesh;
    internal SubD(Mesh m) { Mesh = m; }
    public MeshVertexList Vertices => Mesh.Vertices;
    public MeshFaceList Faces => Mesh.Faces;
    public bool IsSolid => Mesh.IsClosed;
    internal override void Deep() => Mesh = Mesh.DuplicateMesh();
    public override bool Transform(Transform xform) => Mesh.Transform(xform);
    internal override IEnumerable<Point3d> BoxPoints() => Mesh.BoxPoints();
    internal override IEnumerable<double> Data() => Mesh.Data();
}
