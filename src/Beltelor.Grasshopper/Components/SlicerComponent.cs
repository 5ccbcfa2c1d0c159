/*
 * A Grasshopper component that slices a mesh into layered toolpaths and outputs per-point tool
 * frames, positions, mesh normals and up vectors as data trees. SolveInstance first validates the
 * mesh and layer height and clamps the smoothing inputs. It then passes one list of layers through
 * a fixed chain: planar slice, resampling, seam alignment, optional simplification, optional seam
 * smoothing, optional spiralizing, and organizing. Each step works on what the earlier ones left,
 * so the order matters. After slicing, only spiralizing replaces the list; the other steps are
 * called on it without using a return value. Any exception in the chain becomes one runtime error
 * and leaves the outputs unset.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Beltelor.Slicer.Slicers;
using Beltelor.Slicer.DataStructures;
using Beltelor.Slicer.Organization;
using Beltelor.Slicer.PostProcessing;

namespace Beltelor.Grasshopper.Components
{
    public class SlicerComponent : GH_Component
    {
        /// <summary>
        /// Shared by every instance and built on the first read of Icon.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;
        public SlicerComponent()
            : base("Beltelor Slicer", "Px-Slice",
                "Slice a mesh into horizontal toolpath layers with 6-axis tool frames. Supports seam control, simplification, and spiral/vase mode for ceramic printing.",
                "Beltelor", "Slicer") { }

        /// <summary>
        /// Saved definitions find this component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A7C3E1F0-52B4-4D9A-B8E6-3F1A0D7C9E42");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Input mesh to slice.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Layer Height", "H", "Distance between layers (mm).", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Velocity", "V", "Print speed (mm/s).", GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("Smooth Strength", "S", "Up-vector smoothing strength (0-1).", GH_ParamAccess.item, 0.5);
            pManager.AddIntegerParameter("Smooth Iterations", "I", "Smoothing passes.", GH_ParamAccess.item, 10);
            // SolveInstance casts the value directly to SeamMode. Values outside 0–4, such as -1,
            // skip seam alignment entirely.
            pManager.AddIntegerParameter("Seam Mode", "SM",
                "Where each layer starts and ends — the seam running up the side of the print.\n\n" +
                "2 = +X side (default, seams stack in a straight column)\n" +
                "3 = +Y side\n" +
                "0 = follow the next layer\n" +
                "4 = nearest the Seam Point input\n" +
                "-1 = leave contours as sliced\n\n" +
                "⚠ 1 = nearest the origin ties on a part centred on the origin: the seam " +
                "lands somewhere different each layer and travel can cut across the print. " +
                "Off-centre parts only.",
                GH_ParamAccess.item, 2);
            pManager.AddPointParameter("Seam Point", "SP", "Put the seam nearest this point (only used when SM=4).", GH_ParamAccess.item);
            // Index 6 is Seam Point. When nothing is wired, seamPt keeps its Origin default.
            pManager[6].Optional = true;
            pManager.AddNumberParameter("Simplify", "RDP", "Drop points that sit close to a straight line, in mm. Fewer points = a lighter toolpath. 0 = keep every point.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Seam Smooth Dist", "SD", "Ease the layer change over this distance (mm) instead of stepping up abruptly. 0 = step straight up.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Spiralize", "Sp", "Vase mode: one continuous rising spiral instead of separate stacked layers. Single-wall prints only.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Point Spacing", "PS", "Resample contours to this point spacing (mm) for even distribution. Sharp corners are preserved. 0 = auto (= layer height).", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs 0–3 share the {layer;path} structure that is filled in lockstep in
            // SolveInstance.
            pManager.AddPlaneParameter("Tool Frames", "F", "6-axis TCP frames. Tree {layer;path}.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Points", "P", "Path coordinates. Tree {layer;path}.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Normals", "N", "Mesh surface normals. Tree {layer;path}.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("UpVectors", "U", "Nozzle up directions. Tree {layer;path}.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Layer Count", "C", "Number of output layers.", GH_ParamAccess.item);
            pManager.AddTextParameter("Warnings", "W", "Post-processing warnings.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Mesh mesh = null;
            double h = 2.0, v = 20.0, strength = 0.5;
            int iters = 10, seamInt = 1;
            Rhino.Geometry.Point3d seamPt = Rhino.Geometry.Point3d.Origin;
            double simplify = 0.0;
            double seamSmooth = 0.0;
            bool spiralize = false;
            double ptSpacing = 0.0;

            // Without a mesh, the method returns before touching any output.
            if (!DA.GetData(0, ref mesh)) return;
            DA.GetData(1, ref h); DA.GetData(2, ref v); DA.GetData(3, ref strength);
            DA.GetData(4, ref iters); DA.GetData(5, ref seamInt);
            DA.GetData(6, ref seamPt);
            DA.GetData(7, ref simplify);
            DA.GetData(8, ref seamSmooth);
            DA.GetData(9, ref spiralize);
            DA.GetData(10, ref ptSpacing);

            if (mesh == null || !mesh.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid or null mesh."); return; }
            // A height of 0 or below stops here with an error and produces no slicing.
            if (h <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Layer height must be positive."); return; }

            // Clamped to 0–1, so 1.7 becomes 1 and -0.2 becomes 0. Negative iteration counts
            // become 0.
            strength = Math.Max(0, Math.Min(1, strength));
            iters = Math.Max(0, iters);

            var warnings = new List<string>();

            try
            {
                // 1) Planar slice
                var layers = PlanarSlicer.Slice(mesh, h);
                // An empty slice result raises a warning and returns, so no outputs are set.
                if (layers.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No layers produced."); return; }

                // 2) Resample contours for even point distribution (before organization)
                double spacing = ptSpacing > 0 ? ptSpacing : h;
                // With Point Spacing 0 and a layer height of 2, contours are resampled at 2 mm.
                PathResampler.ResamplePreservingCorners(layers, spacing, 20.0);

                // 3) Seam alignment (before spiralize since it needs contours)
                if (seamInt >= 0 && seamInt <= 4)
                {
                    // Modes 0–4 are cast straight into the enum, so the input numbers must match
                    // its member values.
                    var mode = (SeamMode)seamInt;
                    SeamAligner.Align(layers, mode, seamPt);
                }

                // 4) Simplify paths (before spiralize)
                if (simplify > 0)
                {
                    // Runs only for a positive tolerance; 0 or a negative value keeps every point.
                    PathSimplifier.Simplify(layers, simplify);
                }

                // 5) Seam smoothing
                if (seamSmooth > 0)
                {
                    // Runs only for a positive distance; otherwise layers step straight up.
                    SeamSmoother.Smooth(layers, seamSmooth);
                }

                // 6) Spiralize (vase mode) — after simplify/smooth
                if (spiralize)
                {
                    // The spiral result replaces layers, so organizing and packing below work on
                    // the spiral and not on the separate contours.
                    layers = ContourSpiralizer.Spiralize(layers, mesh, out var spiralWarnings);
                    // Merge spiralize warnings
                    foreach (var w in spiralWarnings)
                        warnings.Add(w);
                    // The same warnings also go to the Warnings output, so they appear both on the
                    // canvas and as data.
                    foreach (var w in spiralWarnings)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, w);
                }

                // 7) Organize: inward winding + tool frames
                PrintOrganizer.Organize(layers, mesh, v, strength, iters);

                // Pack into DataTrees
                var planeTree = new GH_Structure<GH_Plane>();
                // The frames, positions, normals and up vectors read below are the values left on
                // each point by Organize, which runs just above.
                var ptTree = new GH_Structure<GH_Point>();
                var normTree = new GH_Structure<GH_Vector>();
                var upTree = new GH_Structure<GH_Vector>();

                // Every point is appended to all four trees under the same {layer;path} path. Item
                // k in a branch of one tree therefore matches item k in the same branch of the
                // others.
                for (int li = 0; li < layers.Count; li++)
                {
                    var layer = layers[li];
                    for (int pi = 0; pi < layer.Paths.Count; pi++)
                    {
                        var path = new GH_Path(li, pi);
                        foreach (var pt in layer.Paths[pi].Points)
                        {
                            planeTree.Append(new GH_Plane(pt.ToolFrame), path);
                            ptTree.Append(new GH_Point(pt.Position), path);
                            normTree.Append(new GH_Vector(pt.MeshNormal), path);
                            upTree.Append(new GH_Vector(pt.UpVector), path);
                        }
                    }
                }

                // Indices follow RegisterOutputParams: frames, points, normals, up vectors, layer
                // count, warnings.
                DA.SetDataTree(0, planeTree);
                DA.SetDataTree(1, ptTree);
                DA.SetDataTree(2, normTree);
                DA.SetDataTree(3, upTree);
                DA.SetData(4, layers.Count);
                // Only spiralizing adds warnings, so this list is empty when Spiralize is false.
                DA.SetDataList(5, warnings);

                // The total counts every point across all layers and paths. It feeds the message
                // shown under the component.
                int totalPts = 0;
                foreach (var l in layers) foreach (var p in l.Paths) totalPts += p.Count;
                Message = $"{layers.Count} layers, {totalPts} pts";
            }
            catch (Exception ex)
            {
                // Errors from any step surface here; outputs set before the failure are kept, and
                // the rest stay empty.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    // The using declaration disposes bmp when the block ends, so the cached value
                    // must be a clone.
                    using var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var gfx = System.Drawing.Graphics.FromImage(bmp))
                        {
                            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            gfx.Clear(System.Drawing.Color.Transparent);

                            using (var pen = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(255, 120, 130, 150), 2f))
                            {
                                gfx.DrawLine(pen, 4, 6, 20, 6);
                                gfx.DrawLine(pen, 4, 12, 20, 12);
                                gfx.DrawLine(pen, 4, 18, 20, 18);
                            }
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // Any drawing failure falls back to a bitmap decoded from the embedded
                        // base64 data. The stream stays open because the Bitmap depends on it.
                        var ms = new System.IO.MemoryStream(Convert.FromBase64String(
                            "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAj0lEQVR4nN1UwRGAIAxrPddxGCd1GAeKL3ggJfEU76BP2rQkoTgA6xlL1+5TDFiVInevGgXAGZYyiJqzXK6JXlEJLm/L8imoRBEwnTMWVYkSSNGYDcoS+bl/unHYDjf74ZneTH4ij4Ibf5MnNDknRLNZHd3kqIHyD5k1GKiNGEPqQauBsiuUwdsYf9G6D7gAdUpcFwPgUYEAAAAASUVORK5CYII="));
                        _cachedIcon = new System.Drawing.Bitmap(ms);
                    }
                }
                return _cachedIcon;
            }
        }
    }
}
