namespace Beltelor.Core.SceneCapture;

using System.Xml.Linq;
using Beltelor.Core.Parsers;

/// <summary>
/// Independent structural validation of a written scene package — deliberately separate from
/// the writer so a defect gets caught by a second implementation rather than rubber-stamped by
/// the same code path that produced it.
/// </summary>
public static class ScenePackageValidator
{
    public const string CodeLoad = "LOAD";
    public const string CodeSchema = "SCHEMA";
    public const string CodeHashMismatch = "HASH_MISMATCH";
    public const string CodeMissingAsset = "MISSING_ASSET";
    public const string CodeExtraFile = "EXTRA_FILE";
    public const string CodeCanonicalForm = "CANONICAL_FORM";
    public const string CodeFrameStructure = "FRAME_STRUCTURE";
    public const string CodeFrameGeometry = "FRAME_GEOMETRY";
    public const string CodePathNotRelative = "PATH_NOT_RELATIVE";
    public const string CodePathOutsidePackage = "PATH_OUTSIDE_PACKAGE";
    public const string CodeToolGeometry = "TOOL_GEOMETRY";
    public const string CodeToolApproachAxis = "TOOL_APPROACH_AXIS";
    public const string CodeToolTcpWorldMismatch = "TOOL_TCP_WORLD_MISMATCH";
    public const string CodeToolSourceMode = "TOOL_SOURCE_MODE";
    public const string CodeToolTcpImplausible = "TOOL_TCP_IMPLAUSIBLE";
    public const string CodeGeometryObstacles = "GEOMETRY_OBSTACLES";
    public const string CodeProvenance = "PROVENANCE";
    public const string CodeProvenanceDuplicate = "PROVENANCE_DUPLICATE_PRODUCER";
    public const string CodeUrdf = "URDF";
    public const string CodeUrdfUnresolved = "URDF_UNRESOLVED_REF";
    public const string CodeUrdfUnresolvedDeclared = "URDF_UNRESOLVED_DECLARED";
    public const string CodeExpected = "EXPECTED";
    public const string CodeStl = "STL";

    /// <summary>
    /// A tool TCP farther than this from its declared flange is implausible for a tool tip and
    /// is a near-certain signature of a world-space plane mislabeled flange-local. Warning, not
    /// error: a genuinely long tool exists in principle.
    /// </summary>
    public const double PlausibleTcpOffsetMm = 500.0;

    public static ValidationReport Validate(ScenePackage pkg)
    {
        var report = new ValidationReport();

        // All issues go into one report in the order checks run; nothing stops after an error
        // except the early returns inside the helpers.
        void Error(string code, string file, string message) =>
            Add(code, ValidationSeverity.Error, file, message);
        void Warn(string code, string file, string message) =>
            Add(code, ValidationSeverity.Warning, file, message);
        void Add(string code, ValidationSeverity sev, string file, string message) =>
            report.Issues.Add(new ValidationIssue { Code = code, Severity = sev, File = file, Message = message });

        // --- Load errors first: the package never loaded. -----------------------------
        foreach (var load in pkg.LoadIssues)
            Error(CodeLoad, "(package)", load);

        // --- Schema ids. --------------------------------------------------------------
        void CheckSchema(string? actual, string expected, string file)
        {
            // A null id (document absent or its schema field null) is not reported here.
            if (actual != null && actual != expected)
                Error(CodeSchema, file, $"schema '{actual}' != expected '{expected}'.");
        }
        CheckSchema(pkg.Scene?.Schema, "beltelor.scene.v2", "scene.json");
        CheckSchema(pkg.Frames?.Schema, "beltelor.frames.v2", "frames.json");
        CheckSchema(pkg.Tool?.Schema, "beltelor.tool.v2", "tool/tool.json");
        CheckSchema(pkg.Provenance?.Schema, "beltelor.provenance.v1", "provenance.json");
        CheckSchema(pkg.Assets?.Schema, "beltelor.assets.v1", "assets.json");
        CheckSchema(pkg.Expected?.Schema, "beltelor.expected.v1", "expected.json");

        // The units string must match exactly, including case.
        if (pkg.Scene != null && pkg.Scene.Units != "millimetres")
            Error(CodeSchema, "scene.json", $"units '{pkg.Scene.Units}' != 'millimetres'.");
        if (pkg.Frames != null && pkg.Frames.Units != "millimetres")
            Error(CodeSchema, "frames.json", $"units '{pkg.Frames.Units}' != 'millimetres'.");

        // --- Asset index: hash/size drift, unknown files. -----------------------------
        if (pkg.Assets != null)
        {
            var indexed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in pkg.Assets.Assets)
            {
                indexed.Add(a.Path);
                var abs = pkg.AbsolutePath(a.Path);
                if (!File.Exists(abs)) { Error(CodeMissingAsset, a.Path, "indexed asset is missing from disk."); continue; }
                var sha = UrdfBundler.ComputeSha256(abs);
                if (!sha.Equals(a.Sha256, StringComparison.OrdinalIgnoreCase))
                    Error(CodeHashMismatch, a.Path, $"SHA-256 {sha} != indexed {a.Sha256}.");
                var bytes = new FileInfo(abs).Length;
                if (bytes != a.Bytes)
                    Error(CodeHashMismatch, a.Path, $"size {bytes} != indexed {a.Bytes}.");
            }
            // Determinism contract: rewriting an unchanged package must be byte-identical,
            // and that requires the asset index in the writer's stable ordinal-sorted order.
            // A hand-edited assets.json that passes every other check would otherwise diff on
            // the next write — exactly the artifact-churn this gate exists to catch.
            for (int i = 1; i < pkg.Assets.Assets.Count; i++)
            {
                // Each adjacent pair out of order or equal adds its own error, so one misplaced
                // entry can add two. Duplicate paths also fail because the test is >= 0.
                if (string.CompareOrdinal(pkg.Assets.Assets[i - 1].Path, pkg.Assets.Assets[i].Path) >= 0)
                    Error(CodeSchema, "assets.json",
                        "asset index is not strictly ordinal-ordered by path (determinism contract).");
            }
            // The stray-file scan runs only when an asset index was loaded.
            foreach (var file in Directory.GetFiles(pkg.RootDir, "*", SearchOption.AllDirectories))
            {
                // Relative paths are normalised to forward slashes so they match the index's
                // ordinal keys on any OS.
                var rel = file.Substring(pkg.RootDir.Length).TrimStart(Path.DirectorySeparatorChar, '/')
                    .Replace(Path.DirectorySeparatorChar, '/');
                // assets.json is exempt because the index cannot list itself.
                if (rel == "assets.json") continue;
                if (!indexed.Contains(rel))
                    Error(CodeExtraFile, rel, "file on disk is not in the asset index — stale or foreign content.");
            }
        }

        // --- Canonical re-serialization: proves the writer owns the bytes. ------------
        void CheckCanonical<T>(string file, T? doc, Func<T, string> write) where T : class
        {
            // This is skipped when the document did not parse or its raw bytes were not captured.
            // The comparison is byte-exact against UTF-8 without BOM, so a BOM, different
            // whitespace or different line endings all fail.
            if (doc == null || !pkg.RawJson.TryGetValue(file, out var original)) return;
            byte[] regenerated;
            try { regenerated = ScenePackageSerializer.Utf8NoBom.GetBytes(write(doc)); }
            catch (Exception ex) { Error(CodeCanonicalForm, file, "re-serialization failed: " + ex.Message); return; }
            if (!original.SequenceEqual(regenerated))
                Error(CodeCanonicalForm, file, "document is not in canonical writer form (parse→re-serialize differs byte-wise).");
        }
        CheckCanonical("scene.json", pkg.Scene, ScenePackageSerializer.WriteScene);
        CheckCanonical("frames.json", pkg.Frames, ScenePackageSerializer.WriteFrames);
        CheckCanonical("tool/tool.json", pkg.Tool, ScenePackageSerializer.WriteTool);
        CheckCanonical("provenance.json", pkg.Provenance, ScenePackageSerializer.WriteProvenance);
        CheckCanonical("assets.json", pkg.Assets, ScenePackageSerializer.WriteAssets);
        CheckCanonical("expected.json", pkg.Expected, ScenePackageSerializer.WriteExpected);

        // --- Frames content. ----------------------------------------------------------
        if (pkg.Frames != null)
        {
            var fd = pkg.Frames;
            // The frame count is the total number of planes over all branches: branches of 3 and 4
            // planes give 7.
            var actualFrames = fd.Branches.Sum(b => b.Planes.Count);
            if (fd.BranchCount != fd.Branches.Count)
                Error(CodeFrameStructure, "frames.json", $"branchCount {fd.BranchCount} != actual {fd.Branches.Count}.");
            if (fd.FrameCount != actualFrames)
                Error(CodeFrameStructure, "frames.json", $"frameCount {fd.FrameCount} != actual {actualFrames}.");

            // The default string comparer is ordinal, so keys match exactly.
            var seenPaths = new HashSet<string>();
            foreach (var br in fd.Branches)
            {
                // The path is the branch's identity — two branches sharing one silently merge
                // or shadow, so it must be unique. (The index itself is order-locked by the
                // canonical-form gate.)
                var key = string.Join(";", br.Path ?? Array.Empty<int>());
                if (!seenPaths.Add(key))
                    Error(CodeFrameStructure, "frames.json", $"duplicate branch path {{{key}}}.");

                if (br.Count != br.Planes.Count)
                    Error(CodeFrameStructure, "frames.json",
                        $"branch {{{key}}}: count {br.Count} != actual {br.Planes.Count}.");
                for (int i = 0; i < br.Planes.Count; i++)
                {
                    var p = br.Planes[i];
                    // The finiteness check must come first: a NaN orthonormality error compares
                    // false against 1e-6 and would pass silently, so non-finite planes skip that
                    // check.
                    if (!PlaneMath.AllFinite(p))
                    {
                        Error(CodeFrameGeometry, "frames.json",
                            $"branch {{{key}}} plane {i}: non-finite component.");
                        continue;
                    }
                    var err = PlaneMath.OrthonormalityError(p);
                    if (err > 1e-6)
                        Error(CodeFrameGeometry, "frames.json",
                            $"branch {{{key}}} plane {i}: axes not orthonormal/right-handed (error {err:E2}).");
                }
            }
            if (pkg.Scene != null)
            {
                if (pkg.Scene.FrameCount != actualFrames)
                    Error(CodeFrameStructure, "scene.json",
                        $"process.frameCount {pkg.Scene.FrameCount} != frames.json {actualFrames}.");
                if (pkg.Scene.BranchCount != fd.Branches.Count)
                    Error(CodeFrameStructure, "scene.json",
                        $"process.branchCount {pkg.Scene.BranchCount} != frames.json {fd.Branches.Count}.");
            }
        }

        // --- Scene path references: exist, are package-relative. ----------------------
        if (pkg.Scene != null)
        {
            // Every field that names a package file. The obstacle set has TWO homes — the
            // legacy singular 'tableFile' and the 'obstacleFiles' list — and
            // <see cref="SceneDoc.ResolvedObstacleFiles"/> unifies them; checking only the
            // legacy name would leave obstacle files unchecked.
            var fileFields = new List<(string Field, string? Path)>
            {
                ("robot.urdfFile", pkg.Scene.RobotUrdfFile),
                ("process.framesFile", pkg.Scene.FramesFile),
                ("process.provenanceFile", pkg.Scene.ProvenanceFile),
                ("tool.toolFile", pkg.Scene.ToolFile),
                ("geometry.workpieceFile", pkg.Scene.WorkpieceFile),
                ("expectedFile", pkg.Scene.ExpectedFile),
            };
            // The tool mesh is optional and listed only when set; every other field in the list is
            // treated as required.
            if (pkg.Scene.ToolMeshFile != null)
                fileFields.Add(("tool.meshFile", pkg.Scene.ToolMeshFile));
            // Only an error is raised here; checking continues with the unified list below.
            if (pkg.Scene.TableFile != null && pkg.Scene.ObstacleFiles.Count > 0)
                // Two homes for one concept is the churn-class defect in miniature: a producer
                // emitting both can write them with different contents, and which one the
                // reader honors becomes implementation-defined.
                Error(CodeGeometryObstacles, "scene.json",
                    $"geometry carries BOTH the legacy 'tableFile' ('{pkg.Scene.TableFile}') and " +
                    $"'obstacleFiles' ({pkg.Scene.ObstacleFiles.Count} entries) — the obstacle set would " +
                    "have two sources that can disagree. Keep exactly one.");
            var unifiedObstacles = pkg.Scene.ResolvedObstacleFiles;
            // Labels follow whichever home is in use: indexed obstacleFiles entries when that list
            // is non-empty, otherwise the legacy tableFile name.
            for (int oi = 0; oi < unifiedObstacles.Count; oi++)
                fileFields.Add((pkg.Scene.ObstacleFiles.Count > 0
                                    ? $"geometry.obstacleFiles[{oi}]"
                                    : "geometry.tableFile", unifiedObstacles[oi]));
            foreach (var reportFile in pkg.Scene.Reports)
                fileFields.Add(("reports[]", reportFile));

            foreach (var (field, rel) in fileFields)
            {
                // A null or blank value is reported as a schema error, not a missing asset.
                if (string.IsNullOrWhiteSpace(rel)) { Error(CodeSchema, "scene.json", $"{field} is missing."); continue; }
                // Existence is only probed for paths that passed the relative check, so absolute
                // or escaping paths are never looked up on disk.
                if (!IsRelativePackagePath(rel))
                    Error(CodePathNotRelative, "scene.json",
                        $"{field} = '{rel}' is not a package-relative path (absolute paths belong in provenance only).");
                else if (!File.Exists(pkg.AbsolutePath(rel)))
                    Error(CodeMissingAsset, "scene.json", $"{field} = '{rel}' does not exist.");
            }
        }

        // --- Tool geometry and the flange/TCP/approach axis contract. -----------------
        if (pkg.Tool != null)
            ValidateTool(pkg, Error, Warn);

        // --- Provenance as a generic bag: records are objects with required metadata,
        //     producers are unique (duplicates make settings ambiguous).
        if (pkg.Provenance != null)
        {
            for (int i = 0; i < pkg.Provenance.Records.Count; i++)
            {
                var r = pkg.Provenance.Records[i];
                if (r.Data == null)
                    Error(CodeProvenance, "provenance.json", $"record {i}: 'data' is not a JSON object.");
                if (string.IsNullOrWhiteSpace(r.Producer))
                    Error(CodeProvenance, "provenance.json", $"record {i}: missing 'producer' field.");
                if (string.IsNullOrWhiteSpace(r.RecordSchema))
                    Error(CodeProvenance, "provenance.json", $"record {i}: missing 'schema' field.");
            }
            // Producers are grouped ignoring case, so "Cam" and "cam" count as duplicates. Blank
            // producers are left out because they are already reported above.
            foreach (var dup in pkg.Provenance.Records.Where(r => !string.IsNullOrWhiteSpace(r.Producer))
                                      .GroupBy(r => r.Producer, StringComparer.OrdinalIgnoreCase)
                                      .Where(g => g.Count() > 1))
            {
                Error(CodeProvenanceDuplicate, "provenance.json",
                    $"duplicate producer '{dup.Key}' ({dup.Count()} records) — settings would be ambiguous.");
            }
        }

        // --- Expected outputs: relationship, not constants. ---------------------------
        if (pkg.Expected != null && pkg.Expected.Status != "not-captured" && pkg.Expected.Status != "captured")
        {
            Warn(CodeExpected, "expected.json", $"unrecognized status '{pkg.Expected.Status}'.");
        }

        // --- URDF: mesh references bundled, relative, and resolving. ------------------
        if (pkg.Scene?.RobotUrdfFile != null && IsRelativePackagePath(pkg.Scene.RobotUrdfFile))
        {
            ValidateUrdf(pkg, pkg.Scene.RobotUrdfFile, DeclaredUnresolvedReferences(pkg),
                         Error, Warn);
        }

        // --- Mesh files: binary-STL triangle-count sanity. ----------------------------
        var meshFiles = new List<string?> { pkg.Scene?.WorkpieceFile, pkg.Scene?.ToolMeshFile };
        if (pkg.Scene != null)
            meshFiles.AddRange(pkg.Scene.ResolvedObstacleFiles);
        foreach (var rel in meshFiles)
        {
            // Absent or non-relative entries are skipped, and missing files are skipped at 273;
            // both cases were reported earlier.
            if (rel == null || !IsRelativePackagePath(rel)) continue;
            var abs = pkg.AbsolutePath(rel);
            if (File.Exists(abs)) CheckBinaryStl(abs, rel, Error);
        }

        return report;
    }

    /// <summary>
    /// Tool frame contract — the checks behind the flange-local/world/approach-axis defect
    /// family and behind the HAS_WORLD_AXIS plausibility cross-check.
    /// </summary>
    private static void ValidateTool(ScenePackage pkg,
                                     Action<string, string, string> error,
                                     Action<string, string, string> warn)
    {
        // The caller invokes this only when pkg.Tool is non-null.
        var tool = pkg.Tool!;

        // (a) tcpInFlange must be a genuinely flange-local, orthonormal, right-handed plane.
        if (tool.TcpInFlange == null || !PlaneMath.AllFinite(tool.TcpInFlange))
        {
            error(CodeToolGeometry, "tool/tool.json", "tcpInFlange missing or non-finite.");
            // Returns early because every later check dereferences TcpInFlange.
            return;
        }
        var pErr = PlaneMath.OrthonormalityError(tool.TcpInFlange);
        if (pErr > 1e-6)
            error(CodeToolGeometry, "tool/tool.json",
                $"tcpInFlange axes not orthonormal/right-handed (error {pErr:E2}).");

        // (b) approachAxisInFlange must EQUAL tcpInFlange.zAxis exactly — it is derived.
        if (tool.ApproachAxisInFlange == null || tool.ApproachAxisInFlange.Length != 3)
        {
            error(CodeToolApproachAxis, "tool/tool.json", "approachAxisInFlange missing.");
        }
        else
        {
            // Deviation is the largest single-component difference. Approach (0,0,1) against zAxis
            // (0,0.001,1) gives 0.001, well over 1e-6.
            var dev = Math.Max(Math.Max(
                Math.Abs(tool.ApproachAxisInFlange[0] - tool.TcpInFlange.ZAxis[0]),
                Math.Abs(tool.ApproachAxisInFlange[1] - tool.TcpInFlange.ZAxis[1])),
                Math.Abs(tool.ApproachAxisInFlange[2] - tool.TcpInFlange.ZAxis[2]));
            if (dev > 1e-6)
                error(CodeToolApproachAxis, "tool/tool.json",
                    $"approachAxisInFlange ({Fmt3(tool.ApproachAxisInFlange)}) != tcpInFlange.zAxis " +
                    $"({Fmt3(tool.TcpInFlange.ZAxis)}) — the approach axis is derived, a disagreeing stored " +
                    "axis is the world-axis defect signature.");
        }

        // (c) sourceTcpMode + the HAS_WORLD_AXIS plausibility cross-check.
        switch (tool.SourceTcpMode)
        {
            case "derived-from-world-reference":
                if (tool.SourceTcpWorld == null || tool.FlangeReferenceWorld == null)
                {
                    error(CodeToolSourceMode, "tool/tool.json",
                        "sourceTcpMode=derived-from-world-reference requires sourceTcpWorld AND flangeReferenceWorld.");
                    break;
                }
                // The world TCP is re-expressed in the recorded flange reference and compared with
                // the stored flange-local plane, so both world planes must be present.
                var expressed = PlaneMath.ExpressInFrame(tool.FlangeReferenceWorld, tool.SourceTcpWorld);
                var diff = PlaneMath.MaxAbsDifference(expressed, tool.TcpInFlange);
                if (diff > 1e-6)
                    error(CodeToolTcpWorldMismatch, "tool/tool.json",
                        $"tcpInFlange origin ({Fmt3(tool.TcpInFlange.Origin)}) disagrees with the flange-local " +
                        $"expression of sourceTcpWorld ({Fmt3(expressed.Origin)}) by {diff:F3} mm — " +
                        "tcpInFlange appears to be a WORLD-space plane serialized under a flange-local name.");
                break;
            case "tool-data-input":
            case "flange-local-input":
                // Non-derived modes must not carry a world TCP. A lone flangeReferenceWorld is not
                // checked.
                if (tool.SourceTcpWorld != null)
                    error(CodeToolSourceMode, "tool/tool.json",
                        $"sourceTcpWorld is recorded but sourceTcpMode='{tool.SourceTcpMode}' — a world " +
                        "source requires mode derived-from-world-reference (and its cross-check).");
                break;
            case null:
                error(CodeToolSourceMode, "tool/tool.json", "sourceTcpMode is missing.");
                break;
            default:
                error(CodeToolSourceMode, "tool/tool.json", $"unknown sourceTcpMode '{tool.SourceTcpMode}'.");
                break;
        }

        // This warning runs whatever the source-mode outcome above; it never raises an error.
        var tcpOffset = PlaneMath.Length(tool.TcpInFlange.Origin);
        if (tcpOffset > PlausibleTcpOffsetMm)
            warn(CodeToolTcpImplausible, "tool/tool.json",
                $"TCP offset {tcpOffset:F1} mm from the flange exceeds {PlausibleTcpOffsetMm:F0} mm — " +
                "implausible for a tool tip; check for a world-space plane mislabeled flange-local.");

        // Comparing the two presence flags with != flags the case where exactly one of the pair is
        // set.
        if ((tool.MeshFile != null) != (tool.MeshCoordinateSpace != null))
            error(CodeToolGeometry, "tool/tool.json",
                "meshFile and meshCoordinateSpace must be present together.");
        if (tool.MeshCoordinateSpace != null && tool.MeshCoordinateSpace != "flange-local")
            error(CodeToolGeometry, "tool/tool.json",
                $"meshCoordinateSpace '{tool.MeshCoordinateSpace}' — tool meshes must be flange-local.");
    }

    /// <summary>
    /// Mesh references the capture declared unresolved at capture time, read from the
    /// capture's own provenance record (so the declaration lives exactly once, in the data
    /// the reader already trusts). An empty set is a conforming package whose capture had no
    /// resolution failures.
    /// </summary>
    public static HashSet<string> DeclaredUnresolvedReferences(ScenePackage pkg)
    {
        var declared = new HashSet<string>(StringComparer.Ordinal);
        // Only the first record with the capture schema is read; later capture records are
        // ignored. A missing record yields an empty set.
        var record = pkg.Provenance?.Records?.FirstOrDefault(
            r => r.RecordSchema == "beltelor.provenance.capture.v1");
        if (record?.Data?.Get("settings") is JsonObject settings &&
            settings.Get("unresolvedUrdfReferences") is JsonArray refs)
        {
            // Non-string array items are skipped without an issue.
            foreach (var n in refs.Items)
                if (n is JsonString s) declared.Add(s.Value);
        }
        return declared;
    }

    /// <summary>
    /// URDF discipline: every mesh filename package-relative, none escaping the package,
    /// none machine-specific absolute, and each must resolve — through URDFParser's OWN
    /// resolution logic, so a package that validates here also loads there.
    /// </summary>
    private static void ValidateUrdf(ScenePackage pkg, string urdfRelative,
                                     HashSet<string> declaredUnresolved, Action<string, string, string> error,
                                     Action<string, string, string> warn)
    {
        var abs = pkg.AbsolutePath(urdfRelative);
        if (!File.Exists(abs)) return;
        XDocument doc;
        try { doc = XDocument.Load(abs); }
        catch (Exception ex) { error(CodeUrdf, urdfRelative, "URDF XML parse failed: " + ex.Message); return; }

        var dir = Path.GetDirectoryName(abs)!;
        // The trailing separator keeps a sibling folder whose name starts with the root's name
        // (root "pkg", file under "pkg2") from passing the prefix test at 454.
        var rootFull = Path.GetFullPath(pkg.RootDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        // Every attribute named 'filename' anywhere in the document is checked, not only those on
        // mesh elements.
        foreach (var attr in doc.Descendants().Attributes("filename"))
        {
            // Lookups are ordinal and exact against the trimmed value, so a declared entry with
            // surrounding whitespace or different case does not match.
            var reference = attr.Value.Trim();
            if (string.IsNullOrWhiteSpace(reference)) continue;
            var declared = declaredUnresolved.Contains(reference);

            if (IsMachineSpecificPath(reference))
            {
                error(CodePathNotRelative, urdfRelative,
                    $"mesh reference '{reference}' is a machine-specific path — bundling must rewrite every " +
                    "reference; absolute paths belong in provenance only.");
                continue;
            }
            // Exact "package://" scheme prefix (case-insensitive on the scheme token) — NOT a
            // substring test, so an ordinary relative path that merely contains the text
            // (e.g. "subdir/package://backup.stl") is still checked as a path.
            if (reference.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
            {
                // ROS package:// scheme resolves outside the bundle. Accepted ONLY when the
                // capture declared it unresolved (recorded in its provenance) — that is a
                // known mesh-inventory gap the warning names, distinct from the actionable
                // kind where bundling failed to rewrite a resolvable reference.
                if (declared)
                    warn(CodeUrdfUnresolvedDeclared, urdfRelative,
                        $"mesh reference '{reference}' was missing at capture time (declared in the capture provenance record) — the loader will proceed without this mesh.");
                else
                    error(CodePathNotRelative, urdfRelative,
                        $"mesh reference '{reference}' is not package-relative and is not declared unresolved — " +
                        "bundling must rewrite every resolvable reference.");
                continue;
            }
            if (!IsRelativePackagePath(reference))
            {
                error(CodePathNotRelative, urdfRelative, $"mesh reference '{reference}' is not a package-relative path.");
                continue;
            }

            // Resolution is relative to the URDF's own directory, not the package root, matching
            // how URDFParser loads the same file.
            var resolved = URDFParser.ResolveMeshReference(dir, reference);
            if (resolved == null || !File.Exists(resolved))
            {
                // A declared-unresolved reference is the capture's debt the provenance
                // already names (the loader proceeds without it) — WARN, not error, or a
                // package whose only flaw is an inventory gap reads as exhibiting the
                // unbundled-reference defect it is not.
                if (declared)
                    warn(CodeUrdfUnresolvedDeclared, urdfRelative,
                        $"mesh reference '{reference}' was missing at capture time (declared).");
                else
                    error(CodeUrdfUnresolved, urdfRelative,
                        $"mesh reference '{reference}' does not resolve to a file (URDFParser resolution).");
            }
            else if (!Path.GetFullPath(resolved).StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                error(CodePathOutsidePackage, urdfRelative,
                    $"mesh reference '{reference}' resolves outside the package root ({resolved}).");
            }
        }
    }

    /// <summary>
    /// True for references no robot loader can honor: backslash, POSIX absolute, drive
    /// letter, or a file:// URI.
    /// </summary>
    public static bool IsMachineSpecificPath(string reference)
    {
        if (reference.Contains('\\')) return true;
        if (reference.StartsWith("/")) return true;
        // A colon as the second character catches drive-letter forms such as "C:".
        if (reference.Length >= 2 && reference[1] == ':') return true;
        if (reference.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Binary-STL sanity: 80-byte header + u32 face count + 50 bytes/face = exact length.</summary>
    private static void CheckBinaryStl(string absPath, string relPath, Action<string, string, string> error)
    {
        try
        {
            using var fs = File.OpenRead(absPath);
            // 84 bytes is the minimum: an 80-byte header plus the 4-byte face count.
            if (fs.Length < 84) { error(CodeStl, relPath, $"file too small for binary STL ({fs.Length} bytes)."); return; }
            var header = new byte[84];
            // Read can return fewer bytes than requested, so a short read is treated as
            // truncation.
            if (fs.Read(header, 0, 84) < 84) { error(CodeStl, relPath, "truncated STL header."); return; }
            var faces = BitConverter.ToUInt32(header, 80);
            // The sum is computed in long so a large face count times 50 cannot overflow. 12 faces
            // give 84 + 600 = 684 bytes.
            var expected = 84L + (long)faces * 50L;
            if (fs.Length != expected)
                error(CodeStl, relPath, $"binary STL size {fs.Length} != 84 + {faces} faces × 50 = {expected}.");
            // Reported even when the size matches, for an 84-byte file that declares zero faces.
            if (faces == 0) error(CodeStl, relPath, "STL contains zero faces.");
        }
        catch (Exception ex) { error(CodeStl, relPath, "STL read failed: " + ex.Message); }
    }

    /// <summary>True for a package-relative forward-slash path with no escape segments.</summary>
    public static bool IsRelativePackagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.Contains('\\')) return false;
        if (path.StartsWith("/")) return false;
        if (path.Length >= 2 && path[1] == ':') return false;
        if (path.Contains("://")) return false;
        // Empty segments from "a//b", a trailing slash or a leading "./" are rejected, as are "."
        // and "..".
        if (path.Split('/').Any(s => s == ".." || s == "." || s.Length == 0)) return false;
        return true;
    }

    private static string Fmt3(double[] v) => $"{v[0]:F3}, {v[1]:F3}, {v[2]:F3}";
}
