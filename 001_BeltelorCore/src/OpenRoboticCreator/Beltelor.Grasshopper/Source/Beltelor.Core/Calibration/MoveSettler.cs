using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Beltelor.Core.Calibration
{
    /// <summary>
    /// Commands one move and polls the readback until the moving joints arrive, stop moving
    /// short of the target (stall), or the time runs out. Every readback is shown to the operator,
    /// with the ghost pose derived from it. Judging a short move is left to the caller.
    /// </summary>
    public class MoveSettler
    {
        private readonly ICalibrationTransport _transport;
        private readonly ICalibrationOperator _operator;

        public int PollIntervalMs = 50;
        public int MaxSettleMs = 15000;
        public double ArriveTolerance = 0.005;
        /// <summary>A joint that moved less than this between two reads counts as still.</summary>
        public double SettleEpsilon = 0.003;
        /// <summary>Consecutive still reads that end the wait.</summary>
        public int StableReads = 3;

        public MoveSettler(ICalibrationTransport transport, ICalibrationOperator op)
        {
            _transport = transport;
            _operator = op;
        }

        /// <returns>The last readback. Throws only when cancelled.</returns>
        public async Task<double[]> MoveAndSettleAsync(
            double[] fwTarget, int[] movingJoints, Func<double[], double[]> ghostFromFirmware, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            _transport.MoveJoints(fwTarget);

            var clock = Stopwatch.StartNew();
            double[] last = null;
            int still = 0;
            while (true)
            {
                await Task.Delay(PollIntervalMs, ct);
                double[] now = _transport.ReadPositions();
                _operator.LiveReadback(now);
                if (ghostFromFirmware != null) _operator.ShowPose(ghostFromFirmware(now));

                bool arrived = true, moved = false;
                foreach (int j in movingJoints)
                {
                    // A silent joint neither arrives nor counts as moving.
                    if (double.IsNaN(now[j]) || Math.Abs(now[j] - fwTarget[j]) > ArriveTolerance) arrived = false;
                    if (last != null && !double.IsNaN(now[j]) && !double.IsNaN(last[j]) &&
                        Math.Abs(now[j] - last[j]) >= SettleEpsilon) moved = true;
                }
                if (arrived) return now;

                still = last != null && !moved ? still + 1 : 0;
                last = now;
                if (still >= StableReads || clock.ElapsedMilliseconds >= MaxSettleMs) return now;
            }
        }
    }
}
