using System;
using System.Collections.Generic;
using System.Globalization;
using Beltelor.Core.Models;

namespace Beltelor.Grasshopper.Helpers
{
    /// <summary>
    /// Parses <c>lockJoints</c> entries: either a bare <c>jointName</c> (locked
    /// at 0) or <c>jointName=degrees</c>, and locks those joints on a chain.
    /// </summary>
    public static class JointLocks
    {
        /// <summary>
        /// Lock the joints named by the entries on the chain, returning the
        /// (JointName, Degrees) pairs that applied. Problems (unparseable value,
        /// joint that could not be locked) come back as messages; the entry is
        /// skipped.
        /// </summary>
        public static List<(string JointName, double Degrees)> Apply(RobotChain chain, IEnumerable<string> entries, out List<string> problems)
        {
            var applied = new List<(string, double)>();
            problems = new List<string>();
            // problems is always set, so callers get an empty list even when chain or entries are
            // null.
            if (chain == null || entries == null) return applied;
            foreach (var raw in entries)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Only the text before the first '=' and the part right after it are used;
                // "a=10=20" reads as a at 10.
                var parts = raw.Split('=');
                var jointName = parts[0].Trim();
                // A bare name keeps 0, so it locks at zero degrees.
                double degrees = 0;
                if (parts.Length > 1 && !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out degrees))
                {
                    problems.Add($"lockJoints entry '{raw}': cannot parse angle — entry ignored.");
                    continue;
                }
                string reason = null;
                // Degrees become radians, e.g. 90 gives π/2 ≈ 1.5708.
                if (chain.LockJoint(jointName, degrees * Math.PI / 180.0, ref reason)) applied.Add((jointName, degrees));
                else problems.Add($"lockJoints entry '{raw}': {reason}");
            }
            return applied;
        }

        /// <summary>Comma-joined text of the applied locks, or "(none)".</summary>
        public static string Describe(IEnumerable<(string JointName, double Degrees)> applied)
        {
            var items = new List<string>();
            // F1 with the invariant culture, e.g. 12.345 prints as "12.3" whatever the system
            // locale.
            foreach (var (name, degrees) in applied) items.Add($"{name}={degrees.ToString("F1", CultureInfo.InvariantCulture)}°");
            return items.Count == 0 ? "(none)" : string.Join(", ", items);
        }
    }
}
