// Stand-in for Grasshopper's goo types and conversions; it does only what the plug-in and the host call.
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        bool CastTo<Q>(out Q target);
        bool CastFrom(object source);
        object ScriptVariable();
    }

    /// <summary>
    /// This interface is empty in this stub. Grasshopper's geometric goo also declares members such
    /// as a bounding box, Transform, Morph and DuplicateGeometry.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo { }

    /// <summary>A value wrapped for Grasshopper; casts go through GH_Convert.</summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;

        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }

        public virtual T Value { get => m_value; set => m_value = value; }
        public virtual bool IsValid => m_value != null;
        public virtual string TypeName => typeof(T).Name;
        public object ScriptVariable() => m_value;

        public virtual bool CastTo<Q>(out Q target)
        {
            bool ok = GH_Convert.Cast(m_value, typeof(Q), out object result);
            target = ok ? (Q)result : default;
            return ok;
        }

        public virtual bool CastFrom(object source)
        {
            if (!GH_Convert.Cast(source, typeof(T), out object result)) return false;
            m_value = (T)result;
            return true;
        }

        public override string ToString() => m_value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : m_value?.ToString() ?? "<null>";
    }

    public class GH_Number : GH_Goo<double> { public GH_Number() { } public GH_Number(double v) : base(v) { } public override string TypeName => "Number"; }
    public class GH_Integer : GH_Goo<int> { public GH_Integer() { } public GH_Integer(int v) : base(v) { } public override string TypeName => "Integer"; }
    public class GH_String : GH_Goo<string> { public GH_String() { } public GH_String(string v) : base(v) { } public override string TypeName => "Text"; }
    public class GH_Boolean : GH_Goo<bool> { public GH_Boolean() { } public GH_Boolean(bool v) : base(v) { } public override string TypeName => "Boolean"; }
    public class GH_Interval : GH_Goo<Interval> { public GH_Interval() { } public GH_Interval(Interval v) : base(v) { } public override string TypeName => "Domain"; }
    public class GH_Colour : GH_Goo<Color> { public GH_Colour() { } public GH_Colour(Color v) : base(v) { } public override string TypeName => "Colour"; }
    public class GH_Transform : GH_Goo<Transform> { public GH_Transform() { } public GH_Transform(Transform v) : base(v) { } public override string TypeName => "Transform"; }
    public class GH_ObjectWrapper : GH_Goo<object> { public GH_ObjectWrapper() { } public GH_ObjectWrapper(object v) : base(v) { } public override string TypeName => m_value?.GetType().Name ?? "Null"; }

    public class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo { public GH_Point() { } public GH_Point(Point3d v) : base(v) { } public override bool IsValid => m_value.IsValid; public override string TypeName => "Point";
        // A point turns into a plane only where a plane parameter converts it (GH_Plane.CastFrom), not when asked to cast itself.
        public override bool CastTo<Q>(out Q target) { target = default; return typeof(Q) != typeof(Plane) && base.CastTo(out target); } }
    public class GH_Vector : GH_Goo<Vector3d>, IGH_GeometricGoo { public GH_Vector() { } public GH_Vector(Vector3d v) : base(v) { } public override bool IsValid => m_value.IsValid; public override string TypeName => "Vector"; }
    public class GH_Plane : GH_Goo<Plane>, IGH_GeometricGoo { public GH_Plane() { } public GH_Plane(Plane v) : base(v) { } public override bool IsValid => m_value.IsValid; public override string TypeName => "Plane"; }
    public class GH_Line : GH_Goo<Line>, IGH_GeometricGoo { public GH_Line() { } public GH_Line(Line v) : base(v) { } public override bool IsValid => m_value.IsValid; public override string TypeName => "Line"; }
    public class GH_Mesh : GH_Goo<Mesh>, IGH_GeometricGoo { public GH_Mesh() { } public GH_Mesh(Mesh v) : base(v) { } public override string TypeName => "Mesh"; }
    public class GH_Curve : GH_Goo<Curve>, IGH_GeometricGoo { public GH_Curve() { } public GH_Curve(Curve v) : base(v) { } public override string TypeName => "Curve"; }
    public class GH_Brep : GH_Goo<Brep>, IGH_GeometricGoo { public GH_Brep() { } public GH_Brep(Brep v) : base(v) { } public override string TypeName => "Brep"; }
    public class GH_Surface : GH_Goo<Brep>, IGH_GeometricGoo { public GH_Surface() { } public GH_Surface(Brep v) : base(v) { } public override string TypeName => "Surface"; }
    public class GH_SubD : GH_Goo<SubD>, IGH_GeometricGoo { public GH_SubD() { } public GH_SubD(SubD v) : base(v) { } public override string TypeName => "SubD"; }
}

namespace Grasshopper.Kernel
{
    /// <summary>Conversions between plain values and goo, as Grasshopper makes them.</summary>
    public static class GH_Convert
    {
        public static Rectangle ToRectangle(RectangleF rectangle) => Rectangle.Round(rectangle);

        /// <summary>Wraps a plain value in the goo Grasshopper uses for it.</summary>
        public static IGH_Goo ToGoo(object data) => data switch
        {
            null => null,
            IGH_Goo goo => goo,
            double d => new GH_Number(d),
            int i => new GH_Integer(i),
            string s => new GH_String(s),
            bool b => new GH_Boolean(b),
            Point3d p => new GH_Point(p),
            Vector3d v => new GH_Vector(v),
            Plane pl => new GH_Plane(pl),
            Line l => new GH_Line(l),
            Interval iv => new GH_Interval(iv),
            Color c => new GH_Colour(c),
            Transform t => new GH_Transform(t),
            Mesh m => new GH_Mesh(m),
            Curve cv => new GH_Curve(cv),
            Brep br => new GH_Brep(br),
            SubD sd => new GH_SubD(sd),
            _ => new GH_ObjectWrapper(data)
        };

        /// <summary>Persistent data as text for files: the simple goo types only, null for the others.</summary>
        internal static string ToText(IGH_Goo goo)
        {
            string Join(params double[] v) => string.Join(",", v.Select(x => x.ToString("R", CultureInfo.InvariantCulture)));
            return goo switch
            {
                GH_Number n => "number:" + Join(n.Value),
                GH_Integer i => "integer:" + i.Value.ToString(CultureInfo.InvariantCulture),
                GH_Boolean b => "boolean:" + b.Value,
                GH_String s => "text:" + s.Value,
                GH_Point p => "point:" + Join(p.Value.X, p.Value.Y, p.Value.Z),
                GH_Vector v => "vector:" + Join(v.Value.X, v.Value.Y, v.Value.Z),
                GH_Plane pl => "plane:" + Join(pl.Value.Origin.X, pl.Value.Origin.Y, pl.Value.Origin.Z,
                    pl.Value.XAxis.X, pl.Value.XAxis.Y, pl.Value.XAxis.Z, pl.Value.YAxis.X, pl.Value.YAxis.Y, pl.Value.YAxis.Z),
                GH_Interval iv => "interval:" + Join(iv.Value.T0, iv.Value.T1),
                GH_Colour c => "colour:" + c.Value.ToArgb().ToString(CultureInfo.InvariantCulture),
                _ => null
            };
        }

        internal static IGH_Goo FromText(string text)
        {
            int colon = text.IndexOf(':');
            string kind = text.Substring(0, colon), rest = text.Substring(colon + 1);
            if (kind == "text") return new GH_String(rest);
            if (kind == "boolean") return new GH_Boolean(bool.Parse(rest));
            if (kind == "integer" || kind == "colour")
            {
                int i = int.Parse(rest, CultureInfo.InvariantCulture);
                return kind == "integer" ? new GH_Integer(i) : new GH_Colour(Color.FromArgb(i));
            }
            var d = rest.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return kind switch
            {
                "number" => new GH_Number(d[0]),
                "point" => new GH_Point(new Point3d(d[0], d[1], d[2])),
                "vector" => new GH_Vector(new Vector3d(d[0], d[1], d[2])),
                "plane" => new GH_Plane(new Plane(new Point3d(d[0], d[1], d[2]), new Vector3d(d[3], d[4], d[5]), new Vector3d(d[6], d[7], d[8]))),
                "interval" => new GH_Interval(new Interval(d[0], d[1])),
                _ => null
            };
        }

        /// <summary>Converts a value (plain or goo) to the target type the way Grasshopper's casts do.</summary>
        internal static bool Cast(object source, Type target, out object result)
        {
            result = null;
            if (source is IGH_Goo goo) source = goo.ScriptVariable();
            if (source == null) return false;
            if (target.IsInstanceOfType(source)) { result = source; return true; }
            var inv = CultureInfo.InvariantCulture;
            if (target == typeof(double))
            {
                if (source is int i) result = (double)i;
                else if (source is bool b) result = b ? 1.0 : 0.0;
                else if (source is string s && double.TryParse(s.Trim(), NumberStyles.Float, inv, out double d)) result = d;
            }
            else if (target == typeof(int))
            {
                if (source is double d) result = (int)Math.Round(d, MidpointRounding.AwayFromZero);
                else if (source is bool b) result = b ? 1 : 0;
                else if (source is string s && double.TryParse(s.Trim(), NumberStyles.Float, inv, out double v)) result = (int)Math.Round(v, MidpointRounding.AwayFromZero);
            }
            else if (target == typeof(bool))
            {
                if (source is double d) result = d != 0.0;
                else if (source is int i) result = i != 0;
                else if (source is string s)
                {
                    s = s.Trim().ToLowerInvariant();
                    if (s == "true" || s == "yes" || s == "1") result = true;
                    else if (s == "false" || s == "no" || s == "0") result = false;
                }
            }
            else if (target == typeof(string))
                result = source is IFormattable f ? f.ToString(null, inv) : source.ToString();
            else if (target == typeof(Point3d))
            {
                if (source is Plane pl) result = pl.Origin;
                else if (source is Vector3d v) result = new Point3d(v.X, v.Y, v.Z);
            }
            else if (target == typeof(Vector3d))
            {
                if (source is Point3d p) result = new Vector3d(p.X, p.Y, p.Z);
            }
            else if (target == typeof(Plane))
            {
                if (source is Point3d p) { var pl = Plane.WorldXY; pl.Origin = p; result = pl; }
            }
            else if (target == typeof(Interval))
            {
                if (source is double d) result = new Interval(0, d);
                else if (source is int i) result = new Interval(0, i);
            }
            // Every pair without a branch above fails here. So a line does not become a curve, and
            // text such as a coordinate triple does not become a point, although Grasshopper's
            // casts convert both.
            return result != null;
        }
    }
}
