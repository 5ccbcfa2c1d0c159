namespace Beltelor.Core.SceneCapture;

using Rhino.Geometry;

/// <summary>
/// The host boundary for full-scene save: everything the core needs, expressed in plain
/// Rhino geometry types — no Rhino.DocObjects, no UI. The host adapters build one of these
/// from their own object handling; the core writes the package.
/// </summary>
public sealed class SceneExportInput
{
    /// <summary>Scene name (logical identity).</summary>
    public string SceneName = null!;

    /// <summary>Parent folder under which the per-scene folder is created.</summary>
    public string OutputFolder = null!;

    /// <summary>Path to the robot URDF — the robot identity is the URDF itself.</summary>
    public string UrdfPath = null!;

    public Mesh? WorkpieceMesh;
    /// <summary>
    /// Each obstacle mesh must be package-bundled binary STL with a non-zero face count to
    /// validate.
    /// </summary>
    public List<Mesh> ObstacleMeshes = new();

    /// <summary>Effector context; null when the host has no tool object.</summary>
    public ToolExportInput? Tool;

    public List<FrameBranchInput> Branches = new();

    /// <summary>Source tool/scene record files, archived into provenance.</summary>
    public List<string> ProvenanceJson = new();

    /// <summary>Narrative reports (checker logs, human summaries) archived as package files.</summary>
    public List<ReportInput> Reports = new();

    /// <summary>
    /// Free-text capture notes (robot/frame/tool source, operator notes).
    /// </summary>
    public string? Notes;
}

/// <summary>A tool-frame branch with its serialized flange-local planes [flange, TCP..., tip].</summary>
public sealed class FrameBranchInput
{
    /// <summary>
    /// The joined path is the branch identity; the validator rejects two branches with the same
    /// path.
    /// </summary>
    public int[] Path = null!;
    /// <summary>
    /// The validator counts every plane here toward the scene frame count, and each must be finite
    /// and orthonormal.
    /// </summary>
    public List<Plane> Planes = new();
}

/// <summary>Tool geometry, frame, mass, and source-mode inputs.</summary>
public sealed class ToolExportInput
{
    public string Name = "tool";

    /// <summary>Flange+TCP plane serialized FLANGE-LOCAL (the <c>tcpInFlange</c> contract).</summary>
    public Plane TcpInFlange = Plane.WorldXY;

    public double WeightKg;
    public Point3d CentroidInFlange = Point3d.Origin;

    /// <summary>Flange-local tool mesh; null = no tool geometry.</summary>
    public Mesh? MeshInFlange;

    /// <summary>
    /// How the TCP was obtained: <c>tool-data-input</c> | <c>derived-from-world-reference</c>
    /// | <c>flange-local-input</c>. <c>derived-from-world-reference</c> additionally requires
    /// the world sources below.
    /// </summary>
    public string SourceTcpMode = "tool-data-input";

    /// <summary>World TCP plane the local plane was derived from.</summary>
    public Plane? SourceTcpWorld;

    /// <summary>World flange reference the local plane was derived against.</summary>
    public Plane? FlangeReferenceWorld;
}

/// <summary>A named text report.</summary>
public sealed class ReportInput
{
    public string? Name;
    public string? Text;
}

/// <summary>What a full-scene save wrote, plus the messages the host should surface.</summary>
public sealed class SceneExportResult
{
    public string? SceneFolder;
    public SceneDoc? Scene;
    public FramesDoc? Frames;
    public ToolDoc? Tool;
    public ProvenanceDoc? Provenance;
    public AssetsDoc? Assets;
    public List<string> Messages = new();
    public List<string> Warnings = new();

    /// <summary>
    /// Mesh references in the written URDF that did not resolve.
    /// </summary>
    public List<string> UnresolvedUrdfReferences = new();
}
