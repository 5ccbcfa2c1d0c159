// Stand-in for RhinoCommon's GeometryBase (user strings, bounding boxes) and the B-rep family, which is not rebuilt.
namespace Rhino.Geometry;

public abstract partial class GeometryBase
{
    private Dictionary<string, string> _userStrings = new Dictionary<string, string>();

    public virtual bool IsValid => false;

    /// <summary>Transforms the geometry in place; false when the type cannot be transformed.</summary>
    public virtual bool Transform(Transform xform) => false;

    internal virtual IEnumerable<Point3d> BoxPoints() => Array.Empty<Point3d>();

    public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPoints());

    /// <summary>Bounding box in the plane's coordinates.</summary>
    public BoundingBox GetBoundingBox(Plane plane)
    {
        var box = BoundingBox.Unset;
        foreach (var p in BoxPoints())
        {
            plane.RemapToPlaneSpace(p, out Point3d local);
            box.Union(local);
        }
        return box;
    }

    public virtual GeometryBase Duplicate()
    {
        var copy = (GeometryBase)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings);
        return copy;
    }

    /// <summary>Attaches a string; a null value removes the key.</summary>
    public bool SetUserString(string key, string value)
    {
        if (key == null) return false;
        if (value == null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    public string GetUserString(string key) => key != null && _userStrings.TryGetValue(key, out var v) ? v : null;
}

/// <summary>Present so callers can test for it; B-rep geometry is not rebuilt.</summary>
public partial class Brep : GeometryBase
{
    public static Brep TryConvertBrep(GeometryBase geometry) => geometry as Brep;
}

public abstract partial class Surface : GeometryBase
{
    /// <summary>Surface-to-B-rep conversion is not rebuilt: always null.</summary>
    public Brep ToBrep() => null;
}

public partial class Extrusion : Surface { }

public partial class SubD : GeometryBase { }

public partial class MeshingParameters
{
    public static MeshingParameters Default => new MeshingParameters();
    public static MeshingParameters FastRenderMesh => new MeshingParameters();
}
