using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Beltelor.Slicer.ScalarField;

namespace Beltelor.Grasshopper.Components;

/// <summary>
/// --- Boundary Extractor component — Px-Boundary ---
///
/// Inputs:
///   Mesh       — input closed or open mesh (tapered, horn-shaped, or tube).
///   Method     — extraction algorithm: 0=Auto, 1=NakedEdge, 2=GeodesicBoundary,
///                3=SpineFollowing, 4=Harmonic. Default: 0 (Auto).
///   Spine      — optional guide curve for Method 3 (spine-following).
///   Axis       — optional axis vector override; if unset, auto-detected via PCA.
///   Threshold  — how much of each end counts as "the bottom/top" (0–0.5). Default 0.05.
///   N           — number of preview contours between CL and CH (visualization).
///   Visualize  — boolean toggle to output a colour-coded preview mesh (SF).
///   SeedLow    — optional seed points for low boundary in Harmonic method.
///   SeedHigh   — optional seed points for high boundary in Harmonic method.
///
/// Outputs:
///   CL         — Low boundary curve (base end, large cross-section).
///   CH         — High boundary curve (tip end, last viable contour).
///   All        — All intermediate contours between CL and CH (3D preview).
///   Spine      — Detected or provided spine curve.
///   SF         — Input mesh colored by computed scalar field (for visualization).
///   Axis       — Detected principal axis vector used in slicing.
///   V          — Validity boolean: true if both CL and CH were successfully extracted.
///   I          — Info string with diagnostics: method chosen, stats, warnings.
///   FM         — Welded mesh that the Field values are indexed to.
///   F          — Per-vertex scalar slicing field (normalized 0=low → 1=high).
///
/// The contours are a preview only.  For actual slicing layers, use Px-CurvedSlice.
/// </summary>
public class BoundaryExtractorComponent : GH_Component
{
    /// <summary>
    /// Shared by every instance of the component and built on the first Icon get.
    /// </summary>
    private static Bitmap _cachedIcon;

    public BoundaryExtractorComponent()
        : base("Beltelor Boundary Extractor", "Px-Boundary",
            "Finds the two ends of a shape — the bottom edge it starts from and the top edge it finishes at — so a curved slicer knows where to begin and end.\n\n" +
            "Wire CL (low) and CH (high) into Px-CurvedSlice. Built for tapered, horn-shaped and tubular meshes. Leave Method on Auto unless it picks the wrong ends.",
            "Beltelor", "Slicer")
    {
    }

    /// <summary>
    /// Saved definitions refer to the component by this GUID. Changing it breaks loading of
    /// existing files.
    /// </summary>
    public override Guid ComponentGuid => new Guid("D4F7A2B1-8E3C-4A5D-9B6E-2F1C8D5A7E93");

    /// <summary>
    /// Registration order fixes the indices that SolveInstance reads and that pManager[1..8] marks
    /// optional. Inserting a parameter shifts all of them.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddMeshParameter("Mesh", "M", "Input mesh to extract boundaries from. Should be triangulated for best results.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Method", "Met", "Extraction method:\n0 = Auto (recommended)\n1 = Naked edges (simple tubes)\n2 = Geodesic distance from boundary (tapered/horns)\n3 = Spine-following (guided cross-sections)\n4 = Harmonic field (general/closed meshes)", GH_ParamAccess.item, 0);
        pManager.AddCurveParameter("Spine", "S", "Optional guide spine curve for method 3 (spine-following).\nIf not provided, a spine is automatically extracted from contour centroids.", GH_ParamAccess.item);
        pManager.AddVectorParameter("Axis", "A", "Optional axis override for principal direction detection.\nLeave unset for automatic PCA detection.", GH_ParamAccess.item, Vector3d.Unset);
        pManager.AddNumberParameter("Threshold", "T", "How much of each end counts as 'the end' (0–0.5). Larger values take a wider band\nat the tip and base. Default 0.05. Raise it if an end curve comes out ragged.", GH_ParamAccess.item, 0.05);
        pManager.AddIntegerParameter("Contour Density", "N", "Number of preview contours between CL and CH for visual validation.\nThese are NOT fabrication layers — use Px-CurvedSlice for that.\nHigher values give finer preview. Default 20.", GH_ParamAccess.item, 20);
        pManager.AddBooleanParameter("Visualize", "Vis", "When true, also outputs a colour-coded mesh (SF) showing how the shape was read\nfrom one end to the other — useful for checking a bad result.\nLeave it off while adjusting settings; it is slower.", GH_ParamAccess.item, false);

        // Optional inputs for harmonic method
        pManager.AddPointParameter("Seed Low", "SL", "Optional seed points to hint where the low (base) region is.\nUsed by harmonic field method.", GH_ParamAccess.list);
        // List inputs. When unwired they arrive empty and are turned into null at the Extract
        // call.
        pManager.AddPointParameter("Seed High", "SH", "Optional seed points to hint where the high (tip) region is.\nUsed by harmonic field method.", GH_ParamAccess.list);

        // Set all optional
        pManager[1].Optional = true;
        // Index 0, the mesh, stays required. If it is missing, GetData(0) fails and the solve
        // returns early.
        pManager[2].Optional = true;
        pManager[3].Optional = true;
        pManager[4].Optional = true;
        pManager[5].Optional = true;
        pManager[6].Optional = true;
        pManager[7].Optional = true;
        pManager[8].Optional = true;
    }

    /// <summary>
    /// Output indices 0–9 must match the SetData calls in SolveInstance.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("Low Boundary", "CL", "Low boundary curve (base end). For tapered shapes, this is the large open boundary.", GH_ParamAccess.item);
        pManager.AddCurveParameter("High Boundary", "CH", "High boundary curve (tip end). Last viable contour before geometry collapses.", GH_ParamAccess.item);
        pManager.AddCurveParameter("All Contours", "All", "All intermediate contour curves between CL and CH.\nRepresents what the actual slicing layers would look like.", GH_ParamAccess.list);
        pManager.AddCurveParameter("Spine", "Sp", "Detected or provided spine curve describing the central axis from base to tip.", GH_ParamAccess.item);
        pManager.AddMeshParameter("Scalar Field Mesh", "SF", "Input mesh colored by the computed scalar field (blue→red gradient).\nVisualize this to verify field flow across the surface.", GH_ParamAccess.item);
        pManager.AddVectorParameter("Axis", "Ax", "Detected or overridden principal axis vector.", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Valid", "V", "True if extraction succeeded with both CL and CH boundaries.", GH_ParamAccess.item);
        pManager.AddTextParameter("Info", "I", "Diagnostic information: method chosen, mesh stats, warnings.", GH_ParamAccess.item);
        pManager.AddMeshParameter("Field Mesh", "FM", "Welded mesh that the Field values are indexed to. Feed THIS mesh (not the raw input) plus Field into Px-CurvedSlice for method-agnostic slicing.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Field", "F", "Per-vertex scalar slicing field (normalized 0=low → 1=high), the same monotonic field this method used to draw its contours. Feed into Px-CurvedSlice's Field input to iso-contour it directly — far more robust across methods than re-deriving a field from the CL/CH curves. Empty for non-field methods.", GH_ParamAccess.list);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // These defaults match the registered ones. An optional read that fails leaves the
        // variable as set here.
        Mesh inputMesh = null;
        int methodInt = 0;
        Curve spine = null;
        Vector3d axis = Vector3d.Unset;
        double threshold = 0.05;
        int contourDensity = 20;
        bool visualize = false;
        var seedLowPts = new List<Point3d>();
        var seedHighPts = new List<Point3d>();

        // Retrieve data
        if (!DA.GetData(0, ref inputMesh))
            return;

        // Return values are ignored on purpose, so a missing optional input keeps its default.
        DA.GetData(1, ref methodInt);
        DA.GetData(2, ref spine);
        DA.GetData(3, ref axis);
        DA.GetData(4, ref threshold);
        DA.GetData(5, ref contourDensity);
        DA.GetData(6, ref visualize);
        DA.GetDataList(7, seedLowPts);
        DA.GetDataList(8, seedHighPts);

        // Validate mesh
        if (inputMesh == null || !inputMesh.IsValid)
        {
            // Only the mesh is checked here. Method, threshold and density reach Extract with no
            // range check in this method.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid or null mesh.");
            return;
        }

        try
        {
            // Extract boundaries using the appropriate method
            var result = BoundaryExtraction.Extract(
                inputMesh,
                methodInt,
                spine,
                axis,
                threshold,
                contourDensity,
                seedLowPts.Count > 0 ? seedLowPts : null,
                seedHighPts.Count > 0 ? seedHighPts : null,
                visualize
            );

            // Output results
            if (result.LowBoundary != null && result.LowBoundary.IsValid)
                DA.SetData(0, result.LowBoundary);

            if (result.HighBoundary != null && result.HighBoundary.IsValid)
                DA.SetData(1, result.HighBoundary);

            if (result.AllContours != null)
            {
                var validContours = new List<Curve>();
                foreach (var curve in result.AllContours)
                {
                    // Contours shorter than 1e-6 are dropped. The count in Message at 468 is taken
                    // before this filter, so it can be larger than the list output.
                    if (curve != null && curve.IsValid && curve.GetLength() > 1e-6)
                        validContours.Add(curve);
                }
                DA.SetDataList(2, validContours);
            }

            if (result.Spine != null && result.Spine.IsValid)
                DA.SetData(3, result.Spine);

            // SF is set only when Visualize is on, even if a mesh came back.
            if (visualize && result.ScalarFieldMesh != null)
                DA.SetData(4, result.ScalarFieldMesh);

            // Axis, Valid and Info are always set, even when extraction is incomplete.
            DA.SetData(5, result.Axis);
            DA.SetData(6, result.Valid);
            DA.SetData(7, result.Info);

            if (result.FieldMesh != null)
                DA.SetData(8, result.FieldMesh);
            // Field is set only when non-null; the parameter description says it is empty for
            // non-field methods.
            if (result.Field != null)
                DA.SetDataList(9, result.Field);

            int nContours = result.AllContours?.Count ?? 0;
            // An integer with no matching Method member prints as its number.
            string methodName = ((BoundaryExtraction.Method)methodInt).ToString();
            Message = $"{methodName}: {nContours} contours";
            // An incomplete result is only a warning, and the outputs set above remain.
            if (!result.Valid)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Extraction incomplete — check Info output for details.");
        }
        catch (Exception ex)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
        }
    }

    protected override Bitmap Icon
    {
        get
        {
            // After the first get, drawn or decoded, the same bitmap is returned for the life of
            // the process.
            if (_cachedIcon is null)
            {
                // using var disposes bmp when this block ends. The clone taken at 500 is what gets
                // cached, so it outlives that disposal.
                using var bmp = new Bitmap(24, 24);
                try
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);
                        using (Pen pen = new Pen(Color.FromArgb(255, 120, 130, 150), 2f))
                        {
                            g.DrawRectangle(pen, 4, 4, 16, 16);
                            // Arrow from the box centre (12, 12) to the corner (22, 2). The next
                            // two lines are its head, reaching back to (16, 2) and (22, 8).
                            g.DrawLine(pen, 12, 12, 22, 2);
                            g.DrawLine(pen, 16, 2, 22, 2);
                            g.DrawLine(pen, 22, 8, 22, 2);
                        }
                        _cachedIcon = (Bitmap)bmp.Clone();
                    }
                }
                catch
                {
                    byte[] logoDataSmall = Convert.FromBase64String(
                        "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAADR0lEQVR4nK2UW0hUQRjHv2/mnLNetl2tVlczQyMoStEuD0JB99KsHqIeowihInoKfCh8qd6CHgJ77gKREHQRy+gGBgWJCBYlimV5W7Xa3dx195wz88XsWWs3XYxoOC9nLr/5/jP/+SMRwf9o2jzjJMHZCRGQ/RNIIUAwxlH9CQAuJSBkwuEc0kgSgWSMA8BED7xqUZ01h8BXIQAYSUWehUsHkSRAiagQo51me/PDtkf3hwwC2Fdi1tbVunafAP/6OXGpIAJVOsCXjkjb1db2p3dH3OOLKgr9fgAIjI0VfH27v/jH3l3bcutOwtKNaUt+g4gIEYa7R1suPHz2sn3S821xRVFhgdcAIQQBcM7DJowFd+5TDFiVInevGgXAGZYyiJqzXK6JXlEJLm/L8imoRBEwnTMWVYkSSNGYDcoS+bl/unHYDjf74ZneTH4ij4Ibf5MnNDknRLNZHd3kqIHyD5k1GKiNGEPqQauBsiuUwdsYf9G6D7gAdUpcFwPgUYEAAAAASUVORK5CYII=");

                    // The stream is not disposed because the bitmap built from it needs the stream
                    // open while it is in use.
                    var ms = new MemoryStream(logoDataSmall);
                    _cachedIcon = new Bitmap(ms);
                }
            }
            return _cachedIcon;
        }
    }
}
