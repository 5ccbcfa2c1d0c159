/*
 * Turns a Rhino mesh into binary STL bytes in memory, which callers then store with
 * temp-then-move. A duplicate of the mesh is triangulated and compacted. The writer then emits an
 * 80-byte header, a 32-bit face count and one 50-byte record per triangle: the normal, three
 * vertices and a zero attribute word. A single quad becomes two triangles, giving 84 + 2 × 50 =
 * 184 bytes.
 */
using System;
using System.IO;
using System.Text;
using Rhino.Geometry;

namespace Beltelor.Core.SceneCapture
{
    /// <summary>
    /// Deterministic binary STL serialization: a fixed 80-byte header, little-endian uint32
    /// triangle count, then 50 bytes per triangle. Quads are triangulated. Binary STL is
    /// XYZ-only (no colors).
    /// </summary>
    public static class StlWriter
    {
        public static byte[] ToBinaryStl(Mesh mesh, string solidName)
        {
            if (mesh == null || !mesh.IsValid || mesh.Faces.Count == 0)
            {
                throw new ArgumentException("Cannot export an invalid or empty mesh.");
            }

            // Triangulate a copy so the caller's mesh is untouched.
            Mesh working = mesh.DuplicateMesh();
            working.Faces.ConvertQuadsToTriangles();
            working.Compact();

            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory, Encoding.ASCII))
            {
                byte[] header = new byte[80];
                // The header is zero-padded and cut at 80 bytes. Encoding.ASCII turns non-ASCII
                // characters in the solid name into "?".
                byte[] headerText = Encoding.ASCII.GetBytes("Beltelor " + (solidName ?? "mesh"));
                Array.Copy(headerText, header, Math.Min(headerText.Length, header.Length));
                writer.Write(header);

                // The count is taken after triangulation and compaction, so it equals the number
                // of records the loop writes.
                writer.Write((uint)working.Faces.Count);

                for (int faceIndex = 0; faceIndex < working.Faces.Count; faceIndex++)
                {
                    MeshFace face = working.Faces[faceIndex];
                    Point3f a = working.Vertices[face.A];
                    Point3f b = working.Vertices[face.B];
                    Point3f c = working.Vertices[face.C];

                    // The facet normal comes from the a, b, c winding (right-hand rule), not from
                    // stored mesh normals. A degenerate triangle gets a zero normal instead of
                    // failing.
                    Vector3f normal = Vector3f.CrossProduct(b - a, c - a);
                    if (!normal.Unitize())
                    {
                        normal = Vector3f.Zero;
                    }

                    WriteVec(writer, normal.X, normal.Y, normal.Z);
                    WriteVec(writer, a.X, a.Y, a.Z);
                    WriteVec(writer, b.X, b.Y, b.Z);
                    WriteVec(writer, c.X, c.Y, c.Z);
                    // The attribute byte count is always zero, which keeps the output free of
                    // per-facet color data.
                    writer.Write((ushort)0);
                }

                writer.Flush();
                // Flush first so every buffered record reaches the stream before it is copied out.
                return memory.ToArray();
            }
        }

        private static void WriteVec(BinaryWriter writer, float x, float y, float z)
        {
            writer.Write(x);
            writer.Write(y);
            writer.Write(z);
        }
    }
}
