/*
 * Checks one or more robot joint configurations for collisions with the robot itself, an optional
 * tool and optional obstacle meshes. It reports a flag for each configuration, the names of
 * colliding pairs, a log and one overall gate. SolveInstance parses the URDF and gets a scene from
 * CollisionHelper, passing the instance's cached scene and fingerprint by reference. It then turns
 * each joint-tree branch into a radian array at least DOF long and checks them all in one
 * CheckConfigs call. The cached scene is released when the component leaves the document or when a
 * document is loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Collision;
using Beltelor.Grasshopper.Helpers;

namespace Beltelor.Grasshopper.Components
{
    public class CollisionCheckComponent : GH_Component
    {
        /// <summary>
        /// Scene from an earlier solve, kept with its fingerprint and passed by reference so
        /// CollisionHelper can reuse or replace it between solves.
        /// </summary>
        private CollisionScene _cachedScene;
        private string _cachedFingerprint;

        /// <summary>
        /// Static, so every instance of this component shares one decoded icon.
        /// </summary>
        private static Bitmap _cachedIcon;

        public override void RemovedFromDocument(GH_Document document)
        {
            // Release the cached scene before removal so the component no longer holds it.
            Helpers.CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // A freshly loaded document clears the cache, so the next solve builds a new scene.
            if (context == GH_DocumentContext.Loaded)
                Helpers.CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.DocumentContextChanged(document, context);
        }

        public CollisionCheckComponent()
          : base("Beltelor Collision Check", "Px-CollCheck",
              "Checks whether the robot hits anything — itself, the workpiece, or the environment. Takes one pose, a list, or a whole trajectory.\n\nWorth having even though the planners check themselves: Px-Interp inserts new poses between validated waypoints WITHOUT checking them, and imported or hand-edited paths were never checked at all.\n\nWire 'allValid' as the run gate on Px-Serial.",
              "Beltelor", "Planning")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("urdfPath", "urdfPath", "Path to .urdf file", GH_ParamAccess.item);
            pManager.AddNumberParameter("jointAngles", "jointAngles", "Joint angles to check — single list or DataTree for batch.\nEach branch is treated as one configuration to validate.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("tool", "tool", "Optional ToolData from Px-TCP", GH_ParamAccess.item);
            pManager.AddMeshParameter("obstacles", "obstacles", "Environment obstacle meshes", GH_ParamAccess.list);
            pManager.AddBooleanParameter("useDegrees", "useDegrees", "True if angles are in degrees", GH_ParamAccess.item, true);

            // tool and obstacles may be left unwired; urdfPath and jointAngles are required.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance writes to these outputs by index: 0 flags, 1 pairs, 2 log, 3 gate, so
            // their order must not change.
            pManager.AddBooleanParameter("isValid", "isValid", "Collision-free flag per pose/waypoint (list)", GH_ParamAccess.list);
            pManager.AddTextParameter("collisionPairs", "collisionPairs", "Collision pair names per pose/waypoint (DataTree — one branch each)", GH_ParamAccess.tree);
            pManager.AddTextParameter("log", "log", "Summary and diagnostics", GH_ParamAccess.item);
            pManager.AddBooleanParameter("allValid", "allValid", "True only if EVERY pose/waypoint is collision-free — the run/no-run gate", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string urdfPath = "";
            ToolData tool = null;
            List<Mesh> obstacles = new List<Mesh>();
            bool useDeg = true;

            // A missing path or angle tree ends the solve before any output is written.
            if (!DA.GetData(0, ref urdfPath)) return;
            if (!DA.GetDataTree<GH_Number>(1, out GH_Structure<GH_Number> jointTree)) return;
            tool = ToolInput.Read(this, DA, 2);
            DA.GetDataList(3, obstacles);
            DA.GetData(4, ref useDeg);

            try
            {
                var chain = URDFParser.Parse(urdfPath);
                int dof = chain.DOF;

                // A chain with no movable joints cannot be checked, so only the log is set and
                // isValid and allValid stay empty rather than reporting a pass.
                if (dof == 0)
                {
                    DA.SetData(2, "Error: URDF has 0 active DOF.");
                    return;
                }

                // The helper receives the cached scene and fingerprint by reference and decides
                // whether the current chain, tool and obstacles need a new scene.
                var scene = Helpers.CollisionHelper.GetOrBuildScene(chain, tool, obstacles, ref _cachedScene, ref _cachedFingerprint, null, false, null);

                if (scene == null)
                {
                    DA.SetData(2, "Error: Failed to build collision scene.");
                    return;
                }

                // Parse joint angle tree into arrays — one per branch
                var configs = new List<double[]>();
                // This runs after the scene step, so an empty tree still costs a URDF parse and a
                // scene lookup.
                if (jointTree.PathCount == 0)
                {
                    DA.SetData(2, "No joint angles provided.");
                    return;
                }

                if (jointTree.PathCount == 1)
                {
                    // Single config from flat list (backwards compatible)
                    var branch = jointTree.Branches[0];
                    var angles = new double[branch.Count];
                    for (int i = 0; i < branch.Count; i++)
                    {
                        double v = branch[i].Value;
                        // Converts degrees to radians; for example, 90 becomes π/2 ≈ 1.5708.
                        angles[i] = useDeg ? v * Math.PI / 180.0 : v;
                    }
                    // Pad to DOF
                    if (angles.Length < dof)
                    {
                        // Missing trailing joints become 0 rad; a list longer than DOF keeps its
                        // full length and is not trimmed.
                        var padded = new double[dof]; Array.Copy(angles, padded, angles.Length); angles = padded;
                    }
                    configs.Add(angles);
                }
                else
                {
                    // Multiple branches — each is one config
                    for (int b = 0; b < jointTree.PathCount; b++)
                    {
                        var branch = jointTree.Branches[b];
                        // The length is the larger of branch size and DOF, so a 4-value branch on
                        // a 6-DOF chain gets zeros in joints 5 and 6, and the loop guard never
                        // cuts a branch short.
                        var angles = new double[Math.Max(branch.Count, dof)];
                        for (int i = 0; i < branch.Count && i < angles.Length; i++)
                        {
                            double v = branch[i].Value;
                            angles[i] = useDeg ? v * Math.PI / 180.0 : v;
                        }
                        configs.Add(angles);
                    }
                }

                var (results, collisionPairs) = Helpers.CollisionHelper.CheckConfigs(scene, configs);

                DA.SetDataList(0, results);
                // The gate opens only if every result is true; one colliding configuration closes
                // it.
                DA.SetData(3, results.TrueForAll(v => v));

                // Write collision pairs as DataTree — one branch per config
                var pairsTree = new GH_Structure<GH_String>();
                int collCount = 0;
                for (int i = 0; i < collisionPairs.Count; i++)
                {
                    // Branch {i} belongs to the i-th configuration, lining up with index i of
                    // isValid.
                    var path = new GH_Path(i);
                    if (collisionPairs[i].Count > 0)
                    {
                        collCount++;
                        foreach (var pair in collisionPairs[i])
                            pairsTree.Append(new GH_String(pair), path);
                    }
                    else
                    {
                        // A collision-free configuration still gets an "OK" branch, so the tree
                        // has one branch per configuration with no gaps.
                        pairsTree.Append(new GH_String("OK"), path);
                    }
                }
                DA.SetDataTree(1, pairsTree);

                var sb = new StringBuilder();
                sb.AppendLine(Helpers.CollisionHelper.FormatSceneStats(scene, obstacles, null, false));
                sb.AppendLine($"Checked: {configs.Count} configuration(s)");
                // collCount counts configurations that reported at least one pair, not the total
                // number of pairs.
                sb.AppendLine($"Colliding: {collCount} | Collision-free: {configs.Count - collCount}");
                DA.SetData(2, sb.ToString());
            }
            catch (Exception ex)
            {
                // Any exception is shown on the component and also written to the log output.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(2, $"Error: {ex.Message}");
            }
        }

        protected override Bitmap Icon
        {
            get
            {
                // Decoded once and cached; if decoding fails, null is returned and the cache stays
                // empty, so the next access tries again.
                if (_cachedIcon == null)
                {
                    try
                    {
                        string base64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAC+ElEQVR4nJ1V3UvbUBS/596kKV3t2FqpaMX6uLEpGyoK1n2AWhAGw7344v/WwQZ79K2MwURE5scY7gt8qENr7TS62tZUcpPcM5J0MamtY/s95dx7zu9834BhGABACEESgH3kAINii6Z7jogS2CCIAVW/Jri2rtIVUlcGApLD154j4B47Kzk3tJ2LToBr7uyIWstDiED0jKCZXMfkfUT+MB3IsuydGIYBlAJjaFlB7s5EiEgdlMvlfD6vKKHZ2Ww8Hre4bpaPQ6l+1960LIFIg2yXREgIY4xzvrKysra2xjlHxN3dH1OZzOj4OHz73pDkKgBFTCaTAGCapj8yW/ZiOT4+fvkyp6onsVjM0zhV1afz888qp5+2t9/ISkTXk729c3NzqVSqyQV2FE7XCKGUcs53dnbu3R9KJpOapiGiEEKr1QaGh8eK++brV7SvPx6NIpC9vb1cLqeqKqUUEX3td8Aktrm5Wdzfn5ycHBkZ4ZwTxNHx8fmZmVvv3l7cjveqR+FYzOA82hWt1Wurq6sA4DW8SWTLSJRwuLBbyOfzkixls9np6WnNNH9+3GIb65BOS+XyAKXhrphpmEpIKZUOLMvySk4DKyNEWAlLElt+v3x2dlYqlT6sr4csi4yOQa3Ob0QBBQGw0/ENn/txmZpbcqcREIlEGo0G5zzM2BEB+uAhKx+eDQ1t/aoY5+eSLOucp/pSjDFvdKmfQpblRqPhlZ8AKJR+Pjw8uXMXo9ENbmClIinKeb1+MxbLZDK2VaBGYIcHAAsLCxMTE9wBpRQADMOoatrJYVl7/OTUMIiwkU6nFxcXE4mEQNFsvzdHzcYxRggpFApLS0s9PT26rl9cNJ7Pv0h8/cKmHpmIqqoyxloH0pmjAJG3aDrnB8UiAKQHBynnerUqdXcTIVxPpmkiIS0rEiByIYSgjDFqZ21ZliNKBIXTKuy0tG2I3ND+3BNolpBcD8k3RT76FpfwF5aOD9t/4J+e2naw59eJqOUJvfrzuYqAjiMgkt/Zm4xxBdFbpwAAAABJRU5ErkJggg==";
                        byte[] bytes = Convert.FromBase64String(base64);
                        _cachedIcon = new Bitmap(new MemoryStream(bytes));
                    }
                    catch { return null; }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Fixed identity that Grasshopper uses to match saved instances to this class.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B3C4D5E6-F7A8-9B0C-D1E2-F3A4B5C6D7E8");
    }
}
