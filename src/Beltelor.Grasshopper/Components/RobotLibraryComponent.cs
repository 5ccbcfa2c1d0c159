/*
 * Offers the robot URDF files bundled in a Robots folder next to the plugin assembly and outputs
 * the full path of the one picked. When the component is placed, AddedToDocument scans that folder
 * and wires a new dropdown to the unconnected input. Each dropdown item shows a readable label and
 * carries the file name without extension. SolveInstance then scans the folder again and turns
 * that name back into a path. The file names are the only link between the two methods.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Beltelor.Grasshopper.Components
{
    public class RobotLibraryComponent : GH_Component
    {
        /// <summary>
        /// Shared by every instance of this component, so the icon is drawn at most once per
        /// session unless drawing fails and the embedded image is used.
        /// </summary>
        private static System.Drawing.Bitmap? _cachedIcon;

        public RobotLibraryComponent()
            : base("Beltelor Built-In Robots",
                   "Px-Robots",
                   "Pick one of the robots that ships with Beltelor and get the path to its URDF file. A dropdown of the available robots is created for you automatically.",
                   "Beltelor",
                   "Utilities")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Robot", "R", "Select a bundled robot", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("URDF Path", "P", "Full path to the robot's URDF file. Connect it to Px-JointTst, or to any component with a urdfPath input.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs when the component is placed in or loaded into a document, so the dropdown is built
        /// from whatever URDF files exist at that moment.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);

            // Any exception here is swallowed, so a failing scan just leaves the input without a
            // dropdown.
            try
            {
                // Auto-create a dropdown only if there's nothing already wired to this input
                if (Params.Input[0].SourceCount == 0)
                {
                    // The dropdown is placed 180 units left and 11 up from this component's pivot,
                    // so it sits beside the input it feeds.
                    var dropdown = new GH_ValueList();
                    dropdown.CreateAttributes();
                    dropdown.Attributes.Pivot = new System.Drawing.PointF(Attributes.Pivot.X - 180, Attributes.Pivot.Y - 11);
                    
                    dropdown.ListItems.Clear();

                    var assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                    // These early returns happen before the dropdown is added to the document, so
                    // nothing is left half-built on the canvas.
                    if (string.IsNullOrEmpty(assemblyPath)) return;
                    
                    var pluginDir = Path.GetDirectoryName(assemblyPath);
                    if (string.IsNullOrEmpty(pluginDir)) return;
                    
                    var robotsDir = Path.Combine(pluginDir, "Robots");
                    // If the folder exists but holds no .urdf files, the dropdown is still added,
                    // with no items.
                    if (Directory.Exists(robotsDir))
                    {
                        // Find all urdf files recursively
                        var files = Directory.GetFiles(robotsDir, "*.urdf", SearchOption.AllDirectories);
                        foreach (var file in files)
                        {
                            // The file name without extension becomes the id, and SolveInstance
                            // matches on that same form. For example, a file named kr10.urdf gives
                            // the id kr10.
                            var id = Path.GetFileNameWithoutExtension(file);
                            var displayName = GetDisplayName(id);
                            
                            // Value must be enclosed in double quotes for valid C# string expression
                            dropdown.ListItems.Add(new GH_ValueListItem(displayName, "\"" + id + "\""));
                        }
                    }
                    else
                    {
                        // Fallback item
                        dropdown.ListItems.Add(new GH_ValueListItem("No Robots Found", "\"\""));
                    }

                    // The dropdown must be in the document before AddSource can link it as this
                    // input's source.
                    document.AddObject(dropdown, false);
                    Params.Input[0].AddSource(dropdown);
                }
            }
            catch
            {
                // Ignore errors during auto-creation to prevent blocking loading
            }
        }

        /// <summary>
        /// Receives the id text, not a path, and looks it up by scanning the Robots folder again on
        /// every solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string robotId = string.Empty;
            // No output is set when the input holds no data.
            if (!DA.GetData(0, ref robotId)) return;

            try
            {
                var assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrEmpty(assemblyPath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Assembly location not found.");
                    return;
                }
                
                var pluginDir = Path.GetDirectoryName(assemblyPath);
                var robotsDir = Path.Combine(pluginDir!, "Robots");
                
                if (Directory.Exists(robotsDir))
                {
                    // The match ignores case, and the first file found wins if two subfolders hold
                    // the same file name.
                    var match = Directory.GetFiles(robotsDir, "*.urdf", SearchOption.AllDirectories)
                                         .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(robotId, StringComparison.OrdinalIgnoreCase));
                    
                    if (match != null)
                    {
                        DA.SetData(0, match);
                    }
                    else
                    {
                        // An empty id, such as the one from the fallback dropdown item, reaches
                        // this warning when the folder exists but no file has an empty name.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Robot not found in bundled library: {robotId}");
                    }
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No bundled robots found.");
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Library path error: {ex.Message}");
            }
        }

        /// <summary>
        /// Known ids map to fixed labels, and any other id only has its first letter made upper
        /// case. For example, "panda" becomes "Panda", and an empty id is returned unchanged.
        /// </summary>
        private string GetDisplayName(string id)
        {
            return id.ToLowerInvariant() switch
            {
                "ur5" => "Universal Robots UR5",
                "kr10" => "KUKA KR10 R1100 sixx",
                "so101" => "SO-101",
                _ => string.IsNullOrEmpty(id) ? id : char.ToUpper(id[0]) + id.Substring(1)
            };
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                // The pen widths and curves below are drawn with anti-aliasing on a 24 by 24
                // transparent canvas.
                if (_cachedIcon == null)
                {
                    var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(System.Drawing.Color.Transparent);

                            var orange = System.Drawing.Color.FromArgb(255, 255, 120, 80);
                            var amber = System.Drawing.Color.FromArgb(255, 255, 180, 50);

                            using (var pOrange = new System.Drawing.Pen(orange, 1.8f))
                            {
                                g.DrawBezier(pOrange, new System.Drawing.PointF(21, 4), new System.Drawing.PointF(14, 5), new System.Drawing.PointF(8, 9), new System.Drawing.PointF(3, 11));
                                g.DrawBezier(pOrange, new System.Drawing.PointF(21, 20), new System.Drawing.PointF(14, 19), new System.Drawing.PointF(8, 15), new System.Drawing.PointF(3, 13));
                                g.DrawArc(pOrange, 18, 4, 6, 16, -90, 180);
                            }

                            using (var pAmber = new System.Drawing.Pen(amber, 1.2f))
                            {
                                g.DrawArc(pAmber, 12, 6, 6 / 2f + 3f, 12, -90, 180);
                                g.DrawArc(pAmber, 6, 8, 4 / 2f + 2f, 8, -90, 180);
                            }
                            // A clone is cached so that the stored bitmap does not depend on the
                            // one the Graphics object drew into.
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // Fallback to an embedded icon if drawing fails
                        var iconBase64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAA1UlEQVR4nMVVURXDIAwMexODg1UGIhCBBEQgAhlIwE32FZaXbhAKfbsvSspduEAAWAB6j+g9rnCoRHrxxy4RuRsaP3cISDH+vV0AAMCkZGi8ZFEpZVhgM/qBI4TQCJ1zbf6V0oeQZa8W4MSSnHAcx1euaYtmyFUCv2wh5Jy766d2IMlG5NMCnFRDDnCxyBwxxi7HllbRg/oelFKQ2zLKnKBqFWSROEWoEbrdoql7cCV+ssg5N/1CyTU552abul1rz73E0KJa61L89iKrLKIsrbWnub/jDdArXIg5U7oLAAAAAElFTkSuQmCC";
                        // If drawing throws, the fallback image is decoded from the embedded
                        // base64 text and cached in its place.
                        using (var ms = new MemoryStream(Convert.FromBase64String(iconBase64)))
                            _cachedIcon = new System.Drawing.Bitmap(ms);
                    }
                }
                return _cachedIcon!;
            }
        }

        /// <summary>
        /// Grasshopper uses this id to recognise the component in saved files, so changing it would
        /// stop existing definitions from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("142B76CA-7FCB-4DC7-A253-2F4E75A9C078");
    }
}
