// Part of the plain stand-in of RhinoCommon: circles, arcs, ellipses, polylines and the primitive solids of Rhino.Geometry.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry;

public struct Circle
{
    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    public Point3d Center => Plane.Origin;
    public bool IsValid => Plane.IsValid && Radius > 0 && double.IsFinite(Radius);
    public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
}

public struct Arc
{
    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public Interval AngleDomain { get; set; }
    public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
    public Arc(Point3d start, Point3d point, Point3d end)
    {
        this = default;
        Vector3d u = point - start, v = end - start, w = Vector3d.CrossProduct(u, v);
        double ww = w * w;
        if (!(ww > 1e-24 * Math.Pow(u.Length + v.Length, 4)) || !start.IsValid || !point.IsValid || !end.IsValid) { Plane = Plane.Unset; return; }
        var c = start + (Vector3d.CrossProduct(v, w) * (u * u) + Vector3d.CrossProduct(w, u) * (v * v)) / (2 * ww);
        var x = (start - c).Unit; var z = w.Unit;
        Plane = new Plane(c, x, Vector3d.CrossProduct(z, x));
        Radius = start.DistanceTo(c);
        double a = Math.Atan2((end - c) * Plane.YAxis, (end - c) * Plane.XAxis);
        AngleDomain = new Interval(0, a <= 0 ? a + 2 * Math.PI : a);
    }
    public bool IsValid => Plane.IsValid && Radius > 0 && AngleDomain.Length > 0 && AngleDomain.Length <= 2 * Math.PI + 1e-12;
    public bool IsCircle => Math.Abs(AngleDomain.Length - 2 * Math.PI) < 1e-12;
    public double Angle => AngleDomain.Length;
    public Point3d Center => Plane.Origin;
    public double Length => Radius * Math.Abs(Angle);
    public Point3d PointAt(double t) => new Circle(Plane, Radius).PointAt(t);
}

public struct Ellipse
{
    public Plane Plane { get; set; }
    public double Radius1 { get; set; }
    public double Radius2 { get; set; }
    public Ellipse(Plane plane, double radius1, double radius2) { Plane = plane; Radius1 = radius1; Radius2 = radius2; }
    public NurbsCurve? ToNurbsCurve()
    {
        if (!Plane.IsValid || !(Radius1 > 0 && Radius2 > 0)) return null;
        var n = NurbsCurve.FromArc(Plane.WorldXY, 1, new Interval(0, 2 * Math.PI));
        var t = new Transform(1);
        Vector3d x = Plane.XAxis * Radius1, y = Plane.YAxis * Radius2, z = Plane.ZAxis; var o = Plane.Origin;
        double[] c = { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z };
        for (int i = 0; i < 12; i++) t[i / 4, i % 4] = c[i];
        n.Transform(t);
        return n;
    }
}

public class Polyline : List<Point3d>
{
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
}

public struct Sphere
{
    public Point3d Center { get; set; }
    public double Radius { get; set; }
    public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
    public bool IsValid => Center.IsValid && Radius > 0 && double.IsFinite(Radius);
    public Brep? ToBrep()
    {
        // The sphere becomes a grid of flat facets with GeometryMath.CircleSegments steps around
        // the axis, whereas RhinoCommon's Sphere.ToBrep returns an exact curved surface.
        if (!IsValid) return null;
        var c = Center; double r = Radius;
        return Brep.Grid(GeometryMath.CircleSegments, GeometryMath.CircleSegments / 2, (i, j) =>
        {
            double u = 2 * Math.PI * i / GeometryMath.CircleSegments, v = 2 * Math.PI * j / GeometryMath.CircleSegments - Math.PI / 2;
            if (j == 0 || j == GeometryMath.CircleSegments / 2) return c + new Vector3d(0, 0, j == 0 ? -r : r);
            return c + new Vector3d(Math.Cos(u) * Math.Cos(v), Math.Sin(u) * Math.Cos(v), Math.Sin(v)) * r;
        });
    }
}

public struct Cylinder
{
    public Circle BaseCircle { get; set; }
    public double TotalHeight { get; set; }
    public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; TotalHeight = height; }
    public bool IsValid => BaseCircle.IsValid && TotalHeight != 0 && double.IsFinite(TotalHeight);
    public Brep? ToBrep(bool capBottom, bool capTop)
    {
        // As with Sphere, the side is a ring of flat facets in this stub, not the exact
        // cylindrical surface RhinoCommon gives.
        if (!IsValid) return null;
        var c = BaseCircle; var h = c.Plane.ZAxis * TotalHeight;
        return Brep.Grid(GeometryMath.CircleSegments, 1, (i, j) => c.PointAt(2 * Math.PI * i / GeometryMath.CircleSegments) + h * j, capBottom, capTop);
    }
}

public struct Cone
{
    public Plane Plane { get; set; }
    public double Height { get; set; }
    public double Radius { get; set; }
    public Cone(Plane plane, double height, double radius) { Plane = plane; Height = height; Radius = radius; }
    public bool IsValid => Plane.IsValid && Height != 0 && Radius > 0 && double.IsFinite(Height * Radius);
    public Point3d ApexPoint => Plane.Origin;
    public Point3d BasePoint => Plane.Origin + Plane.ZAxis * Height;
    public Brep? ToBrep(bool capBottom)
    {
        // The side is a fan of flat facets in this stub, not the exact conical surface RhinoCommon
        // gives.
        if (!IsValid) return null;
        var pl = Plane; pl.Origin = BasePoint; var c = new Circle(pl, Radius); var apex = ApexPoint;
        return Brep.Grid(GeometryMath.CircleSegments, 1, (i, j) => j == 0 ? apex : c.PointAt(2 * Math.PI * i / GeometryMath.CircleSegments), false, capBottom);
    }
}
