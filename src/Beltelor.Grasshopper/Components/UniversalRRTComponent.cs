/*
 * Plans a collision-free joint-space move for a robot described by a URDF file, as a Grasshopper
 * component. The solve reads the inputs, parses the joint chain, converts angles to radians and
 * builds a validity check. That check tests joint limits alone, or limits plus a collision scene
 * when collision is on. The scene and its fingerprint live in instance fields across solves and
 * are released when the component is removed or a document is loaded. A found path goes out as a
 * tree with one branch per waypoint. A failed plan writes a log that can name an out-of-limit
 * joint or the colliding pairs at start or goal.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel.Data;
using Beltelor.Core.Solvers;
using Beltelor.Core.Parsers;
using Beltelor.Collision;
using Beltelor.Grasshopper.Helpers;

namespace Beltelor.Grasshopper.Components
{
    public class UniversalRRTComponent : GH_Component
    {
        // Scene cache — survives across solves, dropped on document/URDF change
        private CollisionScene _cachedScene;
        /// <summary>
        /// The fingerprint is paired with _cachedScene, and both are always passed by ref to
        /// CollisionHelper, so the helper updates or clears them together.
        /// </summary>
        private string _cachedFingerprint;

        // Parameter indexes — can't hardcode under toggle regime
        private int _obsIdx, _togIdx;

        /// <summary>
        /// Deleting the component hands the cached scene to CollisionHelper for release, so it is
        /// not kept alive after the component is gone.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Only the Loaded context drops the cache; other context changes keep the scene so
            // later solves can reuse it.
            if (context == GH_DocumentContext.Loaded)
                CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.DocumentContextChanged(document, context);
        }

        public UniversalRRTComponent()
          : base("Beltelor RRT Planner", "Px-RRT",
              "Finds a way to move the robot from one pose to another without hitting anything.\n\n" +
              "For travel moves — getting to the start of a job, going home, stepping around an obstacle. " +
              "The route it finds is collision-free but not pretty; it wanders. For moves where the tool " +
              "must follow an exact route, use Px-CartPath.\n\n" +
              "Feed the result through Px-Interp to smooth it before sending to hardware.",
              "Beltelor", "Planning") { }

        /// <summary>
        /// SolveInstance reads the first seven inputs by fixed index 0–6, so reordering these
        /// registrations would feed values to the wrong variables.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("urdfPath", "urdfPath",
                "Path to .urdf file — joint limits are extracted automatically", GH_ParamAccess.item);
            pManager.AddNumberParameter("startConfig", "startConfig",
                "Start joint angles (N-DOF)", GH_ParamAccess.list);
            pManager.AddNumberParameter("goalConfig", "goalConfig",
                "Goal joint angles (N-DOF)", GH_ParamAccess.list);
            pManager.AddNumberParameter("stepSize", "stepSize", "C-space step size for the RRT algorithm", GH_ParamAccess.item, 0.1);
            pManager.AddIntegerParameter("maxIter", "maxIter", "Maximum number of nodes to expand", GH_ParamAccess.item, 5000);
            pManager.AddBooleanParameter("useDegrees", "useDegrees",
                "True if input/output is in degrees", GH_ParamAccess.item, true);
            pManager.AddNumberParameter("goalBias", "goalBias",
                "Probability [0-1] of sampling the goal (default 0.15)", GH_ParamAccess.item, 0.15);
            // The obstacle and toggle indexes are taken from the Add calls, not hardcoded, and are
            // passed to ReadCollisionInputs.
            _obsIdx = pManager.AddMeshParameter("obstacles", "obstacles",
                "Environment obstacle meshes for collision checking (convex hull per mesh)", GH_ParamAccess.list);
            _togIdx = pManager.AddBooleanParameter("collisionOn", "collisionOn",
                "Enable collision detection (default: off — no performance cost when disabled)", GH_ParamAccess.item, false);
            // Both collision inputs are optional, so a solve runs with no meshes wired and the
            // toggle falls back to false.
            pManager[_obsIdx].Optional = true;
            pManager[_togIdx].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The trajectory is output 0 and the log is output 1, matching the SetData/SetDataTree
            // indexes in SolveInstance.
            pManager.AddNumberParameter("trajectory", "trajectory",
                "N-DOF trajectory: each branch is one waypoint", GH_ParamAccess.tree);
            pManager.AddTextParameter("log", "log", "Planner status and diagnostics", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string log;
            string urdf = string.Empty;
            var startList = new List<double>();
            var goalList  = new List<double>();
            // These locals start at the registered defaults and keep them when GetData returns
            // false.
            double step = 0.1;
            int maxIter = 5000;
            bool useDeg = true;
            double goalBias = 0.15;

            // The path and both joint lists are required; if any is missing the solve returns
            // early and sets no outputs.
            if (!DA.GetData(0, ref urdf)) return;
            if (!DA.GetDataList(1, startList)) return;
            if (!DA.GetDataList(2, goalList)) return;
            // Return values are ignored here, so a failed read leaves the default in place rather
            // than aborting.
            DA.GetData(3, ref step);
            DA.GetData(4, ref maxIter);
            DA.GetData(5, ref useDeg);
            DA.GetData(6, ref goalBias);
            var (meshes, collisionOn) = CollisionHelper.ReadCollisionInputs(DA, _obsIdx, _togIdx);

            try
            {
                var chain = URDFParser.Parse(urdf);
                int dof = chain.DOF;
                // A chain with no active joints cannot be planned, so it is reported as an error
                // and the trajectory output stays empty.
                if (dof == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "URDF has 0 active DOF.");
                    DA.SetData(1, "Error: URDF has 0 active DOF.");
                    return;
                }

                while (startList.Count < dof) startList.Add(0.0);
                while (goalList.Count  < dof) goalList.Add(0.0);

                // The lists were padded with zeros up to dof above, and this loop reads only the
                // first dof entries, so extra values are ignored. For example, four start values
                // on a 6-DOF chain give joints 5 and 6 a start of 0.
                var start = new double[dof];
                var goal  = new double[dof];
                for (int i = 0; i < dof; i++)
                {
                    // In degree mode each value is scaled by π/180; for example, 90 becomes about
                    // 1.5708. Joint limits below are taken from the chain without any conversion.
                    start[i] = useDeg ? (startList[i] * Math.PI / 180.0) : startList[i];
                    goal[i]  = useDeg ? (goalList[i]  * Math.PI / 180.0) : goalList[i];
                }

                var limMin = new double[dof];
                var limMax = new double[dof];
                for (int i = 0; i < dof; i++)
                {
                    // Limits are read in ActiveJoints order, which is the same index order used
                    // for start and goal.
                    limMin[i] = chain.ActiveJoints[i].LimitLower;
                    limMax[i] = chain.ActiveJoints[i].LimitUpper;
                }

                Func<double[], bool> valid;
                string collisionStats;
                CollisionScene scene = null;
                if (collisionOn)
                {
                    scene = CollisionHelper.GetOrBuildScene(chain, null, meshes, ref _cachedScene, ref _cachedFingerprint);
                    if (scene != null)
                    {
                        // Start/Goal may overlap the environment (e.g. home position near the pallet),
                        // so their contacts are learned as allowed before planning.
                        scene.LearnAllowedFromPose(start, includeEnv: true);
                        scene.LearnAllowedFromPose(goal,  includeEnv: true);
                        // The validity delegate is built only after both poses are learned, so
                        // contacts at start and goal do not make them invalid.
                        valid = CollisionHelper.GetValidityDelegate(scene, chain, limMin, limMax);
                        collisionStats = CollisionHelper.FormatSceneStats(scene, meshes);
                    }
                    else
                    {
                        // If the scene cannot be built, planning still runs with limit checks
                        // only, and the log records this.
                        valid = BoundsOnlyDelegate(limMin, limMax);
                        collisionStats = "Collision: FAILED to build scene, using bounds only";
                    }
                }
                else
                {
                    valid = BoundsOnlyDelegate(limMin, limMax);
                    collisionStats = "Collision: OFF";
                }

                // A null result means no path was found within maxIter expansions; log carries the
                // planner's own status in both cases.
                var path = RrtPlanner.Plan(start, goal, limMin, limMax, step, maxIter, goalBias, valid, out log);

                if (path == null)
                {
                    string reason = collisionStats;
                    // Start and goal diagnostics need a scene, so a failure in bounds-only mode
                    // reports just collisionStats and the planner log.
                    if (scene != null)
                    {
                        // Each call adds an empty string when its pose passes both checks, so only
                        // failing poses appear in the reason.
                        reason += DescribeInvalid("Start", scene, start, limMin, limMax, chain);
                        reason += DescribeInvalid("Goal",  scene, goal,  limMin, limMax, chain);
                    }
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, log);
                    DA.SetData(1, reason + "\n" + log);
                    return;
                }

                // Waypoint i goes to branch {i}, and its joint values are appended in order. They
                // are converted back to degrees when useDeg is true, so output units match the
                // inputs.
                var tree = new DataTree<double>();
                for (int i = 0; i < path.Count; i++)
                {
                    var p = new GH_Path(i);
                    double[] q = path[i];
                    for (int j = 0; j < q.Length; j++)
                        tree.Add(useDeg ? (q[j] * 180.0 / Math.PI) : q[j], p);
                }

                DA.SetDataTree(0, tree);
                DA.SetData(1, collisionStats + "\n" + log);
            }
            catch (Exception ex)
            {
                // Any exception, from parsing or planning, becomes an error message, and the log
                // gets the message plus the stack trace; the trajectory is not set.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(1, $"Error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Joint limits are checked before collisions and the first out-of-range joint is returned
        /// at once. For example, joint index 2 at 3.200 with limits [-3.100, 3.100] reports that
        /// joint and skips the collision check.
        /// </summary>
        private static string DescribeInvalid(string which, CollisionScene scene, double[] config,
            double[] limitsMin, double[] limitsMax, Beltelor.Core.Models.RobotChain chain)
        {
            for (int i = 0; i < config.Length; i++)
            {
                if (config[i] < limitsMin[i] || config[i] > limitsMax[i])
                {
                    // When the index is past the chain's active joints, a generic joint{i} label
                    // is used instead of a name.
                    string jn = i < chain.ActiveJoints.Count ? chain.ActiveJoints[i].Name : $"joint{i}";
                    return "\n" + which + ": OUT OF JOINT LIMITS — " + jn + " = " +
                        config[i].ToString("F3") + " rad not in [" + limitsMin[i].ToString("F3") + ", " +
                        limitsMax[i].ToString("F3") + "] (active/base→tip order)";
                }
            }
            // CheckConfig returns a pass flag and hit descriptions, which are joined with "; "
            // into one line.
            var (ok, hits) = CollisionHelper.CheckConfig(scene, config);
            if (!ok) return "\n" + which + ": COLLISION — " + string.Join("; ", hits);
            return "";
        }

        /// <summary>
        /// The returned check accepts a pose when each coordinate lies within its inclusive [min,
        /// max] range, so values exactly on a limit are valid.
        /// </summary>
        private static Func<double[], bool> BoundsOnlyDelegate(double[] limitsMin, double[] limitsMax)
        {
            return (config) =>
            {
                for (int k = 0; k < config.Length; k++)
                {
                    if (config[k] < limitsMin[k] || config[k] > limitsMax[k])
                        return false;
                }
                return true;
            };
        }

        /// <summary>
        /// The icon is static, so it is drawn once on first access and shared by every instance.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon is null)
                {
                    // The drawn bitmap is disposed when the block ends, so a clone is stored in
                    // the cache instead of bmp itself.
                    using var bmp = new System.Drawing.Bitmap(24,24);
                    try
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(System.Drawing.Color.Transparent);
                            var c = System.Drawing.Color.FromArgb(255, 255, 140, 50);
                            using (var pen = new System.Drawing.Pen(c, 1.8f))
                            {
                                // Branching segments and filled dots are drawn in one orange
                                // colour, with a white dot at the upper-right end.
                                g.DrawLine(pen, 4,20, 10,12);
                                g.DrawLine(pen, 10,12, 18,6);
                                g.DrawLine(pen, 10,12, 6,5);
                                g.DrawLine(pen, 18,6, 21,3);
                                g.DrawLine(pen, 18,6, 20,10);
                                g.DrawLine(pen, 6,5, 3,2);
                            }
                            using (var brush = new System.Drawing.SolidBrush(c))
                            {
                                g.FillEllipse(brush, 3,19, 4,4);
                                g.FillEllipse(brush, 8,10, 4,4);
                                g.FillEllipse(brush, 16,4, 4,4);
                                g.FillEllipse(brush, 4,3, 4,4);
                            }
                            g.FillEllipse(System.Drawing.Brushes.White, 19,1, 4,4);
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // If drawing throws, the icon is loaded from this embedded PNG data
                        // instead.
                        const string base64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAE50lEQVR4nJ1VWXBTVRg+5zb7njRNU7ukQFKWbgilHVIcS2Eo+gA6Tkd8EvXFF57UGccZHRwfGR/EYTrKDMooBZXtAZqyyJZQEdqGFtpCSpM2gSxNmqZZ78299/zObUqQyvDg/3Bn7n/O//37dzAAoP8lAAQIUCUUQhghhJcBASCMX2gG+IUHT4Va9o8xIgQK6P/2gTFeVAuaVDoHgHLhcb/rCGIWCo6eAyIAs/E0RWGMcTEEAMjk8udujLMs77j54OPpW+F4BmN06vRJyyeekPusYMiTZ0AEgMJ4aDxw5sq9UHQBY+yZiQpRIKSUS5RyyZ0x/0xwvrxUbasxRuYzlLz8xIcqg9Uu5EVhwWFBeJ7MJ7MA8OUhx1QgNhOMD4z4zl69BwD+UDydZT7/7vz+nguTM9FwLHnoN1ea5ou2AIupFTJ3Dnv391zwBeNd9tWXbnniydzmptpAOBGIJK4NeZVySUfLyo6WVZXl2j7XxJ6u9b5AxOX2LVoL5qJCIQFg47oqs1H97ZGrm5pr6yxl3scxtUJCCIx6gnKpKBBJpLJMo63iwM/XTAZVn3MiFEvVWcoAlhotKnYFAGVy+T1vvjo+FXnom+UB7WzXsDx5OB2NxNP1q8w6lTyZYcr0yi57nVIuNRlUgfD8UoGK7QcCaqV0YGRar1V2ttkarWaTQZXOMnOJbDyZW1trIgSmQwnnoJfJc75gPEezc4msWikrDoioUCKM0e37/pVVpTKpKBBOGPXKG3enS7Uyjuf3dW9RKaQHjl6tNGp0WkWe51Np5sTFkWyGbmuydLZZZRJxYbIJASGig8ede3dt6nNNdLRYex3uRDKn08jtzbVNNvPx/rvb2mxquSS2kPXMRDmebG+z3Z8Kb1m/4vnJBgQIVZm0X/9wyaBV8Dxpbaju3tFkqdA3Ws3H+obf2dY4l8jkOV6rkr21taGtsabXMWxvqs3SbHH6BSCKwizHd9nXVJm0UrH4zlhgbCpcYdTkWf6SbHH6BSCKwizHd9nXVJm0UrH4zlhgbCpcYdTkWf6XElO+IZOTD5T09fGmHyXHwhc9wxTDOsoAUQCgYAIw9nfjpy+MlcmuN5juM5vsCrz6Rwe5EtmRfql5P/84Qv7GDhwn+Zf9kzsQQkfIEgXPLSl+Jl8g8F+RAq2IvVgQAAAABJRU5ErkJggg==";
                        var stream = new System.IO.MemoryStream(System.Convert.FromBase64String(base64));
                        _cachedIcon = new System.Drawing.Bitmap(stream);
                    }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// The fixed GUID identifies this component in saved definitions, so changing it would stop
        /// existing files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F7A1B2C3-D4E5-6F78-9A0B-C1D2E3F4A5B6");
    }
}
