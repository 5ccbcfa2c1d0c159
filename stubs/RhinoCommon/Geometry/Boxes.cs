// Stand-in for RhinoCommon's Interval and BoundingBox.
using System.Globalization;

namespace Rhino.Geometry;

public partial struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

    public double T0 { get; set; }
    public double T1 { get; set; }

    public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public double Min => T0 <= T1 ? T0 : T1;
    public double Max => T0 <= T1 ? T1 : T0;
    public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
}

public partial struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }

    public BoundingBox(IEnumerable<Point3d> points) : this(Point3d.Unset, Point3d.Unset)
    {
        foreach (var p in points) Union(p);
    }

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    public static BoundingBox Empty => new BoundingBox(1, 0, 0, -1, 0, 0);
    public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

    public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z && Min.IsValid && Max.IsValid;
    public Point3d Center => 0.5 * (Max + Min);
    public Vector3d Diagonal => Max - Min;

    /// <summary>Grows the box to contain the point (an invalid box becomes the point).</summary>
    public void Union(Point3d point)
    {
        if (!point.IsValid) return;
        if (!IsValid) { Min = point; Max = point; return; }
        Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
        Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
    }

    public void Union(BoundingBox other) => this = Union(this, other);

    public static BoundingBox Union(BoundingBox a, BoundingBox b)
    {
        if (!a.IsValid) return b;
        if (!b.IsValid) return a;
        a.Union(b.Min);
        a.Union(b.Max);
        return a;
    }

    public void Inflate(double amount)
    {
        if (!IsValid) return;
        Min = new Point3d(Min.X - amount, Min.Y - amount, Min.Z - amount);
        Max = new Point3d(Max.X + amount, Max.Y + amount, Max.Z + amount);
    }

    /// <summary>The 8 corners: bottom (min Z) counter-clockwise from Min, then top in the same order; null if invalid.</summary>
    public Point3d[] GetCorners()
    {
        if (!IsValid) return null;
        double x0 = Min.X, y0 = Min.Y, z0 = Min.Z, x1 = Max.X, y1 = Max.Y, z1 = Max.Z;
        return new[]
        {
            new Point3d(x0, y0, z0), new Point3d(x1, y0, z0), new Point3d(x1, y1, z0), new Point3d(x0, y1, z0),
            new Point3d(x0, y0, z1), new Point3d(x1, y0, z1), new Point3d(x1, y1, z1), new Point3d(x0, y1, z1),
        };
    }
}
