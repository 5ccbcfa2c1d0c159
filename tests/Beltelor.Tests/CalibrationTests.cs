/*
 * Checks the line fit over paired samples, and the wait after a joint move until its readings
 * settle. The settle test drives MoveSettler with CreepingJoint, a scripted one-joint transport
 * that advances a fixed step on each read. It also uses SeenOperator, which records every readback
 * and pose it is shown. Together they show the wait ending on a stall, after MaxSettleMs, or by
 * cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Beltelor.Core.Calibration;
using Xunit;

namespace Beltelor.Tests
{
    public class CalibrationTests
    {
        /// <summary>
        /// The residuals at x = -1, 0, 1, 2 are +0.1, -0.1, -0.1, +0.1. They sum to zero, and their
        /// x-weighted sum is -0.1 - 0.1 + 0.2 = 0. That is why the expected line is exactly 2x + 1,
        /// with RMS and max both 0.1.
        /// </summary>
        [Fact]
        public void AffineFitRecoversLineAndResidualsAndGivesNoPassingSlopeWithoutSpread()
        {
            // y = 2x + 1 plus residuals (+a, -a, -a, +a), which no line through these x can absorb.
            var fit = AffineFit.Fit(new[] { -1.0, 0, 1, 2 }, new[] { -0.9, 0.9, 2.9, 5.1 });
            Assert.Equal(2.0, fit.Slope, 9);
            Assert.Equal(1.0, fit.Intercept, 9);
            Assert.Equal(0.1, fit.ResidualRms, 9);
            Assert.Equal(0.1, fit.ResidualMax, 9);
            Assert.Equal(4, fit.SampleCount);

            // With every x at 0.5 there is no spread to fix a slope, so the expected slope is
            // exactly 0 and the intercept is the mean of y: (0.4 + 0.5 + 0.6) / 3 = 0.5.
            var flat = AffineFit.Fit(new[] { 0.5, 0.5, 0.5 }, new[] { 0.4, 0.5, 0.6 });
            Assert.Equal(0.0, flat.Slope);
            Assert.Equal(0.5, flat.Intercept, 9);
        }

        [Fact]
        public async Task MoveSettlerStopsOnStallAndOnTimeoutAndThrowsOnlyWhenCancelled()
        {
            var op = new SeenOperator();
            // Steps of 0.1 stop at 0.3, short of the 1.0 target, so only the run of unchanged
            // reads can end this wait. The 10 s MaxSettleMs sits far above the 5 s bound checked
            // below.
            var stalled = new CreepingJoint { Step = 0.1, StopAt = 0.3 };
            var settler = new MoveSettler(stalled, op) { PollIntervalMs = 1, MaxSettleMs = 10000, StableReads = 3 };
            var clock = Stopwatch.StartNew();
            // The lambda negates the firmware angles before they are shown as a pose, which is why
            // the last recorded pose is -0.3.
            var got = await settler.MoveAndSettleAsync(new[] { 1.0 }, new[] { 0 }, fw => new[] { -fw[0] }, CancellationToken.None);
            Assert.Equal(0.3, got[0], 9);
            Assert.True(clock.ElapsedMilliseconds < 5000);
            Assert.Equal(6, stalled.Reads);                     // 0.1, 0.2, 0.3, then three still reads
            Assert.Equal(stalled.Reads, op.Readbacks.Count);
            Assert.Equal(-0.3, op.Poses[op.Poses.Count - 1][0], 9);

            // A joint still closing in is waited for past MaxSettleMs; one that moves but comes no closer is given up.
            var creeping = new CreepingJoint { Step = 0.01 };
            // At 0.01 per read with 5 ms between polls, reaching 1.0 takes 100 reads, at least 500
            // ms, well past the 150 ms limit.
            settler = new MoveSettler(creeping, op) { PollIntervalMs = 5, MaxSettleMs = 150 };
            clock.Restart();
            got = await settler.MoveAndSettleAsync(new[] { 1.0 }, new[] { 0 }, null, CancellationToken.None);
            Assert.True(clock.ElapsedMilliseconds >= 150);
            Assert.Equal(1.0, got[0], 9);
            // A negative step walks away from the target (-0.01, -0.02, …), so the joint keeps
            // moving but never gets closer. The result only has to lie below zero after at least
            // one step.
            settler = new MoveSettler(new CreepingJoint { Step = -0.01 }, op) { PollIntervalMs = 5, MaxSettleMs = 150 };
            clock.Restart();
            got = await settler.MoveAndSettleAsync(new[] { 1.0 }, new[] { 0 }, null, CancellationToken.None);
            Assert.True(clock.ElapsedMilliseconds >= 150);
            Assert.InRange(got[0], -99.0, -0.01);

            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                settler.MoveAndSettleAsync(new[] { 1.0 }, new[] { 0 }, null, cancelled.Token));
        }

        /// <summary>One joint that moves Step toward its target on every read, never past StopAt.</summary>
        private sealed class CreepingJoint : ICalibrationTransport
        {
            public double Position, Target, Step, StopAt = double.PositiveInfinity;
            public int Reads;
            public int Dof => 1;
            public string Description => "scripted joint";
            public bool SupportsTorqueControl => false;
            public void MoveJoints(double[] firmwareAngles) => Target = firmwareAngles[0];
            public double[] ReadPositions()
            {
                Reads++;
                // Both Min calls clamp only from above, so a negative Step lowers Position without
                // bound.
                Position = Math.Min(StopAt, Math.Min(Target, Position + Step));
                return new[] { Position };
            }
            public void SetTorque(bool enable) { }
            public void SafeStop() { }
            public double ClampFirmware(int jointIndex, double firmwareAngle) => firmwareAngle;
        }

        /// <summary>
        /// Answers every confirmation with true and every direction question with Same, so no test
        /// waits on a person.
        /// </summary>
        private sealed class SeenOperator : ICalibrationOperator
        {
            public readonly List<double[]> Readbacks = new List<double[]>(), Poses = new List<double[]>();
            public void Progress(string stage, int jointIndex, double fraction, string message) { }
            public void LiveReadback(double[] firmwareAngles) => Readbacks.Add(firmwareAngles);
            public void ShowPose(double[] urdfAngles) => Poses.Add(urdfAngles);
            public Task<bool> ConfirmAsync(string title, string message, CancellationToken ct) => Task.FromResult(true);
            public Task<DirectionAnswer> AskDirectionAsync(int jointIndex, string jointName, CancellationToken ct) => Task.FromResult(DirectionAnswer.Same);
        }
    }
}
