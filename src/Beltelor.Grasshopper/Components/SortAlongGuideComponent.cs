/*
 * Sorts Grasshopper contour curves along a guide curve and publishes the sorted curves together
 * with parallel data trees and a text report. SolveInstance reads and range-checks the inputs,
 * rejects a guide no longer than the model tolerance, and copies the curve tree into nested lists
 * ordered like its path list. It then hands those lists to GuideCurveSorter.Sort and maps each
 * sorted record back to an output path chosen by the group mode. The same pass fills the preview
 * fields, which ClippingBox and DrawViewportWires read afterwards. The toolbar icon is drawn once
 * and cached in a static field shared by all instances.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Beltelor.Slicer.Organization;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components;

/// <summary>
/// Orders contours along a fabrication guide curve: a spine, centerline or axis
/// direction, so bottom/tip/start/end → outward reads as sequential. The guide's
/// direction is meaningful; closed guides and branch-aware trees are supported.
/// Sequencing only — it does not shorten travel or plan layers.
/// </summary>
public class SortAlongGuideComponent : GH_Component
{
    /// <summary>
    /// Preview state is written only by SolveInstance and read by ClippingBox and
    /// DrawViewportWires; it stays null or empty when Preview is off or the solve exits early.
    /// </summary>
    private Curve? _previewGuide;
    /// <summary>
    /// One line per sorted record, from its representative point to its projected guide point.
    /// </summary>
    private readonly List<Line> _previewProjections = new();
    /// <summary>
    /// Empty until a solve with Preview on unions the guide box and every projection line into it.
    /// </summary>
    private BoundingBox _previewBox = BoundingBox.Empty;
    /// <summary>
    /// Static, so the bitmap is built once and reused by every instance of the component.
    /// </summary>
    private static Bitmap? _cachedIcon;

    /// <summary>
    /// Widens the component's clipping box to take in the preview guide and projection lines, so
    /// the viewport does not clip the arrow or dotted lines. It is left unchanged while the preview
    /// box is invalid.
    /// </summary>
    public override BoundingBox ClippingBox
    {
        get
        {
            var box = base.ClippingBox;
            if (_previewBox.IsValid) box.Union(_previewBox);
            return box;
        }
    }

    public SortAlongGuideComponent()
        : base("Beltelor Sort Along Guide", "Px-SortGuide",
            "Puts contours in the order they should be built, following a guide curve from one end to the other." +
            "\n\nDraw a curve through the object along the direction it should be made in. " +
            "Reversing the guide reverses the order. Also outputs the original positions, so " +
            "points, normals or frames can be reordered to match." +
            "\n\nIt orders contours; it does NOT shorten travel between them.",
            "Beltelor", "Slicer")
    { }

    /// <summary>
    /// Grasshopper uses this GUID to identify the component in saved definitions, so changing it
    /// would leave existing files unable to find this component.
    /// </summary>
    public override Guid ComponentGuid => new("7E2C9A41-5B8D-4F3A-9C6E-D14B7A2E8F50");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddCurveParameter("Curves", "C",
            "Contour curves to sort (list or tree; open and closed curves supported).",
            GH_ParamAccess.tree);
        pManager.AddCurveParameter("Guide", "G",
            "Spine / centerline / fabrication axis. Direction is meaningful: " +
            "guide start → end defines ascending order.",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("Mode", "Md",
            "Representative point per contour:\n" +
            "0 = Centroid (area centroid; length-weighted fallback, reported)\n" +
            "1 = ClosestPair (contour point nearest to the guide)\n" +
            "2 = StartPoint\n" +
            "3 = MidParameter (point at normalized length 0.5)\n" +
            "4 = CustomPoints (one supplied point per contour)",
            GH_ParamAccess.item, (int)GuideRepresentativeMode.Centroid);
        pManager.AddPointParameter("Custom Points", "CP",
            "Representative points, one per contour — required for Mode 4 only. " +
            "Tree structure and counts must match Curves.",
            GH_ParamAccess.tree);
        // Index 3 is Custom Points, the fourth input registered. Making it optional lets modes 0–3
        // solve without it, and mode 4 checks for it explicitly later.
        pManager[3].Optional = true;
        pManager.AddIntegerParameter("Group Mode", "Gr",
            "0 = PerBranch: sort inside each branch, preserve branch paths\n" +
            "1 = Global: sort all contours together into one branch {0}\n" +
            "2 = PreserveGroups: sort whole branches by mean progress, keep item order " +
            "(output renumbered {0..n}; original paths in SP)",
            GH_ParamAccess.item, (int)GuideGroupMode.PerBranch);
        pManager.AddBooleanParameter("Descending", "D",
            "Reverse the output order (guide end → start). Separate from physically " +
            "reversing the guide.",
            GH_ParamAccess.item, false);
        pManager.AddNumberParameter("Tie Tolerance", "TT",
            "Contours whose positions along the guide differ by less than this distance " +
            "(model units) count as tied. Ties are broken deterministically: distance " +
            "to guide, then source branch, then source index. 0 = exact ties only.",
            GH_ParamAccess.item, 0.0);
        pManager.AddBooleanParameter("Preview", "Pv",
            "Draw the guide direction arrow and representative→guide projection lines.",
            GH_ParamAccess.item, true);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("Sorted Curves", "C",
            "Contours reordered along the guide (inputs are never mutated).",
            GH_ParamAccess.tree);
        pManager.AddIntegerParameter("Order", "O",
            "Flat input ordinal (branch-major enumeration of the input) per sorted " +
            "contour. For trees, SP + SI are the authoritative mapping.",
            GH_ParamAccess.tree);
        pManager.AddNumberParameter("Progress", "P",
            "Normalized arc-length position [0,1] on the guide per sorted contour.",
            GH_ParamAccess.tree);
        pManager.AddPointParameter("Guide Points", "GP",
            "Projected (closest) point on the guide per sorted contour.",
            GH_ParamAccess.tree);
        pManager.AddPointParameter("Representative Points", "RP",
            "Representative contour point used for sorting.",
            GH_ParamAccess.tree);
        pManager.AddNumberParameter("Distance", "Ds",
            "Distance from the representative point (contour point in ClosestPair mode) " +
            "to the guide.",
            GH_ParamAccess.tree);
        pManager.AddTextParameter("Source Paths", "SP",
            "Original tree path per sorted contour — use with SI to reorder parallel data.",
            GH_ParamAccess.tree);
        pManager.AddIntegerParameter("Source Indices", "SI",
            "Original item index within its source branch per sorted contour.",
            GH_ParamAccess.tree);
        pManager.AddTextParameter("Report", "R",
            "Diagnostics: counts, guide length, modes, progress range, ties, warnings.",
            GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Stale-preview safeguard: rebuild per solve.
        _previewGuide = null;
        _previewProjections.Clear();
        _previewBox = BoundingBox.Empty;

        // Curves and Guide are the only inputs whose absence stops the solve here. Every other
        // input keeps its initialised default if GetData fails.
        if (!DA.GetDataTree(0, out GH_Structure<GH_Curve> tree)) return;
        Curve? guide = null;
        if (!DA.GetData(1, ref guide)) return;
        int mode = 0, groupMode = 0;
        bool descending = false;
        bool preview = true;
        double tieTolerance = 0.0;
        DA.GetData(2, ref mode);
        // This may come back empty when nothing is connected. That only matters in CustomPoints
        // mode, which checks for it below.
        DA.GetDataTree(3, out GH_Structure<GH_Point> customTree);   // Optional.
        DA.GetData(4, ref groupMode);
        DA.GetData(5, ref descending);
        DA.GetData(6, ref tieTolerance);
        DA.GetData(7, ref preview);

        // Both integer modes are range-checked before the casts below, so an out-of-range value
        // never becomes an undefined enum member.
        if (mode < 0 || mode > 4)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Mode {mode} is not valid (0–4).");
            return;
        }
        if (groupMode < 0 || groupMode > 2)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"Group Mode {groupMode} is not valid (0–2).");
            return;
        }

        var representativeMode = (GuideRepresentativeMode)mode;
        var group = (GuideGroupMode)groupMode;
        // Without an active Rhino document the tolerance falls back to 0.001. It sets both the
        // minimum guide length and the tolerance passed to the sorter.
        double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        // A guide whose length is at or below tolerance is rejected. This also keeps the
        // tie-tolerance division by guideLength below away from zero.
        if (guide is null || !guide.IsValid || guide.GetLength() <= tolerance)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Guide curve is null, invalid, or zero-length.");
            return;
        }
        double guideLength = guide.GetLength();

        // Structure-preserving input extraction.
        var inputPaths = tree.Paths.ToList();
        var input = new List<IReadOnlyList<Curve>>();
        foreach (var path in inputPaths)
            input.Add(tree.get_DataList(path).Select(g => g?.Value!).ToList());

        IReadOnlyList<IReadOnlyList<Point3d>>? custom = null;
        if (representativeMode == GuideRepresentativeMode.CustomPoints)
        {
            if (customTree is null || customTree.IsEmpty)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Mode 4 (CustomPoints) needs Custom Points matching the Curves tree.");
                return;
            }
            custom = new List<IReadOnlyList<Point3d>>();
            // Custom point branches are looked up by the curve tree's paths, so their order
            // matches input. A single missing path aborts the whole solve.
            foreach (var path in inputPaths)
            {
                var branch = customTree.PathExists(path)
                    ? customTree.get_DataList(path)
                    : null;
                if (branch is null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Custom Points tree has no branch {path} matching the Curves tree.");
                    return;
                }
                ((List<IReadOnlyList<Point3d>>)custom).Add(
                    branch.Select(g => g?.Value ?? Point3d.Unset).ToList());
            }
        }

        GuideSortResult result;
        try
        {
            // The tie tolerance is converted from model units to a fraction of guide length. For
            // example, 2 units on a 100-unit guide is passed as 0.02. A value of 0 or below is
            // passed as 0.
            result = GuideCurveSorter.Sort(input, guide, representativeMode, custom,
                group, descending,
                tieTolerance > 0 ? tieTolerance / guideLength : 0.0, tolerance);
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the sorter is shown as an error and produces no outputs.
            // Any other exception type is not caught here.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            return;
        }

        // Warnings — never silently "correct", never hard-abort except above.
        var messages = new List<string>(result.Warnings);
        // The warnings below are collected once and used twice: as runtime warnings and as lines
        // in the report.
        if (guide.IsClosed)
            messages.Add("Guide is CLOSED: progress origin sits at its seam and " +
                         "closest-point projection can wrap — the ordering is not " +
                         "topologically unique.");
        if (result.AmbiguousCount > 0)
            messages.Add($"{result.AmbiguousCount} contour(s) have ambiguous projections " +
                         "(another guide region is competitively close — self-near or " +
                         "looping guide?).");
        // This check runs only when something was sorted. For example, a contour 60 units away
        // from a 100-unit guide exceeds the 50-unit threshold and warns.
        if (result.ValidCount > 0 && result.MaxDistance > 0.5 * guideLength)
            messages.Add($"Max contour-to-guide distance ({result.MaxDistance:F1}) exceeds " +
                         $"half the guide length ({guideLength:F1}) — is this the right guide?");
        // The tie warning fires for a tie group of three or more, or when tied contours exceed a
        // quarter of the valid ones. For example, 3 tied out of 10 valid is more than 2.5, so it
        // warns.
        if (result.LargestTieGroup >= 3 || (result.ValidCount > 0 &&
            result.TieCount > 0.25 * result.ValidCount))
            messages.Add($"{result.TieCount} contours collapse onto nearly identical guide " +
                         $"positions (largest group: {result.LargestTieGroup}) — wrong guide, " +
                         "unsuitable representative mode, or multiple contours per " +
                         "fabrication station?");
        if (result.Invalid.Count > 0)
        {
            // At most three invalid contours are named, each as its source path and index. A
            // trailing ellipsis marks that more exist.
            string examples = string.Join("; ", result.Invalid.Take(3).Select(r =>
                $"{inputPaths[r.SourceBranch]}[{r.SourceIndex}]: {r.InvalidReason}"));
            messages.Add($"{result.Invalid.Count} invalid contour(s) skipped ({examples}" +
                         (result.Invalid.Count > 3 ? "; …)" : ")"));
        }
        foreach (string m in messages)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, m);

        // Structured trees. PerBranch preserves branch paths; the global modes
        // renumber (the Report names which mode was applied — never inferred).
        var sortedCurves = new GH_Structure<GH_Curve>();
        var order = new GH_Structure<GH_Integer>();
        var progress = new GH_Structure<GH_Number>();
        var guidePoints = new GH_Structure<GH_Point>();
        var representatives = new GH_Structure<GH_Point>();
        var distances = new GH_Structure<GH_Number>();
        var srcPaths = new GH_Structure<GH_String>();
        var srcIndices = new GH_Structure<GH_Integer>();

        for (int b = 0; b < result.Branches.Count; b++)
        {
            // PerBranch writes back to the source branch's own path through
            // SourceBranchOfOutputBranch. Global puts everything on {0}. PreserveGroups numbers
            // output branches {0..n} in sorted branch order.
            GH_Path target = group switch
            {
                GuideGroupMode.PerBranch => inputPaths[result.SourceBranchOfOutputBranch[b]],
                GuideGroupMode.Global => new GH_Path(0),
                _ => new GH_Path(b)
            };
            // Each path is created in all eight trees even when the branch holds no records. This
            // keeps every output tree on identical paths, so items correspond across outputs by
            // path and index.
            sortedCurves.EnsurePath(target); order.EnsurePath(target);
            progress.EnsurePath(target); guidePoints.EnsurePath(target);
            representatives.EnsurePath(target); distances.EnsurePath(target);
            srcPaths.EnsurePath(target); srcIndices.EnsurePath(target);

            foreach (GuideSortRecord r in result.Branches[b])
            {
                sortedCurves.Append(new GH_Curve(r.Curve), target);
                order.Append(new GH_Integer(r.FlatOrdinal), target);
                progress.Append(new GH_Number(r.Progress), target);
                guidePoints.Append(new GH_Point(r.GuidePoint), target);
                representatives.Append(new GH_Point(r.RepresentativePoint), target);
                distances.Append(new GH_Number(r.DistanceToGuide), target);
                // The source path is stored as text produced by GH_Path.ToString. Together with
                // Source Indices it identifies the original item for reordering parallel data.
                srcPaths.Append(new GH_String(inputPaths[r.SourceBranch].ToString()), target);
                srcIndices.Append(new GH_Integer(r.SourceIndex), target);

                // Projection lines are collected only when Preview is on, so the preview stays
                // empty otherwise.
                if (preview)
                    _previewProjections.Add(new Line(r.RepresentativePoint, r.GuidePoint));
            }
        }

        var report = new System.Text.StringBuilder();
        report.AppendLine("Px-SortGuide");
        // The invalid count comes from the Invalid list, while InputCount and ValidCount are
        // reported as the sorter returned them.
        report.AppendLine($"Contours: {result.InputCount} in ({result.ValidCount} valid, {result.Invalid.Count} invalid)");
        report.AppendLine($"Guide: length {result.GuideLength:F2}{(guide.IsClosed ? ", CLOSED" : "")}, " +
                          $"direction {(descending ? "DESCENDING (end → start)" : "ascending (start → end)")}");
        report.AppendLine($"Representative mode: {representativeMode}, group mode: {group}");
        // The progress range is printed only when at least one contour is valid.
        if (result.ValidCount > 0)
            report.AppendLine($"Progress range: {result.MinProgress:F4} – {result.MaxProgress:F4}");
        report.AppendLine($"Ties: {result.TieCount} contour(s) in tie groups (largest {result.LargestTieGroup}), " +
                          $"tie tolerance {tieTolerance:F3} model units");
        report.AppendLine($"Max distance to guide: {result.MaxDistance:F3}");
        if (result.FallbackRepresentativeCount > 0)
            report.AppendLine($"Length-weighted centroid fallback used for " +
                              $"{result.FallbackRepresentativeCount} contour(s) (open or non-planar).");
        if (result.AmbiguousCount > 0)
            report.AppendLine($"Ambiguous projections: {result.AmbiguousCount}");
        foreach (string m in messages)
            report.AppendLine("⚠ " + m);
        report.AppendLine("Sequencing only — reorder parallel data (points/normals/frames) " +
                          "via SP + SI; seam, direction, travel and collisions are out of scope.");

        // The preview box is built only after all projection lines exist, so it covers the guide
        // and every line before ClippingBox reads it.
        if (preview)
        {
            _previewGuide = guide;
            _previewBox = guide.GetBoundingBox(false);
            foreach (var line in _previewProjections)
                _previewBox.Union(line.BoundingBox);
        }

        // The label under the component shows the valid count, not the input count.
        Message = $"{result.ValidCount} sorted";
        // The output indices follow the order the outputs were registered in. Reordering either
        // side would send data to the wrong output.
        DA.SetDataTree(0, sortedCurves);
        DA.SetDataTree(1, order);
        DA.SetDataTree(2, progress);
        DA.SetDataTree(3, guidePoints);
        DA.SetDataTree(4, representatives);
        DA.SetDataTree(5, distances);
        DA.SetDataTree(6, srcPaths);
        DA.SetDataTree(7, srcIndices);
        DA.SetData(8, report.ToString());
    }

    public override void DrawViewportWires(IGH_PreviewArgs args)
    {
        base.DrawViewportWires(args);
        // Hidden or locked components still let the base class run, but they skip the custom guide
        // and projection drawing.
        if (Hidden || Locked) return;

        var amber = Color.FromArgb(255, 255, 180, 50);
        var cyan = Color.FromArgb(255, 0, 170, 170);

        if (_previewGuide is not null)
        {
            // An amber point marks the guide start, which is the low end of ascending order.
            args.Display.DrawPoint(_previewGuide.PointAtStart, PointStyle.RoundActivePoint,
                4, amber);
            // Direction arrow at the end of the guide.
            if (_previewGuide.NormalizedLengthParameter(0.97, out double tEnd))
            {
                // The arrow spans the last 3% of the guide's length; on a 200-unit guide it is
                // about 6 units long. It is skipped if the normalized parameter cannot be found.
                var arrow = new Line(_previewGuide.PointAt(tEnd), _previewGuide.PointAtEnd);
                // A degenerate arrow is not drawn, which can happen on a very short or strongly
                // curved tail.
                if (arrow.Length > RhinoMath.ZeroTolerance)
                    args.Display.DrawArrow(arrow, amber);
            }
        }
        foreach (var projection in _previewProjections)
        {
            // A projection has zero length when the representative point lies on the guide. Such
            // lines are skipped rather than drawn as dots.
            if (projection.Length > RhinoMath.ZeroTolerance)
                args.Display.DrawDottedLine(projection, cyan);
        }
    }

    protected override Bitmap Icon
    {
        get
        {
            // Later calls return the cached bitmap. This is why the icon's drawing code runs at
            // most once per process.
            if (_cachedIcon is not null) return _cachedIcon;
            var bmp = new Bitmap(24, 24);
            // The Graphics object is released at the end of the getter. The bitmap is kept and
            // cached, so it is not disposed here.
            using var g = Graphics.FromImage(bmp);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            var slate = Color.FromArgb(255, 120, 130, 150);
            var orange = Color.FromArgb(255, 255, 120, 80);
            var amber = Color.FromArgb(255, 255, 180, 50);
            // Guide curve rising from bottom-left to top-right.
            using (var guide = new Pen(slate, 2f))
                g.DrawBezier(guide, new PointF(3, 20), new PointF(9, 16), new PointF(11, 8), new PointF(19, 5));
            // Direction arrow at the end.
            using var arrow = new SolidBrush(amber);
            g.FillPolygon(arrow, new[]
            {
                new PointF(22, 3), new PointF(16, 5), new PointF(20, 9)
            });
            // Contours along the guide.
            using var dot = new SolidBrush(orange);
            // Three dots grow in size toward the arrowhead to suggest contours advancing along the
            // guide.
            g.FillEllipse(dot, 3f, 16.5f, 3f, 3f);
            g.FillEllipse(dot, 7.3f, 11.3f, 4.4f, 4.4f);
            g.FillEllipse(dot, 11.5f, 5.5f, 6f, 6f);
            _cachedIcon = bmp;
            return _cachedIcon;
        }
    }
}
