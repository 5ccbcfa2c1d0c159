/*
 * Turns a file path into a Rhino mesh by parsing STL or 3DM files directly, without a Rhino
 * document. Load picks a parser from the extension. For STL it checks the header to choose between
 * ReadAsciiSTL and ReadBinarySTL. For 3DM it takes the first mesh or meshed Brep. Whatever comes
 * back is turned into a non-null mesh, even null or a swallowed exception. When that mesh has
 * faces it gets normals and is compacted. It then goes into a static path-keyed cache that later
 * calls with the same string reuse.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.FileIO;

namespace Beltelor.Core.IO
{
    /// <summary>
    /// Headless mesh loader supporting STL (binary and ASCII) and 3DM files.
    /// Caches loaded meshes by filepath to avoid redundant parsing.
    /// </summary>
    public static class MeshLoader
    {
        /// <summary>
        /// Keyed by the exact path string, so two spellings of the same file are loaded and cached
        /// separately. A failed load is cached too, as an empty mesh, so a file repaired on disk
        /// after a failure is not re-read in this process.
        /// </summary>
        private static Dictionary<string, Mesh> _cache = new Dictionary<string, Mesh>();

        /// <summary>Load a mesh from an STL or 3DM file. Cached after first load.</summary>
        public static Mesh Load(string path)
        {
            // A cache hit hands back the same Mesh instance each time, so a caller that edits the
            // result changes it for every later caller of that path.
            if (_cache.ContainsKey(path))
                return _cache[path];

            Mesh mesh = null;
            // Lower-casing makes .STL and .Stl match; any other extension leaves mesh null and
            // ends as an empty mesh.
            string ext = Path.GetExtension(path).ToLower();

            try
            {
                if (ext == ".stl")
                {
                    // Check ASCII vs binary
                    bool isAscii = false;
                    using (var fs = File.OpenRead(path))
                    {
                        byte[] header = new byte[84];
                        int bytesRead = fs.Read(header, 0, 84);
                        // Example: a binary file declaring 100 triangles must be exactly 84 + 50 ×
                        // 100 = 5084 bytes long to be read as binary despite a solid header; a
                        // file shorter than 84 bytes whose text starts with solid is treated as
                        // ASCII.
                        string hStr = Encoding.ASCII.GetString(header, 0, Math.Min(bytesRead, 80)).Trim().ToLower();
                        // A binary header may start with "solid" too: its size then matches its triangle count.
                        if (hStr.StartsWith("solid") && !(bytesRead == 84 && fs.Length == 84 + 50L * BitConverter.ToUInt32(header, 80)))
                            isAscii = true;
                    }

                    if (isAscii)
                        mesh = ReadAsciiSTL(path);
                    else
                        mesh = ReadBinarySTL(path);
                }
                else if (ext == ".3dm")
                {
                    var file3dm = File3dm.Read(path);
                    if (file3dm != null)
                    {
                        // Only the first object that is a Mesh or a Brep is used; later objects
                        // and other geometry types are ignored.
                        foreach (var obj in file3dm.Objects)
                        {
                            if (obj.Geometry is Mesh m)
                            {
                                mesh = m;
                                break;
                            }
                            else if (obj.Geometry is Brep brep)
                            {
                                // CreateFromBrep returns an array of meshes; appending them to a
                                // fresh mesh merges them into the single Mesh this method returns.
                                var newMesh = new Mesh();
                                newMesh.Append(Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh));
                                mesh = newMesh;
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore parsing errors; fallback handles missing mesh
            }

            // Reached for an unsupported extension, a 3DM with no usable object, a swallowed
            // exception, or ReadBinarySTL returning null.
            if (mesh == null)
            {
                mesh = new Mesh();
            }

            // An empty mesh skips normals and compaction; the ASCII path has already done both, so
            // they run a second time for it here.
            if (mesh.Faces.Count > 0)
            {
                mesh.Normals.ComputeNormals();
                mesh.Compact();
            }

            _cache[path] = mesh;
            return mesh;
        }

        /// <summary>Parse ASCII STL (solid/facet/vertex format).</summary>
        private static Mesh ReadAsciiSTL(string path)
        {
            var mesh = new Mesh();
            try
            {
                using (var sr = new StreamReader(path))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // Only vertex lines are read; facet normals and the solid, outer loop and
                        // endloop lines are skipped.
                        if (line.StartsWith("vertex"))
                        {
                            string[] parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 4)
                            {
                                // Invariant culture keeps the dot as the decimal separator
                                // whatever the machine's locale. A malformed number throws before
                                // any face exists, so the catch returns the vertices read so far
                                // with no faces.
                                double x = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                                double y = double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture);
                                double z = double.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture);
                                mesh.Vertices.Add(x, y, z);
                            }
                        }
                    }
                }

                // Every three consecutive vertices form one triangle, e.g. six vertex lines give
                // faces (0,1,2) and (3,4,5); vertices are not shared between triangles on this
                // path.
                for (int i = 0; i < mesh.Vertices.Count; i += 3)
                {
                    mesh.Faces.AddFace(i, i + 1, i + 2);
                }

                mesh.Normals.ComputeNormals();
                mesh.Compact();
            }
            catch
            {
            }
            return mesh;
        }

        /// <summary>Parse binary STL (80-byte header + 4-byte triangle count + triangles).</summary>
        private static Mesh ReadBinarySTL(string path)
        {
            var mesh = new Mesh();
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                using (var br = new BinaryReader(fs))
                {
                    // Returning null rather than an empty mesh lets Load substitute and cache its
                    // own empty mesh.
                    if (fs.Length < 84) return null;

                    br.ReadBytes(80); // skip 80-byte header
                    uint numTriangles = br.ReadUInt32();

                    // Validate file size before reading: 84 + numTriangles * 50
                    long expectedSize = 84 + (long)numTriangles * 50;
                    // Example: a declared count of 10 needs at least 84 + 500 = 584 bytes, so a
                    // truncated file is rejected before any vertex is added; the long cast keeps a
                    // huge count from overflowing.
                    if (fs.Length < expectedSize) return null;

                    for (uint i = 0; i < numTriangles; i++)
                    {
                        // normal vector (3 floats) — skip, we compute normals ourselves
                        br.ReadSingle();
                        br.ReadSingle();
                        br.ReadSingle();

                        // 3 vertices
                        float vx1 = br.ReadSingle();
                        float vy1 = br.ReadSingle();
                        float vz1 = br.ReadSingle();

                        float vx2 = br.ReadSingle();
                        float vy2 = br.ReadSingle();
                        float vz2 = br.ReadSingle();

                        float vx3 = br.ReadSingle();
                        float vy3 = br.ReadSingle();
                        float vz3 = br.ReadSingle();

                        // attribute byte count (2 bytes, usually 0)
                        br.ReadUInt16();

                        // Each triangle appends three fresh vertices, so the face always uses the
                        // last three indices.
                        mesh.Vertices.Add(vx1, vy1, vz1);
                        mesh.Vertices.Add(vx2, vy2, vz2);
                        mesh.Vertices.Add(vx3, vy3, vz3);

                        int vCount = mesh.Vertices.Count;
                        mesh.Faces.AddFace(vCount - 3, vCount - 2, vCount - 1);
                    }
                }

                // Merges vertices at identical positions so neighbouring triangles share them,
                // then drops faces left degenerate by the merge.
                mesh.Vertices.CombineIdentical(true, true);
                mesh.Faces.CullDegenerateFaces();
            }
            catch
            {
                // A read error discards the partial mesh; Load then caches an empty one in its
                // place.
                return null;
            }
            return mesh;
        }
    }
}
