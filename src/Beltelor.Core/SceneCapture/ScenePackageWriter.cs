/*
 * Export is the only public entry point besides ToPlaneDto. It checks every input first: frames,
 * tool, obstacle and workpiece meshes, tool reach and report names. Only then does it create the
 * scene folder, rebuild robot/ through UrdfBundler, and write the JSON documents and STL meshes
 * with temp-then-move replacement. The writtenFiles list, filled by WriteText, WriteStl and the
 * robot/ enumeration, is shared state: the stale sweep keeps what it names, and the sorted
 * assets.json index is built from it. That is why the sweep runs after every write and the index
 * is written last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Beltelor.Core.Models;
using Rhino.Geometry;

namespace Beltelor.Core.SceneCapture
{
    /// <summary>
    /// Writes a schema-version-1 scene package. Artifacts are written with
    /// replace semantics (write-temp + move) and stale owned artifacts from a previous
    /// export (files since dropped by the pipeline) are removed; <b>foreign files</b> in the
    /// folder are never deleted and are surfaced as warnings. expected.json is preserved on
    /// ordinary re-export (a human-authored oracle must never vanish silently).
    /// </summary>
    public static class ScenePackageWriter
    {
        /// <summary>
        /// Recorded as writerVersion in the exporter's own capture provenance record.
        /// </summary>
        public const string WriterVersion = "1";

        /// <summary>
        /// Each input check that can throw, BuildFramesDoc, BuildToolDoc, the mesh checks, the
        /// reach check and NormalizeReports, runs before Directory.CreateDirectory, so a rejected
        /// input creates no scene folder. The SceneExportResult fields other than Messages and
        /// Warnings are set only when every step succeeds.
        /// </summary>
        public static SceneExportResult Export(SceneExportInput input)
        {
            SceneExportResult result = new SceneExportResult();

            if (string.IsNullOrWhiteSpace(input.SceneName))
            {
                throw new ArgumentException("sceneName is required.");
            }

            // The sanitized name is used as the folder name, the scene name in scene.json and
            // provenance, and the prefix of STL solid names; for example "cell/a" becomes
            // "cell_a".
            string sceneName = UrdfBundler.SanitizeFileName(input.SceneName.Trim());

            if (string.IsNullOrWhiteSpace(input.OutputFolder))
            {
                throw new ArgumentException("outputFolder is required.");
            }

            // Relative package paths are later computed by cutting sceneFolder.Length characters
            // off Directory.GetFiles results, so sceneFolder has to be the same absolute form
            // those calls return.
            string sceneFolder = Path.Combine(Path.GetFullPath(input.OutputFolder.Trim()), sceneName);

            FramesDoc frames = BuildFramesDoc(input.Branches);
            ToolDoc tool = BuildToolDoc(input.Tool);

            // Validate wire positions BEFORE creating the folder / bundling assets: obstacles
            // are named by their index, so an unusable one is never skipped.
            List<Mesh> obstacles = input.ObstacleMeshes ?? new List<Mesh>();
            for (int i = 0; i < obstacles.Count; i++)
            {
                if (!IsUsableMesh(obstacles[i]))
                {
                    throw new ArgumentException(
                        "obstacle "
                        + i
                        + " contains no exportable geometry. Obstacles are indexed by wire "
                        + "position (the collision histogram names them obstacle_0, "
                        + "obstacle_1 …), so a missing one is never skipped — fix the wiring.");
                }
            }

            // The tool mesh is optional: without it tool.json carries no mesh fields, scene.json
            // has no ToolMeshFile, and a tool.stl left by an earlier export is removed by the
            // sweep because tool/ is owned.
            bool hasToolMesh = IsUsableMesh(input.Tool.MeshInFlange);
            // Unlike the tool mesh, the workpiece mesh is mandatory.
            if (!IsUsableMesh(input.WorkpieceMesh))
            {
                throw new ArgumentException("workpiece mesh contains no exportable geometry.");
            }

            if (hasToolMesh)
            {
                tool.MeshFile = "tool.stl";
                tool.MeshCoordinateSpace = "flange-local";

                // A capture is a durable artifact every re-run loads its TCP and collision tool
                // mesh from, so this REFUSES to write a scene for a tool body that cannot reach
                // its own TCP.
                ToolReachMeasurement tr = ToolMeshReach.Measure(input.Tool.MeshInFlange, input.Tool.TcpInFlange);
                // The reach check runs only when a tool mesh is wired. A measurement past
                // ToolMeshReach.DefaultToleranceMm aborts before any file is written.
                if (tr.Exceeds(ToolMeshReach.DefaultToleranceMm))
                {
                    throw new ArgumentException(
                        ToolMeshReach.ShortfallMessage(tr)
                        + "\n\nThis is a capture, so it is refused rather than warned about: "
                        + "tool/tool.stl IS the __tool__ collision body every re-run from "
                        + "this package will use, and a body that stops short collides LESS "
                        + "— the package would certify a tool that is not the one on the "
                        + "robot, and no feasibility number in it could ever reveal that. "
                        + "Wire a mesh of the WHOLE assembly past the flange, mount "
                        + "included.");
                }
            }

            // Report names are normalized here, before the folder exists, so duplicate names after
            // sanitization throw without touching disk.
            List<ReportInput> reports = NormalizeReports(input.Reports);

            // A no-op when the folder already exists; re-export writes into it and relies on
            // replace semantics plus the sweep.
            Directory.CreateDirectory(sceneFolder);

            // Holds forward-slash package-relative paths of every file this run produced or
            // deliberately kept, such as a preserved expected.json.
            List<string> writtenFiles = new List<string>();

            string bundledRobot = PackagePath(sceneFolder, "robot");
            // robot/ is removed as a whole before bundling, so content-hashed assets from an
            // earlier URDF cannot linger. Afterwards everything under robot/ comes from this
            // Bundle call.
            if (Directory.Exists(bundledRobot))
            {
                Directory.Delete(bundledRobot, true);
            }

            // Bundle throws on a missing or unparseable URDF. At that point the scene folder
            // exists and robot/ has already been deleted.
            UrdfBundleResult urdfResult = UrdfBundler.Bundle(input.UrdfPath, sceneFolder);
            // Unresolved references do not stop the export: they are kept as a list on the result,
            // mirrored into Warnings, and recorded again in the capture provenance record.
            result.UnresolvedUrdfReferences.AddRange(urdfResult.UnresolvedReferences);
            foreach (string unresolved in urdfResult.UnresolvedReferences)
            {
                result.Warnings.Add("UNRESOLVED URDF REFERENCE (not bundled): " + unresolved);
            }

            result.Messages.AddRange(urdfResult.Messages);

            // Bundled files are not written through WriteText, so they are read back from disk
            // into writtenFiles. This covers the bundled URDF and its robot/assets copies.
            writtenFiles.AddRange(EnumeratePackageFiles(sceneFolder, "robot"));

            // Built after bundling because the capture record lists the unresolved URDF
            // references.
            ProvenanceDoc provenance = BuildProvenanceDoc(
                input,
                sceneName,
                urdfResult.UnresolvedReferences,
                result);

            SceneDoc scene = new SceneDoc
            {
                SceneName = sceneName,
                RobotUrdfFile = urdfResult.BundledUrdfRelativePath,
                FrameCount = frames.FrameCount,
                BranchCount = frames.BranchCount,
                ToolMeshFile = hasToolMesh ? "tool/tool.stl" : null,
                TableFile = null,
                Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim()
            };

            // obstacles[] order == wire position == the collision gate's obstacle_<i> index.
            for (int i = 0; i < obstacles.Count; i++)
            {
                // The same ScenePackageSchema.ObstacleFile(i) name is used for the STL written
                // below, so the scene list and the files on disk match index for index.
                scene.ObstacleFiles.Add(ScenePackageSchema.ObstacleFile(i));
            }

            foreach (ReportInput report in reports)
            {
                // Names arrive sanitized and ending in .txt from NormalizeReports.
                scene.Reports.Add("reports/" + report.Name);
            }

            WriteText(sceneFolder, "scene.json", ScenePackageSerializer.WriteScene(scene), writtenFiles);
            WriteText(sceneFolder, "frames.json", ScenePackageSerializer.WriteFrames(frames), writtenFiles);
            WriteText(sceneFolder, "provenance.json", ScenePackageSerializer.WriteProvenance(provenance), writtenFiles);
            // tool.json is written even when there is no tool mesh; it then just lacks the mesh
            // fields.
            WriteText(sceneFolder, "tool/tool.json", ScenePackageSerializer.WriteTool(tool), writtenFiles);

            // expected.json is a human-authored oracle: preserve when present.
            if (!File.Exists(PackagePath(sceneFolder, "expected.json")))
            {
                WriteText(
                    sceneFolder,
                    "expected.json",
                    ScenePackageSerializer.WriteExpected(new ExpectedDoc()),
                    writtenFiles);
            }
            else
            {
                // The kept file still enters writtenFiles, so the sweep skips it and assets.json
                // hashes it like any written asset.
                writtenFiles.Add("expected.json");
                result.Messages.Add("Preserved existing expected.json (never overwritten by ordinary export).");
            }

            // The solid name only lands in the 80-byte STL header, as "<scene>_workpiece".
            WriteStl(sceneFolder, "geometry/workpiece.stl", input.WorkpieceMesh, sceneName + "_workpiece", writtenFiles);

            for (int i = 0; i < obstacles.Count; i++)
            {
                WriteStl(
                    sceneFolder,
                    ScenePackageSchema.ObstacleFile(i),
                    obstacles[i],
                    sceneName + "_obstacle_" + i,
                    writtenFiles);
            }

            if (hasToolMesh)
            {
                // The solid name is the tool name, which BuildToolDoc defaults to "tool" when
                // blank.
                WriteStl(sceneFolder, "tool/tool.stl", input.Tool.MeshInFlange, tool.Name, writtenFiles);
            }

            foreach (ReportInput report in reports)
            {
                WriteText(sceneFolder, "reports/" + report.Name, report.Text, writtenFiles);
            }

            // Must follow every write so writtenFiles is complete, and must precede the index so
            // deleted files are never hashed. Foreign files it leaves are absent from writtenFiles
            // and thus unindexed.
            SweepStaleFiles(sceneFolder, writtenFiles, result);

            // assets.json indexes every written file in the package (sha256/bytes per asset),
            // so compute it after everything else is written.
            AssetsDoc assets = new AssetsDoc();
            // An ordinal sort makes the index order independent of write order, e.g.
            // "expected.json" before "frames.json" before "geometry/workpiece.stl".
            foreach (string relative in writtenFiles.OrderBy(p => p, StringComparer.Ordinal))
            {
                // Each entry hashes the file as it now sits on disk, after temp-then-move.
                string full = PackagePath(sceneFolder, relative);
                assets.Assets.Add(new AssetEntryDto
                {
                    Path = relative,
                    Sha256 = UrdfBundler.ComputeSha256(full),
                    Bytes = new FileInfo(full).Length
                });
            }

            // assets.json is never added to writtenFiles, so it does not index itself; the sweep
            // skips it by name.
            AtomicFile.WriteAllText(
                PackagePath(sceneFolder, "assets.json"),
                ScenePackageSerializer.WriteAssets(assets));

            result.SceneFolder = sceneFolder;
            result.Scene = scene;
            result.Frames = frames;
            result.Tool = tool;
            result.Provenance = provenance;
            result.Assets = assets;
            result.Messages.Add("WROTE: " + sceneFolder + " (" + assets.Assets.Count + " indexed assets)");

            return result;
        }

        /// <summary>
        /// Throws on a null or empty branch list, a null path, a duplicate path, an invalid plane,
        /// or a tree whose total plane count is zero. A single empty branch is allowed as long as
        /// another branch has planes.
        /// </summary>
        private static FramesDoc BuildFramesDoc(List<FrameBranchInput> branches)
        {
            if (branches == null || branches.Count == 0)
            {
                throw new ArgumentException("frames tree contains no branches.");
            }

            FramesDoc doc = new FramesDoc();
            int total = 0;
            HashSet<string> seenPaths = new HashSet<string>();

            foreach (FrameBranchInput branch in branches)
            {
                if (branch.Path == null)
                {
                    throw new ArgumentException("frames tree branch has a null path.");
                }

                // The duplicate key is the path joined by ";"; path [0, 2] gives "0;2" and appears
                // in messages as {0;2}.
                string pathKey = string.Join(";", branch.Path);
                if (!seenPaths.Add(pathKey))
                {
                    throw new ArgumentException("frames tree contains duplicate branch path {" + pathKey + "}.");
                }

                FrameBranchDto dto = new FrameBranchDto
                {
                    Path = (int[])branch.Path.Clone()
                };

                foreach (Plane plane in branch.Planes)
                {
                    if (!plane.IsValid)
                    {
                        throw new ArgumentException(
                            "frames tree branch {" + pathKey + "} contains an invalid plane "
                            + "at index " + dto.Planes.Count + " — capture requires the exact "
                            + "tree the pipeline consumed.");
                    }

                    // The context names the branch and position, e.g. "frames branch {0;2} index
                    // 3", and prefixes any ToPlaneDto error.
                    dto.Planes.Add(ToPlaneDto(plane, "frames branch {" + pathKey + "} index " + dto.Planes.Count));
                    total++;
                }

                // Per-branch count, so an empty branch records 0 while still appearing in Branches
                // and BranchCount.
                dto.Count = dto.Planes.Count;
                doc.Branches.Add(dto);
            }

            if (total == 0)
            {
                throw new ArgumentException("frames tree contains no planes.");
            }

            doc.BranchCount = doc.Branches.Count;
            // FrameCount sums planes across all branches; two branches of 3 and 5 planes give 8.
            doc.FrameCount = total;
            return doc;
        }

        /// <summary>
        /// Strict conversion: rejects invalid/degenerate/non-orthonormal planes instead of
        /// blindly normalizing them. Capture is FIDELITY, not repair.
        /// </summary>
        public static PlaneDto ToPlaneDto(Plane plane, string context)
        {
            // These are local struct copies, so unitizing them leaves the caller's plane
            // unchanged.
            Vector3d x = plane.XAxis;
            Vector3d y = plane.YAxis;
            Vector3d z = plane.ZAxis;

            // Unitize returns false for a zero-length axis. Short-circuiting stops at the first
            // failing axis, and no DTO is built.
            if (!x.Unitize() || !y.Unitize() || !z.Unitize())
            {
                throw new ArgumentException(context + ": plane has a zero-length axis.");
            }

            // Every component goes through ScenePackageSerializer.Clean before the orthonormality
            // check, so the check measures the exact numbers that get serialized.
            PlaneDto dto = new PlaneDto
            {
                Origin = new[]
                {
                    ScenePackageSerializer.Clean(plane.OriginX),
                    ScenePackageSerializer.Clean(plane.OriginY),
                    ScenePackageSerializer.Clean(plane.OriginZ)
                },
                XAxis = new[] { ScenePackageSerializer.Clean(x.X), ScenePackageSerializer.Clean(x.Y), ScenePackageSerializer.Clean(x.Z) },
                YAxis = new[] { ScenePackageSerializer.Clean(y.X), ScenePackageSerializer.Clean(y.Y), ScenePackageSerializer.Clean(y.Z) },
                ZAxis = new[] { ScenePackageSerializer.Clean(z.X), ScenePackageSerializer.Clean(z.Y), ScenePackageSerializer.Clean(z.Z) }
            };

            double orthogonalityError = PlaneMath.OrthonormalityError(dto);
            // Any error above 1e-6 rejects the plane; nothing is re-orthogonalized.
            if (orthogonalityError > 1e-6)
            {
                throw new ArgumentException(
                    context + ": plane axes are not orthonormal/right-handed (error " + orthogonalityError.ToString("E2") + ").");
            }

            return dto;
        }

        private static ToolDoc BuildToolDoc(ToolExportInput tool)
        {
            if (tool == null)
            {
                throw new ArgumentException("tool input is required.");
            }

            // Order of checks: null tool, invalid TCP plane, weight, then mode. The first failure
            // is the one reported.
            if (!tool.TcpInFlange.IsValid)
            {
                throw new ArgumentException("tool TCP plane is invalid.");
            }

            // Zero weight is accepted; NaN, infinities and negatives are not.
            if (double.IsNaN(tool.WeightKg) || double.IsInfinity(tool.WeightKg) || tool.WeightKg < 0)
            {
                throw new ArgumentException("tool weight must be finite and non-negative.");
            }

            // An exact, case-sensitive match against three modes; any other spelling throws.
            if (tool.SourceTcpMode != "tool-data-input"
                && tool.SourceTcpMode != "flange-local-input"
                && tool.SourceTcpMode != "derived-from-world-reference")
            {
                throw new ArgumentException("unknown sourceTcpMode '" + tool.SourceTcpMode + "'.");
            }

            ToolDoc doc = new ToolDoc
            {
                Name = string.IsNullOrWhiteSpace(tool.Name) ? "tool" : tool.Name.Trim(),
                WeightKg = tool.WeightKg,
                TcpInFlange = ToPlaneDto(tool.TcpInFlange, "tcpInFlange"),
                CentroidInFlange = new[] { ScenePackageSerializer.Clean(tool.CentroidInFlange.X), ScenePackageSerializer.Clean(tool.CentroidInFlange.Y), ScenePackageSerializer.Clean(tool.CentroidInFlange.Z) },
                SourceTcpMode = tool.SourceTcpMode
            };

            // The approach axis is a copy of the serialized TCP Z axis, cloned so the two arrays
            // are independent.
            doc.ApproachAxisInFlange = (double[])doc.TcpInFlange.ZAxis.Clone();

            if (tool.SourceTcpWorld.HasValue)
            {
                // World planes are optional in every mode but go through the same strict
                // conversion when present.
                doc.SourceTcpWorld = ToPlaneDto(tool.SourceTcpWorld.Value, "sourceTcpWorld");
            }

            if (tool.FlangeReferenceWorld.HasValue)
            {
                doc.FlangeReferenceWorld = ToPlaneDto(tool.FlangeReferenceWorld.Value, "flangeReferenceWorld");
            }

            // Only this mode cross-checks: tcpInFlange is recomputed from the two world planes,
            // and any component differing by more than 1e-6 rejects the tool. In the other modes
            // the world planes are stored unchecked against each other.
            if (tool.SourceTcpMode == "derived-from-world-reference")
            {
                if (doc.SourceTcpWorld == null || doc.FlangeReferenceWorld == null)
                {
                    throw new ArgumentException(
                        "sourceTcpMode=derived-from-world-reference requires both sourceTcpWorld and flangeReferenceWorld.");
                }

                // tcpInFlange must be exactly the world TCP expressed in the recorded flange frame.
                PlaneDto expected = PlaneMath.ExpressInFrame(doc.FlangeReferenceWorld, doc.SourceTcpWorld);
                double difference = PlaneMath.MaxAbsDifference(expected, doc.TcpInFlange);
                if (difference > 1e-6)
                {
                    throw new ArgumentException(
                        "tcpInFlange disagrees with the recorded world TCP + flange reference by "
                        + difference.ToString("F3") + " mm — refusing to write a mislabeled "
                        + "(world-space?) TCP. Route the conversion through "
                        + "ToolData.FromTipPlaneAtFlange.");
                }
            }

            return doc;
        }

        private static ProvenanceDoc BuildProvenanceDoc(
            SceneExportInput input,
            string sceneName,
            List<string> unresolvedUrdfReferences,
            SceneExportResult result)
        {
            ProvenanceDoc doc = new ProvenanceDoc
            {
                SceneName = sceneName
            };

            // Blank entries are skipped, but the original index i is still passed to the parser,
            // so later items keep their input positions.
            for (int i = 0; i < input.ProvenanceJson.Count; i++)
            {
                string json = input.ProvenanceJson[i];
                if (string.IsNullOrWhiteSpace(json))
                {
                    continue;
                }

                doc.Records.Add(ScenePackageSerializer.ParseProvenanceItem(json, i));
            }

            // The exporter's own record.
            JsonObject captureRecord = new JsonObject();
            // The capture record is appended after all input records, so it is always last in
            // Records.
            captureRecord.Add("producer", new JsonString("Px-CaptureScene"));
            captureRecord.Add("schema", new JsonString("beltelor.provenance.capture.v1"));
            captureRecord.Add("writerVersion", new JsonString(WriterVersion));
            captureRecord.Add("scene", new JsonString(sceneName));

            JsonObject captureSettings = new JsonObject();
            // Backslashes become forward slashes, e.g. "C:\robots\arm.urdf" is recorded as
            // "C:/robots/arm.urdf"; a null path is recorded as "".
            captureSettings.Add("originalUrdfPath", new JsonString(NormalizePathText(input.UrdfPath)));
            captureSettings.Add("tcpSourceMode", new JsonString(input.Tool.SourceTcpMode));
            captureSettings.Add(
                "meshing",
                new JsonString("Rhino MeshingParameters.Default (Brep/Extrusion/SubD inputs); meshes passed through verbatim"));

            JsonArray unresolvedArray = new JsonArray();
            // Repeats of one reference appear once, in ordinal order, so provenance.json does not
            // depend on URDF attribute order.
            foreach (string reference in unresolvedUrdfReferences.Distinct(StringComparer.Ordinal).OrderBy(r => r, StringComparer.Ordinal))
            {
                unresolvedArray.Add(new JsonString(reference));
            }

            captureSettings.Add("unresolvedUrdfReferences", unresolvedArray);
            captureRecord.Add("settings", captureSettings);

            doc.Records.Add(new ProvenanceRecordDto
            {
                Producer = "Px-CaptureScene",
                RecordSchema = "beltelor.provenance.capture.v1",
                Data = captureRecord
            });

            // The validator treats duplicate producers as an ERROR, so say it here, while the
            // operator can still act.
            foreach (var group in doc.Records
                     .Where(r => !string.IsNullOrWhiteSpace(r.Producer))
                     .GroupBy(r => r.Producer, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() > 1))
            {
                // Grouping ignores case, so "Px-CaptureScene" in the input plus the capture record
                // yields one warning with a count of 2. These are warnings only; the export
                // continues.
                result.Warnings.Add(
                    "DUPLICATE provenance producer '" + group.Key + "' (" + group.Count()
                    + " records) — the validator treats this as an error; keep one panel per producer.");
            }

            foreach (ProvenanceRecordDto record in doc.Records)
            {
                if (string.IsNullOrWhiteSpace(record.Producer) || string.IsNullOrWhiteSpace(record.RecordSchema))
                {
                    // One warning per incomplete record, including any whose parsed producer or
                    // schema came back blank.
                    result.Warnings.Add(
                        "Provenance record missing 'producer' and/or 'schema' fields — the "
                        + "validator treats this as an error.");
                }
            }

            return doc;
        }

        /// <summary>
        /// A null list gives no reports. Null entries and blank-text entries are dropped. A blank
        /// name becomes "report-" plus the two-digit input index, e.g. index 3 gives
        /// "report-03.txt". A ".txt" suffix is added unless present in any case, so "run/1" becomes
        /// "run_1.txt".
        /// </summary>
        private static List<ReportInput> NormalizeReports(List<ReportInput> reports)
        {
            List<ReportInput> normalized = new List<ReportInput>();

            if (reports == null)
            {
                return normalized;
            }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < reports.Count; i++)
            {
                ReportInput report = reports[i];
                if (report == null || string.IsNullOrWhiteSpace(report.Text))
                {
                    continue;
                }

                string name = UrdfBundler.SanitizeFileName(
                    string.IsNullOrWhiteSpace(report.Name) ? "report-" + i.ToString("D2", CultureInfo.InvariantCulture) : report.Name.Trim());

                if (!name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    name += ".txt";
                }

                // Collisions ignore case, so "log" and "LOG.txt" both end up as log.txt in a
                // case-insensitive sense and the second one throws.
                if (!seen.Add(name))
                {
                    throw new ArgumentException("duplicate report file name '" + name + "' after sanitization.");
                }

                normalized.Add(new ReportInput { Name = name, Text = report.Text });
            }

            return normalized;
        }

        private static string PackagePath(string sceneFolder, string relative)
        {
            // Package-relative paths always use "/" and are converted to the OS separator only
            // here.
            return Path.Combine(sceneFolder, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        private static void WriteText(string sceneFolder, string relative, string text, List<string> written)
        {
            AtomicFile.WriteAllText(PackagePath(sceneFolder, relative), text);
            written.Add(relative);
        }

        private static void WriteStl(string sceneFolder, string relative, Mesh mesh, string solidName, List<string> written)
        {
            byte[] bytes = StlWriter.ToBinaryStl(mesh, solidName);
            AtomicFile.WriteAllBytes(PackagePath(sceneFolder, relative), bytes);
            written.Add(relative);
        }

        private static string NormalizePathText(string path)
        {
            return (path ?? string.Empty).Trim().Replace('\\', '/');
        }

        /// <summary>Folders the export OWNS — anything in them not written this run is a stale artifact from a previous export.</summary>
        private static readonly string[] OwnedFolders = new[] { "geometry/", "tool/", "robot/", "reports/" };

        /// <summary>Root files the export owns.</summary>
        private static readonly string[] OwnedRootFiles = new[] { "scene.json", "frames.json", "provenance.json", "assets.json" };

        /// <summary>
        /// Lazy (yield), so the directory is read when AddRange consumes it, which happens after
        /// bundling. For sceneFolder "/out/s1", the file "/out/s1/robot/assets/x.stl" yields
        /// "robot/assets/x.stl".
        /// </summary>
        private static IEnumerable<string> EnumeratePackageFiles(string sceneFolder, string subFolder)
        {
            string folder = PackagePath(sceneFolder, subFolder);

            if (!Directory.Exists(folder))
            {
                yield break;
            }

            foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string relative = path.Substring(sceneFolder.Length).TrimStart(Path.DirectorySeparatorChar, '/');
                yield return relative.Replace(Path.DirectorySeparatorChar, '/');
            }
        }

        /// <summary>
        /// Removes <b>stale owned artifacts</b> — files under owned folders (geometry/, tool/,
        /// robot/, reports/) and owned root files that the current export did not write (a
        /// report from a previous export the pipeline has since dropped). Foreign files
        /// (operator-added peers) are never deleted — they are surfaced as WARNINGS instead.
        /// </summary>
        private static void SweepStaleFiles(string sceneFolder, List<string> written, SceneExportResult result)
        {
            // Case-insensitive to match the ownership checks below and case-insensitive file
            // systems.
            HashSet<string> keep = new HashSet<string>(written, StringComparer.OrdinalIgnoreCase);

            foreach (string path in Directory.GetFiles(sceneFolder, "*", SearchOption.AllDirectories))
            {
                string relative = path.Substring(sceneFolder.Length)
                    .TrimStart(Path.DirectorySeparatorChar, '/')
                    .Replace(Path.DirectorySeparatorChar, '/');

                // expected.json is always kept because it may be human-authored, and assets.json
                // because it is rewritten right after the sweep.
                if (keep.Contains(relative) || relative == "assets.json" || relative == "expected.json")
                {
                    continue;
                }

                // Ownership is either a listed root file or a path under an owned folder. For
                // example, a leftover "geometry/old.stl.tmp" is deleted as stale, while a root
                // "notes.md" or "scene.json.tmp" is foreign.
                bool owned = OwnedRootFiles.Contains(relative, StringComparer.OrdinalIgnoreCase)
                    || OwnedFolders.Any(folder => relative.StartsWith(folder, StringComparison.OrdinalIgnoreCase));

                if (owned)
                {
                    File.Delete(path);
                    result.Messages.Add("Removed stale package file from a previous export: " + relative);
                }
                else
                {
                    // A foreign file is only reported, so it produces this warning again on every
                    // re-export until someone removes it.
                    result.Warnings.Add(
                        "Foreign file in scene folder (not part of the package, left untouched, "
                        + "NOT indexed — the validator will reject the package until it is "
                        + "removed): " + relative);
                }
            }
        }

        /// <summary>
        /// A usable mesh is non-null, valid, and has at least one vertex and one face. The same
        /// test gates obstacles, the workpiece and the optional tool mesh.
        /// </summary>
        private static bool IsUsableMesh(Mesh mesh)
        {
            return mesh != null && mesh.IsValid && mesh.Vertices.Count > 0 && mesh.Faces.Count > 0;
        }
    }
}
