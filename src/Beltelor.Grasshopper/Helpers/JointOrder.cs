using System.Collections.Generic;
using System.Linq;
using Beltelor.Core.Models;

namespace Beltelor.Grasshopper.Helpers
{
    /// <summary>
    /// Converts angles given for the movable (non-"fixed") joints in URDF
    /// order into ACTIVE-joint order. For chains whose movable and active
    /// joints coincide this is the identity mapping.
    /// </summary>
    public static class JointOrder
    {
        /// <summary>
        /// Movable-joint angles re-indexed by ACTIVE position: element i is the
        /// angle of ActiveJoints[i]. Active joints without a matching angle
        /// stay at 0.
        /// </summary>
        public static List<double> MovableToActive(RobotChain chain, double[] movableAngles)
        {
            var movable = chain.AllJoints.Where(j => j.Type != "fixed").ToList();
            var byName = new Dictionary<string, int>();
            // If two movable joints share a name, the later index wins.
            for (int i = 0; i < movable.Count; i++) byName[movable[i].Name] = i;
            // The result always has DOF entries. Active joints beyond DOF are dropped. For
            // example, movable [J1,J2,J3] and active [J1,J3] give [angle0, angle2].
            var active = new double[chain.DOF];
            for (int a = 0; a < chain.ActiveJoints.Count && a < active.Length; a++)
            {
                // If there are fewer angles than movable joints, the missing ones stay at 0 rather
                // than throwing.
                if (byName.TryGetValue(chain.ActiveJoints[a].Name, out int m) && m < movableAngles.Length)
                    active[a] = movableAngles[m];
            }
            return active.ToList();
        }
    }
}
