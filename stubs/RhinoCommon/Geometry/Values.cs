// Part of the plain stand-in of RhinoCommon: the value types of Rhino.Geometry (points, vectors, transforms, boxes, planes).
using System;
using System.Collections.Generic;

namespace Rhino.Geometry;

public struct Point3d
{
    internal const double UnsetValue = -1.23432101234321e+308;
    public double X, Y, Z;
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
    public static Point3d Origin => new(0, 0, 0);
    public static Point3d Unset => new(UnsetValue, UnsetValue, UnsetValue);
    public bool IsValid => Ok(X) && Ok(Y) && Ok(Z);
    internal static bool Ok(double d) => d != UnsetValue && double.IsFinite(d);
    public double DistanceTo(Point3d p) => (this - p).Length;
    public static Point3d operator +(Point3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Point3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Point3d operator /(Point3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static implicit operator Point3d(Point3f p) => new(p);
    public static explicit operator Vector3d(Point3d p) => new(p.X, p.Y, p.Z);
    public static explicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);
    public override bool Equals(object? o) => o is Point3d p && this == p;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
}

public struct Vector3d
{
    public double X, Y, Z;
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d Unset => new(Point3d.UnsetValue, Point3d.UnsetValue, Point3d.UnsetValue);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsValid => Point3d.Ok(X) && Point3d.Ok(Y) && Point3d.Ok(Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    public bool Unitize() { double l = Length; if (!(l > 0) || !IsValid) return false; X /= l; Y /= l; Z /= l; return true; }
    internal Vector3d Unit { get { var v = this; v.Unitize(); return v; } }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>
    /// A zero-length vector gives 0 here, whereas RhinoCommon returns RhinoMath.UnsetValue.
    /// </summary>
    public static double VectorAngle(Vector3d a, Vector3d b) { double l = a.Length * b.Length; return l > 0 ? Math.Acos(Math.Clamp(a * b / l, -1, 1)) : 0; }
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
}

public struct Point3f
{
    public float X, Y, Z;
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Vector3f
{
    public float X, Y, Z;
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Interval
{
    public double T0 { get; set; }
    public double T1 { get; set; }
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double Min => Math.Min(T0, T1);
    public double Max => Math.Max(T0, T1);
    public double Mid => (T0 + T1) / 2;
    public double Length => T1 - T0;
    public double ParameterAt(double s) => T0 + s * (T1 - T0);
}

public struct Transform
{
    double[] m;
    double[] M => m ??= new double[16];
    public Transform(double diagonal) { m = new double[16]; m[0] = m[5] = m[10] = diagonal; m[15] = 1; }
    public double this[int row, int col] { get => m == null ? 0 : m[row * 4 + col]; set { var a = (double[])M.Clone(); a[row * 4 + col] = value; m = a; } }
    public static Transform Identity => new(1);
    public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);
    public static Transform Translation(double x, double y, double z) { var t = Identity; t.m[3] = x; t.m[7] = y; t.m[11] = z; return t; }
    public bool IsValid { get { if (m == null) return false; foreach (var d in m) if (!double.IsFinite(d)) return false; return m[12] != 0 || m[13] != 0 || m[14] != 0 || m[15] != 0; } }
    public bool IsIdentity => Equals(Identity);
    internal double Det3 => M[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
    public static Transform operator *(Transform a, Transform b)
    {
        var r = new Transform(0); var x = a.M; var y = b.M;
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j]; r.m[i * 4 + j] = s; }
        return r;
    }
    public static Point3d operator *(Transform t, Point3d p)
    {
        var m = t.M;
        double w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
        if (w == 0) w = 1;
        return new((m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3]) / w, (m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7]) / w, (m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]) / w);
    }
    public static Vector3d operator *(Transform t, Vector3d v)
    {
        var m = t.M;
        return new(m[0] * v.X + m[1] * v.Y + m[2] * v.Z, m[4] * v.X + m[5] * v.Y + m[6] * v.Z, m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
    }
    public bool Equals(Transform o) { for (int i = 0; i < 16; i++) if (M[i] != o.M[i]) return false; return true; }
    internal double[] Values => (double[])M.Clone();
}

public struct BoundingBox
{
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(IEnumerable<Point3d> points) { this = Unset; foreach (var p in points) Union(p); }
    public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Point3d Center => (Min + Max) * 0.5;
    public Vector3d Diagonal => Max - Min;
    public Point3d[] GetCorners()
    {
        Point3d a = Min, b = Max;
        return new Point3d[] { new(a.X, a.Y, a.Z), new(b.X, a.Y, a.Z), new(b.X, b.Y, a.Z), new(a.X, b.Y, a.Z),
            new(a.X, a.Y, b.Z), new(b.X, a.Y, b.Z), new(b.X, b.Y, b.Z), new(a.X, b.Y, b.Z) };
    }
    public void Union(Point3d p)
    {
        if (!p.IsValid) return;
        if (!IsValid) { Min = Max = p; return; }
        Min = new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }
    public void Union(BoundingBox other) { if (other.IsValid) { Union(other.Min); Union(other.Max); } }
}

public struct Plane
{
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        var x = xDirection.Unit; var y = (yDirection - x * (x * yDirection)).Unit;
        Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y).Unit;
    }
    public Plane(Point3d origin, Vector3d normal)
    {
        var z = normal.Unit;
        var x = Math.Abs(z.Z) < 0.9 ? Vector3d.CrossProduct(Vector3d.ZAxis, z) : Vector3d.CrossProduct(z, Vector3d.XAxis);
        this = new Plane(origin, x, Vector3d.CrossProduct(z, x.Unit));
    }
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public static Plane Unset => new() { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
    public bool IsValid
    {
        get
        {
            bool U(Vector3d v) => v.IsValid && Math.Abs(v.Length - 1) < 1e-9;
            return Origin.IsValid && U(XAxis) && U(YAxis) && U(ZAxis) && Math.Abs(XAxis * YAxis) < 1e-9
                && (Vector3d.CrossProduct(XAxis, YAxis) - ZAxis).Length < 1e-9;
        }
    }
    public void Flip() { var x = XAxis; XAxis = YAxis; YAxis = x; ZAxis = -ZAxis; }
    public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    public bool Transform(Transform t)
    {
        var o = t * Origin; var x = t * XAxis; var y = t * YAxis;
        if (!(x.Length > 0) || Vector3d.CrossProduct(x, y).Length == 0) return false;
        this = new Plane(o, x, y); return true;
    }
}

public struct Line
{
    public Point3d From { get; set; }
    public Point3d To { get; set; }
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    public Vector3d Direction => To - From;
    public bool IsValid => From.IsValid && To.IsValid && From != To;
    public Point3d PointAt(double t) => From + (To - From) * t;
    public double ClosestParameter(Point3d p) { var d = Direction; double l = d * d; return l > 0 ? (p - From) * d / l : 0; }
    public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
    {
        double t = ClosestParameter(p);
        return PointAt(limitToFiniteSegment ? Math.Clamp(t, 0, 1) : t);
    }
}
