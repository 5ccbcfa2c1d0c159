namespace Beltelor.Core.SceneCapture;

/// <summary>Package-relative names shared by the writer and the component.</summary>
public static class ScenePackageSchema
{
    /// <summary>Obstacles are named by wire position: geometry/obstacle_0.stl, obstacle_1.stl …</summary>
    public static string ObstacleFile(int i) => "geometry/obstacle_" + i + ".stl";
}

/// <summary>
/// A scene package as read from disk: the six documents (null when missing or unparsable, with
/// the reason in <see cref="LoadIssues"/>) and the exact bytes each was read from.
/// </summary>
public sealed class ScenePackage
{
    public string RootDir = null!;
    public List<string> LoadIssues = new();
    public SceneDoc? Scene;
    public FramesDoc? Frames;
    public ToolDoc? Tool;
    public ProvenanceDoc? Provenance;
    public AssetsDoc? Assets;
    public ExpectedDoc? Expected;

    /// <summary>Raw file bytes keyed by package-relative document name ("scene.json", "tool/tool.json" …).</summary>
    public Dictionary<string, byte[]> RawJson = new(StringComparer.Ordinal);

    public string AbsolutePath(string packageRelative)
        => Path.Combine(RootDir, packageRelative.Replace('/', Path.DirectorySeparatorChar));
}

public static class ScenePackageReader
{
    /// <summary>Reads every document of the package in <paramref name="dir"/>; never throws for a missing or malformed document.</summary>
    public static ScenePackage Load(string dir)
    {
        var pkg = new ScenePackage { RootDir = Path.GetFullPath(dir) };
        pkg.Scene = Read(pkg, "scene.json", ScenePackageSerializer.ReadScene);
        pkg.Frames = Read(pkg, "frames.json", ScenePackageSerializer.ReadFrames);
        pkg.Tool = Read(pkg, "tool/tool.json", ScenePackageSerializer.ReadTool);
        pkg.Provenance = Read(pkg, "provenance.json", ScenePackageSerializer.ReadProvenance);
        pkg.Assets = Read(pkg, "assets.json", ScenePackageSerializer.ReadAssets);
        pkg.Expected = Read(pkg, "expected.json", ScenePackageSerializer.ReadExpected);
        return pkg;
    }

    private static T? Read<T>(ScenePackage pkg, string file, Func<string, T> parse) where T : class
    {
        var abs = pkg.AbsolutePath(file);
        if (!File.Exists(abs))
        {
            pkg.LoadIssues.Add(file + ": file is missing.");
            return null;
        }
        var bytes = File.ReadAllBytes(abs);
        pkg.RawJson[file] = bytes;
        try { return parse(ScenePackageSerializer.Utf8NoBom.GetString(bytes)); }
        catch (FormatException ex)
        {
            pkg.LoadIssues.Add(file + ": " + ex.Message);
            return null;
        }
    }
}
