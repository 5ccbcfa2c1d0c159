// Stand-in for RhinoCommon's lines and curves: every curve is a polyline (NurbsCurve of degree 1).
// A curve keeps its points and one parameter per point; t runs linearly along each segment.
namespace Rhino.Geometry;

public partial struct Line
{
    public Line(Point3d from, Point3d to) { From = from; To = to; }

    public Point3d From { get; set; }
    public Point3d To { get; set; }

    public bool IsValid => From != To && From.IsValid && To.IsValid;
    public double Length => From.DistanceTo(To);
    public Vector3d Direction => To - From;

    public BoundingBox BoundingBox
    {
        get
        {
            var box = new BoundingBox(From, From);
            box.Union(To);
            return box;
        }
    }

    public Point3d PointAt(double t)
    {
        double s = 1.0 - t;
        return new Point3d(From.X == To.X ? From.X : s * From.X + t * To.X,
                           From.Y == To.Y ? From.Y : s * From.Y + t * To.Y,
                           From.Z == To.Z ? From.Z : s * From.Z + t * To.Z);
    }

    /// <summary>Parameter of the closest point on the infinite line (0 at From, 1 at To).</summary>
    public double ClosestParameter(Point3d testPoint)
    {
        Vector3d d = Direction;
        double dod = d.SquareLength;
        if (!(dod > 0.0)) return 0.0;
        return (testPoint - From).SquareLength <= (testPoint - To).SquareLength
            ? ((testPoint - From) * d) / dod
            : 1.0 + ((testPoint - To) * d) / dod;
    }

    public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
    {
        double t = ClosestParameter(testPoint);
        if (limitToFiniteSegment) t = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
        return PointAt(t);
    }

    public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) =>
        ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);
}

public partial class Polyline : List<Point3d>
{
    /// <summary>
    /// This stub has only the constructor that copies a collection. RhinoCommon's Polyline also has
    /// an empty constructor and one that takes an initial capacity.
    /// </summary>
    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

    public bool IsClosed => Curve.IsClosedPolyline(this, false);

    public double Length
    {
        get
        {
            double length = 0.0;
            for (int i = 1; i < Count; i++) length += this[i - 1].DistanceTo(this[i]);
            return length;
        }
    }

    public PolylineCurve ToPolylineCurve() => Count < 2 ? null : new PolylineCurve(this);
    public NurbsCurve ToNurbsCurve() => Count < 2 ? null : new NurbsCurve(this, null);
}

public partial struct Rectangle3d
{
    public Rectangle3d(Plane plane, double width, double height)
    {
        Plane = plane;
        Width = width;
        Height = height;
    }

    public Plane Plane { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>Corners counter-clockwise from the plane origin, closed.</summary>
    public Polyline ToPolyline()
    {
        var c0 = Plane.PointAt(0, 0);
        return new Polyline(new[] { c0, Plane.PointAt(Width, 0), Plane.PointAt(Width, Height), Plane.PointAt(0, Height), c0 });
    }

    public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();
}

public abstract partial class Curve : GeometryBase
{
    internal List<Point3d> Pts = new List<Point3d>();
    internal List<double> Ts = new List<double>();

    protected Curve() { }

    /// <summary>Points with parameters; null parameters means 0, 1, 2, ... .</summary>
    protected Curve(IEnumerable<Point3d> points, IEnumerable<double> parameters)
    {
        Pts.AddRange(points);
        if (parameters != null) Ts.AddRange(parameters);
        else for (int i = 0; i < Pts.Count; i++) Ts.Add(i);
    }

    public Interval Domain => Pts.Count == 0 ? Interval.Unset : new Interval(Ts[0], Ts[Ts.Count - 1]);

    public override bool IsValid
    {
        get
        {
            if (Pts.Count < 2) return false;
            for (int i = 0; i < Pts.Count; i++)
            {
                if (!Pts[i].IsValid) return false;
                if (i > 0 && !(Ts[i - 1] < Ts[i])) return false;
            }
            return true;
        }
    }

    public virtual bool IsClosed => IsClosedPolyline(Pts, false);

    public Point3d PointAtStart => Pts.Count > 0 ? Pts[0] : Point3d.Unset;
    public Point3d PointAtEnd => Pts.Count > 0 ? Pts[Pts.Count - 1] : Point3d.Unset;

    // Segment i spans [Ts[i], Ts[i+1]); parameters outside the domain use the end segments.
    private int SegmentIndex(double t)
    {
        int n = Pts.Count - 1;
        if (n < 1) return 0;
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (Ts[mid] <= t) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    public Point3d PointAt(double t)
    {
        if (Pts.Count == 0) return Point3d.Unset;
        if (Pts.Count == 1) return Pts[0];
        int i = SegmentIndex(t);
        double t0 = Ts[i], t1 = Ts[i + 1];
        double s = t == t1 ? 1.0 : (t - t0) / (t1 - t0);
        Point3d a = Pts[i], b = Pts[i + 1];
        return new Point3d((1.0 - s) * a.X + s * b.X, (1.0 - s) * a.Y + s * b.Y, (1.0 - s) * a.Z + s * b.Z);
    }

    public double GetLength()
    {
        double length = 0.0;
        for (int i = 1; i < Pts.Count; i++) length += Pts[i - 1].DistanceTo(Pts[i]);
        return length;
    }

    /// <summary>Parameter at an arc length from the start; false when outside [0, length].</summary>
    public bool LengthParameter(double segmentLength, out double t)
    {
        t = RhinoMath.UnsetValue;
        if (Pts.Count < 2) return false;
        double total = GetLength();
        if (segmentLength < 0.0 || segmentLength > total) return false;
        double run = 0.0;
        for (int i = 1; i < Pts.Count; i++)
        {
            double seg = Pts[i - 1].DistanceTo(Pts[i]);
            if (seg > 0.0 && run + seg >= segmentLength)
            {
                double s = (segmentLength - run) / seg;
                t = s >= 1.0 ? Ts[i] : Ts[i - 1] + s * (Ts[i] - Ts[i - 1]);
                return true;
            }
            run += seg;
        }
        t = Ts[Ts.Count - 1];
        return true;
    }

    /// <summary>Parameter at a fraction (0..1) of the arc length.</summary>
    public bool NormalizedLengthParameter(double s, out double t)
    {
        t = RhinoMath.UnsetValue;
        if (s < 0.0 || s > 1.0) return false;
        if (s == 1.0) { t = Domain.T1; return Pts.Count >= 2; }
        return LengthParameter(s * GetLength(), out t);
    }

    /// <summary>Parameters splitting the curve into equal arc lengths; the end is left out on closed curves.</summary>
    public double[] DivideByCount(int segmentCount, bool includeEnds)
    {
        if (segmentCount < 1 || Pts.Count < 2) return null;
        double total = GetLength();
        var result = new List<double>();
        if (includeEnds) result.Add(Ts[0]);
        for (int k = 1; k < segmentCount; k++)
        {
            LengthParameter(total * k / segmentCount, out double t);
            result.Add(t);
        }
        if (includeEnds && !IsClosed) result.Add(Ts[Ts.Count - 1]);
        return result.ToArray();
    }

    public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0.0);

    /// <summary>Closest point over all segments; with maxDistance > 0, false when farther than that.</summary>
    public bool ClosestPoint(Point3d testPoint, out double t, double maxDistance)
    {
        t = RhinoMath.UnsetValue;
        if (Pts.Count == 0) return false;
        if (Pts.Count == 1) { t = Ts[0]; return !(maxDistance > 0.0 && testPoint.DistanceTo(Pts[0]) > maxDistance); }
        double best = double.MaxValue;
        for (int i = 0; i + 1 < Pts.Count; i++)
        {
            var seg = new Line(Pts[i], Pts[i + 1]);
            double s = seg.ClosestParameter(testPoint);
            s = s < 0.0 ? 0.0 : s > 1.0 ? 1.0 : s;
            double d = seg.PointAt(s).DistanceTo(testPoint);
            if (d < best)
            {
                best = d;
                t = s == 1.0 ? Ts[i + 1] : Ts[i] + s * (Ts[i + 1] - Ts[i]);
            }
        }
        return !(maxDistance > 0.0 && best > maxDistance);
    }

    public bool TryGetPolyline(out Polyline polyline)
    {
        polyline = Pts.Count >= 2 ? new Polyline(Pts) : null;
        return polyline != null;
    }

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < Pts.Count; i++) Pts[i] = xform * Pts[i];
        return true;
    }

    internal override IEnumerable<Point3d> BoxPoints() => Pts;

    public override GeometryBase Duplicate()
    {
        var copy = (Curve)base.Duplicate();
        copy.Pts = new List<Point3d>(Pts);
        copy.Ts = new List<double>(Ts);
        return copy;
    }

    public Curve DuplicateCurve() => (Curve)Duplicate();

    internal static bool ConsecutiveDistinct(IList<Point3d> points)
    {
        for (int i = 1; i < points.Count; i++) if (points[i] == points[i - 1]) return false;
        return true;
    }

    // At least 4 points, first equals last, and some point in between differs from both ends.
    internal static bool IsClosedPolyline(IList<Point3d> points, bool tolerant)
    {
        int last = points.Count - 1;
        if (last < 3) return false;
        bool Same(Point3d a, Point3d b) => tolerant ? Coincident(a, b) : a == b;
        if (!Same(points[0], points[last])) return false;
        for (int i = 1; i < last; i++)
            if (!Same(points[i], points[0]) && !Same(points[i], points[last])) return true;
        return false;
    }

    private static bool Coincident(Point3d a, Point3d b)
    {
        for (int i = 0; i < 3; i++)
        {
            double d = Math.Abs(a[i] - b[i]);
            if (d <= RhinoMath.ZeroTolerance) continue;
            if (d <= (Math.Abs(a[i]) + Math.Abs(b[i])) * 2.27e-9) continue;
            return false;
        }
        return true;
    }
}

public partial class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) : base(points, null) { }

    /// <summary>Consecutive points must differ, as for Rhino polyline curves.</summary>
    public override bool IsValid => base.IsValid && ConsecutiveDistinct(Pts) && !(Pts.Count < 4 && Pts[0] == Pts[Pts.Count - 1]);
}

public partial class NurbsCurve : Curve
{
    /// <summary>
    /// RhinoCommon's NurbsCurve has public constructors, such as one taking a degree and a control
    /// point count, but this stub's only constructor is internal. Code outside the assembly gets a
    /// NurbsCurve only through Polyline.ToNurbsCurve or Rectangle3d.ToNurbsCurve, and always as a
    /// degree-1 curve through the given points with parameters 0, 1, 2, and so on.
    /// </summary>
    internal NurbsCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters) : base(points, parameters) { }

    public override bool IsClosed => IsClosedPolyline(Pts, true);
}
