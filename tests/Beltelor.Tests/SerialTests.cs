using System;
using System.Globalization;
using System.Threading;
using Beltelor.Core.IO;
using Xunit;

namespace Beltelor.Tests
{
    public class SerialTests
    {
        [Fact]
        public void ServoSpeedStaysInsideTheSpeedRange()
        {
            // steps/s = |Δ| / 2π · 4096 / t; 0 means "top speed" to the servo, so only no time or > 4000 give 0.
            double at4000 = 4000 * 0.1 / 4096 * 2 * Math.PI;
            Assert.Equal(4000, FeetechPacket.ComputeServoSpeed(at4000, 100));
            Assert.Equal(0, FeetechPacket.ComputeServoSpeed(at4000 * 1.01, 100));
            Assert.Equal(1, FeetechPacket.ComputeServoSpeed(0, 100));
            Assert.Equal(0, FeetechPacket.ComputeServoSpeed(1, 0));
        }

        [Fact]
        public void RoarmCommandsAreInvariantJsonLines()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("{\"T\":102,\"base\":-1.5,\"shoulder\":0.25,\"elbow\":1,\"hand\":3.125,\"spd\":0,\"acc\":10}\n",
                             RoarmProtocol.BuildTrajectoryCommand(new[] { -1.5, 0.25, 1, 3.125, 9 }));
                Assert.Equal("{\"T\":102,\"base\":0,\"shoulder\":0,\"elbow\":0,\"hand\":0,\"spd\":200,\"acc\":5}\n",
                             RoarmProtocol.BuildTrajectoryCommand(new double[4], 200, 5));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Throws<ArgumentException>(() => RoarmProtocol.BuildTrajectoryCommand(new double[3]));
            Assert.Equal("{\"T\":210,\"cmd\":0}\n", RoarmProtocol.BuildTorqueCommand(false));
        }
    }
}
