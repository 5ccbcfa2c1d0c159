using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Beltelor.Core.Models;

namespace Beltelor.Core.Parsers
{
    public class URDFParser
    {
        /// <summary>
        /// Commas, tabs and line breaks all count as separators, and at least three tokens are
        /// needed; extra tokens are ignored. A parse failure returns null. Each value is multiplied
        /// by scale, so "0.1 0 0.2" with scale 1000 gives {100, 0, 200}.
        /// </summary>
        private static double[] ParseDoubles(string s, double scale = 1.0)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Replace(',', ' ').Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
            var parts = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) return null;
            try
            {
                return new double[] {
                    double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture) * scale,
                    double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) * scale,
                    double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture) * scale
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// A missing element gives identity, and a missing or unparsable attribute leaves its three
        /// values at zero.
        /// </summary>
        private static Transform ParseOrigin(XElement xOrigin, double scaleTrans = 1000.0)
        {
            if (xOrigin == null) return Transform.Identity;
            double[] trans = new double[3] { 0, 0, 0 };
            double[] rpy = new double[3] { 0, 0, 0 };
            var xyzAttr = xOrigin.Attribute("xyz");
            var rpyAttr = xOrigin.Attribute("rpy");
            if (xyzAttr != null)
            {
                var parsedXyz = ParseDoubles(xyzAttr.Value, scaleTrans);
                if (parsedXyz != null) trans = parsedXyz;
            }
            if (rpyAttr != null)
            {
                var parsedRpy = ParseDoubles(rpyAttr.Value, 1.0);
                if (parsedRpy != null) rpy = parsedRpy;
            }
            // Applied to a point, this product rotates about X first, then Y, then Z, which is
            // fixed-axis roll, pitch, yaw.
            var xformRot = Transform.Rotation(rpy[2], Vector3d.ZAxis, Point3d.Origin)
                           * Transform.Rotation(rpy[1], Vector3d.YAxis, Point3d.Origin)
                           * Transform.Rotation(rpy[0], Vector3d.XAxis, Point3d.Origin);
            var xformTrans = Transform.Translation(trans[0], trans[1], trans[2]);
            // Rotation happens before translation, so the translation is not itself rotated.
            return xformTrans * xformRot;
        }

        public static RobotChain Parse(string filePath)
        {
            var chain = new RobotChain();
            var doc = XDocument.Load(filePath);
            var dir = System.IO.Path.GetDirectoryName(filePath);
            // Elements are matched by local name so that namespaced URDF files are read the same
            // way.
            var linkElements = doc.Descendants().Where(x => x.Name.LocalName == "link");
            foreach (var lEl in linkElements)
            {
                var ld = new LinkData();
                // A local function that writes into the current ld. Inside one geometry element,
                // the box, cylinder and sphere checks run independently, and each shape that
                // parses adds its own primitive.
                void TryLoadPrimitives(IEnumerable<XElement> elements)
                {
                    foreach (var parent in elements)
                    {
                        var geom = parent.Elements().FirstOrDefault(e => e.Name.LocalName == "geometry");
                        if (geom != null)
                        {
                            var originEl = parent.Elements().FirstOrDefault(e => e.Name.LocalName == "origin");
                            var origin = ParseOrigin(originEl, 1000.0);
                            
                            var boxEl = geom.Elements().FirstOrDefault(e => e.Name.LocalName == "box");
                            if (boxEl != null)
                            {
                                var sizeAttr = boxEl.Attribute("size")?.Value;
                                var dims = ParseDoubles(sizeAttr, 1000.0);
                                if (dims != null)
                                {
                                    // A URDF box size gives full lengths, and these are stored
                                    // halved; for example, "0.2 0.1 0.05" gives half-extents {100,
                                    // 50, 25} mm.
                                    ld.CollisionPrimitives.Add(new CollisionPrimitive { Type = CollisionPrimitive.PrimitiveType.Box, Origin = origin, Dimensions = new double[] { dims[0] / 2.0, dims[1] / 2.0, dims[2] / 2.0 } });
                                }
                            }

                            var cylEl = geom.Elements().FirstOrDefault(e => e.Name.LocalName == "cylinder");
                            if (cylEl != null)
                            {
                                // Both radius and length must parse, or no cylinder is added.
                                if (double.TryParse(cylEl.Attribute("radius")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r) &&
                                    double.TryParse(cylEl.Attribute("length")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double len))
                                {
                                    ld.CollisionPrimitives.Add(new CollisionPrimitive { Type = CollisionPrimitive.PrimitiveType.Cylinder, Origin = origin, Dimensions = new double[] { r * 1000.0, len * 1000.0 } });
                                }
                            }

                            var sphEl = geom.Elements().FirstOrDefault(e => e.Name.LocalName == "sphere");
                            if (sphEl != null)
                            {
                                if (double.TryParse(sphEl.Attribute("radius")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double r))
                                {
                                    ld.CollisionPrimitives.Add(new CollisionPrimitive { Type = CollisionPrimitive.PrimitiveType.Sphere, Origin = origin, Dimensions = new double[] { r * 1000.0 } });
                                }
                            }
                        }
                    }
                }

                ld.Name = lEl.Attribute("name")?.Value ?? "unnamed";
                var visualElements = lEl.Elements().Where(e => e.Name.LocalName == "visual");
                bool visualLoaded = TryLoadMeshes(visualElements, ld.Visuals);
                TryLoadMeshes(lEl.Elements().Where(e => e.Name.LocalName == "collision"), ld.CollisionGeometry);
                // The same collision elements feed both the mesh list and the primitive list.
                TryLoadPrimitives(lEl.Elements().Where(e => e.Name.LocalName == "collision"));

                // When no visual mesh loaded, the collision meshes are reused as visuals; the same
                // VisualData objects then appear in both lists.
                if (!visualLoaded && ld.CollisionGeometry.Count > 0)
                {
                    foreach (var col in ld.CollisionGeometry)
                    {
                        ld.Visuals.Add(col);
                    }
                }

                // Keyed by link name, which later joints use to find their parent and child links.
                chain.Links[ld.Name] = ld;
            }
            // Joint elements nested inside a transmission element are excluded.
            var jointElements = doc.Descendants().Where(x => x.Name.LocalName == "joint" && x.Parent?.Name.LocalName != "transmission");
            foreach (var jEl in jointElements)
            {
                var jd = new JointData();
                jd.Name = jEl.Attribute("name")?.Value ?? "unnamed";
                jd.Type = jEl.Attribute("type")?.Value ?? "fixed";
                jd.ParentLinkName = jEl.Elements().FirstOrDefault(e => e.Name.LocalName == "parent")?.Attribute("link")?.Value;
                jd.ChildLinkName = jEl.Elements().FirstOrDefault(e => e.Name.LocalName == "child")?.Attribute("link")?.Value;
                jd.Origin = ParseOrigin(jEl.Elements().FirstOrDefault(e => e.Name.LocalName == "origin"), 1000.0);
                var axisEl = jEl.Elements().FirstOrDefault(e => e.Name.LocalName == "axis");
                if (axisEl != null)
                {
                    var dbls = ParseDoubles(axisEl.Attribute("xyz")?.Value, 1.0);
                    // If xyz is missing or does not parse, the JointData default Z axis is kept
                    // before unitizing.
                    if (dbls != null) jd.Axis = new Vector3d(dbls[0], dbls[1], dbls[2]);
                    var axis = jd.Axis;
                    axis.Unitize();
                    jd.Axis = axis;
                }
                else jd.Axis = Vector3d.XAxis; // URDF default axis is (1,0,0)
                var limitEl = jEl.Elements().FirstOrDefault(e => e.Name.LocalName == "limit");
                if (limitEl != null)
                {
                    // Each bound is replaced only when it parses; the other keeps its default.
                    if (double.TryParse(limitEl.Attribute("lower")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lo))
                        jd.LimitLower = lo;   // radians
                    if (double.TryParse(limitEl.Attribute("upper")?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double hi))
                        jd.LimitUpper = hi;
                    // Prismatic limits are meters and are scaled to millimeters like all other
                    // lengths; the whole pair is scaled, including any bound kept from its
                    // default.
                    if (jd.Type == "prismatic")
                    {
                        jd.LimitLower *= 1000.0;
                        jd.LimitUpper *= 1000.0;
                    }
                }
                // This runs after limit parsing, so a continuous joint always ends up revolute
                // with ±2π, overriding any limits in the file.
                if (jd.Type == "continuous")
                {
                    jd.LimitLower = -Math.PI * 2;
                    jd.LimitUpper = Math.PI * 2;
                    jd.Type = "revolute";
                }
                // A joint whose parent or child name matches no parsed link is still added to
                // AllJoints, just not wired into the tree.
                if (jd.ParentLinkName != null && chain.Links.ContainsKey(jd.ParentLinkName))
                {
                    chain.Links[jd.ParentLinkName].ChildrenJoints.Add(jd);
                }
                if (jd.ChildLinkName != null && chain.Links.ContainsKey(jd.ChildLinkName))
                {
                    jd.ChildLink = chain.Links[jd.ChildLinkName];
                }
                chain.AllJoints.Add(jd);
                // Every type other than "fixed" counts as active, in file order.
                if (jd.Type != "fixed") chain.ActiveJoints.Add(jd);
            }

            // A local function declared after its uses, which C# allows. It returns true when at
            // least one mesh was loaded into target.
            bool TryLoadMeshes(IEnumerable<XElement> elements, List<VisualData> target)
            {
                bool loaded = false;
                foreach (var vEl in elements)
                {
                    var geom = vEl.Elements().FirstOrDefault(e => e.Name.LocalName == "geometry");
                    if (geom != null)
                    {
                        var meshNode = geom.Elements().FirstOrDefault(e => e.Name.LocalName == "mesh");
                        if (meshNode != null)
                        {
                            string fn = meshNode.Attribute("filename")?.Value;
                            if (!string.IsNullOrEmpty(fn))
                            {
                                var vd = new VisualData();
                                vd.Origin = ParseOrigin(vEl.Elements().FirstOrDefault(e => e.Name.LocalName == "origin"), 1000.0);
                                vd.MeshPath = ResolvePath(dir, fn);
                                // An entry is skipped without error when its file cannot be
                                // resolved, does not exist, or loads with no faces.
                                if (!string.IsNullOrEmpty(vd.MeshPath) && System.IO.File.Exists(vd.MeshPath))
                                {
                                    var m = IO.MeshLoader.Load(vd.MeshPath);
                                    if (m != null && m.Faces.Count > 0)
                                    {
                                        vd.LoadedMesh = m.DuplicateMesh();
                                        double[] scale = new double[] { 1, 1, 1 };
                                        var scaleAttr = meshNode.Attribute("scale");
                                        if (scaleAttr != null) scale = ParseDoubles(scaleAttr.Value, 1.0) ?? new double[] { 1, 1, 1 };
                                        // The scale attribute and the meter-to-millimeter factor
                                        // combine about the world origin; for example, scale
                                        // "0.001 0.001 0.001" gives factor 1. The origin stays in
                                        // vd.Origin and is not applied to the mesh.
                                        var scaleXform = Transform.Scale(Plane.WorldXY, scale[0] * 1000.0, scale[1] * 1000.0, scale[2] * 1000.0);
                                        vd.LoadedMesh.Transform(scaleXform);
                                        target.Add(vd);
                                        loaded = true;
                                    }
                                }
                            }
                        }
                    }
                }
                return loaded;
            }
            chain.FinalizeStructure();
            return chain;
        }

        /// <summary>
        /// A public entry point to the same resolution used for meshes during parsing.
        /// </summary>
        public static string ResolveMeshReference(string urdfDir, string reference)
        {
            return ResolvePath(urdfDir, reference);
        }

        private static string ResolvePath(string urdfDir, string path)
        {
            if (path.StartsWith("file://"))
            {
                path = path.Substring(7);
                // On Windows, a file:// URI can arrive as file:///C:/path → "/C:/path".
                // Strip the leading "/" so the drive letter is at the start.
                if (System.IO.Path.DirectorySeparatorChar == '\\' &&
                    path.StartsWith("/") && path.Length > 2 && path[2] == ':')
                    path = path.Substring(1);
            }
            // A rooted path that exists is returned as given, without normalization.
            if (System.IO.Path.IsPathRooted(path) && System.IO.File.Exists(path)) return path;

            var combined = System.IO.Path.Combine(urdfDir, path);
            if (System.IO.File.Exists(combined)) return System.IO.Path.GetFullPath(combined);

            if (path.StartsWith("package://"))
            {
                // The first segment is the package name and the rest is the path inside it; at
                // least two segments are needed.
                var parts = path.Replace("package://", "").Replace('/', System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar);
                if (parts.Length > 1)
                {
                    var pkgName = parts[0];
                    var relativePath = string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), parts.Skip(1));

                    var currentDir = urdfDir;
                    while (!string.IsNullOrEmpty(currentDir))
                    {
                        var candidateDir = System.IO.Path.Combine(currentDir, pkgName);
                        if (System.IO.Directory.Exists(candidateDir))
                        {
                            var fullPath = System.IO.Path.Combine(candidateDir, relativePath);
                            if (System.IO.File.Exists(fullPath)) return System.IO.Path.GetFullPath(fullPath);
                        }

                        var dirName = System.IO.Path.GetFileName(currentDir);
                        // Handles the case where the search has climbed into the package folder
                        // itself.
                        if (dirName == pkgName)
                        {
                            var fullPathCurrent = System.IO.Path.Combine(currentDir, relativePath);
                            if (System.IO.File.Exists(fullPathCurrent)) return System.IO.Path.GetFullPath(fullPathCurrent);
                        }

                        var parentDir = System.IO.Path.GetDirectoryName(currentDir);
                        // Stops at the filesystem root, where GetDirectoryName gives null.
                        if (parentDir == null || parentDir == currentDir) break;
                        currentDir = parentDir;
                    }

                    // Last resorts are the folder above the URDF and the URDF folder itself, each
                    // joined with the path inside the package.
                    var parentDirPath = System.IO.Path.Combine(urdfDir, "..", relativePath);
                    if (System.IO.File.Exists(parentDirPath)) return System.IO.Path.GetFullPath(parentDirPath);

                    var urdfDirPath = System.IO.Path.Combine(urdfDir, relativePath);
                    if (System.IO.File.Exists(urdfDirPath)) return System.IO.Path.GetFullPath(urdfDirPath);
                }
            }
            return null;
        }
    }
}
