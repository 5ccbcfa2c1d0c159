/*
 * Reads flat part curves and sheet settings, hands the parts to Nester.Pack, and turns its
 * per-sheet layouts into Grasshopper outputs. A supplied boundary curve replaces the width and
 * height inputs with its world-XY extents and sets the corner that every layout is shifted to.
 * Sheets are laid side by side along X, each one pitch further right. The same shift is applied to
 * the packed curves, the boundary copies and the returned transforms, so all three line up. The
 * icon is drawn once and kept in a static field shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Beltelor.Slicer.Nesting;

namespace Beltelor.Grasshopper.Components.Nesting
{
    public class NestingComponent : GH_Component
    {
        private static Bitmap? _cachedIcon;

        public NestingComponent()
          : base("Beltelor Nester", "Px-Nest",
            "Lays flat parts out on sheet stock, packed to waste as little material as possible.\n\nTakes flat curves sitting anywhere in 3D, drops them onto sheets of the size you specify, and arranges them for cutting.",
            "Beltelor", "Slicer")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Parts", "P", "List of 3D Curves to unroll and nest", GH_ParamAccess.list);
            pManager.AddCurveParameter("Sheet Boundary", "B", "Optional planar curve to use as the sheet boundary", GH_ParamAccess.item);
            // Because the boundary is optional, the component still solves without it, and
            // SolveInstance falls back to a W by H rectangle at the world origin.
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Sheet Width", "W", "Width of packing material sheet", GH_ParamAccess.item, 1000.0);
            pManager.AddNumberParameter("Sheet Height", "H", "Height of packing material sheet", GH_ParamAccess.item, 1000.0);
            pManager.AddNumberParameter("Spacing", "S", "Spacing margin between nested parts", GH_ParamAccess.item, 5.0);
            pManager.AddBooleanParameter("Allow Rotation", "R", "Allow 90-degree rotations for better packing fit", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Nested Curves", "N", "Packed 2D curves, grouped by Sheet index", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Sheet Boundaries", "B", "Sheet boundary rectangles", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Sheets Used", "U", "Total number of sheets required", GH_ParamAccess.item);
            pManager.AddTransformParameter("Transforms", "T", "3D-to-2D Mapping transformations matching the input Parts list order", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Curve> parts = new List<Curve>();
            Curve? boundaryCurve = null;
            double sheetWidth = 1000.0;
            double sheetHeight = 1000.0;
            double spacing = 5.0;
            bool allowRotation = true;

            // Without a parts list the method returns before setting any output, while the other
            // inputs keep the defaults declared above when left unset.
            if (!DA.GetDataList(0, parts)) return;
            DA.GetData(1, ref boundaryCurve);
            DA.GetData(2, ref sheetWidth);
            DA.GetData(3, ref sheetHeight);
            DA.GetData(4, ref spacing);
            DA.GetData(5, ref allowRotation);

            Point3d minCorner = Point3d.Origin;
            // With W = 1000 the pitch is 1100, so sheet 2 starts at x = 2200 and neighbouring
            // sheets sit 100 units apart.
            double sheetPitch = sheetWidth + (sheetWidth * 0.1); // 10% visual gap between sheet envelopes
            Curve? baseBoundary = null;

            if (boundaryCurve != null && boundaryCurve.IsValid)
            {
                // Extents are taken in world XY, so a boundary on a tilted plane is sized by its
                // projection; a box from (50,20) to (650,420) gives a 600 by 400 sheet with corner
                // (50,20) and pitch 660.
                var bbox = boundaryCurve.GetBoundingBox(Plane.WorldXY);
                sheetWidth = bbox.Max.X - bbox.Min.X;
                sheetHeight = bbox.Max.Y - bbox.Min.Y;
                minCorner = new Point3d(bbox.Min.X, bbox.Min.Y, 0.0);
                sheetPitch = sheetWidth + (sheetWidth * 0.1);
                // The copy stays where the user drew it, and the packed curves are shifted by
                // minCorner to land inside it.
                baseBoundary = boundaryCurve.DuplicateCurve();
            }
            else
            {
                // The default rectangle starts at the world origin, matching the zero minCorner.
                baseBoundary = new Rectangle3d(Plane.WorldXY, sheetWidth, sheetHeight).ToNurbsCurve();
            }

            // Only numbers reach Pack, so it sees a custom boundary as its bounding rectangle and
            // not as its actual outline.
            var result = Nester.Pack(parts, sheetWidth, sheetHeight, spacing, allowRotation ? 4 : 1);
            var sheets = result.Sheets;

            var tree = new GH_Structure<GH_Curve>();
            var allBoundaries = new List<Curve>();

            for (int s = 0; s < sheets.Count; s++)
            {
                // Each sheet gets its own branch {s}, so branch index equals sheet index in the
                // Nested Curves tree.
                var path = new GH_Path(s);

                // Duplicating per sheet leaves baseBoundary unmoved, so every copy is shifted from
                // the same start; sheet 0 needs no shift.
                var boundaryCopy = baseBoundary.DuplicateCurve();
                if (s > 0)
                {
                    boundaryCopy.Transform(Transform.Translation(new Vector3d(s * sheetPitch, 0, 0)));
                }
                allBoundaries.Add(boundaryCopy);

                foreach (var c in sheets[s])
                {
                    // Offset each packed layout item globally by the sheet origin coordinates
                    var cCopy = c.DuplicateCurve();
                    // The shift treats each layout as sitting on a sheet whose corner is the
                    // origin; with s = 1, corner (50,20) and pitch 660 the offset is (710,20,0).
                    var offset = new Vector3d(minCorner.X + s * sheetPitch, minCorner.Y, 0.0);
                    cCopy.Transform(Transform.Translation(offset));
                    tree.Append(new GH_Curve(cCopy), path);
                }
            }

            var transforms = new List<Transform>(result.Transformations.Count);
            for (int i = 0; i < result.Transformations.Count; i++)
            {
                // A negative sheet index leaves the transform from Pack as it is, with no sheet
                // offset added.
                int shIdx = result.SheetIndices[i];
                var xf = result.Transformations[i];
                if (shIdx >= 0)
                {
                    // Putting the translation on the left applies it after xf, so the part ends at
                    // the same offset used for that sheet's curves above.
                    xf = Transform.Translation(new Vector3d(minCorner.X + shIdx * sheetPitch, minCorner.Y, 0.0)) * xf;
                }
                transforms.Add(xf);
            }

            DA.SetDataTree(0, tree);
            DA.SetDataList(1, allBoundaries);
            DA.SetData(2, sheets.Count);
            DA.SetDataList(3, transforms);
        }

        protected override Bitmap Icon
        {
            get
            {
                // The bitmap is built on first access only and then reused by every instance
                // through the static field.
                if (_cachedIcon == null)
                {
                    var bmp = new Bitmap(24, 24);
                    try
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(Color.Transparent);
                            var sheetColor = Color.FromArgb(255, 120, 130, 150);
                            using (var pPen = new Pen(sheetColor, 1.5f))
                            {
                                g.DrawRectangle(pPen, 2, 2, 20, 20);
                                g.DrawRectangle(pPen, 4, 4, 10, 8);
                                g.DrawRectangle(pPen, 4, 14, 6, 6);
                                g.DrawRectangle(pPen, 16, 4, 4, 16);
                            }
                            _cachedIcon = (Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // If drawing throws, embedded image bytes are decoded instead, so the
                        // getter still returns a bitmap.
                        var fallbackBase64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAXElEQVR42mNkYGD4z0AAMDAwMAAxI5AnAnEiAy6AJEYvRshisAnEmAgphixID8YvRhbEpxidT3F8iqPrKRE+pST7lNIiRT/FyE7pTyGyU/pTiKyU/hQiK6X/mYGYAQA0ByFReH0YQgAAAABJRU5ErkJggg==";
                        var bytes = Convert.FromBase64String(fallbackBase64);
                        using (var ms = new System.IO.MemoryStream(bytes))
                        {
                            _cachedIcon = new Bitmap(ms);
                        }
                    }
                }
                return _cachedIcon;
            }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper uses this fixed GUID to match saved definitions to the component, so
            // changing it breaks existing files.
            get { return new Guid("2C3D4E5F-6A7B-8C9D-0E1F-2A3B4C5D6E7F"); }
        }
    }
}
