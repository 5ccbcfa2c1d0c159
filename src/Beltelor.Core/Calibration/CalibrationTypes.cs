using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Beltelor.Core.Calibration
{
    /// <summary>
    /// The robot side of a calibration or verification run, in firmware units (one value per
    /// addressed joint). Implementations that hold a port also implement IDisposable.
    /// </summary>
    public interface ICalibrationTransport
    {
        int Dof { get; }
        string Description { get; }
        bool SupportsTorqueControl { get; }
        void MoveJoints(double[] firmwareAngles);
        /// <summary>Present positions; NaN for a joint that did not answer.</summary>
        double[] ReadPositions();
        void SetTorque(bool enable);
        /// <summary>Holds the arm where it is.</summary>
        void SafeStop();
        /// <summary>
        /// The limit may depend on jointIndex. The Feetech transport applies the same ±(π − 0.02)
        /// rad to every joint.
        /// </summary>
        double ClampFirmware(int jointIndex, double firmwareAngle);
    }

    /// <summary>The operator side of a run: what the session shows and what it asks.</summary>
    public interface ICalibrationOperator
    {
        void Progress(string stage, int jointIndex, double fraction, string message);
        void LiveReadback(double[] firmwareAngles);
        void ShowPose(double[] urdfAngles);
        Task<bool> ConfirmAsync(string title, string message, CancellationToken ct);
        Task<DirectionAnswer> AskDirectionAsync(int jointIndex, string jointName, CancellationToken ct);
    }

    public enum DirectionAnswer { Same, Opposite, NoMovement, Repeat, Stop }

    /// <summary>One firmware joint of the plan: the URDF joint it drives and what is known beforehand.</summary>
    public class JointPlan
    {
        public int SourceIndex;
        public string JointName;
        public double LowerLimit;
        public double UpperLimit;
        /// <summary>
        /// Expected magnitude of the URDF-to-firmware scale before measuring. The default of 1.0
        /// means the two units are expected to match.
        /// </summary>
        public double NominalScaleMagnitude = 1.0;
        /// <summary>+1/-1 from a convention profile, 0 when there is none.</summary>
        public int ProfileSignHint;
    }

    public class CalibrationSettings
    {
        /// <summary>
        /// 20° is about 0.349 rad.
        /// </summary>
        public double DirectionTestDelta = 20.0 * Math.PI / 180.0;   // rad
        public int PreJogPauseMs = 300;
        public double SafeRangeFraction = 0.5;
        public int PosesPerJoint = 5;

        // Fit gates (rad).
        public double GainTolerance = 0.05;
        public double MaxResidualRms = 0.02;
        public double MaxResidualPeak = 0.05;
        public double InterceptTolerance = 0.05;
        public bool AllowUnsweepableJoints = true;

        // Held joints drifting while one sweeps: warn above the threshold, fail above the hard limit.
        public double CrossTalkThreshold = 0.03;
        public double CrossTalkHardLimit = 0.15;

        // Composite check: margin above single-joint compliance, and an absolute ceiling.
        public double CompositeThreshold = 0.05;
        public double CompositeGrossLimit = 0.2;

        // Moving and settling: a joint short of its target by more than StallTolerance stalled;
        // within ArriveTolerance it arrived.
        public double StallTolerance = 0.05;
        public int PollIntervalMs = 50;
        public int MaxSettleMs = 15000;
        public double ArriveTolerance = 0.005;
        public double SettleEpsilon = 0.003;
        public int StableReads = 3;
    }

    public class JointCalibrationResult
    {
        public int FirmwareIndex;
        public int SourceIndex;
        public string JointName;
        public int DirectionSign;
        public double Scale;
        public double Offset;
        public double FittedGain;
        public double FitIntercept;
        public double ResidualRms;
        public double ResidualMax;
        public int Samples;
        public double CrossTalkMax;
        public double[] Commanded;
        public double[] Reported;
        public bool Passed;
        public bool LowConfidence;
        public string Note = "";
        public string Warning = "";
    }

    public class CalibrationResult
    {
        public DateTime Date;
        public double[] ReferenceFirmware;
        public double[] ReferenceUrdf;
        public List<JointCalibrationResult> Joints = new List<JointCalibrationResult>();
        public bool CompositePassed;
        /// <summary>NaN until the composite check has measured it.</summary>
        public double CompositeMaxError = double.NaN;
        public bool AllPassed;
        public List<string> Log = new List<string>();
    }
}
