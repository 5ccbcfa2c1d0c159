using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Collision;
using Beltelor.Core.Models;

namespace Beltelor.Core.Solvers
{
    // ---------------------------------------------------------------------
    // What the placement fitness checks and how it weighs the quality terms.
    // ---------------------------------------------------------------------
    public class PlacementFitnessOptions
    {
        public double PosToleranceMm { get; set; } = 1.0;
        public bool SpinFree { get; set; } = true;
        public int ScreeningStride { get; set; } = 1;
        public double WPathLength { get; set; } = 1.0;
        public double WManipulability { get; set; } = 1.0;
        public double WJointLimit { get; set; } = 1.0;
        public double WWindup { get; set; } = 1.0;
        public IReadOnlyList<string> HullLinks { get; set; } = Array.Empty<string>();
        public bool AllowToolWorkpieceContact { get; set; }

        // The wired stride when > 0; else about 40 sampled frames, the stride capped at 30.
        public static int ResolveScreeningStride(int requested, int frameCount)
            => requested > 0 ? requested : Math.Min(30, Math.Max(1, (frameCount + 39) / 40));
    }

    // ---------------------------------------------------------------------
    // Per-frame outcome of one placement (status 0 ok / 1 unreached / 2 collision).
    // ---------------------------------------------------------------------
    public class PlacementValidationResult
    {
        public int FeasibleCount { get; set; }
        public int UnreachedCount { get; set; }
        public double MaxPosErrorMm { get; set; }
        public double CumulativeSpinRad { get; set; }
        public Dictionary<string, int> CollidingPairs { get; } = new Dictionary<string, int>();
        public PlacementScore Score { get; set; }
        public List<double[]> Trajectory { get; } = new List<double[]>();
        public List<int> FrameStatus { get; } = new List<int>();
    }

    // ---------------------------------------------------------------------
    // Scores a placement of the workpiece: every frame is moved with the part,
    // solved with the tool, and checked against the robot, the obstacles and
    // the placed part. Holds its own collision scene, so one per thread.
    // ---------------------------------------------------------------------
    public sealed class PlacementFitnessEvaluator : IPlacementEvaluator
    {
        public const string WorkpieceBodyName = "workpiece";

        // Added to every infeasible score; the quality terms of a feasible
        // placement are per-frame means and path totals in turns, far below it.
        public const double InfeasiblePenalty = 1e6;

        // IK orientation tolerance (about 1°): the solver's default is tighter than its
        // joint-centring pull lets it settle, which would run every solve to the iteration cap.
        private const double RotTolRad = 0.02;

        private readonly RobotChain _chain;
        private readonly ToolData _tool;
        private readonly List<Plane> _frames;
        private readonly PlacementFitnessOptions _options;
        private readonly Point3d _pivot;
        private readonly Point3d[] _partHull;
        private readonly List<Mesh> _obstacleHulls = new List<Mesh>();
        private Point3d _reachCentre = Point3d.Origin;
        private double _reachBound = double.MaxValue;
        private CollisionScene _scene;

        public PlacementFitnessEvaluator(RobotChain chain, ToolData tool, List<Plane> frames, Mesh partMesh,
                                         List<Mesh> obstacles, PlacementFitnessOptions options)
        {
            _chain = chain;
            _tool = tool;
            _frames = frames;
            _options = options;
            _pivot = ComputePivot(partMesh, frames);
            // Hulls once here; each candidate only moves the part's hull points.
            if (partMesh != null && partMesh.Vertices.Count > 0)
                _partHull = ConvexGeometry.HullVertices(partMesh.Vertices.Select(v => (Point3d)v).ToList());
            foreach (var m in obstacles)
                _obstacleHulls.Add(m == null || m.Vertices.Count == 0 ? null
                    : PointMesh(ConvexGeometry.HullVertices(m.Vertices.Select(v => (Point3d)v).ToList())));
            SetReachBound();
        }

        // No pose puts the TCP farther from the first moving joint than the joint offsets after
        // it, the prismatic travels and the tool offset together: targets beyond skip the IK.
        private void SetReachBound()
        {
            var path = new List<JointData>();
            for (string link = _chain.TargetLinkName; link != null;)
            {
                var j = _chain.AllJoints.FirstOrDefault(a => a.ChildLinkName == link);
                if (j == null) break;
                path.Insert(0, j);
                link = j.ParentLinkName;
            }
            int first = path.FindIndex(j => _chain.ActiveJoints.Contains(j));
            if (first < 0) return;
            var links = _chain.ComputeAllLinkTransforms(new List<double>(new double[_chain.DOF]));
            var parent = links.TryGetValue(path[first].ParentLinkName, out var t) ? t : _chain.BaseTransform;
            _reachCentre = parent * path[first].Origin * Point3d.Origin;
            _reachBound = (_tool?.TCPInFlange.Origin ?? Point3d.Origin).DistanceTo(Point3d.Origin);
            for (int k = first; k < path.Count; k++)
            {
                if (k > first) _reachBound += (path[k].Origin * Point3d.Origin).DistanceTo(Point3d.Origin);
                if (path[k].Type == "prismatic")
                    _reachBound += Math.Max(Math.Abs(path[k].LimitLower), Math.Abs(path[k].LimitUpper));
            }
        }

        // Centre of the part's bounding box (of the frame origins without a part).
        public static Point3d ComputePivot(Mesh partMesh, List<Plane> frames)
        {
            var box = partMesh != null && partMesh.Vertices.Count > 0
                ? partMesh.GetBoundingBox(true)
                : new BoundingBox(frames.Select(f => f.Origin));
            return box.Center;
        }

        // Rotate by x[2] about the vertical axis through the pivot, then move the pivot's XY to (x[0], x[1]).
        public static Transform BuildPlacementTransform(double[] x, Point3d pivot)
            => Transform.Translation(x[0] - pivot.X, x[1] - pivot.Y, 0) * Transform.Rotation(x[2], Vector3d.ZAxis, pivot);

        public Transform PlacementTransform(double[] x) => BuildPlacementTransform(x, _pivot);

        // Screening: every ScreeningStride-th frame.
        public PlacementScore Evaluate(double[] x) => Sweep(x, Math.Max(1, _options.ScreeningStride)).Score;

        // Every frame.
        public PlacementValidationResult Validate(double[] x) => Sweep(x, 1);

        public void Dispose()
        {
            _scene?.Dispose();
            _scene = null;
        }

        private PlacementValidationResult Sweep(double[] x, int stride)
        {
            var placement = PlacementTransform(x);
            BuildScene(placement);
            var r = new PlacementValidationResult();
            var seed = _chain.ClampAngles(Enumerable.Repeat(0.0, _chain.DOF).ToList());
            Plane spinRef = TcpAt(seed), prevTcp = Plane.Unset;
            double[] prevQ = null;
            double path = 0, dexterity = 0, limits = 0, unreachedErr = 0;
            int samples = 0, colliding = 0;
            bool lastReached = true;

            for (int i = 0; i < _frames.Count; i += stride)
            {
                var frame = _frames[i];
                frame.Transform(placement);
                var target = BuildTarget(frame, _options.SpinFree ? spinRef : Plane.Unset);
                // Restarts from other seeds only where the previous frame was reached: along an
                // unreachable stretch they would cost the most and find the least.
                var q = target.Origin.DistanceTo(_reachCentre) > _reachBound + _options.PosToleranceMm ? seed
                    : DLSSolver.Solve(_chain, target, seed, out _, _tool, multiStart: lastReached, rotTolRad: RotTolRad);
                var qa = q.ToArray();
                var tcp = TcpAt(q);
                double err = tcp.Origin.DistanceTo(target.Origin);

                int status = 0;
                lastReached = err <= _options.PosToleranceMm;
                if (!lastReached) { status = 1; r.UnreachedCount++; unreachedErr += err; }
                else
                {
                    var hits = _scene.GetCollisions(qa);
                    if (hits.Count > 0)
                    {
                        status = 2; colliding++;
                        foreach (var h in hits)
                        {
                            var (a, b) = _scene.Names.Resolve(h);
                            string key = a + " vs " + b;
                            r.CollidingPairs[key] = r.CollidingPairs.TryGetValue(key, out int c) ? c + 1 : 1;
                        }
                    }
                    else r.FeasibleCount++;
                }
                r.MaxPosErrorMm = Math.Max(r.MaxPosErrorMm, err);
                if (prevQ != null)
                {
                    path += Math.Sqrt(qa.Select((v, j) => (v - prevQ[j]) * (v - prevQ[j])).Sum());
                    r.CumulativeSpinRad += Math.Abs(SpinAbout(prevTcp, tcp));
                }
                dexterity += 1 - InverseCondition(q);
                limits += 1 - LimitMargin(qa);
                r.Trajectory.Add(qa);
                r.FrameStatus.Add(status);
                prevQ = qa; prevTcp = tcp; spinRef = tcp; seed = q;
                samples++;
            }

            double feasibleFraction = samples > 0 ? (double)r.FeasibleCount / samples : 0;
            bool feasible = samples > 0 && r.FeasibleCount == samples;
            double pathT = path / Math.PI, dexT = dexterity / Math.Max(1, samples), limT = limits / Math.Max(1, samples),
                   spinT = r.CumulativeSpinRad / (2 * Math.PI);
            r.Score = new PlacementScore
            {
                Feasible = feasible,
                FeasibleFraction = feasibleFraction,
                Score = feasible
                    ? _options.WPathLength * pathT + _options.WManipulability * dexT
                      + _options.WJointLimit * limT + _options.WWindup * spinT
                    : InfeasiblePenalty * (2 - feasibleFraction) + MeanErrorTerm(r.UnreachedCount > 0 ? unreachedErr / r.UnreachedCount : 0),
                Info = feasible
                    ? $"{samples}/{samples} frames ok; path {pathT:F2}, dexterity {dexT:F2}, limits {limT:F2}, spin {spinT:F2}"
                    : $"{r.FeasibleCount}/{samples} frames ok, {r.UnreachedCount} unreached, {colliding} colliding"
            };
            return r;
        }

        // Mean position error of the unreached frames, squashed below 1000 so that it only
        // orders placements with the same feasible fraction (nearer reach first).
        private static double MeanErrorTerm(double mm) => 1000 * mm / (mm + 1000);

        // Solver target of a toolpath frame: the tool approaches along -frame Z. With a spin
        // reference the target's X is the reference X laid into the target plane (free spin).
        private static Plane BuildTarget(Plane frame, Plane spinRef)
        {
            var target = new Plane(frame.Origin, frame.XAxis, -frame.YAxis);
            if (!spinRef.IsValid) return target;
            var z = target.ZAxis;
            var xAxis = spinRef.XAxis - (spinRef.XAxis * z) * z;
            return xAxis.Unitize() ? new Plane(target.Origin, xAxis, Vector3d.CrossProduct(z, xAxis)) : target;
        }

        private void BuildScene(Transform placement)
        {
            _scene?.Dispose();
            _scene = new CollisionScene(_chain, _tool, _options.HullLinks);
            _scene.Build();
            // The arm's own overlaps at the zero pose are its baseline, not collisions.
            _scene.LearnAllowedFromPose(new double[_chain.DOF]);
            for (int i = 0; i < _obstacleHulls.Count; i++)
                if (_obstacleHulls[i] != null) _scene.AddObstacle($"obstacle_{i}", _obstacleHulls[i]);
            if (_partHull != null)
            {
                _scene.AddObstacle(WorkpieceBodyName, PointMesh(_partHull.Select(p => placement * p)));
                if (_options.AllowToolWorkpieceContact) _scene.AllowToolContactWith(WorkpieceBodyName);
            }
        }

        private static Mesh PointMesh(IEnumerable<Point3d> points)
        {
            var m = new Mesh();
            foreach (var p in points) m.Vertices.Add(p);
            return m;
        }

        private Plane TcpAt(List<double> q)
        {
            var fk = _chain.ComputeFK(q);
            return _tool != null ? _tool.T0CFToTCF(fk) : fk;
        }

        // Signed turn of the tool about its own axis from one TCP frame to the next.
        private static double SpinAbout(Plane from, Plane to)
        {
            var x = from.XAxis - (from.XAxis * to.ZAxis) * to.ZAxis;
            if (!x.Unitize()) return 0;
            return Math.Atan2(Vector3d.CrossProduct(x, to.XAxis) * to.ZAxis, x * to.XAxis);
        }

        // sigma_min / sigma_max of the TCP's translational Jacobian: 1 isotropic, 0 singular.
        private double InverseCondition(List<double> q)
        {
            const double ep = 1e-4;
            var p0 = TcpAt(q).Origin;
            var cols = new List<Vector3d>();
            var qe = new List<double>(q);
            for (int i = 0; i < qe.Count; i++)
            {
                double keep = qe[i];
                qe[i] = keep + ep;
                cols.Add((TcpAt(qe).Origin - p0) / ep);
                qe[i] = keep;
            }
            var jjT = new double[3][];
            for (int a = 0; a < 3; a++)
            {
                jjT[a] = new double[3];
                for (int b = 0; b < 3; b++) jjT[a][b] = cols.Sum(c => c[a] * c[b]);
            }
            var ev = SmallSymmetricEigen.Eigenvalues(jjT);
            double max = ev.Max();
            return max > 0 ? Math.Sqrt(Math.Max(0, ev.Min()) / max) : 0;
        }

        // Smallest distance of a joint to its nearer limit, as a share of half its range (1 = centred).
        private double LimitMargin(double[] q)
        {
            double margin = 1;
            for (int i = 0; i < q.Length; i++)
            {
                var j = _chain.ActiveJoints[i];
                double range = j.LimitUpper - j.LimitLower;
                if (range <= 0) continue;
                margin = Math.Min(margin, 2 * Math.Min(q[i] - j.LimitLower, j.LimitUpper - q[i]) / range);
            }
            return Math.Max(0, margin);
        }
    }
}
