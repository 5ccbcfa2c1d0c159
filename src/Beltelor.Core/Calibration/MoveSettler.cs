using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Beltelor.Core.Calibration
{
    /// <summary>
    /// Commands one move and polls the readback until the moving joints arrive, stop moving
    /// short of the target (stall), or come no closer to it for MaxSettleMs. Every readback is shown to the operator,
    /// with the ghost pose derived from it. Judging a short move is left to the caller.
    /// </summary>
    public class MoveSettler
    {
        private readonly ICalibrationTransport _transport;
        private readonly ICalibrationOperator _operator;

        public int PollIntervalMs = 50;
        /// <summary>A move that comes no closer to its target for this long is given up.</summary>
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
            // A cancelled token stops the call before anything is sent.
            ct.ThrowIfCancellationRequested();
            _transport.MoveJoints(fwTarget);

            var clock = Stopwatch.StartNew();
            double[] last = null;
            // Every joint starts infinitely far away, so its first finite distance restarts the
            // clock. A NaN distance never does.
            double[] closest = Enumerable.Repeat(double.PositiveInfinity, fwTarget.Length).ToArray();
            int still = 0;
            while (true)
            {
                // The wait comes before the first read, giving the move time to start.
                // Cancellation ends the poll by throwing from Task.Delay.
                await Task.Delay(PollIntervalMs, ct);
                double[] now = _transport.ReadPositions();
                _operator.LiveReadback(now);
                if (ghostFromFirmware != null) _operator.ShowPose(ghostFromFirmware(now));

                bool arrived = true, moved = false;
                foreach (int j in movingJoints)
                {
                    // A silent joint neither arrives nor counts as moving.
                    double off = Math.Abs(now[j] - fwTarget[j]);
                    // NaN > tolerance is false, so a silent joint is caught explicitly.
                    if (double.IsNaN(now[j]) || off > ArriveTolerance) arrived = false;
                    if (last != null && !double.IsNaN(now[j]) && !double.IsNaN(last[j]) &&
                        Math.Abs(now[j] - last[j]) >= SettleEpsilon) moved = true;
                    // Closer to the target than ever before: still making progress, so the time starts again.
                    if (off <= closest[j] - SettleEpsilon) { closest[j] = off; clock.Restart(); }
                }
                // This can return on the first poll. An empty movingJoints arrives at once.
                if (arrived) return now;

                // The first read never counts as still. With 3 reads at 50 ms, a stalled arm ends
                // the wait after about 4 polls, roughly 200 ms plus read time.
                still = last != null && !moved ? still + 1 : 0;
                last = now;
                // The timeout counts from the last progress, not from the command. Both endings
                // return the readback without saying which one happened.
                if (still >= StableReads || clock.ElapsedMilliseconds >= MaxSettleMs) return now;
            }
        }
    }
}
