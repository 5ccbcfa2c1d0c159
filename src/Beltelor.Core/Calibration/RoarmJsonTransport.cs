using System;
using Beltelor.Core.IO;

namespace Beltelor.Core.Calibration
{
    /// <summary>
    /// RoArm ESP32 transport, speaking the planner JSON of RoarmProtocol
    /// (BuildTrajectoryCommand). DoF defaults to 4.
    ///
    /// ReadPositions is the firmware's own report, so whatever the firmware does to
    /// the commanded angles is already inside the measured mapping — which is
    /// precisely the point of measuring it.
    /// </summary>
    public sealed class RoarmJsonTransport : ICalibrationTransport, IDisposable
    {
        /// <summary>
        /// Low speed and acceleration on every jog, because the angles sent are not yet known to be
        /// calibrated.
        /// </summary>
        private const int JogSpeed = 200;  // conservative for an uncalibrated first run
        private const int JogAcc = 10;

        private readonly string _comPort;
        private readonly int _baudRate;

        public int Dof { get; }
        public string Description { get; }
        public bool SupportsTorqueControl { get { return true; } }

        public RoarmJsonTransport(string comPort, int baudRate = 115200, int dof = 4)
        {
            _comPort = comPort;
            _baudRate = baudRate;
            Dof = dof;
            Description = "RoArm ESP32 JSON on " + comPort + " @ " + baudRate;

            // Open (and keep) the shared port once.
            RoarmProtocol.GetOrOpenPort(comPort, baudRate, 4000);
        }

        public void MoveJoints(double[] firmwareAngles)
        {
            // Same shared port opened in the constructor; fetching it again reopens it if it was
            // closed in the meantime.
            var port = RoarmProtocol.GetOrOpenPort(_comPort, _baudRate, 4000);
            string json = RoarmProtocol.BuildTrajectoryCommand(firmwareAngles, JogSpeed, JogAcc);
            port.Write(json);
        }

        public double[] ReadPositions()
        {
            // The firmware may report more or fewer joints than Dof; only an exact match is
            // returned unchanged.
            var angles = RoarmProtocol.ReadCurrentPositions(_comPort, _baudRate, 2000).angles;
            if (angles.Length == Dof) return angles;

            // Hand back only what this DoF addresses; missing joints read as NaN.
            var trimmed = new double[Dof];
            for (int i = 0; i < Dof; i++)
                trimmed[i] = i < angles.Length ? angles[i] : double.NaN;
            return trimmed;
        }

        public void SetTorque(bool enable)
        {
            var port = RoarmProtocol.GetOrOpenPort(_comPort, _baudRate, 4000);
            port.Write(RoarmProtocol.BuildTorqueCommand(enable));
        }

        /// <summary>
        /// Best effort: any failure while reading or writing is swallowed, so calling it never
        /// throws.
        /// </summary>
        public void SafeStop()
        {
            try
            {
                // Hold: re-command the current position.
                double[] now = ReadPositions();
                bool anyNan = false;
                foreach (var v in now) { if (double.IsNaN(v)) { anyNan = true; break; } }
                // A hold is sent only when every joint read back, so a NaN is never written to the
                // arm.
                if (!anyNan) MoveJoints(now);
            }
            catch { }
        }

        /// <summary>
        /// Ignores jointIndex and returns the angle unchanged.
        /// </summary>
        public double ClampFirmware(int jointIndex, double firmwareAngle)
        {
            // No clamping: the mapping, not this pass-through, is what is being measured.
            return firmwareAngle;
        }

        public void Dispose()
        {
            // The shared port outlives the session and is not closed here.
        }
    }
}
