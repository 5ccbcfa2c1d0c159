/*
 * Reads a JSON file of number rows. Every row goes out unchanged as one branch of a number tree,
 * and each row with at least three values becomes a point built from its first three values. A
 * solve resolves the path, picks one scale factor (a custom scale wins over a unit conversion),
 * reads and parses the file, and fills Rows. It then builds the points and scales them about their
 * centroid or about the origin. Count, Info and the component message summarize the result, and
 * runtime messages report a bad path, a missing file, a JSON object where a list is expected, rows
 * that are not all three wide, or a read or parse failure.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using SysDrawing = System.Drawing;

namespace Beltelor.Grasshopper.Components
{
    public class JsonToolpathComponent : GH_Component
    {
        public JsonToolpathComponent()
            : base("Beltelor JSON Toolpath", "Px-JSON",
                   "Reads a .json file holding a list of number lists.\n\n" +
                   "[[x,y,z], ...] loads as points, with optional unit conversion and scaling.\n\n" +
                   "Rows of any length also come out unchanged on Rows, one branch per row — a joint trajectory " +
                   "[[j1, j2, ...], ...] from a script, say.",
                   "Beltelor", "Slicer")
        { }

        /// <summary>
        /// Fixed identifier that Grasshopper stores in saved definitions to find this component
        /// again, so changing it cuts existing instances loose from their definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B8D4F2A1-63C5-4E7B-A9F1-2E0B8C6D4A53");

        /// <summary>
        /// Only File Path is required: inputs 1 to 4 are marked optional below, so when they are
        /// unconnected their defaults apply (empty units, scale 1, centroid true).
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("File Path", "P",
                "Path to a .json file holding a list of number lists: [[x,y,z], ...] for points, or rows of any length. " +
                "A relative path (just a file name, say) is read from the folder this definition is saved in.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("From Unit", "Fu", "Source unit (m, mm, cm, in, ft, etc.).", GH_ParamAccess.item, "");
            pManager.AddTextParameter("To Unit", "Tu", "Target unit (m, mm, cm, in, ft, etc.).", GH_ParamAccess.item, "");
            pManager.AddNumberParameter("Custom Scale", "S", "Custom scale factor (overrides unit conversion if != 1).", GH_ParamAccess.item, 1.0);
            pManager.AddBooleanParameter("Scale Around Center", "C", "True = scale around centroid, False = from origin.", GH_ParamAccess.item, true);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "Pts",
                "Loaded toolpath points.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Count", "N", "Number of points loaded.", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "I", "Status info.", GH_ParamAccess.item);
            // Tree access lets each file row be its own branch, {0}, {1}, ..., with the branch
            // index equal to the row index.
            pManager.AddNumberParameter("Rows", "R",
                "Every row exactly as the file holds it: one branch per row, in file order, with no unit conversion or scaling.\n\n" +
                "Use it for anything that is not a point. A joint trajectory [[j1, j2, ...], ...] goes into Px-TrItem, and the " +
                "branch it picks into Px-JointTst's jointAngles — drag the index slider and the robot steps through the trajectory.",
                GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string inputPath = "";
            string fromUnit = "";
            string toUnit = "";
            double customScale = 1.0;
            bool scaleAroundCenter = true;

            // With no path nothing is read and every output stays empty; unset optional inputs
            // keep the initial values above.
            if (!DA.GetData(0, ref inputPath)) return;

            DA.GetData(1, ref fromUnit);
            DA.GetData(2, ref toUnit);
            DA.GetData(3, ref customScale);
            DA.GetData(4, ref scaleAroundCenter);

            string error;
            // Resolve returns null and fills error when the input can't be turned into a path. On
            // success the resolved path replaces the input, so Info reports the file that was
            // actually read.
            string resolved = Helpers.DocumentPaths.Resolve(this, inputPath, out error);
            if (resolved == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"File Path: {error}");
                return;
            }

            if (!File.Exists(resolved))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"File not found: {resolved}");
                return;
            }
            inputPath = resolved;

            double scale = 1.0;
            string scaleMsg = "No scaling";

            // A custom scale counts only when it is neither about 0 nor about 1, so both the
            // default 1 and a 0 fall through to unit conversion. For example, S = 2.5 gives scale
            // 2.5 whatever the units say.
            if (Math.Abs(customScale) > 1e-9 && Math.Abs(customScale - 1.0) > 1e-9)
            {
                scale = customScale;
                scaleMsg = $"Custom scale: {scale}";
            }
            else if (!string.IsNullOrEmpty(fromUnit) && !string.IsNullOrEmpty(toUnit))
            {
                // Factors are metres per unit, so from / to gives the multiplier: in to mm is
                // 0.0254 / 0.001 = 25.4, and mm to m is 0.001 / 1 = 0.001.
                double fromFactor = GetUnitFactor(fromUnit);
                double toFactor = GetUnitFactor(toUnit);

                // GetUnitFactor returns 0 for an unknown or whitespace-only name, so one bad unit
                // keeps scale 1 and raises a warning. If either unit is empty, no conversion is
                // tried and no warning appears.
                if (fromFactor > 0 && toFactor > 0)
                {
                    scale = fromFactor / toFactor;
                    scaleMsg = $"{fromUnit} → {toUnit} (×{scale:F6})";
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unknown unit(s). Using scale 1.0.");
                }
            }

            try
            {
                string json = File.ReadAllText(inputPath);
                // A top-level object is caught here by its first non-blank character, before
                // deserialization can fail on it with a vaguer message.
                if (json.TrimStart().StartsWith("{"))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "This file holds a JSON object {...}, not a list of rows [[...], [...], ...]. " +
                        "A file written by Px-ExportJSON is meant for a script or another tool, not for reading back here.");
                    return;
                }

                // Skipping comments and accepting trailing commas lets hand-edited files still
                // parse.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };

                // Non-numeric elements, wrong nesting or malformed text throw and end up in the
                // catch below. A JSON null row comes back as a null inner list and is handled in
                // both loops.
                var rows = JsonSerializer.Deserialize<List<List<double>>>(json, options);
                if (rows == null || rows.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "JSON parsed but it holds no rows.");
                    return;
                }

                // Every row gets its branch, even a null or empty one, so branch indices never
                // drift from row indices. A null row counts as width 0 in the min/max range.
                GH_Structure<GH_Number> treeData = new GH_Structure<GH_Number>();
                int minCount = int.MaxValue, maxCount = 0;
                for (int r = 0; r < rows.Count; r++)
                {
                    var path = new GH_Path(r);
                    treeData.EnsurePath(path);
                    var row = rows[r];
                    int count = row?.Count ?? 0;
                    minCount = Math.Min(minCount, count);
                    maxCount = Math.Max(maxCount, count);
                    if (row == null) continue;
                    foreach (var value in row)
                        treeData.Append(new GH_Number(value), path);
                }
                DA.SetDataTree(3, treeData);

                // Only rows that are all exactly three wide count as a plain point file; any other
                // mix still yields points but adds a width note. widthExpr reads "2 to 6" for
                // ragged rows and "3" for uniform ones.
                bool isPoints = minCount == 3 && maxCount == 3;
                string widthExpr = minCount != maxCount ? $"{minCount} to {maxCount}" : $"{minCount}";
                string rowsSummary = $"{rows.Count} rows of {widthExpr} value(s)";

                var points = new List<Point3d>();
                // The sum is accumulated only when the centroid is needed. Rows shorter than three
                // are skipped, so the centroid averages loaded points only.
                Point3d sum = Point3d.Origin;
                foreach (var n in rows)
                {
                    if (n == null || n.Count < 3) continue;
                    var pt = new Point3d(n[0], n[1], n[2]);
                    points.Add(pt);
                    if (scaleAroundCenter) sum += pt;
                }

                // Rows is already set by now, so a file of two-value rows still delivers its data
                // there while Points stays empty and Count is 0.
                if (points.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"No row has three values, so there are no points. The {rows.Count} rows are on Rows.");
                    DA.SetData(1, 0);
                    DA.SetData(2, "0 points | " + rowsSummary + " | " + inputPath);
                    Message = $"{rows.Count} rows";
                    return;
                }

                Point3d center = Point3d.Origin;
                if (scaleAroundCenter)
                    center = sum / points.Count;

                var scaled = new List<Point3d>(points.Count);
                // About the centroid, each point moves to center + (pt − center) × scale; from the
                // origin, each coordinate is simply multiplied. With scale 2, points (0,0,0) and
                // (2,0,0) have centroid (1,0,0) and become (−1,0,0) and (3,0,0); from the origin
                // they become (0,0,0) and (4,0,0).
                foreach (var pt in points)
                {
                    if (scaleAroundCenter)
                    {
                        Vector3d d = pt - center;
                        d *= scale;
                        scaled.Add(center + d);
                    }
                    else
                    {
                        scaled.Add(new Point3d(pt.X * scale, pt.Y * scale, pt.Z * scale));
                    }
                }

                string info = $"{scaled.Count} points | {scaleMsg} | Center: {(scaleAroundCenter ? "centroid" : "origin")}";
                // When widths vary or differ from three, the row summary is added and a remark
                // warns that Points holds only the first three values of each row.
                if (!isPoints)
                {
                    info += " | " + rowsSummary;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Rows are {widthExpr} values wide. Points takes the first three values of each row that has at least " +
                        "three — if these numbers are not x, y, z (joint angles, say), read Rows instead.");
                }
                info += " | " + inputPath;

                DA.SetDataList(0, scaled);
                DA.SetData(1, scaled.Count);
                DA.SetData(2, info);
                // The message under the component shows a point count only for a pure point file,
                // and otherwise the row count.
                Message = isPoints ? $"{scaled.Count} pts" : $"{rows.Count} rows";
            }
            catch (Exception ex)
            {
                // The catch also covers failures of File.ReadAllText, which are reported with the
                // same parse-error prefix.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"JSON parse error: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches the unit name after trimming and lowercasing, and returns metres per unit. Any
        /// name not in the table, including "micron" or "meters", returns 0, which the caller
        /// treats as unknown.
        /// </summary>
        private static double GetUnitFactor(string unit)
        {
            if (string.IsNullOrWhiteSpace(unit)) return 0;

            return unit.ToLower().Trim() switch
            {
                "km" => 1000.0,
                "m" => 1.0,
                "dm" => 0.1,
                "cm" => 0.01,
                "mm" => 0.001,
                "microns" => 1e-6,
                "nm" => 1e-9,
                "ft" => 0.3048,
                "in" => 0.0254,
                "yd" => 0.9144,
                "mi" => 1609.34,
                _ => 0
            };
        }

        /// <summary>
        /// A new bitmap is decoded from the embedded base64 PNG each time the property is read.
        /// </summary>
        protected override SysDrawing.Bitmap Icon => new SysDrawing.Bitmap(new MemoryStream(Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAoUlEQVR4nNWUUQrEMAhEM2Wv08P0pD1MD/T2K4uEoaQ22VK/JASfOqqAMtOWqdH/Afi4R0m/vgEaBoiBR9nwFkkiJmoB2bbEwNV/1xTFyqufBujY7EAAiqBbFThIl8hXIRXkRLaL1pNp759hIrPuciIrXtNaFqDon2XMup/uzK0KXPBW5HQFztpbBuiZTc5eVSdy15hmIaU0Gsywd13TRwBfSo5ivSaSUB8AAAAASUVORK5CYII="
        )));
    }
}
