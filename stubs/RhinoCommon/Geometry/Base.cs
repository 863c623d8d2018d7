// Part of the plain stand-in of RhinoCommon: GeometryBase and the small geometry kinds of Rhino.Geometry (point, hatch, text, block instance, light).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry;

public enum MeshType { Render = 1 }
public enum LightStyle { None, CameraDirectional, CameraPoint, CameraSpot, WorldDirectional, WorldPoint, WorldSpot, Ambient, WorldLinear, WorldRectangular }

public abstract class GeometryBase
{
    public virtual GeometryBase Duplicate() { var g = (GeometryBase)MemberwiseClone(); g.Deep(); return g; }
    internal virtual void Deep() { }
    public abstract bool Transform(Transform xform);
    /// <summary>
    /// accurate is ignored here; RhinoCommon uses it to choose a tight box over a quick one.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => new(BoxPoints());
    public uint DataCRC(uint currentRemainder) => GeometryMath.Crc(currentRemainder, Data());
    internal abstract IEnumerable<Point3d> BoxPoints();
    internal abstract IEnumerable<double> Data();
}

internal static class GeometryMath
{
    internal const int CircleSegments = 48;
    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();
    internal static uint Crc(uint crc, IEnumerable<double> data)
    {
        crc = ~crc;
        foreach (var d in data) foreach (var b in BitConverter.GetBytes(d == 0 ? 0.0 : d)) crc = CrcTable[(crc ^ b) & 0xff] ^ (crc >> 8);
        return ~crc;
    }
    internal static IEnumerable<double> Coordinates(Point3d p) { yield return p.X; yield return p.Y; yield return p.Z; }
    internal static IEnumerable<double> Coordinates(IEnumerable<Point3d> ps) => ps.SelectMany(Coordinates);
    internal static IEnumerable<double> Coordinates(Plane p) => Coordinates(new[] { p.Origin, (Point3d)p.XAxis, (Point3d)p.YAxis });
    internal static Vector3d Newell(IList<Point3d> q)
    {
        var n = Vector3d.Zero;
        for (int i = 0; i < q.Count; i++) { Point3d a = q[i], b = q[(i + 1) % q.Count]; n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y)); }
        return n;
    }
    // Ear clipping of a (near) planar polygon; triangles keep the polygon's turning sense.
    internal static List<int> Tris(IList<Point3d> q)
    {
        int n = q.Count;
        if (n < 3) return new();
        if (n == 3) return new() { 0, 1, 2 };
        var pl = new Plane(q[0], Newell(q));
        var u = q.Select(p => (x: (p - q[0]) * pl.XAxis, y: (p - q[0]) * pl.YAxis)).ToArray();
        double Cr(int a, int b, int c) => (u[b].x - u[a].x) * (u[c].y - u[a].y) - (u[b].y - u[a].y) * (u[c].x - u[a].x);
        var r = new List<int>(); var idx = Enumerable.Range(0, n).ToList();
        while (idx.Count > 3)
        {
            int m = idx.Count, cut = -1;
            for (int i = 0; i < m && cut < 0; i++)
            {
                int a = idx[(i + m - 1) % m], b = idx[i], c = idx[(i + 1) % m];
                if (Cr(a, b, c) <= 0) continue;
                if (!idx.Any(j => j != a && j != b && j != c && Cr(a, b, j) >= 0 && Cr(b, c, j) >= 0 && Cr(c, a, j) >= 0)) cut = i;
            }
            if (cut < 0) break;
            r.AddRange(new[] { idx[(cut + m - 1) % m], idx[cut], idx[(cut + 1) % m] });
            idx.RemoveAt(cut);
        }
        for (int i = 1; i + 1 < idx.Count; i++) r.AddRange(new[] { idx[0], idx[i], idx[i + 1] });
        return r;
    }
    internal static Point3d TriClosest(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        Vector3d ab = b - a, ac = c - a, ap = p - a;
        double d1 = ab * ap, d2 = ac * ap;
        if (d1 <= 0 && d2 <= 0) return a;
        Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
        if (d3 >= 0 && d4 <= d3) return b;
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
        if (d6 >= 0 && d5 <= d6) return c;
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
        double den = 1 / (va + vb + vc);
        return a + ab * (vb * den) + ac * (vc * den);
    }
    internal static double Signed(IEnumerable<(Point3d a, Point3d b, Point3d c)> tris) =>
        tris.Sum(t => (Vector3d)t.a * Vector3d.CrossProduct((Vector3d)t.b, (Vector3d)t.c)) / 6;
    internal static Point3d Closest(IEnumerable<(Point3d a, Point3d b, Point3d c)> tris, Point3d p)
    {
        Point3d best = Point3d.Unset; double d = double.MaxValue;
        foreach (var t in tris) { var q = TriClosest(p, t.a, t.b, t.c); double e = q.DistanceTo(p); if (e < d) { d = e; best = q; } }
        return best;
    }
    // True when every point lies within tol of one plane (a line or a point counts as planar).
    internal static bool Planar(IList<Point3d> q, double tol, out Vector3d normal)
    {
        normal = Vector3d.ZAxis;
        if (q.Count < 3) return true;
        var a = q[0]; var b = q.OrderBy(p => -p.DistanceTo(a)).First(); var ab = (b - a).Unit;
        var c = q.OrderBy(p => -Vector3d.CrossProduct(p - a, ab).Length).First();
        var n = Vector3d.CrossProduct(ab, c - a);
        if (n.Length <= tol) return true;
        normal = n.Unit; var nn = normal;
        var g = Newell(q); if (g * nn < 0) normal = -nn;
        return q.All(p => Math.Abs((p - a) * nn) <= tol);
    }
}

public class Point : GeometryBase
{
    public Point(Point3d location) { Location = location; }
    public Point3d Location { get; set; }
    public override bool Transform(Transform xform) { Location = xform * Location; return true; }
    internal override IEnumerable<Point3d> BoxPoints() => new[] { Location };
    internal override IEnumerable<double> Data() => GeometryMath.Coordinates(Location);
}

public class Hatch : GeometryBase
{
    // Nothing here makes a hatch, so it holds no loops.
    public Curve[] Get3dCurves(bool outer) => Array.Empty<Curve>();
    public override bool Transform(Transform xform) => true;
    internal override IEnumerable<Point3d> BoxPoints() => Array.Empty<Point3d>();
    internal override IEnumerable<double> Data() => Array.Empty<double>();
}

public abstract class AnnotationBase : GeometryBase
{
    public Plane Plane { get; set; } = Plane.WorldXY;
    /// <summary>
    /// Always empty here, with no setter; in RhinoCommon it holds the annotation's text.
    /// </summary>
    public string PlainText { get; } = "";
    public double TextHeight { get; set; } = 1;
    // A plain frame stands in for the laid-out text: 0.6 of the height per character wide.
    internal Point3d[] Frame()
    {
        double w = 0.6 * TextHeight * Math.Max(1, PlainText.Length), h = TextHeight; var p = Plane;
        return new[] { p.PointAt(0, 0), p.PointAt(w, 0), p.PointAt(w, h), p.PointAt(0, h), p.PointAt(0, 0) };
    }
    public override bool Transform(Transform xform)
    {
        var p = Plane; double s = (xform * p.XAxis).Length;
        if (!p.Transform(xform)) return false;
        Plane = p; TextHeight *= s; return true;
    }
    internal override IEnumerable<Point3d> BoxPoints() => Frame();
    internal override IEnumerable<double> Data() => GeometryMath.Coordinates(Plane).Append(TextHeight).Concat(PlainText.Select(c => (double)c));
}

public class TextEntity : AnnotationBase
{
    /// <summary>
    /// One closed rectangle stands in here for the outline curves of the letters that RhinoCommon
    /// returns.
    /// </summary>
    public Curve[] Explode() => new Curve[] { new PolylineCurve(Frame()) };
}

public class InstanceReferenceGeometry : GeometryBase
{
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
    public Guid ParentIdefId { get; }
    public Transform Xform { get; private set; }
    public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
    /// <summary>
    /// With no points here, GetBoundingBox gives an invalid box; RhinoCommon's box covers the
    /// placed block geometry.
    /// </summary>
    internal override IEnumerable<Point3d> BoxPoints() => Array.Empty<Point3d>();
    internal override IEnumerable<double> Data() => ParentIdefId.ToByteArray().Select(b => (double)b).Concat(Xform.Values);
}

public class Light : GeometryBase
{
    /// <summary>
    /// Fixed to WorldPoint here with no setter; a RhinoCommon light can be given any style.
    /// </summary>
    public LightStyle LightStyle { get; } = LightStyle.WorldPoint;
    public bool IsEnabled { get; set; } = true;
    public double Intensity { get; set; } = 1;
    public Color Diffuse { get; set; } = Color.White;
    public Point3d Location { get; set; } = Point3d.Origin;
    public Vector3d Direction { get; set; } = -Vector3d.ZAxis;
    public override bool Transform(Transform xform) { Location = xform * Location; Direction = xform * Direction; return true; }
    internal override IEnumerable<Point3d> BoxPoints() => new[] { Location };
    internal override IEnumerable<double> Data() => GeometryMath.Coordinates(new[] { Location, (Point3d)Direction }).Concat(new double[] { (int)LightStyle, IsEnabled ? 1 : 0, Intensity, Diffuse.ToArgb() });
}
