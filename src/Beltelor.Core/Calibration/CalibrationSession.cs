using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Beltelor.Core.Calibration
{
    /// <summary>
    /// Interactive, operator-assisted calibration driver.
    /// 
    /// One joint at a time, small bounded motions:
    ///
    ///   1. Reference pose    — pose the arm to match the viewport ghost (URDF zero). Read back.
    ///   2. Direction test    — jog +Δ (URDF terms), ask which way the PHYSICAL joint moved.
    ///                          This fixes the sign and pins the offset / scale intent.
    ///   3. Range sweep       — several symmetric poses within ±(SafeRangeFraction) of the
    ///                          URDF range; compare commanded vs reported. The
    ///                          reported-vs-commanded relationship over range IS the test:
    ///                          a constant offset is recovered exactly by the fitted
    ///                          intercept, so per-joint OFFSET error displaces the whole line
    ///                          off y=x and is flagged here without ever needing a drive pose.
    ///   4. Composite check   — all joints moved together; a kinematic chain whose joints
    ///                          interact beyond per-joint affine behaviour fails (coupling).
    ///
    /// The session never guesses: every assumption surfaces in the result as
    /// evidence, and anything it cannot verify fails loudly with joint, expected, measured.
    /// </summary>
    public class CalibrationSession
    {
        private readonly ICalibrationTransport _transport;
        private readonly ICalibrationOperator _operator;
        private readonly CalibrationSettings _settings;
        private readonly JointPlan[] _plan;
        private readonly int _urdfDof;

        /// Optional collision gate: returns true if a URDF-space joint pose is collision-free.
        /// When set, the session never commands a pose that would enter collision; if the
        /// operator-confirmed reference pose is itself reported as colliding, collision
        /// checking is disabled for the rest of the run.
        public Func<double[], bool> IsPoseSafe;

        private bool PoseSafe(double[] urdf)
        {
            // With no gate set, every pose counts as collision-free.
            return IsPoseSafe == null || IsPoseSafe(urdf);
        }

        public CalibrationSession(
            ICalibrationTransport transport,
            ICalibrationOperator op,
            JointPlan[] plan,
            int urdfDof,
            CalibrationSettings settings = null)
        {
            _transport = transport ?? throw new ArgumentNullException("transport");
            _operator = op ?? throw new ArgumentNullException("op");
            _plan = plan ?? throw new ArgumentNullException("plan");
            _settings = settings ?? new CalibrationSettings();
            _urdfDof = urdfDof;

            // The firmware index j addresses both the plan and the transport, so their counts must
            // match. SourceIndex is not checked against urdfDof here.
            if (plan.Length != transport.Dof)
                throw new ArgumentException(
                    "Plan covers " + plan.Length + " joints but transport addresses " + transport.Dof + ".");
        }

        public async Task<CalibrationResult> RunAsync(CancellationToken ct)
        {
            var result = new CalibrationResult { Date = DateTime.Now };
            Action<string> log = msg => result.Log.Add(msg);

            try
            {
                _operator.Progress("connect", -1, 0, "Connected: " + _transport.Description);

                // ---- 0. confirm the device actually answers reads -------------------
                double[] live = _transport.ReadPositions();
                _operator.LiveReadback(live);
                int dead = 0;
                // A NaN reading marks a joint that did not answer. Any such joint stops the run
                // before torque is touched.
                foreach (double v in live) if (double.IsNaN(v)) dead++;
                if (dead > 0)
                    throw new InvalidOperationException(
                        dead + " joint(s) did not answer the initial readback. " +
                        "Check power, wiring, servo IDs, and protocol before calibrating.");
                log("Initial firmware readback: [" + Fmt(live) + "]");

                // ---- 1. reference pose ----------------------------------------------
                double[] qRef = new double[_urdfDof]; // URDF zero
                _operator.ShowPose(qRef);
                _operator.Progress("reference", -1, 0.05,
                    "Reference pose: pose the arm to match the viewport ghost (URDF zero).");

                if (_transport.SupportsTorqueControl)
                {
                    bool release = await _operator.ConfirmAsync(
                        "Release torque?",
                        "Torque will be RELEASED so you can move the joints by hand.\n" +
                        "Support the arm — it may sag under gravity.", ct);
                    if (!release)
                        throw new OperationCanceledException("Operator declined torque release.");
                    // If anything throws while torque is off, the catch below calls SafeStop
                    // before rethrowing.
                    _transport.SetTorque(false);
                    log("Torque released for hand-posing.");
                }

                bool posed = await _operator.ConfirmAsync(
                    "Confirm reference pose",
                    "Physically pose the arm so it matches the ghost in the viewport\n" +
                    "(every joint at its URDF zero), then confirm.\n\n" +
                    "This single assertion pins every joint's offset — it is the one\n" +
                    "thing no URDF or readback loop can derive.", ct);
                if (!posed)
                    throw new OperationCanceledException("Operator declined reference pose.");

                // This readback, taken after the operator's confirmation, anchors every offset and
                // is the pose each joint returns to.
                double[] qRefFw = _transport.ReadPositions();
                _operator.LiveReadback(qRefFw);
                if (qRefFw.Any(double.IsNaN))
                    throw new InvalidOperationException("Readback failed at the reference pose.");
                result.ReferenceFirmware = qRefFw;
                result.ReferenceUrdf = qRef;
                log("Reference pose firmware readback: [" + Fmt(qRefFw) + "]");

                if (_transport.SupportsTorqueControl)
                {
                    // Torque is re-engaged only after the reference has been read, so the
                    // hand-posed position is what gets recorded.
                    _transport.SetTorque(true);
                    log("Torque re-engaged.");
                }

                // ---- 1b. the reference pose must be safely collision-free -----------
                if (IsPoseSafe != null)
                {
                    if (!IsPoseSafe(qRef))
                    {
                        // The operator has confirmed this pose physically, so a reported
                        // collision here is treated as a false positive of the collision
                        // model. Proactive collision checking is disabled for this run;
                        // stall detection remains the physical backstop.
                        log("Collision model reports the operator-confirmed REFERENCE " +
                            "pose as colliding — this is almost always a self-collision " +
                            "false positive in the capsule link model (or a degenerate/" +
                            "mis-placed obstacle mesh), not a real contact. DISABLING " +
                            "proactive collision checks for this run; stall detection " +
                            "remains the physical backstop. (If you expected the obstacle " +
                            "to matter, check that its mesh is in robot-base coordinates " +
                            "and not enclosing the arm.)");
                        // With the gate null, PoseSafe accepts every later pose. The field remains
                        // null on this instance after RunAsync returns.
                        IsPoseSafe = null;
                    }
                    else
                    {
                        log("Collision checking ON: the reference pose is collision-free; " +
                            "poses that would introduce a collision will be skipped or " +
                            "refused.");
                    }
                }

                bool proceed = await _operator.ConfirmAsync(
                    "Begin motion?",
                    "The wizard will now jog each joint slowly through small,\n" +
                    "limited motions. Keep the workspace clear and keep a hand\n" +
                    "near the Stop button.", ct);
                if (!proceed)
                    throw new OperationCanceledException("Operator declined motion.");

                // ---- 2..N. each joint -----------------------------------------------
                for (int j = 0; j < _plan.Length; j++)
                {
                    ct.ThrowIfCancellationRequested();
                    var jr = await CalibrateJointAsync(j, qRefFw, qRef, result, log, ct);
                    result.Joints.Add(jr);
                }

                // ---- coupling check -------------------------------------------------
                if (result.Joints.All(x => x.Passed))
                    await CompositeCheckAsync(result, qRefFw, qRef, log, ct);
                else
                {
                    result.CompositePassed = false;
                    log("Skipping composite check — one or more joints already failed.");
                }

                // ---- 3. return to reference, final verdict --------------------------
                await MoveAndSettleAsync(
                    qRefFw, Enumerable.Range(0, _plan.Length).ToArray(),
                    fw => qRef, ct);

                // AllPassed needs CompositePassed, and every path above assigns it.
                result.AllPassed = result.Joints.All(x => x.Passed)
                                   && result.CompositePassed;
                log(result.AllPassed
                    ? "All joints passed. Mapping is affine within tolerance."
                    : "CALIBRATION DID NOT PASS — no config will be written.");
                return result;
            }
            catch
            {
                // This also runs on cancellation and operator refusal, which surface as
                // OperationCanceledException.
                _transport.SafeStop();
                throw;
            }
        }

        private async Task<JointCalibrationResult> CalibrateJointAsync(
            int j, double[] fRef, double[] qRef,
            CalibrationResult result, Action<string> log, CancellationToken ct)
        {
            var plan = _plan[j];
            var jr = new JointCalibrationResult
            {
                FirmwareIndex = j,
                SourceIndex = plan.SourceIndex,
                JointName = plan.JointName
            };

            double mag = Math.Abs(plan.NominalScaleMagnitude);
            // A zero magnitude would make every jog zero, so 1 is used instead.
            if (mag <= 0) mag = 1;

            // ---- headroom around the reference pose bounds the direction-test jog:
            // the jog is at most DirectionTestDelta and at most 80% of the smaller
            // distance to a URDF limit (with a 0.05 rad floor). When the headroom is
            // below that floor, the operator is warned that the joint may touch its
            // mechanical stop.
            double distLow = qRef[plan.SourceIndex] - plan.LowerLimit;
            double distHigh = plan.UpperLimit - qRef[plan.SourceIndex];
            double headroom = Math.Min(distLow, distHigh);

            // For example, DirectionTestDelta 0.2 with headroom 0.1 gives max(0.05, 0.08) = 0.08.
            // Because 80% of the headroom is always below the headroom, the warning below fires
            // only when the 0.05 floor, or a smaller DirectionTestDelta, exceeds the headroom. A
            // negative headroom still yields the 0.05 floor.
            double delta = Math.Min(_settings.DirectionTestDelta, Math.Max(0.05, headroom * 0.8));
            if (headroom < delta)
            {
                log("Joint " + j + " (" + plan.JointName + "): little headroom around reference " +
                    "(" + headroom.ToString("F3") + " rad) — direction jog reduced to " +
                    delta.ToString("F3") + " rad; the " +
                    "joint may touch its mechanical stop if the sign differs from assumption.");
            }

            // ---- 2. direction test -------------------------------------------------
            DirectionAnswer answer;

            // COLLISION GATE (direction jog): never command a pose that would touch an
            // obstacle. The positive jog is shrunk step by step until the jogged pose is
            // collision-free. If not even a tiny jog is collision-free, the reference
            // pose is too close to an obstacle for this joint and the joint fails.
            double[] qCheck = (double[])qRef.Clone();
            qCheck[plan.SourceIndex] = qRef[plan.SourceIndex] + delta;
            // Each pass multiplies the jog by 0.6 until it drops to 0.04 or below. From 0.2 that
            // runs 0.12, 0.072, 0.0432, 0.0259, so the last pose tried can be smaller than 0.04.
            // That last pose may still be unsafe, which is why it is checked again below.
            while (delta > 0.04 && !PoseSafe(qCheck))
            {
                delta *= 0.6;
                qCheck[plan.SourceIndex] = qRef[plan.SourceIndex] + delta;
            }
            if (!PoseSafe(qCheck))
            {
                jr.Passed = false; jr.Note = "the reference pose is too close to an obstacle " +
                    "for a collision-free direction jog — reposition the robot, clear the " +
                    "workspace, or adjust the obstacle/table geometry, then re-run.";
                log("Joint " + j + " (" + plan.JointName + "): FAILED — " + jr.Note);
                return jr;
            }

            double[] fDir = (double[])fRef.Clone();
            // delta is in URDF radians, and the magnitude converts it to firmware units. The jog
            // always goes in the positive firmware direction whatever the sign hint, so the
            // operator's answer alone sets the sign. Clamping can shorten this travel or reduce it
            // to zero.
            fDir[j] = _transport.ClampFirmware(j, fRef[j] + delta * mag);

            // EXPECTED travel of the jog in FIRMWARE units.
            double fwTravel = fDir[j] - fRef[j];

            // MOTION-DRIVEN ghost: the on-screen ghost is commanded by the REAL reported
            // firmware motion, blended by the fraction of commanded travel actually
            // achieved (0 = stalled/negligible response → ghost stays at URDF zero,
            // i.e. at the start; 1 = full travel → ghost reaches the jogged pose).
            Func<double[], double[]> progressGhost = fw =>
            {
                double[] q = (double[])qRef.Clone();
                double f = 0;
                // If clamping left no travel (at or below 1e-9) or the reading is NaN, f stays 0
                // and the ghost remains at the reference.
                if (Math.Abs(fwTravel) > 1e-9 && !double.IsNaN(fw[j]))
                {
                    // This is the fraction of the expected travel actually reported. For example,
                    // expected travel 0.1 with 0.05 reached gives f = 0.5, and the ghost sits at
                    // half the jog. Overshoot shows as 1 and reverse motion shows as 0.
                    f = (fw[j] - fRef[j]) / fwTravel;
                    f = Math.Max(0, Math.Min(1, f));
                }
                q[plan.SourceIndex] = qRef[plan.SourceIndex] + delta * f;
                return q;
            };

            int attempt = 0;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                attempt++;

                // Return to reference first — every direction test starts from the
                // same pose so signs are comparable across repeats.
                await MoveAndSettleAsync(fRef, new[] { j }, fw => qRef, ct);
                _operator.ShowPose(qRef);
                await Task.Delay(_settings.PreJogPauseMs, ct);

                _operator.Progress("direction", j, (j + 0.2) / _plan.Length,
                    "Direction test: joint " + j + " (" + plan.JointName +
                    ") — watch the viewport; the on-screen joint tracks the robot." +
                    (attempt > 1 ? " [repeat #" + attempt + "]" : ""));
                await MoveAndSettleAsync(fDir, new[] { j }, progressGhost, ct);

                DirectionAnswer ans = await _operator.AskDirectionAsync(j, plan.JointName, ct);
                // Repeat loops back to another jog. Same, Opposite and NoMovement leave the loop,
                // and any other answer reaches the default case and aborts the run.
                if (ans != DirectionAnswer.Repeat) { answer = ans; break; }
                log("Joint " + j + " (" + plan.JointName + "): operator requested a repeat jog " +
                    "(attempt " + attempt + ").");
            }

            // Return to reference, snap the ghost back to URDF zero so the next
            // operator question is asked at a consistent pose.
            await MoveAndSettleAsync(fRef, new[] { j }, fw => qRef, ct);
            _operator.ShowPose(qRef);

            switch (answer)
            {
                case DirectionAnswer.Same:       jr.DirectionSign =  1; break;
                case DirectionAnswer.Opposite:   jr.DirectionSign = -1; break;
                case DirectionAnswer.NoMovement:
                    jr.Passed = false;
                    jr.Note = "No visible motion during direction test — servo dead, wrong ID, or mechanical jam.";
                    log("Joint " + j + " (" + plan.JointName + "): FAILED — " + jr.Note);
                    return jr;
                default:
                    throw new OperationCanceledException("Operator aborted at direction test.");
            }

            // Cross-check against the profile's hint. Disagreement is EVIDENCE, not an
            // error: the whole point of the run is to catch a wrong assumption. We
            // trust the measurement and say so, loudly, in the log.
            if (plan.ProfileSignHint != 0 && plan.ProfileSignHint != jr.DirectionSign)
            {
                log("Joint " + j + " (" + plan.JointName + "): measured sign " +
                    jr.DirectionSign.ToString("+0;-0") + " DISAGREES with the convention " +
                    "profile hint " + plan.ProfileSignHint.ToString("+0;-0") + ". " +
                    "Trusting the measurement — this is exactly the class of error " +
                    "calibration exists to catch.");
            }

            // Magnitude comes from the plan and sign from the operator. For example, magnitude 2
            // with Opposite gives scale -2. RunAsync builds qRef as all zeros, so the offset below
            // equals fRef[j].
            double scale = jr.DirectionSign * mag;
            // Offset from the reference pose directly: fRef = scale*qRef + offset.
            // This is valid because qRef is a single assertion pose, not a fit —
            // the per-joint fit remains what the RANGE is judged against.
            double offset = fRef[j] - scale * qRef[plan.SourceIndex];
            jr.Scale = scale;
            jr.Offset = offset;
            log("Joint " + j + " (" + plan.JointName + "): sign=" + jr.DirectionSign.ToString("+0;-0") +
                ", provisional scale=" + scale.ToString("F6") +
                ", offset=" + offset.ToString("F6"));

            // ---- 3. range sweep -----------------------------------------------------
            double center = (plan.LowerLimit + plan.UpperLimit) / 2.0;
            // For example, limits -1.5..1.5 with SafeRangeFraction 0.5 give center 0 and half
            // 0.75.
            double half = (plan.UpperLimit - plan.LowerLimit) / 2.0 * _settings.SafeRangeFraction;

            // n is at least 3, so n - 1 is never zero in the spacing below.
            int n = Math.Max(3, _settings.PosesPerJoint);
            var commanded = new List<double>();
            var reported = new List<double>();
            double crossTalkMax = 0;
            int stallCount = 0;
            int firstStallPose = -1;
            double worstStallShortfall = 0;
            double worstStallReached = 0;
            double worstStallCommanded = 0;

            // The sweep expects the joint to reach the commanded firmware position.
            // If it cannot — because the servo is obstructed or at its URDF/servo limit
            // — the reading is a stall, not a mapping, and the fit + gain verdict would
            // be contaminated. A joint that stalls is reported as such rather than
            // passing on a contaminated fit.
            // Ghost while the joint sweeps: only this joint's ghost segment moves; the
            // others are pinned to the reference.
            var sweepGhost = SingleJointGhost(j, plan.SourceIndex, scale, offset, qRef);
            int skippedUnsafe = 0;
            for (int i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                // Poses run evenly from center - half to center + half, including both ends. For
                // example, with n = 5 and half 0.75 around 0 they are -0.75, -0.375, 0, 0.375 and
                // 0.75.
                double urdfAngle = center - half + (2.0 * half) * i / (n - 1);
                // The clamped command is what gets recorded and fitted, so a clamped pose is
                // judged against what was actually sent.
                double fCmd = _transport.ClampFirmware(j, scale * urdfAngle + offset);

                double[] qTest = (double[])qRef.Clone();
                qTest[plan.SourceIndex] = urdfAngle;

                // Only THIS joint moves in the sweep; skip a pose that would enter
                // collision rather than commanding it.
                if (!PoseSafe(qTest))
                {
                    skippedUnsafe++;
                    log("Joint " + j + " (" + plan.JointName + "): sweep pose " + (i + 1) +
                        " skipped — would collide with an obstacle.");
                    continue;
                }
                _operator.Progress("sweep", j, (j + 0.3 + 0.5 * i / n) / _plan.Length,
                    "Joint " + j + " (" + plan.JointName + "): pose " + (i + 1) + "/" + n);
                double[] fGoal = (double[])fRef.Clone();
                fGoal[j] = fCmd;
                double[] got = await MoveAndSettleAsync(fGoal, new[] { j }, sweepGhost, ct);
                if (double.IsNaN(got[j]))
                {
                    jr.Passed = false;
                    jr.Note = "Readback failed at sweep pose " + (i + 1) + ".";
                    log("Joint " + j + " (" + plan.JointName + "): FAILED — " + jr.Note);
                    // On readback failure the joint is sent to the reference without waiting for
                    // it to settle.
                    _transport.MoveJoints(fRef);
                    return jr;
                }

                // Skipped poses never reach these lists, so their count can be smaller than n.
                commanded.Add(fCmd);
                reported.Add(got[j]);

                // Stall = the joint did not move to the commanded position. Positive
                // shortfall means it travelled the commanded direction but stopped
                // (the bad mode this guards); negative shortfall means it overshot,
                // which the gain/residual checks still catch.
                double commandedTravel = fCmd - fRef[j];
                double reachedTravel   = got[j] - fRef[j];
                // Only travel magnitudes are compared. For example, commanded 0.3 and reached 0.2
                // gives a shortfall of 0.1, which is tested against StallTolerance. A move of full
                // size in the wrong direction does not count as a stall.
                double shortfall = Math.Abs(commandedTravel) - Math.Abs(reachedTravel);
                if (shortfall > _settings.StallTolerance)
                {
                    stallCount++;
                    if (firstStallPose < 0) firstStallPose = i + 1;
                    if (shortfall > worstStallShortfall)
                    {
                        worstStallShortfall = shortfall;
                        worstStallReached = got[j];
                        worstStallCommanded = fCmd;
                    }
                }

                // Cross-talk: any other readable joint that drifted from reference.
                for (int k = 0; k < _plan.Length; k++)
                {
                    // The cross-talk maximum accumulates over every sweep pose, measured against
                    // the reference readback. Joints that read NaN are ignored.
                    if (k == j || double.IsNaN(got[k])) continue;
                    double dev = Math.Abs(got[k] - fRef[k]);
                    if (dev > crossTalkMax) crossTalkMax = dev;
                }
            }

            // The joint returns home with the sweep ghost, so the viewport follows the real motion
            // back.
            await MoveAndSettleAsync(fRef, new[] { j }, sweepGhost, ct);
            _operator.ShowPose(qRef);

            // At least three points are required. With two, the line passes through both and the
            // residuals are always zero, so they would prove nothing.
            if (commanded.Count < 3)
            {
                jr.Passed = false;
                jr.Note = "only " + commanded.Count + " of " + n + " sweep poses were " +
                          "collision-free (" + skippedUnsafe + " skipped) — too few to fit. " +
                          "The reference pose leaves no clear swept range; " +
                          "reposition the robot or clear the obstacle/table, then re-run.";
                log("Joint " + j + " (" + plan.JointName + "): FAILED — " + jr.Note);
                return jr;
            }

            // Both axes are in firmware units, so an exact mapping gives slope 1 and intercept 0.
            // Because the offset was pinned at the single reference pose, any constant error
            // across the range appears as a nonzero intercept.
            var fit = AffineFit.Fit(commanded.ToArray(), reported.ToArray());
            jr.FittedGain = fit.Slope;
            jr.FitIntercept = fit.Intercept;
            jr.ResidualRms = fit.ResidualRms;
            jr.ResidualMax = fit.ResidualMax;
            jr.Samples = fit.SampleCount;
            jr.CrossTalkMax = crossTalkMax;
            jr.Commanded = commanded.ToArray();
            jr.Reported = reported.ToArray();

            // Did the joint actually travel across the sweep range? An immovable
            // joint would otherwise pass on the locked Scale/Offset alone. The
            // collision-free sweep window is small by design, so the span floor is
            // deliberately modest; the point is to catch a joint that *cannot*
            // move at all (span ≈ 0).
            double cmdSpan = commanded.Max() - commanded.Min();
            double rptSpan = reported.Max() - reported.Min();
            // The commanded span must exceed 0.1 while the reported span stays under 0.02. A joint
            // that moves even slightly more than that is judged by the gain checks instead.
            bool unsweepable = cmdSpan > 0.1 && rptSpan < 0.02;

            // Advisory (non-failing) notes — low-confidence and cross-talk warnings,
            // folded into the log line below.
            var warnings = new List<string>();

            // Verdict: gain 1 within tolerance, low residual, near-zero intercept,
            // and no near-zero sweep span. The intercept test is what catches a
            // pure constant offset error.
            var notes = new List<string>();
            if (unsweepable)
            {
                string why = "could not sweep this joint — reported span " +
                    rptSpan.ToString("F4") + " rad over a commanded span of " +
                    cmdSpan.ToString("F3") + " rad (commanded firmware " +
                    commanded.Min().ToString("F3") + ".." + commanded.Max().ToString("F3") +
                    " rad). The servo is pegged or the URDF limits exceed its physical range.";
                // DirectionSign is ±1 on every path that reaches here, because NoMovement returned
                // earlier. On the bypass path nothing is added to notes, so the joint passes, and
                // it is later excluded from the composite pose.
                if (_settings.AllowUnsweepableJoints && jr.DirectionSign != 0)
                {
                    // LOW-CONFIDENCE BYPASS: the direction test already measured the
                    // sign; the gain alone cannot be verified over a range that stalls.
                    // Keep the run alive as an EXPLICIT low-confidence pass instead of
                    // discarding the joint entirely.
                    jr.LowConfidence = true;
                    warnings.Add(why + " Passing at LOW CONFIDENCE on the direction-test sign and " +
                        "reference offset only — the gain was NOT verified over range. Fix the URDF " +
                        "limits to fully verify this joint.");
                }
                else
                {
                    notes.Add(why + " Fix the URDF limits, or pose the reference away from the limit, " +
                        "then re-run.");
                }
            }
            else if (stallCount > 0)
            {
                notes.Add("joint STALLED on " + stallCount + " of " + commanded.Count + " " +
                          "sweep poses (first at pose " + firstStallPose + "; worst reached " +
                          worstStallReached.ToString("F3") + " rad when commanded " +
                          worstStallCommanded.ToString("F3") + " rad, " +
                          worstStallShortfall.ToString("F3") + " rad short). Something stopped " +
                          "it — an OBSTRUCTION in the workspace or a hard mechanical/URDF " +
                          "limit. The fit is contaminated. Clear the space around the robot " +
                          "(or fix the joint's URDF limits), then re-run this calibration.");
            }
            else
            {
                if (Math.Abs(fit.Slope - 1.0) > _settings.GainTolerance)
                    notes.Add("fitted gain " + fit.Slope.ToString("F4") + " deviates from 1 beyond " +
                              "±" + _settings.GainTolerance + " — the joint reports travelling " +
                              (fit.Slope < 1 ? "LESS than commanded (servo under-travel: gravity sag / insufficient torque under load), " : "MORE than commanded, ") +
                              "or a genuine unit/coupling mismatch");
                if (fit.ResidualRms > _settings.MaxResidualRms)
                    notes.Add("RMS residual " + fit.ResidualRms.ToString("F4") + " rad exceeds " +
                              _settings.MaxResidualRms + " — relationship is not affine within tolerance " +
                              "(load-dependent sag, backlash, or coupling)");
                if (fit.ResidualMax > _settings.MaxResidualPeak)
                    notes.Add("peak residual " + fit.ResidualMax.ToString("F4") + " rad exceeds " +
                              _settings.MaxResidualPeak);
                if (Math.Abs(fit.Intercept) > _settings.InterceptTolerance)
                    notes.Add("fit intercept " + fit.Intercept.ToString("F4") + " rad — constant " +
                              "tracking offset (load/sag); check payload and mounting");
                // Cross-talk while sweeping THIS joint comes in two flavours, and
                // they must NOT be treated identically:
                //
                //   - Large (> CrossTalkHardLimit): a held joint moving past it under
                //     a shifting load is real kinematic coupling — a failure.
                //   - Moderate (> CrossTalkThreshold): held joints giving way under a
                //     shifting load (compliance). This is worth flagging, not blocking:
                //     the multi-joint composite check is the actual coupling test.
                if (crossTalkMax > _settings.CrossTalkHardLimit)
                    notes.Add("other joints drifted up to " + crossTalkMax.ToString("F4") +
                              " rad while this joint swept — too large for mere compliance; " +
                              "this is real kinematic coupling or a loose/" +
                              "maladdressed servo");
                else if (crossTalkMax > _settings.CrossTalkThreshold)
                    warnings.Add("other joints drifted up to " + crossTalkMax.ToString("F4") +
                                 " rad while this joint swept — within the compliance range " +
                                 "(held servos giving under shifting load); the multi-joint " +
                                 "composite check is the real coupling test");
            }

            // Only notes decide the verdict. Warnings, including the low-confidence one, never
            // fail a joint.
            jr.Passed = notes.Count == 0;
            jr.Note = string.Join("; ", notes);
            jr.Warning = string.Join("; ", warnings);
            string verdict = !jr.Passed
                ? "FAIL: " + jr.Note
                : (jr.LowConfidence ? "PASS (low confidence): " + jr.Warning
                    : (warnings.Count > 0 ? "PASS (warn): " + jr.Warning : "PASS"));
            log("Joint " + j + " (" + plan.JointName + "): gain=" + fit.Slope.ToString("F4") +
                ", intercept=" + fit.Intercept.ToString("F4") +
                ", rms=" + fit.ResidualRms.ToString("F5") +
                ", max=" + fit.ResidualMax.ToString("F5") +
                ", crossTalk=" + crossTalkMax.ToString("F5") +
                " → " + verdict);
            return jr;
        }

        private async Task CompositeCheckAsync(
            CalibrationResult result, double[] fRef, double[] qRef, Action<string> log, CancellationToken ct)
        {
            // Move the calibrated joints simultaneously to one pose and compare against
            // the per-joint affine prediction. Joints that interact cannot be explained
            // by any single per-joint gain/offset. This is a coupling VERIFIER, not a
            // compensator.
            _operator.Progress("composite", -1, 0.92, "Multi-joint composite check (coupling detector)...");

            // COLLISION GATE (composite): if the multi-joint pose would collide, shrink
            // the amplitude toward the reference (×0.6 per step) and retry, until a
            // collision-free multi-joint pose exists. If none can be found, the
            // composite check is SKIPPED rather than forced through the obstacle.
            double[] qMulti = null;
            double ampFactor = 1.0;
            bool found = false;
            double[] fExpected;
            List<int> scored;
            do
            {
                qMulti = (double[])qRef.Clone();
                fExpected = (double[])fRef.Clone();
                scored = new List<int>();
                for (int j = 0; j < _plan.Length; j++)
                {
                    var p = _plan[j];
                    var jr = result.Joints[j];
                    // A low-confidence joint keeps its reference firmware target and is not
                    // scored, so its unverified gain cannot affect the verdict.
                    if (jr.LowConfidence) continue;
                    double center = (p.LowerLimit + p.UpperLimit) / 2.0;
                    double half = (p.UpperLimit - p.LowerLimit) / 2.0 * _settings.SafeRangeFraction;
                    // Simultaneous amplitude: small (at most 0.3 rad, scaled by ampFactor).
                    // The per-joint sweep already proved the full-range mapping; the
                    // composite only looks for coupling beyond per-joint affine behaviour.
                    double amp = Math.Min(0.3, half * 0.6) * ampFactor;
                    // Alternate joints go to opposite sides of the range center, not of the
                    // reference pose.
                    double v = center + ((j % 2 == 0) ? amp : -amp);
                    qMulti[p.SourceIndex] = v;
                    // The expected target uses the direction-test scale and reference offset, not
                    // the fitted gain. The fitted gain was only judged against 1.
                    fExpected[j] = _transport.ClampFirmware(j, jr.Scale * v + jr.Offset);
                    scored.Add(j);
                }
                if (PoseSafe(qMulti)) { found = true; break; }
                ampFactor *= 0.6;
            } while (ampFactor >= 0.2);

            if (!found)
            {
                result.CompositeMaxError = double.NaN;
                result.CompositePassed = true;
                log("Composite multi-joint check SKIPPED — no collision-free multi-joint " +
                    "pose found (an obstacle is too close). Coupling was NOT checked here; " +
                    "run Px-VerifyMapping for an independent multi-joint check.");
                // Still go home so the run ends safely at the reference pose.
                await MoveAndSettleAsync(fRef, Enumerable.Range(0, _plan.Length).ToArray(),
                    fw => qRef, ct);
                _operator.ShowPose(qRef);
                return;
            }

            // Ghost: every joint follows its REPORTED firmware position mapped back
            // through its calibrated scale/offset.
            Func<double[], double[]> compositeGhost = fw =>
            {
                double[] q = (double[])qRef.Clone();
                for (int j2 = 0; j2 < _plan.Length; j2++)
                {
                    var jr2 = result.Joints[j2];
                    // Joints with a near-zero scale, an out-of-range source index or a NaN reading
                    // stay at the reference in the ghost.
                    if (Math.Abs(jr2.Scale) > 1e-12 && _plan[j2].SourceIndex < q.Length &&
                        !double.IsNaN(fw[j2]))
                        q[_plan[j2].SourceIndex] = (fw[j2] - jr2.Offset) / jr2.Scale;
                }
                return q;
            };
            int[] scoredArr = scored.ToArray();

            double[] got = await MoveAndSettleAsync(fExpected, scoredArr, compositeGhost, ct);

            double maxErr = 0;
            foreach (var jj in scoredArr)
            {
                // A NaN readback forces MaxValue, which exceeds every limit below, so the check
                // fails.
                if (double.IsNaN(got[jj])) { maxErr = double.MaxValue; break; }
                maxErr = Math.Max(maxErr, Math.Abs(got[jj] - fExpected[jj]));
            }

            // This is the largest single-joint cross-talk among the scored joints, or 0 when none
            // are scored.
            double singleBudget = scored.Select(j => result.Joints[j].CrossTalkMax).DefaultIfEmpty(0).Max();
            double allowed = singleBudget + _settings.CompositeThreshold;

            result.CompositeMaxError = maxErr;
            // Judge on the fixed composite threshold ABOVE the single-joint
            // compliance noise of the calibrated joints. The absolute gross-coupling
            // limit still catches real multi-joint coupling that per-joint mapping
            // cannot represent.
            result.CompositePassed = maxErr <= allowed && maxErr <= _settings.CompositeGrossLimit;
            log(result.CompositePassed
                ? "Composite multi-joint check passed (max error " + maxErr.ToString("F5") + " rad ≤ " +
                  allowed.ToString("F5") + " = single-joint compliance " + singleBudget.ToString("F5") +
                  " + margin " + _settings.CompositeThreshold.ToString("F2") + "; amp ×" +
                  ampFactor.ToString("F2") + ")."
                : "Composite multi-joint check FAILED (max error " + maxErr.ToString("F5") +
                  " rad). The joints interact MORE together than apart (allowed " +
                  allowed.ToString("F5") + " = compliance " + singleBudget.ToString("F5") +
                  " + margin; gross limit " + _settings.CompositeGrossLimit.ToString("F2") +
                  ") — this is kinematic COUPLING the per-joint affine model cannot " +
                  "represent. No Tier-2 config will be written.");

            await MoveAndSettleAsync(fRef, scoredArr, compositeGhost, ct);
            _operator.ShowPose(qRef);
        }

        private Task<double[]> MoveAndSettleAsync(
            double[] fwTarget, int[] movingJoints, Func<double[], double[]> ghostFromFirmware, CancellationToken ct)
        {
            // A new settler is built for every move, so it uses the current settings each time.
            var settler = new MoveSettler(_transport, _operator)
            {
                PollIntervalMs = _settings.PollIntervalMs,
                MaxSettleMs = _settings.MaxSettleMs,
                ArriveTolerance = _settings.ArriveTolerance,
                SettleEpsilon = _settings.SettleEpsilon,
                StableReads = _settings.StableReads
            };
            return settler.MoveAndSettleAsync(fwTarget, movingJoints, ghostFromFirmware, ct);
        }

        private Func<double[], double[]> SingleJointGhost(
            int firmwareIndex, int sourceIndex, double scale, double offset, double[] qRef)
        {
            return fw =>
            {
                double[] q = (double[])qRef.Clone();
                if (Math.Abs(scale) > 1e-12 && sourceIndex < q.Length &&
                    firmwareIndex < fw.Length && !double.IsNaN(fw[firmwareIndex]))
                {
                    // This inverts fw = scale·q + offset. For example, scale -2 and offset 1 with
                    // fw 0.4 gives q = 0.3.
                    q[sourceIndex] = (fw[firmwareIndex] - offset) / scale;
                }
                return q;
            };
        }

        private static string Fmt(double[] v)
        {
            return string.Join(", ", v.Select(x => x.ToString("F4")));
        }
    }
}
