using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Core.Models;

namespace Beltelor.Collision
{
    /// <summary>How a robot link is modelled: a capsule fitted to its geometry, or its convex hull.</summary>
    public enum LinkShapeMode { Capsule, Hull }

    /// <summary>Two bodies found overlapping; <see cref="CollisionScene.Names"/> resolves them.</summary>
    public readonly struct CollisionPair
    {
        public readonly int BodyA, BodyB;
        public CollisionPair(int bodyA, int bodyB) { BodyA = bodyA; BodyB = bodyB; }
    }

    /// <summary>Names of a scene's bodies: link names, "__tool__" and the obstacle names.</summary>
    public sealed class CollisionBodyNames
    {
        private readonly List<string> _names;
        internal CollisionBodyNames(List<string> names) { _names = names; }
        public int Count => _names.Count;
        public (string, string) Resolve(CollisionPair pair) => (_names[pair.BodyA], _names[pair.BodyB]);
    }

    /// <summary>
    /// Convex collision bodies for a robot chain, its tool and fixed obstacles. Robot links
    /// follow the chain's forward kinematics; obstacles stay fixed in the base frame. Links
    /// joined by a joint are never tested against each other, nor obstacles against obstacles.
    /// Configurations are in active-joint order (radians / mm); extra values are ignored and
    /// missing ones count as 0.
    /// </summary>
    public class CollisionScene : IDisposable
    {
        public const string ToolBodyName = "__tool__";

        private sealed class Body
        {
            public string Name, Link;      // Link: the link whose frame carries the body; null for obstacles
            public Point3d[] Points;       // link-local (robot, tool) or world (obstacles)
            public double Radius;
            public bool Env;
        }

        private readonly RobotChain _chain;
        private readonly ToolData _tool;
        private readonly double _margin;
        private readonly Dictionary<string, LinkShapeMode> _modes = new Dictionary<string, LinkShapeMode>();
        private readonly List<Body> _bodies = new List<Body>();
        private readonly List<string> _names = new List<string>();
        /// <summary>
        /// Both sets hold body-index pairs normalised by Key, lower index first.
        /// </summary>
        private readonly HashSet<(int, int)> _adjacent = new HashSet<(int, int)>();
        private readonly HashSet<(int, int)> _learned = new HashSet<(int, int)>();
        private readonly HashSet<string> _toolContact = new HashSet<string>();

        /// <summary>Body names, in body order.</summary>
        public CollisionBodyNames Names { get; }

        /// <summary>Robot–robot and robot–tool pairs excused by LearnAllowedFromPose.</summary>
        public int LearnedSelfOverlapPairs { get; private set; }

        /// <param name="hullLinks">Links modelled by their convex hull (as SetLinkShapeMode).</param>
        /// <param name="margin">Clearance in mm below which two bodies count as colliding.</param>
        public CollisionScene(RobotChain chain, ToolData tool, IEnumerable<string> hullLinks = null, float margin = 0f)
        {
            _chain = chain ?? throw new ArgumentNullException(nameof(chain));
            _tool = tool;
            // A negative margin is treated as 0.
            _margin = Math.Max(0.0, margin);
            // Wraps the live list, so it follows bodies added later and is emptied by Dispose.
            Names = new CollisionBodyNames(_names);
            if (hullLinks != null)
                foreach (var l in hullLinks) SetLinkShapeMode(l, LinkShapeMode.Hull);
        }

        /// <summary>Chooses a link's shape; takes effect at Build. Names without geometry are ignored.</summary>
        public void SetLinkShapeMode(string link, LinkShapeMode mode)
        {
            // Read only by Build; bodies already built keep their shape.
            if (!string.IsNullOrEmpty(link)) _modes[link] = mode;
        }

        /// <summary>One body per link with collision geometry, plus the tool's mesh as "__tool__".</summary>
        public void Build()
        {
            foreach (string name in ReachEstimate.CollisionLinkNames(_chain))
            {
                LinkData link = _chain.Links[name];
                // A hull uses the collision meshes, else the visual meshes, and ignores
                // primitives; with no points from either, the link falls through to a capsule.
                if (_modes.TryGetValue(name, out var mode) && mode == LinkShapeMode.Hull)
                {
                    var meshPts = MeshPoints(link.CollisionGeometry);
                    if (meshPts.Count == 0) meshPts = MeshPoints(link.Visuals);
                    if (meshPts.Count > 0) { AddBody(name, name, ConvexGeometry.HullVertices(meshPts), 0, false); continue; }
                }
                // The capsule uses the collision meshes plus primitives, never the visuals.
                var pts = MeshPoints(link.CollisionGeometry);
                foreach (var prim in link.CollisionPrimitives) pts.AddRange(PrimitivePoints(prim));
                // A link with no points gets no body and is never tested.
                if (pts.Count == 0) continue;
                var (ends, radius) = ConvexGeometry.FitCapsule(pts);
                AddBody(name, name, ends, radius, false);
            }
            // The tool rides on the target link's frame; VisualMeshOrigin brings its vertices into
            // that frame.
            if (_tool?.VisualMesh != null && _tool.VisualMesh.Vertices.Count > 0 && _chain.TargetLinkName != null)
            {
                var pts = _tool.VisualMesh.Vertices.Select(v => _tool.VisualMeshOrigin * (Point3d)v).ToList();
                AddBody(ToolBodyName, _chain.TargetLinkName, ConvexGeometry.HullVertices(pts), 0, false);
            }
            // The tool body's name matches no link, so it is never adjacent by joint and is tested
            // against its mounting link unless learned or allowed.
            foreach (var j in _chain.AllJoints)
            {
                int a = _names.IndexOf(j.ParentLinkName), b = _names.IndexOf(j.ChildLinkName);
                if (a >= 0 && b >= 0) _adjacent.Add(Key(a, b));
            }
        }

        /// <summary>A fixed obstacle: the convex hull of the mesh, in the robot's base frame.</summary>
        public void AddObstacle(string name, Mesh mesh)
        {
            if (mesh == null || mesh.Vertices.Count == 0) return;
            // Stored once in world coordinates; obstacles have no link, so Collide never moves
            // them.
            var pts = mesh.Vertices.Select(v => _chain.BaseTransform * (Point3d)v).ToList();
            AddBody(name, null, ConvexGeometry.HullVertices(pts), 0, true);
        }

        /// <summary>Contact between the tool and the named body is not reported.</summary>
        public void AllowToolContactWith(string body) => _toolContact.Add(body);

        /// <summary>
        /// Excuses the pairs colliding at this pose: robot–robot and robot–tool, and with
        /// includeEnv those against obstacles too. Returns how many pairs were excused.
        /// </summary>
        public int LearnAllowedFromPose(double[] config, bool includeEnv = false)
        {
            int added = 0;
            // Pairs already excused never come back from Collide, so only new pairs are counted.
            foreach (var p in Collide(config, false))
            {
                bool env = _bodies[p.BodyA].Env || _bodies[p.BodyB].Env;
                if (env && !includeEnv) continue;
                if (_learned.Add(Key(p.BodyA, p.BodyB)))
                {
                    added++;
                    // Obstacle pairs count toward the return value but not toward
                    // LearnedSelfOverlapPairs.
                    if (!env) LearnedSelfOverlapPairs++;
                }
            }
            return added;
        }

        /// <summary>
        /// Stops at the first hit.
        /// </summary>
        public bool IsConfigurationValid(double[] config) => Collide(config, true).Count == 0;

        public List<CollisionPair> GetCollisions(double[] config) => Collide(config, false);

        public void Dispose()
        {
            // Shape modes and tool contacts survive; with no bodies, every configuration then
            // tests free.
            _bodies.Clear();
            _names.Clear();
            _adjacent.Clear();
            _learned.Clear();
        }

        private List<CollisionPair> Collide(double[] config, bool firstOnly)
        {
            var hits = new List<CollisionPair>();
            // A null config is read as all joints at 0.
            var links = _chain.ComputeAllLinkTransforms(new List<double>(config ?? new double[0]));
            int n = _bodies.Count;
            var world = new Point3d[n][];
            var boxes = new BoundingBox[n];
            for (int i = 0; i < n; i++)
            {
                var b = _bodies[i];
                if (b.Link == null) world[i] = b.Points;
                else
                {
                    // A body whose link has no transform is placed at the base transform.
                    Transform t = links.TryGetValue(b.Link, out var lt) ? lt : _chain.BaseTransform;
                    world[i] = b.Points.Select(p => t * p).ToArray();
                }
                var box = new BoundingBox(world[i]);
                // Inflated by the sweep radius so the box holds the capsule, making the box test a
                // conservative reject before GJK.
                box.Inflate(b.Radius);
                boxes[i] = box;
            }
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    // Excused pairs are skipped before any geometry test.
                    if (Excused(i, j)) continue;
                    if (!Overlap(boxes[i], boxes[j])) continue;
                    if (!ConvexGeometry.Intersects(world[i], _bodies[i].Radius, world[j], _bodies[j].Radius)) continue;
                    hits.Add(new CollisionPair(i, j));
                    if (firstOnly) return hits;
                }
            return hits;
        }

        private bool Excused(int i, int j)
        {
            Body a = _bodies[i], b = _bodies[j];
            if (a.Env && b.Env) return true;
            var key = Key(i, j);
            if (_adjacent.Contains(key) || _learned.Contains(key)) return true;
            return (a.Name == ToolBodyName && _toolContact.Contains(b.Name)) ||
                   (b.Name == ToolBodyName && _toolContact.Contains(a.Name));
        }

        private static bool Overlap(BoundingBox a, BoundingBox b) =>
            a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y &&
            a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

        private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

        private void AddBody(string name, string link, Point3d[] points, double radius, bool env)
        {
            // Each body gets half the margin: with margin 2 mm both grow by 1 mm, so bodies 1.5 mm
            // apart collide. Hulls thereby get a nonzero radius.
            _bodies.Add(new Body { Name = name, Link = link, Points = points, Radius = radius + 0.5 * _margin, Env = env });
            _names.Add(name);
        }

        private static List<Point3d> MeshPoints(List<VisualData> visuals)
        {
            var pts = new List<Point3d>();
            foreach (var vd in visuals ?? new List<VisualData>())
                if (vd.LoadedMesh != null)
                    foreach (var v in vd.LoadedMesh.Vertices) pts.Add(vd.Origin * (Point3d)v);
            return pts;
        }

        // Points whose convex hull holds the primitive (a cylinder by a circumscribed 16-gon).
        private static IEnumerable<Point3d> PrimitivePoints(CollisionPrimitive prim)
        {
            double[] d = prim.Dimensions;
            var local = new List<Point3d>();
            switch (prim.Type)
            {
                case CollisionPrimitive.PrimitiveType.Box:
                    // Corners at plus and minus each dimension, so Dimensions are read as
                    // half-sizes.
                    foreach (int sx in new[] { -1, 1 }) foreach (int sy in new[] { -1, 1 }) foreach (int sz in new[] { -1, 1 })
                        local.Add(new Point3d(sx * d[0], sy * d[1], sz * d[2]));
                    break;
                case CollisionPrimitive.PrimitiveType.Cylinder:
                    // Circumscribed so the 16-gon's edges touch the circle: radius 10 becomes
                    // about 10.196.
                    double r = d[0] / Math.Cos(Math.PI / 16);
                    for (int k = 0; k < 16; k++)
                    {
                        double a = 2 * Math.PI * k / 16;
                        // Centred on the origin, length d[1] along local Z.
                        local.Add(new Point3d(r * Math.Cos(a), r * Math.Sin(a), -d[1] / 2));
                        local.Add(new Point3d(r * Math.Cos(a), r * Math.Sin(a), d[1] / 2));
                    }
                    break;
                default:
                    for (int ax = 0; ax < 3; ax++)
                        foreach (int s in new[] { -1, 1 })
                            local.Add(new Point3d(ax == 0 ? s * d[0] : 0, ax == 1 ? s * d[0] : 0, ax == 2 ? s * d[0] : 0));
                    break;
            }
            // prim.Origin places the primitive in its link's frame.
            return local.Select(p => prim.Origin * p);
        }
    }
}
