using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Rhino.Geometry;

namespace Beltelor.Core.Models
{
    /// <summary>
    /// Kinematic tree built from URDF plus the one serial chain chosen for IK. Lengths are in
    /// millimetres and angles in radians; every angle list handed to the FK methods is indexed in
    /// ActiveJoints order.
    /// </summary>
    public class RobotChain
    {
        public List<JointData> AllJoints { get; set; } = new List<JointData>();
        /// <summary>
        /// Order is depth-first along the selected path, base to tip, and that order fixes the
        /// meaning of each angle slot.
        /// </summary>
        public List<JointData> ActiveJoints { get; set; } = new List<JointData>(); // IK用（固定関節除外、LOCK除外）
        public Dictionary<string, LinkData> Links { get; set; } = new Dictionary<string, LinkData>();
        
        public LinkData? BaseLink { get; set; }
        public Transform BaseTransform { get; set; } = Transform.Identity; // ワールド配置行列
        public string? TargetLinkName { get; set; } // 目標リンク名 (TCP)

        /// <summary>
        /// DOF drops by one per successful LockJoint, so angle lists sized before a lock no longer
        /// line up.
        /// </summary>
        public int DOF { get { return ActiveJoints.Count; } }

        // Debug String
        public string PathDebugInfo { get; set; } = "";

        /// <summary>
        /// Active tool. When assigned, ComputeFKWithTool returns the TCF frame
        /// instead of the TCP frame.
        /// </summary>
        public ToolData? ActiveTool { get; set; }

        /// <summary>
        /// Run after all links and joints are added; it replaces ActiveJoints, TargetLinkName,
        /// PathDebugInfo and the slot map.
        /// </summary>
        public void FinalizeStructure()
        {
            // 1. Find Root (Base) Link
            // Any link that is never a child is a root.
            var childLinkNames = new HashSet<string>();
            foreach(var j in AllJoints) 
            {
                if(j.ChildLinkName != null) childLinkNames.Add(j.ChildLinkName);
            }

            // The first root met while enumerating Links becomes the base and any other roots are
            // ignored. If every link is some joint's child, BaseLink is left unchanged.
            foreach (var l in Links) 
            {
                if (!childLinkNames.Contains(l.Key)) 
                {
                    BaseLink = l.Value;
                    break;
                }
            }

            // 2. Build IK Chain by finding the path through tree
            // Robots have branching: base_link → torso → [left_arm, right_arm, head, ...]
            // We need to select the correct branch.
            ActiveJoints.Clear();
            // ActiveJoints was cleared just above because the parser already filled it with every
            // non-fixed joint in document order.
            if (BaseLink != null) 
            {
                // First, find all paths and their DOF counts
                var allPaths = new List<List<JointData>>();
                var currentPath = new List<JointData>();
                // Each path runs from the base to a leaf link or to a joint with no resolved
                // child, so no path is empty. A base with no child joints yields no paths and the
                // warning branch.
                FindPaths(BaseLink, currentPath, allPaths);
                
                // Debug: log all paths
                var pathLog = new StringBuilder();
                pathLog.AppendLine($"Found {allPaths.Count} paths from base:");
                for (int p = 0; p < allPaths.Count; p++)
                {
                    var path = allPaths[p];
                    int dofCount = path.Count(j => j.Type != "fixed");
                    string names = string.Join(" → ", path.Select(j => j.Name + "(" + j.Type + ")"));
                    string endLink = path.Last().ChildLinkName ?? "?";
                    pathLog.AppendLine($"  Path {p}: {dofCount} active DOF → {endLink}: {names}");
                }
                
                // Strategy: 
                // 1. Use EXPLICIT TCP detection (look for fixed joint to tcp/ee/tool links)
                // 2. Only fall back to DOF-based selection if no explicit TCP found
                
                List<JointData>? selectedPath = null;
                int maxDOF = -1;
                bool explicitTCP = false;
                
                foreach (var path in allPaths)
                {
                    if (path.Count == 0) continue;
                    int dofCount = path.Count(j => j.Type != "fixed");
                    var lastJoint = path.Last();
                    
                    // Explicit TCP detection - fixed joint leading to TCP/EE link
                    if (lastJoint.Type == "fixed")
                    {
                        // Joint name and child link name are joined, so a match in either counts;
                        // any name containing one of these substrings qualifies.
                        string linkName = (lastJoint.Name.ToLower()) + (lastJoint.ChildLinkName?.ToLower() ?? "");
                        if (linkName.Contains("tcp") || linkName.Contains("ee") || linkName.Contains("tool") || linkName.Contains("flange"))
                        {
                            // The first matching path wins outright, whatever its number of active
                            // joints.
                            selectedPath = path;
                            explicitTCP = true;
                            break; // Found explicit TCP, stop searching
                        }
                    }
                    
                    // Only update maxDOF if we haven't found explicit TCP
                    if (!explicitTCP && dofCount > maxDOF)
                    {
                        maxDOF = dofCount;
                        selectedPath = path;
                    }
                }
                
                if (selectedPath != null)
                {
                    // Only non-fixed joints become IK slots, kept base-to-tip, so angle index 0 is
                    // the joint nearest the base.
                    foreach (var j in selectedPath)
                    {
                        if (j.Type != "fixed") ActiveJoints.Add(j);
                    }
                    // The TCP is the child link of the path's last joint, which may be a fixed
                    // joint.
                    TargetLinkName = selectedPath.Last().ChildLinkName;
                    pathLog.AppendLine($"\nSELECTED: TCP={TargetLinkName}, IK DOF={ActiveJoints.Count}, ExplicitTCP={explicitTCP}");
                    pathLog.AppendLine($"IK Joints: {string.Join(", ", ActiveJoints.Select(j => j.Name))}");
                }
                else
                {
                    pathLog.AppendLine("\nWARNING: No valid path found!");
                }
                
                PathDebugInfo = pathLog.ToString();
            }
            else 
            {
                // Fallback
                foreach(var j in AllJoints) if(j.Type != "fixed") ActiveJoints.Add(j);
                // With no base, every non-fixed joint in AllJoints order is active, and ComputeFK
                // returns WorldXY while BaseLink is null.
                if (ActiveJoints.Count > 0) TargetLinkName = ActiveJoints.Last().ChildLinkName;
                PathDebugInfo = "No BaseLink found, used fallback.";
            }

            // Rebuild the name→slot index after the definitive ActiveJoints.
            _activeJointMap.Clear();
            // Joints on other branches are left out, so unless locked they add only their static
            // Origin in FK, skeleton, visuals and link transforms. A repeated name maps to the
            // last slot.
            for (int i = 0; i < ActiveJoints.Count; i++)
                _activeJointMap[ActiveJoints[i].Name] = i;
        }

        /// <summary>
        /// Lock a movable joint at a fixed value. The joint folds
        /// permanently into the static path: it skips IK and stops
        /// being a user-settable dial. The joint stays in AllJoints so the
        /// kinematic chain remains connected — only ActiveJoints is updated.
        /// Returns false (with an error) if the joint is unknown, already
        /// fixed, or the value is outside the URDF limits — no silent
        /// fallback.
        /// </summary>
        public bool LockJoint(string jointName, double value, ref string error)
        {
            error = null;
            JointData target = null;
            // The first joint with this exact, case-sensitive name is used.
            foreach (var j in AllJoints)
            {
                if (j.Name == jointName) { target = j; break; }
            }
            if (target == null)
            {
                var movable = new List<string>();
                foreach (var j in AllJoints) if (j.Type != "fixed") movable.Add(j.Name);
                error = "Joint '" + jointName + "' not found. Movable joints: " + string.Join(", ", movable);
                return false;
            }
            if (target.Type == "fixed")
            {
                error = "Joint '" + jointName + "' is already fixed in the URDF — nothing to lock.";
                return false;
            }
            // Both bounds are inclusive. Continuous joints were given ±2π by the parser, so
            // anything up to one full turn either way passes.
            if (value < target.LimitLower || value > target.LimitUpper)
            {
                error = string.Format(
                    "Lock value {0:F4} is outside joint '{1}' limits " +
                    "[{2:F4}, {3:F4}] (rad/mm).",
                    value, jointName, target.LimitLower, target.LimitUpper);
                return false;
            }
            // Locking an already-locked joint just replaces its value, and the Remove below is
            // then a no-op. A joint off the IK path can be locked too and then folds into FK.
            target.LockedValue = value;
            // Later slots shift down by one: with six active joints, locking the third moves
            // joints four to six to indices 2 to 4.
            ActiveJoints.Remove(target);
            // Rebuild the slot index map so it never holds a stale index
            // into the shortened list.
            _activeJointMap.Clear();
            for (int i = 0; i < ActiveJoints.Count; i++)
                _activeJointMap[ActiveJoints[i].Name] = i;
            return true;
        }

        /// <summary>
        /// Locked joints as (Name, Value) pairs, in AllJoints order.
        /// </summary>
        public List<(string Name, double Value)> GetLockedJoints()
        {
            var result = new List<(string Name, double Value)>();
            foreach (var joint in AllJoints)
            {
                if (joint.LockedValue.HasValue)
                    result.Add((joint.Name, joint.LockedValue.Value));
            }
            return result;
        }

        /// <summary>
        /// Depth-first. currentPath is restored after each child so siblings share the same prefix,
        /// and a copy is stored at each end because currentPath keeps changing.
        /// </summary>
        private void FindPaths(LinkData link, List<JointData> currentPath, List<List<JointData>> allPaths)
        {
            if (link.ChildrenJoints.Count == 0)
            {
                if (currentPath.Count > 0)
                    allPaths.Add(new List<JointData>(currentPath));
                return;
            }

            foreach (var joint in link.ChildrenJoints)
            {
                currentPath.Add(joint);
                if (joint.ChildLink != null)
                    FindPaths(joint.ChildLink, currentPath, allPaths);
                else
                    allPaths.Add(new List<JointData>(currentPath));
                currentPath.RemoveAt(currentPath.Count - 1);
            }
        }

        /// <summary>
        /// Missing trailing angles count as 0.0 and extra ones are ignored.
        /// </summary>
        public Plane ComputeFK(List<double> angles)
        {
            if (BaseLink == null) return Plane.WorldXY;
            
            // ワールド配置行列を適用
            Transform currentTransform = BaseTransform;
            
            // If TargetLinkName is set, find the specific path to it
            if (TargetLinkName != null)
            {
                // On success this is the target link's own frame, after its parent joint's origin
                // and motion.
                bool found = TraverseFKTarget(BaseLink, BaseTransform, angles, TargetLinkName, ref currentTransform);
                // Fallback to full traversal if not found
                if (!found)
                {
                    TraverseFK(BaseLink, BaseTransform, angles, ref currentTransform);
                }
            }
            else
            {
                TraverseFK(BaseLink, BaseTransform, angles, ref currentTransform);
            }
            
            Plane p = Plane.WorldXY;
            p.Transform(currentTransform);
            return p;
        }

        private bool TraverseFKTarget(LinkData link, Transform parentT, List<double> angles, string targetLink, ref Transform resultT)
        {
            if (link.Name == targetLink)
            {
                // parentT is the world transform of this link.
                resultT = parentT;
                return true;
            }

            foreach (var joint in link.ChildrenJoints)
            {
                // Static origin first, then the joint motion in the joint's own frame; reversing
                // the product would move the joint about the parent link's axes.
                Transform childT = parentT * joint.Origin;
                if (joint.Type != "fixed")
                {
                    // O(1) index lookup of the dynamic segment.
                    int idx;
                    if (_activeJointMap.TryGetValue(joint.Name, out idx))
                    {
                        // A short angle list still gives a pose, with unfilled slots at zero.
                        double val = (idx < angles.Count) ? angles[idx] : 0.0;
                        childT = childT * joint.GetDynamicTransform(val);
                    }
                    else if (joint.LockedValue.HasValue)
                    {
                        // Fold the locked value into the static path.
                        childT = childT * joint.GetDynamicTransform(joint.LockedValue.Value);
                    }
                }
                
                if (joint.ChildLink != null)
                {
                    if (TraverseFKTarget(joint.ChildLink, childT, angles, targetLink, ref resultT))
                        return true;
                }
            }
            return false;
        }

        private void TraverseFK(LinkData link, Transform parentT, List<double> angles, ref Transform lastT)
        {
            // Each call overwrites lastT on entry, so after the walk it holds the last link
            // entered depth-first, the final leaf of the last branch, not a chosen tip.
            lastT = parentT; // リンク原点
            
            foreach (var joint in link.ChildrenJoints)
            {
                Transform childT = parentT * joint.Origin;
                
                if (joint.Type != "fixed")
                {
                    // O(1) index lookup.
                    int idx;
                    if (_activeJointMap.TryGetValue(joint.Name, out idx))
                    {
                        double val = (idx < angles.Count) ? angles[idx] : 0.0;
                        childT = childT * joint.GetDynamicTransform(val);
                    }
                    else if (joint.LockedValue.HasValue)
                    {
                        // Fold the locked value into the static path.
                        childT = childT * joint.GetDynamicTransform(joint.LockedValue.Value);
                    }
                }
                
                if (joint.ChildLink != null)
                {
                    TraverseFK(joint.ChildLink, childT, angles, ref lastT);
                }
            }
        }
        
        /// <summary>
        /// Result length is min(angles.Count, DOF): extra values are dropped and missing ones are
        /// not filled. Bounds are inclusive, e.g. 3.5 against an upper limit of 3.14 becomes 3.14.
        /// </summary>
        public List<double> ClampAngles(List<double> angles)
        {
            var clamped = new List<double>();
            for (int i = 0; i < Math.Min(angles.Count, ActiveJoints.Count); i++)
            {
                double val = angles[i];
                double min = ActiveJoints[i].LimitLower;
                double max = ActiveJoints[i].LimitUpper;
                if (val < min) val = min;
                if (val > max) val = max;
                clamped.Add(val);
            }
            return clamped;
        }

        public List<Line> GetSkeleton(List<double> angles)
        {
            var lines = new List<Line>();
            if (BaseLink != null)
            {
                // 再帰関数でツリーを辿って線を引く
                TraverseSkeleton(BaseLink, BaseTransform, angles, lines);
            }
            return lines;
        }

        /// <summary>
        /// One segment runs from the link origin to each child joint origin, so a branching link
        /// draws several lines.
        /// </summary>
        private void TraverseSkeleton(LinkData link, Transform parentT, List<double> angles, List<Line> lines)
        {
            // リンクの原点
            Point3d p1 = parentT * Point3d.Origin;

            foreach (var joint in link.ChildrenJoints)
            {
                // ジョイントの原点 (ここまでが静的な親行列)
                Transform jointT = parentT * joint.Origin;
                Point3d p2 = jointT * Point3d.Origin;

                // 線を追加 (極端に短い線は無視)
                if (p2.DistanceTo(p1) > 0.001)
                {
                    lines.Add(new Line(p1, p2));
                }

                // 動的な回転を適用 (これが子リンクの基準座標になる)
                Transform childT = jointT;
                if (joint.Type != "fixed")
                {
                    // O(1) index lookup.
                    int idx;
                    if (_activeJointMap.TryGetValue(joint.Name, out idx))
                    {
                        double val = (idx < angles.Count) ? angles[idx] : 0.0;
                        childT = jointT * joint.GetDynamicTransform(val);
                    }
                    else if (joint.LockedValue.HasValue)
                    {
                        // Fold the locked value into the static path.
                        childT = jointT * joint.GetDynamicTransform(joint.LockedValue.Value);
                    }

                    // プリズマティック関節の場合、移動のベクトルとして線を追加
                    if (joint.Type == "prismatic")
                    {
                        // Extra segment shows the prismatic travel from the joint origin to the
                        // moved frame.
                        Point3d p3 = childT * Point3d.Origin;
                        if (p3.DistanceTo(p2) > 0.001)
                            lines.Add(new Line(p2, p3));
                    }
                }

                // 次のリンクへ
                if (joint.ChildLink != null)
                {
                    TraverseSkeleton(joint.ChildLink, childT, angles, lines);
                }
            }
        }

        public List<Mesh> GetVisuals(List<double> angles)
        {
            var meshes = new List<Mesh>();
            if (BaseLink != null)
            {
                TraverseVisuals(BaseLink, BaseTransform, angles, meshes);
            }
            return meshes;
        }

        private void TraverseVisuals(LinkData link, Transform currentT, List<double> angles, List<Mesh> acc)
        {
            // 1. リンク自体のメッシュを収集
            CollectLinkMeshes(link, currentT, acc);

            // 2. 子ジョイントへ進む
            foreach (var joint in link.ChildrenJoints)
            {
                Transform childT = currentT * joint.Origin;

                if (joint.Type != "fixed")
                {
                    // O(1) index lookup.
                    int idx;
                    if (_activeJointMap.TryGetValue(joint.Name, out idx))
                    {
                        double val = (idx < angles.Count) ? angles[idx] : 0.0;
                        childT = childT * joint.GetDynamicTransform(val);
                    }
                    else if (joint.LockedValue.HasValue)
                    {
                        // Fold the locked value into the static path.
                        childT = childT * joint.GetDynamicTransform(joint.LockedValue.Value);
                    }
                }

                if (joint.ChildLink != null)
                {
                    TraverseVisuals(joint.ChildLink, childT, angles, acc);
                }
            }
        }

        private void CollectLinkMeshes(LinkData link, Transform transform, List<Mesh> accumulator)
        {
            foreach (var vis in link.Visuals)
            {
                if (vis.LoadedMesh != null)
                {
                    // Copy so the stored LoadedMesh stays in its local frame and can be placed
                    // again on the next call.
                    Mesh m = vis.LoadedMesh.DuplicateMesh();
                    Transform visT = transform * vis.Origin;
                    m.Transform(visT);
                    // The LinkName user string lets consumers map each mesh back to its link.
                    m.SetUserString("LinkName", link.Name);
                    accumulator.Add(m);
                }
            }
        }
        public string DumpTree()
        {
            if (BaseLink == null) return "No Base Link Found.";
            var sb = new StringBuilder();
            DumpNode(BaseLink, 0, sb, BaseTransform);
            return sb.ToString();
        }

        private void DumpNode(LinkData link, int indent, StringBuilder sb, Transform currentT)
        {
            // Indent grows by 2 per level, i.e. four spaces per link depth; joint lines sit two
            // spaces deeper than their link.
            string pad = new string(' ', indent * 2);
            
            // Show visual paths
            string vis = "";
            foreach(var v in link.Visuals) vis += $"\n{pad}    - Vis: {Path.GetFileName(v.MeshPath)} (Local Origin: {v.Origin.M03:F2}, {v.Origin.M13:F2}, {v.Origin.M23:F2})";

            // Show World Position of Link
            // The 'currentT' passed here is the transform of the LINK (parent of joint)
            var p = new Vector3d(currentT.M03, currentT.M13, currentT.M23);

            sb.AppendLine($"{pad}- Link: {link.Name} [World: {p.X:F2}, {p.Y:F2}, {p.Z:F2}] {vis}");

            foreach (var joint in link.ChildrenJoints)
            {
                // Child Transform
                Transform childT = currentT * joint.Origin;
                // For the dump, an unlocked movable joint is posed at 0, not at any IK angle.
                if (joint.Type != "fixed")
                {
                     // Locked value, or 0 for the dump
                     childT *= joint.GetDynamicTransform(joint.LockedValue ?? 0); 
                }

                var jp = new Vector3d(joint.Origin.M03, joint.Origin.M13, joint.Origin.M23);

                sb.AppendLine($"{pad}  > Joint: {joint.Name} ({joint.Type}) -> {joint.ChildLinkName}");
                sb.AppendLine($"{pad}    Local Offset: {jp.X:F2}, {jp.Y:F2}, {jp.Z:F2}");
                sb.AppendLine($"{pad}    Limits: {joint.LimitLower*180.0/Math.PI:F1}° .. {joint.LimitUpper*180.0/Math.PI:F1}°  (raw: {joint.LimitLower:F3} .. {joint.LimitUpper:F3} rad)");
                
                if (joint.ChildLink != null)
                {
                    // Pass the joint's world position (childT) as the origin for the child link
                    DumpNode(joint.ChildLink, indent + 2, sb, childT);
                }
                else
                {
                    sb.AppendLine($"{pad}    [Missing Child Link Reference in Tree!]");
                }
            }
        }

        /// <summary>
        /// Compute the world-space transform of every link in the tree for the
        /// given joint angles. Keyed by link name. The same traversal as
        /// FK/visuals, but exposing per-link transforms instead of only the flange.
        /// </summary>
        public Dictionary<string, Transform> ComputeAllLinkTransforms(List<double> angles)
        {
            var result = new Dictionary<string, Transform>();
            if (BaseLink != null)
                TraverseAllLinks(BaseLink, BaseTransform, angles, result);
            return result;
        }

        private void TraverseAllLinks(LinkData link, Transform currentT,
                                      List<double> angles, Dictionary<string, Transform> acc)
        {
            // Every reachable link gets an entry, including those on branches off the IK path; a
            // repeated link name keeps the last transform.
            acc[link.Name] = currentT;
            foreach (var joint in link.ChildrenJoints)
            {
                Transform childT = currentT * joint.Origin;
                if (joint.Type != "fixed")
                {
                    // O(1) index lookup.
                    int idx;
                    if (_activeJointMap.TryGetValue(joint.Name, out idx))
                    {
                        double val = (idx < angles.Count) ? angles[idx] : 0.0;
                        childT = childT * joint.GetDynamicTransform(val);
                    }
                    else if (joint.LockedValue.HasValue)
                    {
                        // Fold the locked value into the static path.
                        childT = childT * joint.GetDynamicTransform(joint.LockedValue.Value);
                    }
                }
                if (joint.ChildLink != null)
                    TraverseAllLinks(joint.ChildLink, childT, angles, acc);
            }
        }

        /// <summary>
        /// Get the flange frame at the specified joint angles.
        /// Convenience wrapper around ComputeFK() for clarity in downstream stages.
        /// </summary>
        public Plane GetFlangeFrame(List<double> angles)
        {
            return ComputeFK(angles);
        }

        /// <summary>
        /// URDF-target FK returning the TCF frame. With no
        /// tool assigned this is identical to ComputeFK.
        /// </summary>
        public Plane ComputeFKWithTool(List<double> angles)
        {
            Plane tcp = ComputeFK(angles);
            if (ActiveTool == null)
                return tcp;
            // Only applied when a tool is assigned; the input is the TCP frame from ComputeFK.
            return ActiveTool.T0CFToTCF(tcp);
        }

        /// <summary>
        /// Tool-aware visuals export: the tool's own mesh joins the visual
        /// list as a synthetic link named `__tool__`, placed at the FK frame
        /// by the tool's VisualMeshOrigin. The URDF link meshes are kept.
        /// ComputeFK itself is not modified.
        /// </summary>
        public List<Mesh> GetVisualsWithTool(List<double> angles)
        {
            List<Mesh> meshes = GetVisuals(angles);
            if (ActiveTool != null && ActiveTool.VisualMesh != null)
            {
                Plane tcp = ComputeFK(angles);
                // Maps world coordinates onto the TCP frame, so VisualMeshOrigin is read in
                // TCP-local millimetres.
                Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, tcp);
                var m = ActiveTool.VisualMesh.DuplicateMesh();
                // VisualMeshOrigin applies first, in the TCP frame, then the result moves to
                // world.
                Transform ct = toWorld * ActiveTool.VisualMeshOrigin;
                m.Transform(ct);
                // Reserved link name so consumers can tell the tool mesh from URDF link meshes.
                m.SetUserString("LinkName", "__tool__");
                meshes.Add(m);
            }
            return meshes;
        }

        // Cached name→ActiveJoints-slot map. Rebuilt at the end of
        // FinalizeStructure() and LockJoint(). A non-movable joint is absent
        // from this map and resolves to the locked-value path.
        private Dictionary<string, int> _activeJointMap = new Dictionary<string, int>();
    }
}
