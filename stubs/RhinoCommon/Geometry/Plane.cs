// Stand-in for RhinoCommon's Plane: an origin and a right-handed orthonormal frame.
using System.Globalization;

namespace Rhino.Geometry;

public partial struct Plane
{
    private Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
    {
        Origin = origin; XAxis = xAxis; YAxis = yAxis; ZAxis = zAxis;
    }

    /// <summary>Plane through origin with X along xDirection and Y in the xDirection/yDirection span (Gram-Schmidt).</summary>
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
    {
        CreateFromFrame(origin, xDirection, yDirection);
    }

    /// <summary>Plane through origin with the given normal; X is chosen perpendicular to it.</summary>
    public Plane(Point3d origin, Vector3d normal) : this()
    {
        Origin = origin;
        var z = normal;
        z.Unitize();
        var x = new Vector3d();
        x.PerpendicularTo(z);
        x.Unitize();
        var y = Vector3d.CrossProduct(z, x);
        y.Unitize();
        XAxis = x; YAxis = y; ZAxis = z;
    }

    public Plane(Plane other) : this(other.Origin, other.XAxis, other.YAxis, other.ZAxis) { }

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }

    public double OriginX { get => Origin.X; set => Origin = new Point3d(value, Origin.Y, Origin.Z); }
    public double OriginY { get => Origin.Y; set => Origin = new Point3d(Origin.X, value, Origin.Z); }
    public double OriginZ { get => Origin.Z; set => Origin = new Point3d(Origin.X, Origin.Y, value); }

    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);
    public static Plane WorldYZ => new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis, Vector3d.XAxis);
    public static Plane Unset => new Plane(Point3d.Unset, Vector3d.Unset, Vector3d.Unset, Vector3d.Unset);

    private bool CreateFromFrame(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        Origin = origin;
        var x = xDirection;
        x.Unitize();
        var y = yDirection - (yDirection * x) * x;
        y.Unitize();
        var z = Vector3d.CrossProduct(x, y);
        bool rc = z.Unitize();
        XAxis = x; YAxis = y; ZAxis = z;
        if (rc) rc = IsValid && !(Math.Abs(yDirection * z) > RhinoMath.SqrtEpsilon * yDirection.Length);
        return rc;
    }

    /// <summary>True for a valid origin and a unit, mutually perpendicular, right-handed frame.</summary>
    public bool IsValid
    {
        get
        {
            if (!Origin.IsValid) return false;
            var n = ZAxis;
            if (!n.IsValid || !n.Unitize()) return false;
            if (!IsRightHandFrame(XAxis, YAxis, ZAxis)) return false;
            return !(Math.Abs(n * ZAxis - 1.0) > RhinoMath.SqrtEpsilon);
        }
    }

    private static bool IsRightHandFrame(Vector3d x, Vector3d y, Vector3d z)
    {
        if (!IsOrthogonalFrame(x, y, z)) return false;
        if (Math.Abs(x.Length - 1.0) > RhinoMath.SqrtEpsilon) return false;
        if (Math.Abs(y.Length - 1.0) > RhinoMath.SqrtEpsilon) return false;
        if (Math.Abs(z.Length - 1.0) > RhinoMath.SqrtEpsilon) return false;
        return Vector3d.CrossProduct(x, y) * z > RhinoMath.SqrtEpsilon;
    }

    private static bool IsOrthogonalFrame(Vector3d x, Vector3d y, Vector3d z)
    {
        const double sqrtEps = RhinoMath.SqrtEpsilon;
        if (!x.IsValid || !y.IsValid || !z.IsValid) return false;
        double lx = x.Length, ly = y.Length, lz = z.Length;
        if (lx <= sqrtEps || ly <= sqrtEps || lz <= sqrtEps) return false;
        lx = 1.0 / lx; ly = 1.0 / ly; lz = 1.0 / lz;
        double xy = (x * y) * lx * ly, yz = (y * z) * ly * lz, zx = (z * x) * lz * lx;
        if (Math.Abs(xy) > sqrtEps || Math.Abs(yz) > sqrtEps || Math.Abs(zx) > sqrtEps)
        {
            const double t = 0.0000152587890625;
            if (Math.Abs(xy) >= t || Math.Abs(yz) >= t || Math.Abs(zx) >= t) return false;
            if (Math.Abs(Math.Abs(((lx * ly) * Vector3d.CrossProduct(x, y)) * z * lz) - 1.0) > sqrtEps) return false;
            if (Math.Abs(Math.Abs(((ly * lz) * Vector3d.CrossProduct(y, z)) * x * lx) - 1.0) > sqrtEps) return false;
            if (Math.Abs(Math.Abs(((lz * lx) * Vector3d.CrossProduct(z, x)) * y * ly) - 1.0) > sqrtEps) return false;
        }
        return true;
    }

    /// <summary>Transforms origin and axes in place and re-orthonormalises; false if the result is not a valid plane.</summary>
    public bool Transform(Transform xform)
    {
        if (xform.IsIdentity) return IsValid;
        Point3d o = xform * Origin;
        bool affine = xform.M30 == 0.0 && xform.M31 == 0.0 && xform.M32 == 0.0 && xform.M33 == 1.0;
        Vector3d x = affine ? xform * XAxis : (xform * (Origin + XAxis)) - o;
        Vector3d y = affine ? xform * YAxis : (xform * (Origin + YAxis)) - o;
        return CreateFromFrame(o, x, y);
    }

    /// <summary>Rotates about an axis through the plane origin.</summary>
    public bool Rotate(double angle, Vector3d axis) => Rotate(Math.Sin(angle), Math.Cos(angle), axis);

    public bool Rotate(double sinAngle, double cosAngle, Vector3d axis)
    {
        if (axis == ZAxis)
        {
            Vector3d x = cosAngle * XAxis + sinAngle * YAxis;
            Vector3d y = cosAngle * YAxis - sinAngle * XAxis;
            XAxis = x; YAxis = y;
            return true;
        }
        Point3d origin = Origin;
        bool rc = Rotate(sinAngle, cosAngle, axis, Origin);
        Origin = origin;
        return rc;
    }

    public bool Rotate(double sinAngle, double cosAngle, Vector3d axis, Point3d centerOfRotation)
    {
        if (centerOfRotation == Origin)
        {
            var rot = Geometry.Transform.Rotation(sinAngle, cosAngle, axis, Point3d.Origin);
            XAxis = rot * XAxis; YAxis = rot * YAxis; ZAxis = rot * ZAxis;
            return ZAxis.Length > 0.0;
        }
        return Transform(Geometry.Transform.Rotation(sinAngle, cosAngle, axis, centerOfRotation));
    }

    public Point3d PointAt(double u, double v) => Origin + u * XAxis + v * YAxis;
    public Point3d PointAt(double u, double v, double w) => Origin + u * XAxis + v * YAxis + w * ZAxis;

    public bool ClosestParameter(Point3d testPoint, out double s, out double t)
    {
        Vector3d v = testPoint - Origin;
        s = v * XAxis;
        t = v * YAxis;
        return true;
    }

    public Point3d ClosestPoint(Point3d testPoint)
    {
        ClosestParameter(testPoint, out double s, out double t);
        return PointAt(s, t);
    }

    /// <summary>Signed distance along the normal.</summary>
    public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

    /// <summary>Point in plane coordinates (x, y along the axes, z = signed height).</summary>
    public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
    {
        ClosestParameter(ptSample, out double s, out double t);
        ptPlane = new Point3d(s, t, DistanceTo(ptSample));
        return true;
    }

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "Origin={0} XAxis={1}, YAxis={2}, ZAxis={3}", Origin, XAxis, YAxis, ZAxis);
}
