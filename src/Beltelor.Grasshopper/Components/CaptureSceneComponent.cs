/*
 * Gathers a robot-process scene from wired Grasshopper inputs (frame tree, workpiece, obstacles,
 * tool, URDF path, provenance and report texts), normalizes it into a SceneExportInput, and either
 * returns a preview report or writes a package through ScenePackageWriter. SolveInstance drives
 * the whole path: frames are copied verbatim into FrameBranchInput records, geometry goes through
 * Unwrap and ToMeshes, and is then merged by CombineGeometry (workpiece, tool visual) or kept one
 * mesh per wired item by SeparateGeometry (obstacles). BuildToolInput resolves the flange-local
 * TCP from ToolData or a manual plane. After a write, the package folder is loaded back and
 * validated. Every step appends to one shared message list that becomes the report, and any
 * exception turns into an error plus a "CAPTURE FAILED" report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Beltelor.Core.Models;
using Beltelor.Core.SceneCapture;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components;

/// <summary>
/// Beltelor Capture Scene — exports the wired geometry + process frames + tool + robot to a
/// self-contained local package folder that can be archived or reopened elsewhere.
/// </summary>
public class CaptureSceneComponent : GH_Component
{
    /// <summary>
    /// Registers the component under category "Beltelor", subcategory "IO"; the nickname is what
    /// users see on the canvas.
    /// </summary>
    public CaptureSceneComponent()
        : base("Beltelor Capture Scene",
               "Px-CaptureScene",
               "Exports the wired scene (frames, geometry, tool, robot) to a self-contained " +
               "folder that can be archived or reopened elsewhere.\n\n" +
               "Advanced / internal: hidden from the toolbar. Existing definitions keep working.",
               "Beltelor", "IO")
    {
    }

    /// <summary>Reproducibility infrastructure, not designer-facing: hidden so it stays
    /// wire-compatible without cluttering the published toolbar.</summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    /// <summary>
    /// Registration order fixes the integer indices SolveInstance passes to DA.GetData, the
    /// Optional loop below and p[16]; inserting or reordering a parameter shifts every later index
    /// and must be mirrored in all of them.
    /// </summary>
    protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
    {
        // Tree access keeps the upstream branch paths intact, which SolveInstance copies one to
        // one into FrameBranchInput.Path.
        p.AddPlaneParameter("frames", "F",
            "Process frame tree EXACTLY as the pipeline consumed it (wire Px-PlacePart placedFrames " +
            "or Px-ProcFrames output). Branch paths, branch order and item order are preserved " +
            "verbatim; invalid planes are a hard error, never skipped.", GH_ParamAccess.tree);
        p.AddGenericParameter("workpiece", "WP",
            "Workpiece geometry in world/robot-base coordinates (Mesh/Brep/Extrusion/SubD; " +
            "meshed with MeshingParameters.Default).", GH_ParamAccess.list);
        p.AddGenericParameter("obstacles", "OBS",
            "Static obstacles in world coordinates, IN WIRE ORDER — one wired item = one obstacle, " +
            "exported as geometry/obstacle_0.stl, obstacle_1.stl, … They are NEVER merged: each " +
            "becomes its own convex hull at run time, so merging two would produce a single larger " +
            "hull and a re-run from the package would disagree with the run it froze. The order is " +
            "the order the collision histogram names them (obstacle_0, obstacle_1 …), so wire them " +
            "in the SAME order as Px-PlacePart / Px-CartPath.", GH_ParamAccess.list);
        p.AddGenericParameter("tool", "tool",
            "ToolData from Px-TCP (PREFERRED). Carries the flange-local TCP, weight, centroid and " +
            "visual mesh; wins over tcpPlane if both are wired.", GH_ParamAccess.item);
        p.AddPlaneParameter("tcpPlane", "tcp",
            "Manual TCP plane when no ToolData is wired. tcpMode=0: flange-LOCAL frame. " +
            "tcpMode=1: WORLD tool-tip frame (origin = tip, Z = approach axis) — requires flangeRef.",
            GH_ParamAccess.item);
        p.AddPlaneParameter("flangeRef", "flange",
            "World-space flange plane. Required for tcpMode=1 and for localizing toolGeometry drawn " +
            "in world space. POSE BINDING: must be the flange frame of the SAME displayed pose the " +
            "world TCP/mesh was modeled at.", GH_ParamAccess.item);
        // Defaults to 0, so an unwired mode means the flange-local interpretation.
        p.AddIntegerParameter("tcpMode", "mode",
            "Manual TCP interpretation: 0 = tcpPlane is flange-local, 1 = tcpPlane is a world tool-tip " +
            "target (converted via the canonical ToolData derivation). Ignored when ToolData is wired.",
            GH_ParamAccess.item, 0);
        p.AddGenericParameter("toolGeometry", "toolGeo",
            "Optional tool visual geometry drawn in WORLD space at flangeRef (localized to flange " +
            "coordinates on export). Wins over ToolData.VisualMesh if both exist.", GH_ParamAccess.list);
        p.AddTextParameter("toolName", "name", "Tool name for the manual tcpPlane path (ignored when ToolData is wired).",
            GH_ParamAccess.item, "tool");
        p.AddNumberParameter("weightKg", "kg", "Tool weight for the manual tcpPlane path (ignored when ToolData is wired).",
            GH_ParamAccess.item, 0);
        p.AddTextParameter("urdfFile", "urdf",
            "Path to the robot URDF. It is bundled into the package with every resolvable mesh " +
            "dependency copied and rewritten to package-relative references; unresolved references " +
            "are warned about LOUDLY and declared in provenance.", GH_ParamAccess.item);
        p.AddTextParameter("provenanceJson", "prov",
            "Structured provenance: one JSON OBJECT per producer with 'producer' and 'schema' fields. " +
            "Duplicate producers are flagged loudly.", GH_ParamAccess.list);
        p.AddTextParameter("reportTexts", "reports",
            "Raw component report texts (evidence only, never parsed as settings). " +
            "PARALLEL to reportNames.", GH_ParamAccess.list);
        p.AddTextParameter("reportNames", "names",
            "File names for reportTexts (parallel lists — a length mismatch is a hard error; " +
            "empty list = auto report-NN names).", GH_ParamAccess.list);
        p.AddTextParameter("outputFolder", "folder", "Folder the scene package directory is written into.",
            GH_ParamAccess.item);
        p.AddTextParameter("sceneName", "scene", "Scene name = package directory name (sanitized).",
            GH_ParamAccess.item);
        p.AddTextParameter("notes", "notes", "Optional free-text notes stored in scene.json.",
            GH_ParamAccess.item);
        // Defaults to false, so a freshly placed component only previews and writes nothing until
        // toggled.
        p.AddBooleanParameter("write", "write", "false = preview report only (nothing touches disk). true = write the package.",
            GH_ParamAccess.item, false);

        // frames, workpiece, urdfFile, outputFolder and sceneName are required.
        for (var i = 2; i <= 13; i++)
            if (i != 10)
                p[i].Optional = true;
        // Index 16 is notes. Together with the loop, this leaves 0, 1, 10, 14 and 15 required,
        // while write (17) relies on its false default.
        p[16].Optional = true;
    }

    /// <summary>
    /// Output 0 is the text report and output 1 is the package directory; every exit path of
    /// SolveInstance sets both.
    /// </summary>
    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
    {
        p.AddTextParameter("report", "R", "Capture report (or preview when write=false).", GH_ParamAccess.item);
        p.AddTextParameter("packageDir", "dir", "Path of the written package directory (empty in preview).",
            GH_ParamAccess.item);
    }

    /// <summary>
    /// Each validation failure is raised as an ArgumentException and caught at the bottom, so a bad
    /// input stops the capture before any disk write and still produces both outputs.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Ordered log that becomes the report; geometry and tool helpers append to it, and the
        // scene summary is inserted at the front later.
        var messages = new List<string>();
        try
        {
            // --- frames: the EXACT tree, never sorted/filtered/renumbered ---
            // If the pipeline consumed a cleaned/strongest-path subset, wire THAT (e.g. the
            // placeJs frameTree). Capture ships what it is handed.
            if (!DA.GetDataTree(0, out GH_Structure<GH_Plane> tree) ||
                tree == null || tree.DataCount == 0)
            {
                // Reached when the tree cannot be read or holds zero planes in total, including a
                // tree whose paths all have empty branches.
                throw new ArgumentException(
                    "frames: wire the process frame tree (no planes received).");
            }

            // One entry per path, in tree order, even when the branch is null or empty; such paths
            // are kept with no planes so the path structure is exported unchanged.
            var branches = new List<FrameBranchInput>();
            for (var p = 0; p < tree.PathCount; p++)
            {
                // The path indices are copied as an int array, e.g. path {0;2} becomes [0, 2].
                var branch = new FrameBranchInput { Path = tree.Paths[p].Indices.ToArray() };
                var items = tree.get_Branch(tree.Paths[p]);
                if (items != null)
                {
                    for (var i = 0; i < items.Count; i++)
                    {
                        // Validity is the geometry.
                        if (items[i] is not GH_Plane gp || !gp.IsValid || !gp.Value.IsValid)
                        {
                            // The first invalid item aborts the whole capture, and the message
                            // names its path and item index so it can be found upstream.
                            throw new ArgumentException(
                                $"frames: branch {tree.Paths[p]} item {i} is not a valid plane — capture " +
                                "requires the exact tree the pipeline consumed (invalid frames are never " +
                                "skipped).");
                        }
                        branch.Planes.Add(gp.Value);
                    }
                }
                branches.Add(branch);
            }

            // --- geometry ---
            // Every geometry item may arrive as a GH_Mesh, a raw Rhino mesh, GH_Goo, or a native
            // Rhino geometry (the component's own convert path delivers mesh goo, but a future
            // upstream change or a re-wired internal link can hand us anything convertible) —
            // normalize them all to meshes.
            var workpieceItems = new List<object>();
            // The return value is ignored: an unwired list stays empty, CombineGeometry then
            // returns null, and the throw below fires.
            DA.GetDataList(1, workpieceItems);
            var workpiece = CombineGeometry(workpieceItems, "workpiece", messages);
            if (workpiece == null)
                throw new ArgumentException("workpiece: no meshable geometry received.");

            var obstacleItems = new List<object>();
            DA.GetDataList(2, obstacleItems);
            // ONE mesh PER wired obstacle, never a combined one: the planner's collision histogram
            // names obstacles obstacle_0, obstacle_1 … — i.e. by wire position — and the run
            // convex-hulls each obstacle separately. A combined mesh would be hulled as ONE
            // (larger-or-equal) convex body, so a re-run from the package would disagree with the
            // run it is supposed to freeze. Index = wire position, stable and contiguous.
            var obstacles = SeparateGeometry(obstacleItems, "obstacles", messages);

            // --- tool ---
            object toolRaw = null;
            // The generic parameter may deliver ToolData directly or wrapped in a
            // GH_ObjectWrapper, so both forms are tried before giving up.
            DA.GetData(3, ref toolRaw);
            var toolData = toolRaw as ToolData
                           ?? (toolRaw as GH_ObjectWrapper)?.Value as ToolData;
            // Distinguishes "nothing wired" (toolRaw null, handled by BuildToolInput) from
            // "something wired of the wrong type", which fails here.
            if (toolRaw != null && toolData == null)
            {
                throw new ArgumentException(
                    "tool: the wired object is not a ToolData — wire the 'tcp' output of Px-TCP. " +
                    "(A silently failed cast here is exactly the null-tool field defect this " +
                    "component exists to prevent.)");
            }

            var tcpPlane = Plane.Unset;
            // A wired but invalid plane counts as absent, the same as an unwired one; without
            // ToolData, BuildToolInput then throws.
            var hasTcpPlane = DA.GetData(4, ref tcpPlane) && tcpPlane.IsValid;
            var flangeRef = Plane.Unset;
            var hasFlangeRef = DA.GetData(5, ref flangeRef) && flangeRef.IsValid;
            var tcpMode = 0;
            // tcpMode, toolName and weightKg keep their local defaults when reads fail;
            // BuildToolInput ignores them when ToolData is present.
            DA.GetData(6, ref tcpMode);
            var toolName = "tool";
            DA.GetData(8, ref toolName);
            var weightKg = 0.0;
            DA.GetData(9, ref weightKg);

            // The tool is resolved before the visual geometry so that a wired toolGeometry can
            // replace the MeshInFlange that BuildToolInput took from ToolData.
            var toolInput = BuildToolInput(toolData, hasTcpPlane, tcpPlane, hasFlangeRef, flangeRef,
                tcpMode, toolName, weightKg, messages);

            var toolVisualWorld = new List<object>();
            DA.GetDataList(7, toolVisualWorld);
            var toolMesh = CombineGeometry(toolVisualWorld, "toolGeometry", messages);
            if (toolMesh != null)
            {
                // flangeRef is required here even when ToolData is wired, because this mesh is in
                // world space and needs the flange pose to be localized.
                if (!hasFlangeRef)
                {
                    throw new ArgumentException(
                        "toolGeometry is drawn in world space and requires flangeRef to be localized to " +
                        "flange coordinates (pose binding: the SAME displayed pose).");
                }
                var local = toolMesh.DuplicateMesh();
                // PlaneToPlane(flangeRef, WorldXY) maps the flange frame onto world XY, so a
                // vertex at flangeRef.Origin + 10·flangeRef.ZAxis ends up at (0, 0, 10) in flange
                // coordinates.
                local.Transform(Transform.PlaneToPlane(flangeRef, Plane.WorldXY));
                if (toolInput.MeshInFlange != null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Both toolGeometry and ToolData.VisualMesh present — toolGeometry wins.");
                }
                toolInput.MeshInFlange = local;
                // Records the flange pose the mesh was localized against, overwriting any value
                // BuildToolInput set from the same flangeRef.
                toolInput.FlangeReferenceWorld = flangeRef;
                messages.Add($"tool mesh: {local.Vertices.Count} vertices (world at flangeRef → flange-local)");
            }

            // --- URDF + provenance + reports ---
            string urdf = null, outputFolder = null, sceneName = null, notes = null;
            // The return values are ignored; whatever arrives, possibly null, is passed unchanged
            // into SceneExportInput.
            DA.GetData(10, ref urdf);
            DA.GetData(14, ref outputFolder);
            DA.GetData(15, ref sceneName);
            DA.GetData(16, ref notes);
            var doWrite = false;
            DA.GetData(17, ref doWrite);

            var provenancePanels = new List<string>();
            DA.GetDataList(11, provenancePanels);
            var reportTexts = new List<string>();
            DA.GetDataList(12, reportTexts);
            var reportNames = new List<string>();
            DA.GetDataList(13, reportNames);

            // Reports are PARALLEL lists: index k of reportNames names index k of reportTexts.
            // A length mismatch would silently mislabel reports on disk, so it is a hard
            // error — never "zip to shortest".
            if (reportNames.Count > 0 && reportNames.Count != reportTexts.Count)
            {
                // With 3 texts and 2 names this throws; with 0 names it is skipped and every
                // report gets a null name.
                throw new ArgumentException(
                    $"reportNames has {reportNames.Count} item(s) but reportTexts has {reportTexts.Count} — " +
                    "the lists are parallel (index-matched). Fix the wiring; names are not zipped to shortest.");
            }

            // Reports are added after construction because Name needs the per-index fallback
            // below.
            var input = new SceneExportInput
            {
                SceneName = sceneName,
                OutputFolder = outputFolder,
                UrdfPath = urdf,
                Notes = notes,
                Branches = branches,
                WorkpieceMesh = workpiece,
                ObstacleMeshes = obstacles,
                Tool = toolInput,
                ProvenanceJson = provenancePanels
            };
            // When reportNames is empty, Name is null and naming is left to the writer. The length
            // check above guarantees that otherwise k always has a matching name.
            for (var k = 0; k < reportTexts.Count; k++)
                input.Reports.Add(new ReportInput { Name = k < reportNames.Count ? reportNames[k] : null, Text = reportTexts[k] });

            // Counts planes across all branches, e.g. branches of 4 and 6 planes give 10 frames in
            // 2 branches.
            var totalFrames = branches.Sum(b => b.Planes.Count);
            // Inserted at index 0 so the scene summary heads the report, above the geometry and
            // tool lines already logged.
            messages.Insert(0, $"scene '{sceneName}': {totalFrames} frames across {branches.Count} branch(es)");
            // Logs the resolved TCP origin in millimetres to 2 decimals and its approach Z axis to
            // 3, tagged with the source mode chosen in BuildToolInput.
            messages.Add($"tool '{toolInput.Name}': TCP ({toolInput.TcpInFlange.Origin.X:F2}, {toolInput.TcpInFlange.Origin.Y:F2}, {toolInput.TcpInFlange.Origin.Z:F2}) mm " +
                         $"flange-local [{toolInput.SourceTcpMode}], approach Z " +
                         $"({toolInput.TcpInFlange.ZAxis.X:F3}, {toolInput.TcpInFlange.ZAxis.Y:F3}, {toolInput.TcpInFlange.ZAxis.Z:F3})");
            // Counts only non-blank entries, so these numbers can be lower than the list lengths,
            // although every report text, including blank ones, is still exported.
            messages.Add($"provenance panels: {provenancePanels.Count(s => !string.IsNullOrWhiteSpace(s))}, " +
                         $"reports: {reportTexts.Count(s => !string.IsNullOrWhiteSpace(s))}");

            // All input validation above has already run, so preview surfaces the same errors as a
            // real write; only disk access is skipped.
            if (!doWrite)
            {
                messages.Add("PREVIEW ONLY — set write=true to export (nothing was written).");
                DA.SetData(0, string.Join(Environment.NewLine, messages));
                DA.SetData(1, "");
                return;
            }

            // The export returns its messages, warnings and the written folder path; nothing after
            // this runs in preview.
            var result = ScenePackageWriter.Export(input);
            // Warnings appear twice on purpose: as component balloons and, prefixed with
            // "WARNING:", inside the report text.
            foreach (var warning in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            messages.AddRange(result.Messages);
            messages.AddRange(result.Warnings.Select(w => "WARNING: " + w));

            // Freshly-written package is re-read and checked end-to-end — a package that cannot
            // self-validate is exactly the artifact this component exists to prevent.
            var validation = ScenePackageValidator.Validate(ScenePackageReader.Load(result.SceneFolder));
            // The validation summary is appended whether it passed or not, so the report always
            // shows the check result.
            messages.Add(validation.Format());
            // A failed validation does not throw; the folder path is still output, and only the
            // error balloon marks the package as unusable.
            if (!validation.Passed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Exported package FAILED self-validation — see report. Do not ship this package.");
            }

            DA.SetData(0, string.Join(Environment.NewLine, messages));
            DA.SetData(1, result.SceneFolder);
        }
        catch (Exception ex)
        {
            // Catches everything, not only ArgumentException, so an exception from the writer,
            // reader or validator also ends as an error balloon rather than escaping the solve.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            // For example "ArgumentException: frames: wire the process frame tree …", with the
            // directory output cleared.
            DA.SetData(0, "CAPTURE FAILED" + Environment.NewLine + ex.GetType().Name + ": " + ex.Message);
            DA.SetData(1, "");
        }
    }

    /// <summary>
    /// Resolves the tool in a fixed order: ToolData if present; otherwise a valid tcpPlane, read as
    /// a world tip in mode 1 or as flange-local in mode 0. Any other combination throws.
    /// </summary>
    private ToolExportInput BuildToolInput(
        ToolData toolData, bool hasTcpPlane, Plane tcpPlane, bool hasFlangeRef, Plane flangeRef,
        int tcpMode, string toolName, double weightKg, List<string> messages)
    {
        if (toolData != null)
        {
            // This is only a warning: the tcpPlane, tcpMode, name and weight inputs are all
            // ignored on this path.
            if (hasTcpPlane)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Both ToolData and tcpPlane are wired — ToolData wins; tcpPlane is ignored.");
            var input = new ToolExportInput
            {
                Name = toolData.Name,
                WeightKg = toolData.Weight,
                TcpInFlange = toolData.TCPInFlange,  // already flange-local by ToolData's construction contract
                CentroidInFlange = toolData.Centroid,
                SourceTcpMode = "tool-data-input",
                MeshInFlange = toolData.VisualMesh
            };
            // flangeRef is optional on the ToolData path and is recorded only when a valid one is
            // wired.
            if (hasFlangeRef) input.FlangeReferenceWorld = flangeRef;
            messages.Add("tool source: ToolData (flange-local by construction)");
            return input;
        }

        if (!hasTcpPlane)
        {
            // Reached when neither ToolData nor a valid tcpPlane exists; a capture never proceeds
            // with a default tool.
            throw new ArgumentException(
                "No tool wired: connect Px-TCP's ToolData (preferred) or a tcpPlane. A capture without " +
                "an explicit tool would reproduce the silent-null-tool failure class.");
        }

        // Mode 1 is checked before the range check below, so only 0 and 1 ever reach a result.
        if (tcpMode == 1)
        {
            if (!hasFlangeRef)
                throw new ArgumentException("tcpMode=1 (world target) requires flangeRef.");
            // Only converted.TCPInFlange is used from the result; name and weight come from the
            // manual inputs.
            var converted = ToolData.FromTipPlaneAtFlange(flangeRef, tcpPlane, toolName);
            messages.Add("tool source: world tcpPlane converted at flangeRef (canonical derivation)");
            // With no centroid input on the manual path, the centroid is set to the TCP origin,
            // and the world tip plane is kept as SourceTcpWorld alongside the flange pose it was
            // derived at.
            return new ToolExportInput
            {
                Name = toolName,
                WeightKg = weightKg,
                TcpInFlange = converted.TCPInFlange,
                CentroidInFlange = converted.TCPInFlange.Origin,
                SourceTcpMode = "derived-from-world-reference",
                SourceTcpWorld = tcpPlane,
                FlangeReferenceWorld = flangeRef
            };
        }

        // Any value other than 0 or 1, e.g. 2 or -1, fails here.
        if (tcpMode != 0)
            throw new ArgumentException("tcpMode must be 0 (flange-local) or 1 (world target).");

        // Mode 0 uses the wired plane as the flange-local TCP without transformation, and the
        // centroid again defaults to its origin.
        messages.Add("tool source: flange-local tcpPlane as wired");
        var localInput = new ToolExportInput
        {
            Name = toolName,
            WeightKg = weightKg,
            TcpInFlange = tcpPlane,
            CentroidInFlange = tcpPlane.Origin,
            SourceTcpMode = "flange-local-input"
        };
        if (hasFlangeRef) localInput.FlangeReferenceWorld = flangeRef;
        return localInput;
    }

    /// <summary>
    /// One mesh PER input item, in WIRE ORDER — the obstacle bookkeeping relies on
    /// the position of a wired item 1:1 with its mesh in this list. A combined
    /// mesh here would hull every obstacle as one. Empty / unconvertible items are
    /// a HARD error with the offending index: under wire-position indexing, skipping
    /// one would silently renumber every obstacle after it.
    /// </summary>
    private List<Mesh> SeparateGeometry(List<object> items, string inputName, List<string> messages)
    {
        // Obstacles are optional, so no items gives an empty list rather than an error.
        var result = new List<Mesh>();
        if (items == null || items.Count == 0)
            return result;

        for (var i = 0; i < items.Count; i++)
        {
            var each = new Mesh();
            // A null result from ToMeshes becomes an empty array so the item falls through to the
            // throw. A Brep that meshes into several pieces is appended into the single mesh for
            // that item.
            foreach (var m in ToMeshes(Unwrap(items[i])) ?? Array.Empty<Mesh>())
            {
                // A hole in the wired list must reach the throw below instead of aborting the solve.
                if (m != null && m.IsValid && m.Faces.Count > 0)
                    each.Append(m.DuplicateMesh());
            }

            // For wired items [box, point, sphere], item 1 produces no faces and the capture stops
            // there instead of exporting two obstacles.
            if (each.Faces.Count == 0)
            {
                throw new ArgumentException(
                    $"{inputName}: item {i} could not be converted to a mesh. Obstacles are indexed by " +
                    "WIRE POSITION (the collision histogram names them obstacle_0, obstacle_1 …), so an " +
                    "unconvertible one is never skipped — it would renumber every obstacle after it.");
            }

            // Cleanup sequence shared with CombineGeometry: triangulate quads, weld coincident
            // vertices, drop unreferenced ones, rebuild normals, then compact storage.
            each.Faces.ConvertQuadsToTriangles();
            each.Vertices.CombineIdentical(true, true);
            each.Vertices.CullUnused();
            each.Normals.ComputeNormals();
            each.Compact();
            result.Add(each);
            // Logs the mapping from wire position i to obstacle_i, so the report shows which wired
            // item got which name.
            messages.Add($"{inputName}[{i}] → obstacle_{i}: {each.Vertices.Count} vertices, {each.Faces.Count} triangles");
        }

        return result;
    }

    /// <summary>
    /// Merges all items into one mesh. An item counts as converted if at least one valid sub-mesh
    /// was appended and as skipped otherwise; no input returns null.
    /// </summary>
    private Mesh CombineGeometry(List<object> items, string inputName, List<string> messages)
    {
        if (items == null || items.Count == 0)
            return null;

        var combined = new Mesh();
        var converted = 0;
        var skipped = 0;
        foreach (var item in items)
        {
            var meshes = ToMeshes(Unwrap(item));
            var added = false;
            if (meshes != null)
            {
                foreach (var m in meshes)
                {
                    // A hole in the wired list must reach the skip path below instead of aborting the solve.
                    if (m != null && m.IsValid && m.Faces.Count > 0)
                    {
                        combined.Append(m.DuplicateMesh());
                        added = true;
                    }
                }
            }
            // Partial failure is tolerated: with 3 items where one fails, converted is 2 and
            // skipped is 1, and a warning follows.
            if (added) converted++;
            else skipped++;
        }

        // An empty result here means every item was skipped, so the throw reports how many items
        // failed.
        if (combined.Faces.Count == 0)
        {
            if (skipped > 0)
                throw new ArgumentException($"{inputName}: {skipped} item(s) could not be converted to meshes.");
            return null;
        }

        combined.Faces.ConvertQuadsToTriangles();
        // Welds vertices that coincide across the separately appended meshes, ignoring normals and
        // other vertex attributes.
        combined.Vertices.CombineIdentical(true, true);
        combined.Vertices.CullUnused();
        combined.Normals.ComputeNormals();
        combined.Compact();

        messages.Add($"{inputName}: {combined.Vertices.Count} vertices, {combined.Faces.Count} triangles " +
                     $"({converted} item(s) converted{(skipped > 0 ? $", {skipped} SKIPPED" : "")})");
        // Skipped items get a balloon warning in addition to the "SKIPPED" note in the message
        // line above.
        if (skipped > 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{inputName}: skipped {skipped} unconvertible item(s).");

        return combined;
    }

    /// <summary>
    /// Strips the known goo wrappers to their Rhino value; other geometric goo is unwrapped via
    /// ScriptVariable, and anything else, such as a raw Mesh, passes through unchanged.
    /// </summary>
    private static object Unwrap(object value) => value switch
    {
        GH_Mesh ghMesh => ghMesh.Value,
        GH_Brep ghBrep => ghBrep.Value,
        GH_Surface ghSurface => ghSurface.Value,
        GH_SubD ghSubD => ghSubD.Value,
        IGH_GeometricGoo geo => geo.ScriptVariable(),
        _ => value
    };

    /// <summary>
    /// Case order matters: Mesh must match before the general GeometryBase case, and Extrusion
    /// before Surface, because both are subclasses. Breps are meshed with
    /// MeshingParameters.Default, SubD at density 3, and anything that yields no Brep gives null.
    /// </summary>
    private static Mesh[] ToMeshes(object geometry) => geometry switch
    {
        null => null,
        Mesh mesh => new[] { mesh },
        Brep brep => Rhino.Geometry.Mesh.CreateFromBrep(brep, MeshingParameters.Default),
        Extrusion extrusion => extrusion.ToBrep() is { } ebrep
            ? Rhino.Geometry.Mesh.CreateFromBrep(ebrep, MeshingParameters.Default)
            : null,
        Surface surface => surface.ToBrep() is { } sbrep
            ? Rhino.Geometry.Mesh.CreateFromBrep(sbrep, MeshingParameters.Default)
            : null,
        SubD subD => Rhino.Geometry.Mesh.CreateFromSubD(subD, 3) is { } smesh ? new[] { smesh } : null,
        GeometryBase geometryBase => Brep.TryConvertBrep(geometryBase) is { } cbrep
            ? Rhino.Geometry.Mesh.CreateFromBrep(cbrep, MeshingParameters.Default)
            : null,
        _ => null
    };

    /// <summary>
    /// Draws a 24×24 icon on each access: a filled box with a divider line, a dark dot and three
    /// short ticks above it.
    /// </summary>
    protected override System.Drawing.Bitmap Icon
    {
        get
        {
            var bmp = new System.Drawing.Bitmap(24, 24);
            using var g = System.Drawing.Graphics.FromImage(bmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(60, 60, 60), 1.6f);
            using var brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(235, 200, 120));
            using var brush2 = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, 40, 40));
            g.FillRectangle(brush, 4, 8, 16, 11);
            g.DrawRectangle(pen, 4, 8, 16, 11);
            g.DrawLine(pen, 4, 12, 20, 12);
            g.FillEllipse(brush2, 10, 13, 4, 4);
            g.DrawLine(pen, 6, 3, 6, 6);
            g.DrawLine(pen, 12, 3, 12, 6);
            g.DrawLine(pen, 18, 3, 18, 6);
            return bmp;
        }
    }

    /// <summary>
    /// Grasshopper identifies saved instances of this component by this GUID, so existing
    /// definitions keep loading only while it stays unchanged.
    /// </summary>
    public override Guid ComponentGuid => new Guid("7C4E9A21-3B5D-4F86-A0E9-52D8C1B7F3A9");
}
