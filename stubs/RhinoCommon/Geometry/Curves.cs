// Part of the plain stand-in of RhinoCommon: the curves of Rhino.Geometry (line, polyline, arc, NURBS by de Boor).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public abstract class Curve : GeometryBase
{
    public abstract Interval Domain { get; }
    public abstract Point3d PointAt(double t);
    public abstract int Degree { get; }
    public abstract NurbsCurve? ToNurbsCurve();
    // Span ends in parameter; Vertices: the vertices when the curve is exactly piecewise linear between its breaks.
    internal abstract double[] Breaks();
    internal virtual Point3d[]? Vertices => null;
    internal virtual int SamplesPerSpan => Vertices != null ? 1 : 48;
    public int SpanCount => Breaks().Length - 1;
    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);
    public virtual bool IsClosed => Vertices is not { Length: < 4 } && PointAtStart.DistanceTo(PointAtEnd) < 1e-9;
    public static Curve? CreateControlPointCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.ControlPoint(points.ToList(), degree);
    public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) => NurbsCurve.Interpolate(points.ToList(), degree);

    internal double[] SampleParameters(int per)
    {
        var b = Breaks(); var l = new List<double> { b[0] };
        for (int i = 0; i + 1 < b.Length; i++) for (int k = 1; k <= per; k++) l.Add(k == per ? b[i + 1] : b[i] + (b[i + 1] - b[i]) * k / per);
        return l.ToArray();
    }
    internal Point3d[] SamplePoints(int per) => SampleParameters(per).Select(PointAt).ToArray();
    static double Len(Point3d[] p) { double s = 0; for (int i = 1; i < p.Length; i++) s += p[i - 1].DistanceTo(p[i]); return s; }
    static double Tern(double lo, double hi, Func<double, double> f)
    {
        for (int k = 0; k < 100 && hi > lo; k++) { double a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3; if (f(a) < f(b)) hi = b; else lo = a; }
        return (lo + hi) / 2;
    }
    /// <summary>
    /// The length is estimated here from chords of sampled points with one Richardson step, while
    /// RhinoCommon computes it to a small fractional tolerance.
    /// </summary>
    public virtual double GetLength()
    {
        double a = Len(SamplePoints(SamplesPerSpan));
        return Vertices != null ? a : (4 * Len(SamplePoints(2 * SamplesPerSpan)) - a) / 3;
    }
    // Parameters at the given fractions of the length, from a table of chord lengths.
    internal double[] AtLengths(IEnumerable<double> fractions)
    {
        var t = SampleParameters(SamplesPerSpan); var p = t.Select(PointAt).ToArray(); var c = new double[p.Length];
        for (int i = 1; i < p.Length; i++) c[i] = c[i - 1] + p[i - 1].DistanceTo(p[i]);
        return fractions.Select(f =>
        {
            double s = f * c[^1]; int i = 1;
            while (i < c.Length - 1 && c[i] < s) i++;
            if (c.Length < 2) return t[0];
            double w = c[i] > c[i - 1] ? Math.Clamp((s - c[i - 1]) / (c[i] - c[i - 1]), 0, 1) : 0;
            return t[i - 1] + (t[i] - t[i - 1]) * w;
        }).ToArray();
    }
    public Point3d PointAtNormalizedLength(double length) => PointAt(AtLengths(new[] { length })[0]);
    public double[]? DivideByCount(int segmentCount, bool includeEnds)
    {
        if (segmentCount < 1) return null;
        int a = includeEnds ? 0 : 1, b = includeEnds && !IsClosed ? segmentCount : segmentCount - 1;
        return AtLengths(Enumerable.Range(a, Math.Max(0, b - a + 1)).Select(k => (double)k / segmentCount));
    }
    /// <summary>
    /// This always returns true here, even when the curve yields a single sample, whereas
    /// RhinoCommon returns false when no closest point is found.
    /// </summary>
    public bool ClosestPoint(Point3d testPoint, out double t)
    {
        var ts = SampleParameters(SamplesPerSpan); int n = ts.Length; t = ts[0];
        double D(double x) => PointAt(x).DistanceTo(testPoint);
        if (n < 2) return true;
        var spans = new List<int>();
        if (Vertices != null) spans.AddRange(Enumerable.Range(0, n - 1));
        else
        {
            int bi = 0; double bd = double.MaxValue;
            for (int i = 0; i < n; i++) { double d = D(ts[i]); if (d < bd) { bd = d; bi = i; } }
            spans.Add(Math.Max(bi - 1, 0)); spans.Add(Math.Min(bi, n - 2));
            if (IsClosed && (bi == 0 || bi == n - 1)) { spans.Add(0); spans.Add(n - 2); }
        }
        double best = double.MaxValue;
        foreach (int i in spans)
        {
            double x = Vertices != null ? ts[i] + (ts[i + 1] - ts[i]) * Math.Clamp(new Line(PointAt(ts[i]), PointAt(ts[i + 1])).ClosestParameter(testPoint), 0, 1)
                : Polish(Tern(ts[i], ts[i + 1], D), ts[i], ts[i + 1], testPoint), d = D(x);
            if (d < best) { best = d; t = x; }
        }
        return true;
    }
    // Newton steps on (C(t) - P).C'(t) = 0 with central differences, kept only while they bring C(t) nearer.
    double Polish(double x, double lo, double hi, Point3d p)
    {
        double h = 1e-5 * (hi - lo);
        for (int k = 0; k < 8 && h > 0; k++)
        {
            Point3d c = PointAt(x), a = PointAt(x - h), b = PointAt(x + h);
            Vector3d d1 = (b - a) / (2 * h), d2 = (b - c + (a - c)) / (h * h);
            double g = (c - p) * d1, gp = d1 * d1 + (c - p) * d2;
            if (!(gp > 0)) break;
            double y = Math.Clamp(x - g / gp, lo, hi);
            if (PointAt(y).DistanceTo(p) > c.DistanceTo(p)) break;
            x = y;
        }
        return x;
    }
    public bool IsLinear(double tolerance = 1e-9)
    {
        var p = SamplePoints(SamplesPerSpan); var l = new Line(p[0], p[^1]);
        return l.IsValid && p.All(q => l.ClosestPoint(q, true).DistanceTo(q) <= tolerance);
    }
    public bool IsPlanar(double tolerance = 1e-9) => GeometryMath.Planar(SamplePoints(SamplesPerSpan), tolerance, out _);
    public bool TryGetPolyline(out Polyline polyline) { polyline = Vertices is { } v ? new Polyline(v) : null!; return Vertices != null; }
    bool OnCircle(Arc a, double tolerance)
    {
        double tol = Math.Max(tolerance, a.Radius * 1e-9);
        return a.IsValid && SamplePoints(SamplesPerSpan).All(p => Math.Abs((p - a.Center) * a.Plane.ZAxis) <= tol && Math.Abs(p.DistanceTo(a.Center) - a.Radius) <= tol);
    }
    public virtual bool TryGetCircle(out Circle circle, double tolerance = 1e-9)
    {
        circle = default; var d = Domain;
        if (Vertices != null || !IsClosed) return false;
        var a = new Arc(PointAt(d.T0), PointAt(d.ParameterAt(1 / 3.0)), PointAt(d.ParameterAt(2 / 3.0)));
        if (!OnCircle(a, tolerance)) return false;
        circle = new Circle(a.Plane, a.Radius); return true;
    }
    public virtual bool TryGetArc(out Arc arc, double tolerance = 1e-9)
    {
        arc = default;
        if (Vertices != null) return false;
        if (TryGetCircle(out var c, tolerance)) { arc = new Arc(c, new Interval(0, 2 * Math.PI)); return true; }
        var a = new Arc(PointAtStart, PointAt(Domain.Mid), PointAtEnd);
        if (!OnCircle(a, tolerance)) return false;
        arc = a; return true;
    }
    /// <summary>
    /// minimumLength is ignored here, and each quarter of a span is halved at most 12 times;
    /// RhinoCommon also honours the minimum segment length.
    /// </summary>
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        if (Vertices is { } v) return new PolylineCurve(v);
        var r = new List<Point3d> { PointAtStart };
        void R(double a, double b, Point3d pa, Point3d pb, int d)
        {
            double m = (a + b) / 2; var pm = PointAt(m);
            bool split = d < 12 && ((tolerance > 0 && new Line(pa, pb).ClosestPoint(pm, true).DistanceTo(pm) > tolerance)
                || (angleTolerance > 0 && 2 * Vector3d.VectorAngle(pm - pa, pb - pm) > angleTolerance)
                || (maximumLength > 0 && pa.DistanceTo(pb) > maximumLength));
            if (split) { R(a, m, pa, pm, d + 1); R(m, b, pm, pb, d + 1); } else r.Add(pb);
        }
        var t = SampleParameters(4);
        for (int i = 0; i + 1 < t.Length; i++) R(t[i], t[i + 1], PointAt(t[i]), PointAt(t[i + 1]), 0);
        return new PolylineCurve(r);
    }
    internal override IEnumerable<Point3d> BoxPoints()
    {
        var t = SampleParameters(SamplesPerSpan); var p = t.Select(PointAt).ToList();
        if (Vertices != null || t.Length < 2) return p;
        var r = new List<Point3d>(p);
        for (int ax = 0; ax < 3; ax++) foreach (int sg in new[] { 1, -1 })
        {
            double F(double x) { var q = PointAt(x); return -sg * (ax == 0 ? q.X : ax == 1 ? q.Y : q.Z); }
            int i = Enumerable.Range(0, t.Length).OrderBy(j => F(t[j])).First();
            r.Add(PointAt(Tern(t[Math.Max(i - 1, 0)], t[Math.Min(i + 1, t.Length - 1)], F)));
        }
        return r;
    }
    internal override IEnumerable<double> Data() => GeometryMath.Coordinates(SamplePoints(SamplesPerSpan)).Append(Domain.T0).Append(Domain.T1).Append(Degree);
}

public class LineCurve : Curve
{
    Point3d a, b;
    public LineCurve(Line line) { a = line.From; b = line.To; }
    public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
    public Line Line => new(a, b);
    /// <summary>
    /// The domain is fixed at 0 to 1 here, whereas RhinoCommon gives a new LineCurve the domain
    /// from 0 to the line's length.
    /// </summary>
    public override Interval Domain => new(0, 1);
    public override Point3d PointAt(double t) => a + (b - a) * t;
    public override int Degree => 1;
    internal override Point3d[] Vertices => new[] { a, b };
    internal override double[] Breaks() => new[] { 0.0, 1 };
    public override NurbsCurve ToNurbsCurve() => NurbsCurve.Make(1, new[] { 0.0, 1 }, Vertices, null);
    public override bool Transform(Transform xform) { a = xform * a; b = xform * b; return true; }
}

public class PolylineCurve : Curve
{
    Point3d[] p;
    public PolylineCurve(IEnumerable<Point3d> points) { p = points.ToArray(); }
    public override Interval Domain => new(0, Math.Max(0, p.Length - 1));
    public override Point3d PointAt(double t)
    {
        if (p.Length < 2) return p.Length == 1 ? p[0] : Point3d.Unset;
        t = Math.Clamp(t, 0, p.Length - 1); int i = Math.Min((int)t, p.Length - 2);
        return p[i] + (p[i + 1] - p[i]) * (t - i);
    }
    public override int Degree => 1;
    internal override Point3d[] Vertices => p;
    internal override double[] Breaks() => Enumerable.Range(0, Math.Max(1, p.Length)).Select(i => (double)i).ToArray();
    public override NurbsCurve? ToNurbsCurve() => p.Length < 2 ? null : NurbsCurve.Make(1, Breaks(), p, null);
    public override bool Transform(Transform xform) { p = p.Select(q => xform * q).ToArray(); return true; }
}

public class ArcCurve : Curve
{
    Arc a;
    public ArcCurve(Circle circle) : this(new Arc(circle, new Interval(0, 2 * Math.PI))) { }
    public ArcCurve(Arc arc) { a = arc; }
    public override Interval Domain => a.AngleDomain;
    public override Point3d PointAt(double t) => a.PointAt(t);
    public override int Degree => 2;
    public override bool IsClosed => a.IsCircle;
    internal override int SamplesPerSpan => 64;
    internal override double[] Breaks() => new[] { a.AngleDomain.T0, a.AngleDomain.T1 };
    public override double GetLength() => a.Length;
    public override bool TryGetCircle(out Circle circle, double tolerance = 1e-9) { circle = new Circle(a.Plane, a.Radius); return a.IsCircle; }
    public override bool TryGetArc(out Arc arc, double tolerance = 1e-9) { arc = a; return true; }
    public override NurbsCurve ToNurbsCurve() => NurbsCurve.FromArc(a.Plane, a.Radius, a.AngleDomain);
    public override bool Transform(Transform xform)
    {
        var pl = a.Plane; double s = (xform * pl.XAxis).Length;
        if (!pl.Transform(xform)) return false;
        a.Plane = pl; a.Radius *= s; return true;
    }
}

public class NurbsCurveKnotList
{
    readonly double[] k;
    internal NurbsCurveKnotList(double[] knots) { k = knots; }
    public int Count => k.Length;
    public double this[int index] => k[index];
}

public class NurbsCurve : Curve
{
    // Knots without the two end ones (count = points + degree - 1); control points kept as (x*w, y*w, z*w, w).
    readonly int p; readonly double[] k; double[] cv;
    NurbsCurve(int degree, double[] knots, double[] cv4) { p = degree; k = knots; cv = cv4; }
    internal static NurbsCurve Make(int degree, double[] knots, IList<Point3d> pts, double[]? w)
    {
        var c = new double[pts.Count * 4];
        for (int i = 0; i < pts.Count; i++) { double wi = w?[i] ?? 1; c[4 * i] = pts[i].X * wi; c[4 * i + 1] = pts[i].Y * wi; c[4 * i + 2] = pts[i].Z * wi; c[4 * i + 3] = wi; }
        return new(degree, knots, c);
    }
    int N => cv.Length / 4;
    public NurbsCurveKnotList Knots => new(k);
    public override int Degree => p;
    public bool IsRational => Enumerable.Range(0, N).Any(i => cv[4 * i + 3] != 1);
    internal Point3d ControlPoint(int i) => new Point3d(cv[4 * i], cv[4 * i + 1], cv[4 * i + 2]) / cv[4 * i + 3];
    public override Interval Domain => new(k[p - 1], k[N - 1]);
    public override bool IsClosed => N > 2 && base.IsClosed;
    internal override Point3d[]? Vertices => p == 1 && !IsRational ? Enumerable.Range(0, N).Select(ControlPoint).ToArray() : null;
    internal override double[] Breaks() => k.Skip(p - 1).Take(N - p + 1).Distinct().ToArray();
    public override Point3d PointAt(double t)
    {
        var dom = Domain; t = Math.Clamp(t, dom.Min, dom.Max);
        double U(int i) => k[Math.Clamp(i - 1, 0, k.Length - 1)];
        int s = p; while (s < N - 1 && t >= U(s + 1)) s++;
        var w = new double[(p + 1) * 4]; Array.Copy(cv, (s - p) * 4, w, 0, w.Length);
        for (int r = 1; r <= p; r++)
            for (int j = p; j >= r; j--)
            {
                int i = s - p + j; double den = U(i + p - r + 1) - U(i), al = den == 0 ? 0 : (t - U(i)) / den;
                for (int c = 0; c < 4; c++) w[j * 4 + c] = (1 - al) * w[(j - 1) * 4 + c] + al * w[j * 4 + c];
            }
        return new Point3d(w[p * 4], w[p * 4 + 1], w[p * 4 + 2]) / w[p * 4 + 3];
    }
    public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();
    internal override void Deep() => cv = (double[])cv.Clone();
    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < N; i++)
        {
            double w = cv[4 * i + 3]; var q = xform * ControlPoint(i);
            cv[4 * i] = q.X * w; cv[4 * i + 1] = q.Y * w; cv[4 * i + 2] = q.Z * w;
        }
        return true;
    }
    internal static NurbsCurve FromArc(Plane pl, double r, Interval ang)
    {
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(ang.Length) / (Math.PI / 2) - 1e-9));
        double d = ang.Length / n, w = Math.Cos(d / 2);
        var pts = new List<Point3d>(); var ws = new List<double>(); var kn = new List<double>();
        for (int i = 0; i <= n; i++)
        {
            double a = ang.T0 + i * d;
            if (i > 0) { pts.Add(pl.PointAt(r * Math.Cos(a - d / 2) / w, r * Math.Sin(a - d / 2) / w)); ws.Add(w); }
            pts.Add(pl.PointAt(r * Math.Cos(a), r * Math.Sin(a))); ws.Add(1); kn.Add(a); kn.Add(a);
        }
        if (Math.Abs(Math.Abs(ang.Length) - 2 * Math.PI) < 1e-12) pts[^1] = pts[0];
        return Make(2, kn.ToArray(), pts, ws.ToArray());
    }
    internal static NurbsCurve? ControlPoint(IList<Point3d> q, int degree)
    {
        int n = q.Count; if (n < 2 || degree < 1) return null;
        int d = Math.Min(degree, n - 1); var k = new double[n + d - 1];
        for (int i = 0; i < k.Length; i++) k[i] = Math.Clamp(i - d + 1, 0, n - d);
        return Make(d, k, q, null);
    }
    static double Basis(double[] U, int i, int p, double u)
    {
        if (p == 0) return (U[i] <= u && u < U[i + 1]) || (u == U[^1] && U[i] < U[i + 1] && U[i + 1] == U[^1]) ? 1 : 0;
        double a = U[i + p] == U[i] ? 0 : (u - U[i]) / (U[i + p] - U[i]) * Basis(U, i, p - 1, u);
        double b = U[i + p + 1] == U[i + 1] ? 0 : (U[i + p + 1] - u) / (U[i + p + 1] - U[i + 1]) * Basis(U, i + 1, p - 1, u);
        return a + b;
    }
    // Global interpolation through every point: chord-length parameters, averaged knots.
    internal static NurbsCurve? Interpolate(IList<Point3d> q, int degree)
    {
        int n = q.Count; if (n < 2) return null;
        int p = Math.Clamp(degree, 1, n - 1); var u = new double[n];
        for (int i = 1; i < n; i++) { double d = q[i].DistanceTo(q[i - 1]); if (!(d > 0)) return null; u[i] = u[i - 1] + d; }
        var U = new double[n + p + 1];
        for (int i = 0; i <= p; i++) U[n + i] = u[^1];
        for (int j = 1; j < n - p; j++) U[j + p] = u.Skip(j).Take(p).Average();
        var A = new double[n, n]; var x = q.Select(v => new[] { v.X, v.Y, v.Z }).ToArray();
        for (int r = 0; r < n; r++) for (int c = 0; c < n; c++) A[r, c] = Basis(U, c, p, u[r]);
        for (int c = 0; c < n; c++)
        {
            int pv = Enumerable.Range(c, n - c).OrderBy(r => -Math.Abs(A[r, c])).First();
            if (Math.Abs(A[pv, c]) < 1e-12) return null;
            for (int j = 0; j < n; j++) (A[c, j], A[pv, j]) = (A[pv, j], A[c, j]);
            (x[c], x[pv]) = (x[pv], x[c]);
            double f = A[c, c];
            for (int j = 0; j < n; j++) A[c, j] /= f;
            x[c] = x[c].Select(v => v / f).ToArray();
            for (int r = 0; r < n; r++)
            {
                if (r == c || A[r, c] == 0) continue;
                double g = A[r, c];
                for (int j = 0; j < n; j++) A[r, j] -= g * A[c, j];
                for (int e = 0; e < 3; e++) x[r][e] -= g * x[c][e];
            }
        }
        return Make(p, U[1..^1], x.Select(v => new Point3d(v[0], v[1], v[2])).ToList(), null);
    }
}
