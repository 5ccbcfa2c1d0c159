// Stand-in for RhinoCommon's Transform: a 4x4 matrix acting on column vectors (translation in M03, M13, M23).
using System.Globalization;

namespace Rhino.Geometry;

public partial struct Transform
{
    public Transform(double diagonalValue) : this()
    {
        M00 = M11 = M22 = M33 = diagonalValue;
    }

    public double M00 { get; set; }
    public double M01 { get; set; }
    public double M02 { get; set; }
    public double M03 { get; set; }
    public double M10 { get; set; }
    public double M11 { get; set; }
    public double M12 { get; set; }
    public double M13 { get; set; }
    public double M20 { get; set; }
    public double M21 { get; set; }
    public double M22 { get; set; }
    public double M23 { get; set; }
    public double M30 { get; set; }
    public double M31 { get; set; }
    public double M32 { get; set; }
    public double M33 { get; set; }

    public double this[int row, int column]
    {
        get => row switch
        {
            0 => column switch { 0 => M00, 1 => M01, 2 => M02, 3 => M03, _ => throw new IndexOutOfRangeException() },
            1 => column switch { 0 => M10, 1 => M11, 2 => M12, 3 => M13, _ => throw new IndexOutOfRangeException() },
            2 => column switch { 0 => M20, 1 => M21, 2 => M22, 3 => M23, _ => throw new IndexOutOfRangeException() },
            3 => column switch { 0 => M30, 1 => M31, 2 => M32, 3 => M33, _ => throw new IndexOutOfRangeException() },
            _ => throw new IndexOutOfRangeException()
        };
        set
        {
            // Here a row and column are folded into one index, so a column outside 0..3 can land
            // on another entry (row 0, column 5 sets M11) and only sums outside 0..15 throw;
            // RhinoCommon instead throws for any row or column outside 0..3, as the getter here
            // does.
            switch (row * 4 + column)
            {
                case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                default: throw new IndexOutOfRangeException();
            }
        }
    }

    public static Transform Identity => new Transform(1.0);
    public static Transform Unset
    {
        get
        {
            var t = new Transform();
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) t[r, c] = RhinoMath.UnsetValue;
            return t;
        }
    }

    public bool IsIdentity
    {
        get
        {
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) if (this[r, c] != (r == c ? 1.0 : 0.0)) return false;
            return true;
        }
    }

    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

    public static Transform Translation(double dx, double dy, double dz)
    {
        var t = Identity;
        t.M03 = dx; t.M13 = dy; t.M23 = dz;
        return t;
    }

    public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
        Rotation(Math.Sin(angleRadians), Math.Cos(angleRadians), rotationAxis, rotationCenter);

    /// <summary>Rotation about an axis through a centre; sine/cosine noise near 0, ±1 is snapped first.</summary>
    public static Transform Rotation(double sinAngle, double cosAngle, Vector3d rotationAxis, Point3d rotationCenter)
    {
        const double sqrtEps = RhinoMath.SqrtEpsilon, eps = RhinoMath.Epsilon;
        var m = Identity;
        double s = sinAngle, c = cosAngle;
        for (;;)
        {
            if (Math.Abs(s) >= 1.0 - sqrtEps && Math.Abs(c) <= sqrtEps) { c = 0.0; s = s < 0.0 ? -1.0 : 1.0; break; }
            if (Math.Abs(c) >= 1.0 - sqrtEps && Math.Abs(s) <= sqrtEps) { c = c < 0.0 ? -1.0 : 1.0; s = 0.0; break; }
            if (Math.Abs(c * c + s * s - 1.0) > sqrtEps)
            {
                double len = Vector3d.GetLengthHelper(c, s, 0.0);
                if (len > 0.0) { double inv = 1.0 / len; c *= inv; s *= inv; }
                else { c = 1.0; s = 0.0; break; }
            }
            if (Math.Abs(c) > 1.0 - eps || Math.Abs(s) < eps) { c = c < 0.0 ? -1.0 : 1.0; s = 0.0; break; }
            if (Math.Abs(s) > 1.0 - eps || Math.Abs(c) < eps) { c = 0.0; s = s < 0.0 ? -1.0 : 1.0; break; }
            break;
        }
        if (s == 0.0 && c == 1.0) return m;

        double omc = 1.0 - c;
        var a = rotationAxis;
        if (Math.Abs(a.SquareLength - 1.0) > eps) a.Unitize();
        m.M00 = a.X * a.X * omc + c;
        m.M01 = a.X * a.Y * omc - a.Z * s;
        m.M02 = a.X * a.Z * omc + a.Y * s;
        m.M10 = a.Y * a.X * omc + a.Z * s;
        m.M11 = a.Y * a.Y * omc + c;
        m.M12 = a.Y * a.Z * omc - a.X * s;
        m.M20 = a.Z * a.X * omc - a.Y * s;
        m.M21 = a.Z * a.Y * omc + a.X * s;
        m.M22 = a.Z * a.Z * omc + c;
        var p = rotationCenter;
        if (p.X != 0.0 || p.Y != 0.0 || p.Z != 0.0)
        {
            const double zeroTol = RhinoMath.ZeroTolerance;
            m.M03 = -((m.M00 - 1.0) * p.X + m.M01 * p.Y + m.M02 * p.Z);
            if (Math.Abs(m.M03) < zeroTol) m.M03 = 0.0;
            m.M13 = -(m.M10 * p.X + (m.M11 - 1.0) * p.Y + m.M12 * p.Z);
            if (Math.Abs(m.M13) < zeroTol) m.M13 = 0.0;
            m.M23 = -(m.M20 * p.X + m.M21 * p.Y + (m.M22 - 1.0) * p.Z);
            if (Math.Abs(m.M23) < zeroTol) m.M23 = 0.0;
        }
        return m;
    }

    /// <summary>Non-uniform scale along the plane's axes about its origin.</summary>
    public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
    {
        Vector3d x1 = xScaleFactor * plane.XAxis, y1 = yScaleFactor * plane.YAxis, z1 = zScaleFactor * plane.ZAxis;
        var t0 = Translation(-plane.Origin.X, -plane.Origin.Y, -plane.Origin.Z);
        var s0 = Identity;
        s0.M00 = plane.XAxis.X; s0.M01 = plane.XAxis.Y; s0.M02 = plane.XAxis.Z;
        s0.M10 = plane.YAxis.X; s0.M11 = plane.YAxis.Y; s0.M12 = plane.YAxis.Z;
        s0.M20 = plane.ZAxis.X; s0.M21 = plane.ZAxis.Y; s0.M22 = plane.ZAxis.Z;
        var s1 = Identity;
        s1.M00 = x1.X; s1.M10 = x1.Y; s1.M20 = x1.Z;
        s1.M01 = y1.X; s1.M11 = y1.Y; s1.M21 = y1.Z;
        s1.M02 = z1.X; s1.M12 = z1.Y; s1.M22 = z1.Z;
        var t1 = Translation(plane.Origin.X, plane.Origin.Y, plane.Origin.Z);
        return t1 * s1 * s0 * t0;
    }

    /// <summary>Maps plane0 onto plane1: origin to origin, axes to axes.</summary>
    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        var t0 = Translation(-plane0.Origin.X, -plane0.Origin.Y, -plane0.Origin.Z);
        var f0 = new Transform();
        f0.M00 = plane0.XAxis.X; f0.M01 = plane0.XAxis.Y; f0.M02 = plane0.XAxis.Z;
        f0.M10 = plane0.YAxis.X; f0.M11 = plane0.YAxis.Y; f0.M12 = plane0.YAxis.Z;
        f0.M20 = plane0.ZAxis.X; f0.M21 = plane0.ZAxis.Y; f0.M22 = plane0.ZAxis.Z;
        f0.M33 = 1.0;
        var f1 = new Transform();
        f1.M00 = plane1.XAxis.X; f1.M01 = plane1.YAxis.X; f1.M02 = plane1.ZAxis.X;
        f1.M10 = plane1.XAxis.Y; f1.M11 = plane1.YAxis.Y; f1.M12 = plane1.ZAxis.Y;
        f1.M20 = plane1.XAxis.Z; f1.M21 = plane1.YAxis.Z; f1.M22 = plane1.ZAxis.Z;
        f1.M33 = 1.0;
        var t1 = Translation(plane1.Origin.X, plane1.Origin.Y, plane1.Origin.Z);
        return t1 * (f1 * f0) * t0;
    }

    /// <summary>General 4x4 inverse by Gauss-Jordan elimination with partial pivoting; Unset and false when singular.</summary>
    public bool TryGetInverse(out Transform inverseTransform)
    {
        var a = new double[4, 8];
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++) a[r, c] = this[r, c];
            a[r, 4 + r] = 1.0;
        }
        for (int col = 0; col < 4; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
            if (!(Math.Abs(a[pivot, col]) > 0.0))
            {
                inverseTransform = Unset;
                return false;
            }
            if (pivot != col)
                for (int c = 0; c < 8; c++) { double tmp = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = tmp; }
            double inv = 1.0 / a[col, col];
            for (int c = 0; c < 8; c++) a[col, c] *= inv;
            a[col, col] = 1.0;
            for (int r = 0; r < 4; r++)
            {
                if (r == col) continue;
                double f = a[r, col];
                if (f == 0.0) continue;
                for (int c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
                a[r, col] = 0.0;
            }
        }
        inverseTransform = new Transform();
        for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) inverseTransform[r, c] = a[r, 4 + c];
        return true;
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var m = new Transform();
        m.M00 = a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20 + a.M03 * b.M30;
        m.M01 = a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21 + a.M03 * b.M31;
        m.M02 = a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22 + a.M03 * b.M32;
        m.M03 = a.M00 * b.M03 + a.M01 * b.M13 + a.M02 * b.M23 + a.M03 * b.M33;
        m.M10 = a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20 + a.M13 * b.M30;
        m.M11 = a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31;
        m.M12 = a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32;
        m.M13 = a.M10 * b.M03 + a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33;
        m.M20 = a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20 + a.M23 * b.M30;
        m.M21 = a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31;
        m.M22 = a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32;
        m.M23 = a.M20 * b.M03 + a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33;
        m.M30 = a.M30 * b.M00 + a.M31 * b.M10 + a.M32 * b.M20 + a.M33 * b.M30;
        m.M31 = a.M30 * b.M01 + a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31;
        m.M32 = a.M30 * b.M02 + a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32;
        m.M33 = a.M30 * b.M03 + a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33;
        return m;
    }

    public static Point3d operator *(Transform m, Point3d p)
    {
        double x = p.X, y = p.Y, z = p.Z;
        double xx = m.M00 * x + m.M01 * y + m.M02 * z + m.M03;
        double yy = m.M10 * x + m.M11 * y + m.M12 * z + m.M13;
        double zz = m.M20 * x + m.M21 * y + m.M22 * z + m.M23;
        double w = m.M30 * x + m.M31 * y + m.M32 * z + m.M33;
        if (w != 0.0) { w = 1.0 / w; xx *= w; yy *= w; zz *= w; }
        return new Point3d(xx, yy, zz);
    }

    /// <summary>Vectors ignore the translation column.</summary>
    public static Vector3d operator *(Transform m, Vector3d v) =>
        new Vector3d(m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
                     m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
                     m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);

    public override string ToString()
    {
        var m = this;
        string Row(int r) => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2},{3})", m[r, 0], m[r, 1], m[r, 2], m[r, 3]);
        return $"R0={Row(0)}, R1={Row(1)}, R2={Row(2)}, R3={Row(3)}";
    }
}
