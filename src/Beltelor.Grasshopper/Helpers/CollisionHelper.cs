using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Rhino.Geometry;
using Beltelor.Collision;
using Beltelor.Core.Models;

namespace Beltelor.Grasshopper.Helpers
{
    /// <summary>
    /// Shared helpers for the robot solver components: reading the collision
    /// inputs, caching the CollisionScene and checking configurations against it.
    ///
    /// The CollisionScene is built once per (chain, tool, obstacles, workpiece,
    /// hull links) set and reused until that set changes.
    /// </summary>
    public static class CollisionHelper
    {
        /// <summary>
        /// Body name under which the optional workpiece mesh is added to the scene.
        /// </summary>
        public const string WorkpieceBodyName = "workpiece";

        /// <summary>
        /// Reads the collision inputs shared by the solver components: the
        /// obstacle mesh list and the enable toggle.
        /// </summary>
        public static (List<Mesh> obstacles, bool collisionEnabled) ReadCollisionInputs(
            global::Grasshopper.Kernel.IGH_DataAccess DA, int obstacleIndex, int toggleIndex)
        {
            var obstaclesList = new List<Mesh>();
            // Stays false when the toggle gives no data, because a failed GetData leaves the ref
            // value as it was.
            bool collisionEnabled = false;
            DA.GetDataList(obstacleIndex, obstaclesList);
            DA.GetData(toggleIndex, ref collisionEnabled);
            return (obstaclesList, collisionEnabled);
        }

        /// <summary>
        /// Disposes the cached CollisionScene and clears the cached fingerprint.
        /// </summary>
        public static void ReleaseScene(ref CollisionScene cachedScene, ref string cachedFingerprint)
        {
            // Clearing the fingerprint as well means the next GetOrBuildScene always builds a
            // fresh scene.
            cachedScene?.Dispose();
            cachedScene = null;
            cachedFingerprint = null;
        }

        /// <summary>
        /// Returns the cached scene if chain, tool, obstacles, workpiece, the
        /// tool-contact flag and the hull links match the previous build,
        /// otherwise rebuilds it. Links named in hullLinks are modelled as
        /// their convex hulls. When allowToolWorkpieceContact is set, contact
        /// between the tool and the workpiece body is allowed.
        /// </summary>
        public static CollisionScene GetOrBuildScene(
            RobotChain chain,
            ToolData tool,
            List<Mesh> obstacles,
            ref CollisionScene cachedScene,
            ref string cachedFingerprint,
            Mesh workpiece = null,
            bool allowToolWorkpieceContact = false,
            IReadOnlyList<string> hullLinks = null)
        {
            // A null chain gives null and leaves the cached scene and fingerprint untouched.
            if (chain == null) return null;

            string fingerprint = ComputeSceneFingerprint(chain, tool, obstacles, workpiece,
                allowToolWorkpieceContact, hullLinks);
            // Both checks are needed: after ReleaseScene the fingerprint is null, and a null scene
            // must never be returned as a cache hit.
            if (cachedScene != null && fingerprint == cachedFingerprint)
                return cachedScene;

            // The old scene is disposed before the new one is built, so the ref never points at
            // two live scenes.
            cachedScene?.Dispose();
            var scene = new CollisionScene(chain, tool);
            if (hullLinks != null)
            {
                foreach (var link in hullLinks)
                {
                    // Blank entries are skipped and names trimmed, the same way the fingerprint
                    // lists them, so equal hull sets give equal fingerprints.
                    if (!string.IsNullOrWhiteSpace(link))
                        scene.SetLinkShapeMode(link.Trim(), LinkShapeMode.Hull);
                }
            }
            scene.Build();
            // Learn the arm's own baseline overlaps at the all-zero pose so they
            // are not treated as collisions.
            scene.LearnAllowedFromPose(new double[chain.DOF]);
            // Obstacles and the workpiece are added only after the baseline is learned, so they
            // are not among the bodies present at the zero pose.
            if (obstacles != null)
            {
                for (int i = 0; i < obstacles.Count; i++)
                {
                    // Names follow the input index, so skipped null or vertex-less meshes leave
                    // gaps, e.g. obstacle_0 and obstacle_2.
                    if (obstacles[i] != null && obstacles[i].Vertices.Count > 0)
                        scene.AddObstacle($"obstacle_{i}", obstacles[i]);
                }
            }
            // The workpiece is added as an ordinary named body; tool contact with
            // it is allowed only on request.
            if (workpiece != null && workpiece.Vertices.Count > 0)
            {
                scene.AddObstacle(WorkpieceBodyName, workpiece);
                if (allowToolWorkpieceContact)
                    scene.AllowToolContactWith(WorkpieceBodyName);
            }
            // The cache is updated only once the whole build has finished.
            cachedScene = scene;
            cachedFingerprint = fingerprint;
            return scene;
        }

        /// <summary>
        /// Encode everything that affects the scene's bodies into a
        /// deterministic string. The chain by its joints (names, links and
        /// origins), obstacles by vertex and face count and their vertex
        /// positions, so a moved or reshaped obstacle rebuilds the scene.
        /// </summary>
        private static string ComputeSceneFingerprint(
            RobotChain chain, ToolData tool, List<Mesh> obstacles,
            Mesh workpiece = null, bool allowToolWorkpieceContact = false,
            IReadOnlyList<string> hullLinks = null)
        {
            var sb = new StringBuilder();
            sb.Append($"dof={chain.DOF}|links={chain.Links.Count}|target={chain.TargetLinkName}");
            foreach (var j in chain.AllJoints)
                sb.Append($"|{j.Name}:{j.ParentLinkName}>{j.ChildLinkName}@{j.Origin.M03:F3},{j.Origin.M13:F3},{j.Origin.M23:F3}");
            // Hull link names are trimmed and sorted so the input order does not matter.
            if (hullLinks != null && hullLinks.Count > 0)
            {
                var names = hullLinks.Where(h => !string.IsNullOrWhiteSpace(h))
                    .Select(h => h.Trim()).OrderBy(h => h, StringComparer.Ordinal);
                sb.Append("|hulls=").Append(string.Join(",", names));
            }
            if (tool != null)
            {
                // The TCP origin is printed to one decimal, e.g. 12.34 becomes 12.3.
                sb.Append($"|tool={tool.Name}|tcp=({tool.TCPInFlange.Origin.X:F1},{tool.TCPInFlange.Origin.Y:F1},{tool.TCPInFlange.Origin.Z:F1})");
                if (tool.VisualMesh != null)
                    sb.Append($"|toolVerts={tool.VisualMesh.Vertices.Count}");
            }
            else sb.Append("|tool=null");
            if (obstacles != null && obstacles.Count > 0)
            {
                sb.Append($"|obs={obstacles.Count}");
                for (int i = 0; i < obstacles.Count; i++)
                {
                    // Null entries are still counted in obs= and keep their index, so moving a
                    // null within the list changes the fingerprint.
                    if (obstacles[i] != null)
                        sb.Append($"|o{i}v={obstacles[i].Vertices.Count}f={obstacles[i].Faces.Count}#{VertexHash(obstacles[i])}");
                }
            }
            else sb.Append("|obs=0");
            if (workpiece != null)
            {
                // Topology plus bounding box of the workpiece.
                var wpBox = workpiece.GetBoundingBox(true);
                sb.Append($"|wp=v{workpiece.Vertices.Count}f{workpiece.Faces.Count}" +
                          $"@({wpBox.Min.X:F3},{wpBox.Min.Y:F3},{wpBox.Min.Z:F3})" +
                          $"-({wpBox.Max.X:F3},{wpBox.Max.Y:F3},{wpBox.Max.Z:F3})");
            }
            else sb.Append("|wp=none");
            sb.Append($"|toolContact={allowToolWorkpieceContact}");
            return sb.ToString();
        }

        /// <summary>Hash of a mesh's vertex positions (to 0.001), so a moved or reshaped mesh reads as changed.</summary>
        internal static long VertexHash(Mesh mesh)
        {
            long hash = 17;
            foreach (var v in mesh.Vertices)
                hash = unchecked(((hash * 31 + (long)Math.Round(v.X * 1000)) * 31 + (long)Math.Round(v.Y * 1000)) * 31 + (long)Math.Round(v.Z * 1000));
            return hash;
        }

        /// <summary>
        /// Build a predicate that rejects configurations outside the joint
        /// limits or that the scene reports as invalid.
        /// </summary>
        public static Func<double[], bool> GetValidityDelegate(
            CollisionScene scene,
            RobotChain chain,
            double[] limitsMin,
            double[] limitsMax)
        {
            // Each config must be no longer than either limit array, and the scene must be
            // non-null once the limits pass.
            return (config) =>
            {
                // Limits first — they're cheaper to evaluate than mesh-level checks.
                for (int i = 0; i < config.Length; i++)
                    if (config[i] < limitsMin[i] || config[i] > limitsMax[i]) return false;
                return scene.IsConfigurationValid(config);
            };
        }

        /// <summary>
        /// Checks a single configuration. Returns true when nothing collides
        /// (or no scene is given); otherwise false together with the colliding
        /// body pairs as "A vs B" strings.
        /// </summary>
        public static (bool clear, List<string> pairs) CheckConfig(
            CollisionScene scene, double[] jointAngles)
        {
            // With no scene every config reads as clear, so collision turned off looks the same as
            // no contact.
            if (scene == null)
                return (true, new List<string>());

            var details = scene.GetCollisions(jointAngles);
            if (details.Count == 0)
                return (true, new List<string>());

            var pairs = new List<string>();
            foreach (var d in details)
            {
                var (firstName, secondName) = scene.Names.Resolve(d);
                pairs.Add(firstName + " vs " + secondName);
            }
            return (false, pairs);
        }

        /// <summary>
        /// Batch form of CheckConfig.
        /// </summary>
        public static (List<bool> clear, List<List<string>> pairs) CheckConfigs(
            CollisionScene scene, IReadOnlyList<double[]> configs)
        {
            // Results line up by index with configs; a null list throws.
            var clear = new List<bool>(configs.Count);
            var pairs = new List<List<string>>(configs.Count);
            for (int i = 0; i < configs.Count; i++)
            {
                var (c, p) = CheckConfig(scene, configs[i]);
                clear.Add(c);
                pairs.Add(p);
            }
            return (clear, pairs);
        }

        /// <summary>
        /// Status string for downstream display: shows body count.
        /// </summary>
        public static string FormatSceneStats(
            CollisionScene scene, List<Mesh> obstacles,
            Mesh workpiece = null, bool allowToolWorkpieceContact = false)
        {
            if (scene == null)
                return "Collision: OFF";
            int total = scene.Names.Count;
            // This filter must match the one in GetOrBuildScene or the robot count is wrong.
            int obs = obstacles?.Count(o => o != null && o.Vertices.Count > 0) ?? 0;   // as GetOrBuildScene adds them
            bool hasWp = workpiece != null && workpiece.Vertices.Count > 0;
            // Robot bodies are whatever remains, e.g. 12 bodies, 3 non-empty obstacles and a
            // workpiece give 12 - 3 - 1 = 8.
            int robot = total - obs - (hasWp ? 1 : 0);
            return $"Collision: ON | {total} bodies ({robot} robot + {obs} obstacles" +
                   (hasWp ? " + 1 workpiece" : " + NO workpiece") + $")" +
                   $" | excused {scene.LearnedSelfOverlapPairs} baseline self-overlap pair(s) at URDF-zero" +
                   (hasWp && allowToolWorkpieceContact
                        ? " | toolContact=TRUE: tool↔workpiece pair EXCUSED (tool-vs-arm/obstacles and all arm-vs-workpiece stay live)"
                        : "") +
                   (obs > 0 || hasWp ? " | obstacles assumed in millimetres and in the robot base frame (base at origin)" : "");
        }
    }
}
