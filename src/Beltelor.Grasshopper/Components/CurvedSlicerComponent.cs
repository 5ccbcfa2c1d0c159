/*
 * Builds non-planar print toolpaths from a mesh in Grasshopper. It slices either a per-vertex
 * field or the space between two boundary curves, then shapes the resulting layers. SolveInstance
 * checks and repairs a copy of the mesh and collects warnings. It then calls CurvedSlicer.Slice
 * and runs the layers in place through unify, seam alignment, simplification, seam smoothing,
 * optional spiralizing and PrintOrganizer. Finally it writes each point's frame, position, normal
 * and up vector to parallel data trees. Before slicing, it may also rescale a number slider wired
 * to the Layer Height input.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Beltelor.Slicer.ScalarField;
using Beltelor.Slicer.Slicers;
using Beltelor.Slicer.Organization;
using Beltelor.Slicer.PostProcessing;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Inputs are read by index 0–16 and outputs by index 0–5, so reordering any registration in
    /// RegisterInputParams or RegisterOutputParams also means changing the matching GetData or
    /// SetData index.
    /// </summary>
    public class CurvedSlicerComponent : GH_Component
    {
        /// <summary>
        /// Shared by every instance of this component; it is filled on the first Icon request and
        /// reused after that.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;

        public CurvedSlicerComponent()
            : base("Beltelor Curved Slicer", "Px-CurvedSlice",
                  "Slices a mesh non-planarly by interpolating between two boundary curves. Supports seam control, path simplification, and spiral/vase mode for ceramic printing.",
                  "Beltelor", "Slicer")
        {
        }

        /// <summary>
        /// Grasshopper identifies saved component instances by this Guid, so changing it breaks
        /// reopening definitions that use this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B8A1D4E7-3F9C-4D2B-8A5E-1C6F9D3B5A72");

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Triangulated mesh to slice.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Low Boundary", "Lo", "Boundary curve at the bottom/start.", GH_ParamAccess.item);
            pManager.AddCurveParameter("High Boundary", "Hi", "Boundary curve at the top/end.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Layer Height", "H", "Average layer height (mm).", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Velocity", "V", "Print speed (mm/s).", GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("Smooth Strength", "S", "Up-vector Laplacian smoothing strength (0-1).", GH_ParamAccess.item, 0.5);
            pManager.AddIntegerParameter("Smooth Iterations", "I", "Smoothing iterations.", GH_ParamAccess.item, 10);
            pManager.AddBooleanParameter("Use Geodesic", "G", "Measure distance across the mesh surface rather than straight through it. Slower, but correct on curved and bent forms.", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Seam Mode", "SM",
                "Where each layer starts and ends — the seam running up the side of the print.\n\n" +
                "2 = +X side (default, seams stack in a straight column)\n" +
                "3 = +Y side\n" +
                "0 = follow the next layer\n" +
                "4 = nearest the Seam Point input\n" +
                "-1 = leave contours as sliced\n\n" +
                "⚠ 1 = nearest the origin ties on a part centred on the origin: the seam lands somewhere " +
                "different each layer and travel can cut across the print. Off-centre parts only.",
                GH_ParamAccess.item, 2);
            pManager.AddPointParameter("Seam Point", "SP", "Put the seam nearest this point (only used when SM=4).", GH_ParamAccess.item);
            // Index 9 is the Seam Point input registered just above; optional inputs are marked by
            // position, so the index must follow the registration order.
            pManager[9].Optional = true;
            pManager.AddNumberParameter("Simplify", "RDP", "Drop points that sit close to a straight line, in mm. Fewer points = a lighter toolpath. 0 = keep every point.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Seam Smooth Dist", "SD", "Ease the layer change over this distance (mm) instead of stepping up abruptly. 0 = step straight up.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Spiralize", "Sp", "Vase mode: one continuous rising spiral instead of separate stacked layers. Single-wall prints only.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Min Length", "ML", "Minimum contour arc length (mm). Contours shorter than this are discarded as fragments. 0 = auto (0.5 × layer height).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Join Tolerance", "JT", "Max gap (mm) for merging nearby contour fragments. 0 = auto (2 × layer height). Legacy control — the graph contour extractor produces whole ordered loops, so fragment joining is disabled.", GH_ParamAccess.item, 0.0);
            pManager.AddCurveParameter("Spine", "Sp",
                "Optional guide spine (from Px-Boundary). Its length drives the layer count and auto-sizes a connected Layer Height slider. Leave empty to use the average boundary distance instead.",
                GH_ParamAccess.item);
            // Index 15 is the Spine input.
            pManager[15].Optional = true;
            pManager.AddNumberParameter("Field", "F",
                "Optional per-vertex field (Px-Boundary → Field). Must match the Field Mesh fed into Mesh. When present the slicer iso-contours it directly.",
                GH_ParamAccess.list);
            // Index 16 is the Field input, the only list-access input, which is read with
            // GetDataList.
            pManager[16].Optional = true;

            // Boundary curves are optional: a Field alone is enough to slice.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Tool Frames", "F", "6-axis TCP frames.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Points", "P", "Path coordinates.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Normals", "N", "Mesh surface normals.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("UpVectors", "U", "Nozzle up directions.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Layer Count", "C", "Number of output layers.", GH_ParamAccess.item);
            pManager.AddTextParameter("Warnings", "W", "Post-processing warnings.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The local defaults below are only used when GetData finds no value; the input defaults
        /// registered above normally overwrite them, so Seam Mode arrives as 2 unless changed.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            Curve lowCurve = null;
            Curve highCurve = null;
            double layerHeight = 2.0;
            double velocity = 20.0;
            double smoothStr = 0.5;
            int smoothIters = 10;
            bool useGeodesic = false;
            int seamModeInt = 0;
            Point3d seamPoint = Point3d.Origin;
            double simplifyTol = 0.0;
            double seamSmoothDist = 0.0;
            bool spiralize = false;
            double minLength = 0.0;
            double joinTolerance = 0.0;

            // Only the mesh is mandatory at this point; whether the boundary curves are required
            // is decided later, once the field has been checked against the mesh.
            if (!DA.GetData(0, ref mesh)) return;
            // Boundary curves are optional when a matching Field is supplied.
            DA.GetData(1, ref lowCurve);
            DA.GetData(2, ref highCurve);
            DA.GetData(3, ref layerHeight);
            DA.GetData(4, ref velocity);
            DA.GetData(5, ref smoothStr);
            DA.GetData(6, ref smoothIters);
            DA.GetData(7, ref useGeodesic);
            DA.GetData(8, ref seamModeInt);
            DA.GetData(9, ref seamPoint);
            DA.GetData(10, ref simplifyTol);
            DA.GetData(11, ref seamSmoothDist);
            DA.GetData(12, ref spiralize);
            DA.GetData(13, ref minLength);
            DA.GetData(14, ref joinTolerance);

            Curve spine = null;
            DA.GetData(15, ref spine);

            // Optional per-vertex field (Px-Boundary "Field"); used only when it matches the
            // mesh vertex count.
            var field = new List<double>();
            DA.GetDataList(16, field);

            // Checked only after every input has been read.
            if (mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid mesh.");
                return;
            }

            // Working on a duplicate leaves the caller's mesh untouched by the triangulation,
            // welding and normal rebuild that follow. Triangulating here is also what lets the
            // degenerate-face check read only the A, B and C corners of each face.
            mesh = mesh.DuplicateMesh();
            mesh.Faces.ConvertQuadsToTriangles();

            // ── Mesh health diagnostics ──────────────────────────────────────
            var warnings = new List<string>();
            // Field is only usable if it belongs to THIS mesh (same vertex count).
            bool hasValidField = field != null && field.Count > 0 && field.Count == mesh.Vertices.Count;
            // For example, 500 field values on a 480-vertex mesh gives hasValidField false. The
            // field is then dropped and the code falls through to the boundary-curve path.
            if (field != null && field.Count > 0 && !hasValidField)
            {
                // Most common cause: the Field Mesh output went into a different input than
                // the Mesh. Warn instead of silently slicing without layers.
                string mismatch = $"Field has {field.Count} values but mesh has {mesh.Vertices.Count} vertices — " +
                    "ignoring it. Feed Px-Boundary's Field Mesh (FM) into Mesh so they align.";
                warnings.Add(mismatch);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, mismatch);
            }

            // Without a valid field both boundary curves are required.
            if (!hasValidField && (lowCurve == null || highCurve == null))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Needs Low/High boundary curves, or a Field (+ Field Mesh) from Px-Boundary.");
                return;
            }

            // A valid field is indexed by vertex, so this branch must not weld. Welding merges
            // vertices, and the field values would no longer line up with them.
            if (hasValidField)
            {
                mesh.RebuildNormals();
            }
            else
            {
                // ── Auto-weld (seam repair) ────────────────────────────────────────
                // Unwelded meshes (coincident but not shared verts) cause contour
                // fragmentation. Welding merges them in place — geometry unchanged,
                // just connectivity restored.
                int beforeVerts = mesh.Vertices.Count;
                // An angle tolerance of pi radians welds coincident vertices whatever the crease
                // angle between their faces. A drop in vertex count is how the code detects that
                // the mesh was unwelded.
                mesh.Weld(Math.PI);
                mesh.RebuildNormals();
                if (mesh.Vertices.Count < beforeVerts)
                {
                    string weldMsg = $"Mesh was unwelded ({beforeVerts} → {mesh.Vertices.Count} verts after welding). " +
                        "Welded automatically so contours stay whole.";
                    warnings.Add(weldMsg);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, weldMsg);
                }
            }

            // Non-manifold edges: more than 2 faces sharing an edge
            bool hasNonManifoldEdges = false;
            // The scan stops at the first edge shared by more than two faces. One such edge is
            // enough for the warning, so the number of offending edges is not counted.
            for (int e = 0; e < mesh.TopologyEdges.Count; e++)
            {
                var connected = mesh.TopologyEdges.GetConnectedFaces(e);
                if (connected.Length > 2)
                {
                    hasNonManifoldEdges = true;
                    break;
                }
            }
            if (hasNonManifoldEdges)
            {
                string nmMsg = "Mesh has non-manifold edges — contours may fragment.";
                warnings.Add(nmMsg);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, nmMsg);
            }

            // Degenerate faces: zero or near-zero area
            int degenCount = 0;
            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var face = mesh.Faces[f];
                var a = new Point3d(mesh.Vertices[face.A]);
                var b = new Point3d(mesh.Vertices[face.B]);
                var c = new Point3d(mesh.Vertices[face.C]);
                // The cross product's length is twice the triangle's area, so a face counts as
                // degenerate when its area is below 5e-11 in model units squared, for example when
                // its corners are collinear or repeated.
                var cross = Vector3d.CrossProduct(b - a, c - a);
                if (cross.Length < 1e-10)
                    degenCount++;
            }
            if (degenCount > 0)
            {
                string degenMsg = $"Mesh has {degenCount} degenerate faces.";
                warnings.Add(degenMsg);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, degenMsg);
            }

            // Any exception thrown while slicing or post-processing ends up as an error message,
            // and no outputs are set in that case.
            try
            {
                // Auto-size the Layer Height slider (if connected to one) before computing layers.
                double spineLen = (spine != null && spine.IsValid && spine.GetLength() > 1e-6)
                    ? spine.GetLength() : 0.0;

                // The span comes from the spine length if the spine has a usable length. Otherwise
                // it is the average distance between the two boundary curves. With a field and no
                // spine or curves the span is 0 and the slider is left alone.
                double autoSpan = spineLen > 0 ? spineLen
                    : (lowCurve != null && highCurve != null
                        ? CurvedSlicer.GetAverageDistance(highCurve, lowCurve) : 0.0);
                // This runs before slicing and only touches the slider's range. The layerHeight
                // value for this solve has already been read.
                if (autoSpan > 1e-6)
                    ModifyLayerHeightSlider(Params.Input[3], autoSpan);

                // Minimum contour length: 0 = auto (half the layer height).
                double minContourLength = minLength > 0 ? minLength : layerHeight * 0.5;

                // Optional per-vertex field (Px-Boundary "Field") → slice it directly. Only
                // applied when it matches this mesh; otherwise the warning above explained why.
                double[] fieldValues = hasValidField ? field.ToArray() : null;

                // Passing fieldValues as null makes the slicer work from the curves; a non-null
                // array has already been checked to hold exactly one value per mesh vertex.
                var layers = CurvedSlicer.Slice(mesh, lowCurve, highCurve, layerHeight, useGeodesic,
                    null,
                    null,
                    minContourLength,
                    spineLen,
                    fieldValues);

                if (layers == null || layers.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No layers generated.");
                    return;
                }

                // Post-processing pipeline: unify → seam align → simplify → seam smooth → spiralize
                double seamTol = joinTolerance > 0 ? joinTolerance : layerHeight * 2.0;
                // Unify is always called, even though Join Tolerance is described as legacy. With
                // a 2 mm layer height and JT 0, the tolerance passed is 4 mm.
                PathUnifier.Unify(layers, seamTol, false, false);

                // Only values 0 to 4 are cast to SeamMode. Seam Mode -1, or any other value
                // outside that range, skips alignment and leaves contours in their sliced order.
                if (seamModeInt >= 0 && seamModeInt <= 4)
                {
                    var seamMode = (SeamMode)seamModeInt;
                    SeamAligner.Align(layers, seamMode, seamPoint);
                }

                // Simplify and seam smoothing are skipped unless their distance is positive, so 0
                // or a negative value keeps the points as they are.
                if (simplifyTol > 0)
                    PathSimplifier.Simplify(layers, simplifyTol);

                if (seamSmoothDist > 0)
                    SeamSmoother.Smooth(layers, seamSmoothDist);

                if (spiralize)
                {
                    // Spiralize returns a new layer list that replaces the current one. From here
                    // on the layer count and the outputs refer to the spiralized layers.
                    layers = ContourSpiralizer.Spiralize(layers, mesh, out var spWarnings);
                    warnings.AddRange(spWarnings);
                    foreach (var w in spWarnings)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, w);
                }

                // Pass mesh for physically-based nozzle up vectors
                PrintOrganizer.Organize(layers, mesh, velocity, smoothStr, smoothIters);

                // Output data trees
                var frames = new DataTree<GH_Plane>();
                var points = new DataTree<GH_Point>();
                var normals = new DataTree<GH_Vector>();
                var upVectors = new DataTree<GH_Vector>();

                // The four trees are filled in step, so the same branch and item index in every
                // tree refers to the same path point.
                for (int li = 0; li < layers.Count; li++)
                {
                    var layer = layers[li];
                    for (int pi = 0; pi < layer.Paths.Count; pi++)
                    {
                        var path = layer.Paths[pi];
                        // A layer with one path gets branch {li}. A layer with several paths gets
                        // one branch per path, {li;pi}. For example, layer 3 with two paths yields
                        // {3;0} and {3;1}, so branch depth can differ between layers.
                        var treePath = layer.Paths.Count == 1
                            ? new GH_Path(li)
                            : new GH_Path(li, pi);

                        foreach (var pt in path.Points)
                        {
                            frames.Add(new GH_Plane(pt.ToolFrame), treePath);
                            points.Add(new GH_Point(pt.Position), treePath);
                            normals.Add(new GH_Vector(pt.MeshNormal), treePath);
                            upVectors.Add(new GH_Vector(pt.UpVector), treePath);
                        }
                    }
                }

                // The canvas label shows the final layer count, which after spiralizing is the
                // count Spiralize returned.
                Message = $"{layers.Count} layers";
                DA.SetDataTree(0, frames);
                DA.SetDataTree(1, points);
                DA.SetDataTree(2, normals);
                DA.SetDataTree(3, upVectors);
                DA.SetData(4, layers.Count);
                // The Warnings output holds mesh diagnostics and spiralizer messages. The
                // no-layers case returns before this point, so its warning appears only on the
                // component.
                DA.SetDataList(5, warnings);
            }
            catch (Exception ex)
            {
                // Only the exception message is reported; the stack trace is not.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            }
        }

        /// <summary>
        /// Fit the range of a number slider connected to the Layer Height input to the span
        /// being sliced, with two decimal places.
        /// </summary>
        private static void ModifyLayerHeightSlider(IGH_Param param, double autoSpan)
        {
            // Without connected sources there is no slider to adjust.
            if (param?.Sources == null) return;
            // The range top is the span rounded to two decimals; for example, a span of 120.456
            // gives a maximum of 120.46.
            decimal maxH = Math.Round((decimal)autoSpan, 2);
            // The range bottom is 2% of the span, capped at 0.5. For example, a 120 mm span gives
            // 0.5, and a 10 mm span gives 0.2.
            decimal minH = Math.Round((decimal)Math.Min(0.5, autoSpan * 0.02), 2);
            // A tiny span can round the bottom down to zero; for example, 0.2 × 0.02 = 0.004
            // rounds to 0.00, and it is then raised to 0.01.
            if (minH <= 0) minH = 0.01m;
            // If the bottom meets or passes the top, for example a 0.01 maximum with a 0.01
            // minimum, the bottom becomes a quarter of the top.
            if (minH >= maxH) minH = Math.Round(maxH / 4m, 2);
            // A span that rounds to 0.00 leaves every slider unchanged.
            if (maxH <= 0) return;

            foreach (var src in param.Sources)
            {
                var type = src.GetType();
                // Sources are matched by runtime type name and their members are reached through
                // reflection. Any source not named GH_NumberSlider is skipped, as is any slider
                // without Minimum and Maximum properties.
                if (type.Name != "GH_NumberSlider") continue;
                object slider = type.GetProperty("Slider")?.GetValue(src);
                if (slider == null) continue;

                var st = slider.GetType();
                var pMin = st.GetProperty("Minimum");
                var pMax = st.GetProperty("Maximum");
                var pDec = st.GetProperty("DecimalPlaces");
                if (pMin == null || pMax == null) continue;

                var min = (decimal)pMin.GetValue(slider);
                var max = (decimal)pMax.GetValue(slider);
                // Skip a slider that already has this range.
                if (Math.Abs(min - minH) < 0.005m && Math.Abs(max - maxH) < 0.005m) continue;

                // The new range is written only when it differs from the current one by 0.005 or
                // more at either end; otherwise the slider is skipped.
                pMin.SetValue(slider, minH);
                pMax.SetValue(slider, maxH);
                pDec?.SetValue(slider, 2);
                // FixDomain and FixValue run after the new bounds are set, so the domain and the
                // current value are brought back into the new range. Either call is skipped if the
                // slider type has no such method.
                st.GetMethod("FixDomain")?.Invoke(slider, null);
                st.GetMethod("FixValue")?.Invoke(slider, null);
            }
        }
        /// <summary>
        /// The icon is drawn once and cached in the static field for all instances.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    using var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(System.Drawing.Color.Transparent);
                            using (var pen = new System.Drawing.Pen(
                                System.Drawing.Color.FromArgb(255, 120, 130, 150), 2.0f))
                            {
                                // Parallel sinusoidal curves
                                g.DrawBezier(pen, new System.Drawing.PointF(4,6), new System.Drawing.PointF(10,2), new System.Drawing.PointF(14,10), new System.Drawing.PointF(20,6));
                                g.DrawBezier(pen, new System.Drawing.PointF(4,12), new System.Drawing.PointF(10,8), new System.Drawing.PointF(14,16), new System.Drawing.PointF(20,12));
                                g.DrawBezier(pen, new System.Drawing.PointF(4,18), new System.Drawing.PointF(10,14), new System.Drawing.PointF(14,22), new System.Drawing.PointF(20,18));
                            }
                            // A clone is cached because the drawing bitmap is disposed when the
                            // using block ends.
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // If drawing fails for any reason, a fixed 24-pixel image is decoded from
                        // the embedded base64 data instead. The stream is left open, since GDI+
                        // reads a stream-based bitmap from its stream for the bitmap's lifetime.
                        byte[] b = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAdUlEQVR4nGP8//8/Ay0BE01NZ2BgYCGkwPikMUEvnjU/y4hLjhFbEBFjKLGWYViAbjg+1xGjB8UCZIXEGIzPIph+uAUwSXSDyYkDZLOwRjKpcYDP56NxgNUxo3FAlEWjcUC0ntE4wOlyGBgBcUAOQDaL5q0KAN9y26+T7hsZAAAAAElFTkSuQmCC");
                        var ms = new System.IO.MemoryStream(b); _cachedIcon = new System.Drawing.Bitmap(ms);
                    }
                }
                return _cachedIcon;
            }
        }
    }
}
