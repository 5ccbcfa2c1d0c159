using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Beltelor.Core.Models;

namespace Beltelor.Core.Calibration
{
    /// <summary>One tested pose: the firmware command, the readback in both spaces and the errors.</summary>
    public class VerificationPoseResult
    {
        public double[] FirmwareTarget;
        public double[] FirmwareReadback;
        public double[] UrdfReadback;
        /// <summary>Largest |readback − target| over the mapped joints (rad); infinite when one did not answer.</summary>
        public double JointResidual;
        /// <summary>Distance between the FK flange positions of target and readback; NaN without FK.</summary>
        public double TcpError = double.NaN;
        public bool Passed;
    }

    public class VerificationResult
    {
        public List<string> Log = new List<string>();
        public List<VerificationPoseResult> Poses = new List<VerificationPoseResult>();
        public bool AllPassed;
        public double MaxJointResidual;
        /// <summary>NaN when there is no FK.</summary>
        public double MaxTcpError = double.NaN;
    }

    /// <summary>
    /// Live-readback verification of a joint mapping on a robot that reports its pose. Each URDF pose goes
    /// through the mapping to firmware, is commanded and settled, and the robot's own readback comes back
    /// through the mapping. A pose passes when every mapped joint reads back within
    /// <see cref="JointTolerance"/> of its target; the run stops at the first pose that does not, and the
    /// arm is held where it is. The flange position error (FK of target against FK of readback) is recorded.
    /// </summary>
    public class LiveVerificationSession
    {
        private readonly ICalibrationTransport _transport;
        private readonly ICalibrationOperator _operator;
        private readonly JointMapping _mapping;
        private readonly int _dof;
        private readonly Func<double[], double[]> _fkXyz;

        /// <summary>Largest joint residual (rad) a pose may read back with.</summary>
        public double JointTolerance = 0.02;

        public LiveVerificationSession(ICalibrationTransport transport, ICalibrationOperator op, JointMapping mapping,
            int dof, Func<double[], double[]> fkXyz)
        {
            _transport = transport ?? throw new ArgumentNullException("transport");
            _operator = op ?? throw new ArgumentNullException("op");
            _mapping = mapping ?? throw new ArgumentNullException("mapping");
            _dof = dof;
            // fkXyz may be null, in which case TcpError stays NaN. Otherwise it must return at
            // least three values (x, y, z).
            _fkXyz = fkXyz;
        }

        public async Task<VerificationResult> RunAsync(List<double[]> urdfPoses, CancellationToken ct)
        {
            var result = new VerificationResult();
            var settler = new MoveSettler(_transport, _operator);
            // The settler waits on the first min(mapping count, transport Dof) firmware joints.
            int[] moving = Enumerable.Range(0, Math.Min(_mapping.Count, _transport.Dof)).ToArray();
            // Only URDF joints driven by some entry, below dof and counted once, are judged.
            // Unmapped joints never fail a pose.
            int[] mapped = _mapping.GetEntries().Select(e => e.SourceIndex).Where(k => k < _dof).Distinct().ToArray();
            try
            {
                _operator.Progress("connect", -1, 0, "Connected: " + _transport.Description);
                for (int i = 0; i < urdfPoses.Count; i++)
                {
                    double[] q = urdfPoses[i];
                    // The fraction runs from 0 at the first pose, and "done" sets 1.
                    _operator.Progress("verify", -1, (double)i / urdfPoses.Count,
                        "Pose " + (i + 1) + " of " + urdfPoses.Count + ": moving slowly, then reading back.");
                    _operator.ShowPose(q);

                    var pose = new VerificationPoseResult { FirmwareTarget = _mapping.ToFirmware(q) };
                    pose.FirmwareReadback = await settler.MoveAndSettleAsync(
                        pose.FirmwareTarget, moving, fw => _mapping.ToUrdf(fw, q), ct);
                    pose.UrdfReadback = _mapping.ToUrdf(pose.FirmwareReadback, q);

                    pose.JointResidual = mapped.Select(k => Math.Abs(pose.UrdfReadback[k] - q[k]))
                        .Select(r => double.IsNaN(r) ? double.PositiveInfinity : r).DefaultIfEmpty(0).Max();
                    // FK is skipped when a joint is missing, because the readback then holds NaN.
                    if (_fkXyz != null && !double.IsInfinity(pose.JointResidual))
                    {
                        double[] a = _fkXyz(q), b = _fkXyz(pose.UrdfReadback);
                        pose.TcpError = Math.Sqrt(Enumerable.Range(0, 3).Sum(k => (a[k] - b[k]) * (a[k] - b[k])));
                    }
                    // Inclusive: a residual of exactly JointTolerance passes.
                    pose.Passed = pose.JointResidual <= JointTolerance;
                    result.Poses.Add(pose);

                    // Starts at 0 and becomes infinity once any pose has a silent joint.
                    result.MaxJointResidual = Math.Max(result.MaxJointResidual, pose.JointResidual);
                    if (!double.IsNaN(pose.TcpError))
                        result.MaxTcpError = double.IsNaN(result.MaxTcpError) ? pose.TcpError : Math.Max(result.MaxTcpError, pose.TcpError);
                    result.Log.Add("Pose " + (i + 1) + ": target [" + Fmt(q) + "] rad, readback [" + Fmt(pose.UrdfReadback) +
                        "] rad; joint residual " + pose.JointResidual.ToString("F5") + " rad" +
                        (double.IsNaN(pose.TcpError) ? "" : ", TCP error " + pose.TcpError.ToString("F4")) +
                        (pose.Passed ? " — PASS" : " — FAIL (tolerance " + JointTolerance.ToString("F3") + " rad)"));
                    if (!pose.Passed)
                    {
                        result.Log.Add("Pose " + (i + 1) + " did not read back where the mapping predicts: no further poses " +
                            "commanded, arm held where it is.");
                        // Holds the arm at the readback instead of moving on to the next pose.
                        _transport.SafeStop();
                        break;
                    }
                }
                _operator.Progress("done", -1, 1, "Verification run complete.");
                // An empty pose list never passes, and a run stopped early has fewer poses than
                // asked.
                result.AllPassed = urdfPoses.Count > 0 && result.Poses.Count == urdfPoses.Count && result.Poses.All(p => p.Passed);
                return result;
            }
            catch
            {
                // On cancellation or any error, the arm is held first and then the original
                // exception is rethrown.
                _transport.SafeStop();
                throw;
            }
        }

        private static string Fmt(double[] v)
        {
            return string.Join(", ", v.Select(x => x.ToString("F4")));
        }
    }
}
