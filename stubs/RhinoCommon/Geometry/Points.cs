// Stand-in for RhinoCommon's points and vectors (Point3d, Point3f, Point2d, Vector3d, Vector3f).
using System.Globalization;

namespace Rhino.Geometry;

public partial struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public double this[int index]
    {
        get => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new IndexOutOfRangeException();
        set { if (index == 0) X = value; else if (index == 1) Y = value; else if (index == 2) Z = value; else throw new IndexOutOfRangeException(); }
    }

    public static Point3d Origin => new Point3d(0, 0, 0);
    public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public double DistanceTo(Point3d other) =>
        IsValid && other.IsValid ? Vector3d.GetLengthHelper(other.X - X, other.Y - Y, other.Z - Z) : 0.0;

    public void Transform(Transform xform)
    {
        double ww = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
        if (ww != 0.0) ww = 1.0 / ww;
        double tx = ww * (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03);
        double ty = ww * (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13);
        double tz = ww * (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23);
        X = tx; Y = ty; Z = tz;
    }

    public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(double t, Point3d p) => new Point3d(p.X * t, p.Y * t, p.Z * t);
    public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);

    public bool Equals(Point3d other) => this == other;
    public override bool Equals(object obj) => obj is Point3d p && this == p;
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public partial struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public double this[int index]
    {
        get => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new IndexOutOfRangeException();
        set { if (index == 0) X = value; else if (index == 1) Y = value; else if (index == 2) Z = value; else throw new IndexOutOfRangeException(); }
    }

    public static Vector3d Zero => new Vector3d(0, 0, 0);
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public double Length => GetLengthHelper(X, Y, Z);
    public double SquareLength => X * X + Y * Y + Z * Z;

    // Length without overflow: the largest component is factored out first.
    internal static double GetLengthHelper(double dx, double dy, double dz)
    {
        if (!RhinoMath.IsValidDouble(dx) || !RhinoMath.IsValidDouble(dy) || !RhinoMath.IsValidDouble(dz)) return 0.0;
        double len, fx = Math.Abs(dx), fy = Math.Abs(dy), fz = Math.Abs(dz);
        if (fy >= fx && fy >= fz) { len = fx; fx = fy; fy = len; }
        else if (fz >= fx && fz >= fy) { len = fx; fx = fz; fz = len; }
        if (fx > double.Epsilon)
        {
            len = 1.0 / fx;
            fy *= len; fz *= len;
            len = fx * Math.Sqrt(1.0 + fy * fy + fz * fz);
        }
        else if (fx > 0.0 && !double.IsInfinity(fx)) len = fx;
        else len = 0.0;
        return len;
    }

    /// <summary>Scales to length 1; false (vector unchanged) when the length is zero.</summary>
    public bool Unitize()
    {
        double d = Length;
        if (d > 2.2250738585072014e-308)
        {
            d = 1.0 / d;
            X *= d; Y *= d; Z *= d;
            return true;
        }
        if (d > 0.0 && !double.IsInfinity(d))
        {
            const double big = 8.9884656743115795386465259539451e+307;
            var tmp = new Vector3d(X * big, Y * big, Z * big);
            d = tmp.Length;
            if (d > 2.2250738585072014e-308)
            {
                d = 1.0 / d;
                X = tmp.X * d; Y = tmp.Y * d; Z = tmp.Z * d;
                return true;
            }
        }
        return false;
    }

    /// <summary>Sets this vector perpendicular to <paramref name="other"/> (largest two components swapped, one negated).</summary>
    public bool PerpendicularTo(Vector3d other)
    {
        int i, j, k;
        double a, b;
        double ax = Math.Abs(other.X), ay = Math.Abs(other.Y), az = Math.Abs(other.Z);
        if (ay > ax)
        {
            if (az > ay) { i = 2; j = 1; k = 0; a = other.Z; b = -other.Y; }
            else if (az >= ax) { i = 1; j = 2; k = 0; a = other.Y; b = -other.Z; }
            else { i = 1; j = 0; k = 2; a = other.Y; b = -other.X; }
        }
        else if (az > ax) { i = 2; j = 0; k = 1; a = other.Z; b = -other.X; }
        else if (az > ay) { i = 0; j = 2; k = 1; a = other.X; b = -other.Z; }
        else { i = 0; j = 1; k = 2; a = other.X; b = -other.Y; }
        this[i] = b;
        this[j] = a;
        this[k] = 0.0;
        return a != 0.0;
    }

    public bool EpsilonEquals(Vector3d other, double epsilon) =>
        RhinoMath.EpsilonEquals(X, other.X, epsilon) && RhinoMath.EpsilonEquals(Y, other.Y, epsilon) && RhinoMath.EpsilonEquals(Z, other.Z, epsilon);

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new Vector3d(a.Y * b.Z - b.Y * a.Z, a.Z * b.X - b.Z * a.X, a.X * b.Y - b.X * a.Y);

    /// <summary>Angle in radians between two vectors; UnsetValue when either has zero length.</summary>
    public static double VectorAngle(Vector3d a, Vector3d b)
    {
        if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
        double dot = a * b;
        if (dot > 1.0) dot = 1.0;
        if (dot < -1.0) dot = -1.0;
        return Math.Acos(dot);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
    public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
    public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);
    public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);

    public bool Equals(Vector3d other) => this == other;
    public override bool Equals(object obj) => obj is Vector3d v && this == v;
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public partial struct Point3f : IEquatable<Point3f>
{
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    /// <summary>
    /// A float can never equal the double UnsetValue, so in this stub only NaN and infinities make
    /// a Point3f invalid; RhinoCommon checks float components with its single-precision validity
    /// test, which also rejects its float unset value.
    /// </summary>
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public double DistanceTo(Point3f other) => ((Point3d)this).DistanceTo(other);

    public static Vector3f operator -(Point3f a, Point3f b) => new Vector3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3f a, Point3f b) => !(a == b);

    public bool Equals(Point3f other) => this == other;
    public override bool Equals(object obj) => obj is Point3f p && this == p;
    public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public partial struct Vector3f
{
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    public static Vector3f Zero => new Vector3f(0, 0, 0);
    public double Length => Vector3d.GetLengthHelper(X, Y, Z);

    public bool Unitize()
    {
        var v = (Vector3d)this;
        if (!v.Unitize()) return false;
        X = (float)v.X; Y = (float)v.Y; Z = (float)v.Z;
        return true;
    }

    public static Vector3f CrossProduct(Vector3f a, Vector3f b) =>
        new Vector3f(a.Y * b.Z - b.Y * a.Z, a.Z * b.X - b.Z * a.X, a.X * b.Y - b.X * a.Y);

    public static Vector3f operator +(Vector3f a, Vector3f b) => new Vector3f(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public partial struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }

    public double X { get; set; }
    public double Y { get; set; }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
}
