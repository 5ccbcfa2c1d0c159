/*
 * Plain mutable classes with public fields, whose initializers give each new document its
 * defaults. FramesDoc nests FrameBranchDto lists, which nest PlaneDto lists. SceneDoc refers to
 * the tool, provenance, frames and expected documents by package-relative file name. Count fields
 * are stored beside the lists they describe, and no code here keeps the two in step.
 */
using System;
using System.Collections.Generic;

#nullable enable

// Beltelor.Core.SceneCapture — the scene package documents as plain data, with the
// schema ids, units and package-relative file names a freshly written package carries.

namespace Beltelor.Core.SceneCapture
{
    public enum ValidationSeverity { Error, Warning }

    /// <summary>A frame: origin plus unit X/Y/Z axes, world XY by default.</summary>
    public sealed class PlaneDto
    {
        /// <summary>
        /// Each instance gets fresh arrays from these initializers, so editing one plane's origin
        /// or axes never changes another plane's.
        /// </summary>
        public double[] Origin = { 0, 0, 0 };
        public double[] XAxis = { 1, 0, 0 };
        public double[] YAxis = { 0, 1, 0 };
        public double[] ZAxis = { 0, 0, 1 };
    }

    public sealed class CoordinateSystemDto
    {
        public string Handedness = "right-handed";
        public string WorldOrigin = "robot-base";
        public string PlaneEncoding = "origin-xAxis-yAxis-zAxis";
        public string ToolApproachConvention = "tcp-z-axis";
    }

    public sealed class FrameBranchDto
    {
        /// <summary>
        /// Nothing here sets Count from Planes, so a writer must fill it in; a branch with three
        /// planes left at Count 0 would say 0.
        /// </summary>
        public int[] Path = Array.Empty<int>();
        public int Count;
        public List<PlaneDto> Planes = new List<PlaneDto>();
    }

    public sealed class FramesDoc
    {
        public string Schema = "beltelor.frames.v2";
        public string Units = "millimetres";
        public CoordinateSystemDto CoordinateSystem = new CoordinateSystemDto();
        /// <summary>
        /// Like FrameBranchDto.Count, these totals are written separately from Branches and are not
        /// derived from it.
        /// </summary>
        public int BranchCount;
        public int FrameCount;
        public List<FrameBranchDto> Branches = new List<FrameBranchDto>();
    }

    public sealed class SceneDoc
    {
        public string Schema = "beltelor.scene.v2";
        public string SceneName = "";
        public string Units = "millimetres";
        public CoordinateSystemDto CoordinateSystem = new CoordinateSystemDto();
        /// <summary>
        /// Unlike most file references, this has no default, so a fresh SceneDoc names no robot
        /// file until one is assigned.
        /// </summary>
        public string? RobotUrdfFile;
        public string? FramesFile = "frames.json";
        public bool FramesAreFrozen = true;
        public int FrameCount;
        public int BranchCount;
        public string? ProvenanceFile = "provenance.json";
        public string? ToolFile = "tool/tool.json";
        public string? ToolMeshFile;
        public string? WorkpieceFile = "geometry/workpiece.stl";
        public string? TableFile;
        /// <summary>
        /// ResolvedObstacleFiles prefers this list over TableFile. With this list empty and
        /// TableFile set to "table.stl", it returns ["table.stl"]. With both empty, it returns an
        /// empty list. The result is always a new list, so changing it leaves these fields
        /// untouched.
        /// </summary>
        public List<string> ObstacleFiles = new List<string>();
        public string? GeometryCoordinateSpace = "world";
        public List<string> Reports = new List<string>();
        public string? ExpectedFile = "expected.json";
        public string? Notes;

        /// <summary>The obstacle files: the 'obstacleFiles' list, or else the legacy single 'tableFile'.</summary>
        public List<string> ResolvedObstacleFiles
            => ObstacleFiles.Count > 0 ? new List<string>(ObstacleFiles)
             : TableFile != null ? new List<string> { TableFile }
             : new List<string>();
    }

    public sealed class ToolDoc
    {
        public string Schema = "beltelor.tool.v2";
        public string? Name = "tool";
        public string Units = "millimetres";
        public double WeightKg;
        /// <summary>
        /// The default world-XY plane puts the TCP at the flange origin with the flange's own axes.
        /// </summary>
        public PlaneDto TcpInFlange = new PlaneDto();
        public double[]? CentroidInFlange;
        /// <summary>
        /// The default +Z agrees with the "tcp-z-axis" default in CoordinateSystemDto.
        /// </summary>
        public double[] ApproachAxisInFlange = { 0, 0, 1 };
        public string? SourceTcpMode = "tool-data-input";
        public PlaneDto? SourceTcpWorld;
        public PlaneDto? FlangeReferenceWorld;
        public string? MeshFile;
        public string? MeshCoordinateSpace;
    }

    public sealed class ProvenanceRecordDto
    {
        public string? Producer;
        public string? RecordSchema;
        public JsonObject? Data;
    }

    public sealed class ProvenanceDoc
    {
        public string Schema = "beltelor.provenance.v1";
        public string? SceneName;
        public List<ProvenanceRecordDto> Records = new List<ProvenanceRecordDto>();
    }

    public sealed class AssetEntryDto
    {
        public string Path = "";
        public string Sha256 = "";
        public long Bytes;
    }

    public sealed class AssetsDoc
    {
        public string Schema = "beltelor.assets.v1";
        public string Algorithm = "sha256";
        public List<AssetEntryDto> Assets = new List<AssetEntryDto>();
    }

    /// <summary>The package's expected outputs, filled in by hand once a run has been checked.</summary>
    public sealed class ExpectedDoc
    {
        public string Schema = "beltelor.expected.v1";
        /// <summary>
        /// A new package starts as "not-captured", and Warning says that no reference results exist
        /// yet.
        /// </summary>
        public string Status = "not-captured";
        public string Warning = "No expected outputs have been captured for this scene; nothing here is a reference result yet.";
    }
}
