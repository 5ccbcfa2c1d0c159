/*
 * Turns a tree of toolpath points into a matching tree of oriented planes, plus a text report on
 * how those planes point. The mode is checked first. Then each branch of points is passed to
 * ProcessFrameBuilder.BuildBranch, together with the same branch of the normal, up and custom
 * vector trees. The resulting planes are kept under the original path and also collected in one
 * flat list, which ProcessFrameBuilder.ComputeStats summarises for the report and the
 * mixed-convention warning. Any ArgumentException raised while building branches aborts the solve
 * with an error and sets no outputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Beltelor.Core.Models;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components;

/// <summary>
/// Builds oriented toolpath frames ("planes") per point, in one of four
/// process modes. The per-point "approach direction" convention — how the
/// tool points at point i — lives here exactly once.
/// </summary>
public class ProcessFramesComponent : GH_Component
{
    public ProcessFramesComponent()
        : base("Beltelor Process Frames", "Px-ProcFrames",
            "Decides which way the tool points at each toolpath point.\n\n" +
            "0 = planar printing (straight down)\n" +
            "1 = non-planar printing (wire the slicer's U output)\n" +
            "2 = surface following / spray (wire the slicer's N output)\n" +
            "3 = custom direction per point\n\n" +
            "Feed the frames into Px-PlacePart or Px-CartPath. A required " +
            "input left unwired is a loud error, never a silent guess.",
            "Beltelor", "Planning")
    { }

    /// <summary>
    /// Grasshopper identifies saved component instances by this GUID, so changing it orphans
    /// existing definitions.
    /// </summary>
    public override Guid ComponentGuid => new("3E8F2A17-6B4C-4D95-A1E8-7F2C9D0B5E63");
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
    {
        p.AddPointParameter("points", "P", "Toolpath points (tree, e.g. the slicer's P output). Tree structure is preserved; path tangents are computed per branch.", GH_ParamAccess.tree);
        p.AddIntegerParameter("mode", "mode", "0 = planar printing (approach = world −Z)\n" +
                                              "1 = non-planar printing (approach = −UpVector; requires upVectors)\n" +
                                              "2 = surface-following/spray (approach = −Normal; requires normals)\n" +
                                              "3 = custom (approach = customVectors)",
            GH_ParamAccess.item, 0);
        p.AddVectorParameter("normals", "N", "Mesh surface normals per point (slicer 'N' output). Required for mode 2.", GH_ParamAccess.tree);
        p.AddVectorParameter("upVectors", "U", "Up-vectors per point (slicer 'U' output). Required for mode 1.", GH_ParamAccess.tree);
        p.AddVectorParameter("customVectors", "V", "Custom APPROACH direction per point — the direction the tool points (the component sets frame Z = −approach). Required for mode 3.", GH_ParamAccess.tree);
        // Indices follow registration order, so inputs 2–4 (normals, upVectors, customVectors) are
        // optional and the component can solve with only the stream its mode needs.
        p[2].Optional = true;
        p[3].Optional = true;
        p[4].Optional = true;

        // The named values appear as pick-list choices on the mode input; the pattern match skips
        // this if the parameter is not an integer parameter.
        if (p[1] is global::Grasshopper.Kernel.Parameters.Param_Integer modeParam)
        {
            modeParam.AddNamedValue("Planar print (down)", 0);
            modeParam.AddNamedValue("Non-planar print (−Up)", 1);
            modeParam.AddNamedValue("Surface follow (−Normal)", 2);
            modeParam.AddNamedValue("Custom approach", 3);
        }
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
    {
        p.AddPlaneParameter("frames", "F", "Oriented toolpath frames (Z = −approach), same tree structure as the input points. Wire into Px-PlacePart / Px-CartPath.", GH_ParamAccess.tree);
        p.AddTextParameter("report", "log", "Frame-sanity report: count, approach-direction statistics, mixed-convention flag.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // With no readable points tree the solve ends without setting any output.
        if (!DA.GetDataTree(0, out GH_Structure<GH_Point> pointsTree))
            return;
        int modeIndex = 0;
        // modeIndex starts at 0, matching the registered default, so it stays 0 when GetData
        // fails.
        DA.GetData(1, ref modeIndex);
        // Return values are ignored: an unwired optional input leaves its tree null or empty, and
        // BranchVectors treats both as "not wired".
        DA.GetDataTree(2, out GH_Structure<GH_Vector> normalsTree);
        DA.GetDataTree(3, out GH_Structure<GH_Vector> upTree);
        DA.GetDataTree(4, out GH_Structure<GH_Vector> customTree);

        // The range check must come before the cast, because casting an int to an enum does not
        // validate it; for example, 4 would become an undefined ProcessFrameMode.
        if (modeIndex < 0 || modeIndex > 3)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"mode {modeIndex} is not a valid mode (0–3).");
            return;
        }
        var mode = (ProcessFrameMode)modeIndex;

        var outTree = new GH_Structure<GH_Plane>();
        // Flat copy of every frame across all branches, used only for the statistics.
        var allPlanes = new List<Plane>();
        try
        {
            foreach (GH_Path path in pointsTree.Paths)
            {
                // Null items are dropped, so a branch's point list can be shorter than the branch
                // itself.
                IReadOnlyList<Point3d> pts = pointsTree.get_DataList(path)!
                    .Where(g => g != null).Select(g => g.Value).ToList();
                // The three vector lists are fetched for this branch's path before BuildBranch
                // runs, so a missing branch throws before any frames are built for it.
                foreach (Plane f in ProcessFrameBuilder.BuildBranch(pts, mode,
                    BranchVectors(normalsTree, "normals"),
                    BranchVectors(upTree, "upVectors"),
                    BranchVectors(customTree, "customVectors")))
                {
                    outTree.Append(new GH_Plane(f), path);
                    allPlanes.Add(f);
                }

                // Local: the stream vectors for one branch (null when that
                // stream was not wired); the same branch paths must exist.
                List<Vector3d>? BranchVectors(GH_Structure<GH_Vector>? tree, string streamName)
                {
                    // An absent or empty tree yields null rather than an empty list, which marks
                    // the stream as unwired for this branch.
                    if (tree == null || tree.IsEmpty)
                        return null;
                    List<GH_Vector>? list = tree.get_DataList(path);
                    // A null list means the wired stream lacks this exact path; the resulting
                    // ArgumentException is caught below.
                    if (list == null)
                        throw new ArgumentException(
                            $"Mode {mode}: the {streamName} tree has no branch {path} matching the points tree — " +
                            "streams must share the points' tree structure.");
                    return list.Where(g => g != null).Select(g => g.Value).ToList();
                }
            }
        }
        catch (ArgumentException ex)
        {
            // Frames already appended to outTree are discarded, because no output is set after an
            // error.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            return;
        }

        ProcessFrameStats stats = ProcessFrameBuilder.ComputeStats(allPlanes);
        var report = new StringBuilder();
        report.AppendLine($"Px-ProcFrames — mode {(int)mode} ({mode})");
        report.AppendLine($"Frames: {stats.FrameCount} across {pointsTree.PathCount} branches (tree structure preserved)");
        // The P1 format renders a fraction such as 0.873 as "87.3 %"; the deviations are degrees
        // with one decimal.
        report.AppendLine($"Approach vs vertical-down: {stats.VerticalFraction:P1} within 5°, deviation {stats.MinDeviationDeg:F1}°–{stats.MaxDeviationDeg:F1}°");
        report.AppendLine("Convention: frame Z = −approach; Px-PlacePart derives approach = −frame.Z (PlacementFitness.BuildTarget).");
        // Besides the report line, the flag raises a canvas warning, but the frames are still
        // output.
        if (stats.MixedConventionFlag)
        {
            const string mixed =
                "MIXED CONVENTIONS: this frame set contains both near-vertical (<15°) and near-horizontal (>75°) approaches — " +
                "for a single process that usually means a wiring mistake (e.g. normals wired as up-vectors).";
            report.AppendLine($"⚠ {mixed}");
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, mixed);
        }

        DA.SetDataTree(0, outTree);
        DA.SetData(1, report.ToString());
        // Shown beneath the component on the canvas, e.g. "Planar: 120 frames" for mode 0.
        Message = $"{mode}: {stats.FrameCount} frames";
    }

    protected override Bitmap Icon
    {
        get
        {
            // The 24×24 icon is drawn fresh on every get: a gray base line with three orange
            // downward arrows.
            var bmp = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                Color gray = Color.FromArgb(255, 120, 130, 150);
                Color orange = Color.FromArgb(255, 255, 120, 80);
                using var p = new Pen(gray, 1.6f);
                using var a = new Pen(orange, 1.8f);
                g.DrawLine(p, 3, 18, 21, 18);
                // x takes the values 6, 12 and 18, giving three arrows, each a shaft from y 6 to
                // 15 with two head strokes meeting at its tip.
                for (int x = 6; x <= 18; x += 6)
                {
                    g.DrawLine(a, x, 6, x, 15); // approach arrows (−Z down)
                    g.DrawLine(a, x - 2, 12, x, 15);
                    g.DrawLine(a, x + 2, 12, x, 15);
                }
            }
            return bmp;
        }
    }
}
