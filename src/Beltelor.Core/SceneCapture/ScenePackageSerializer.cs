/*
 * Converts the scene package documents (frames, tool, provenance, assets, expected and scene) to
 * and from JSON text through a small node tree of objects, arrays, numbers, strings, booleans and
 * nulls. Each Write method builds a tree from its DTO in a fixed member order and renders it with
 * ToJsonText. Each Read method parses the text, requires an object root, and fills a new DTO by
 * key lookup. Shared private helpers handle 3-vectors, planes and coordinate-system blocks.
 * Missing required strings raise FormatException, while several absent numeric fields fall back to
 * -1 or 0 rather than failing.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

#nullable enable

// Beltelor.Core.SceneCapture — serializers and readers for the scene package
// JSON documents (scene, frames, tool, provenance, assets, expected).
//
// Wire layout of the robot process directory:
//   scene.json, frames.json, tool.json, provenance.json,
//   assets.json, expected.json, reports/*.json

namespace Beltelor.Core.SceneCapture
{
    #region Document-to-JSON serializers and readers
    // Writers emit members in a fixed order. Readers are key-addressed, so member
    // order is irrelevant to parsing; array element order is preserved. Branch
    // path elements must be integral JSON numbers.
    public static class ScenePackageSerializer
    {
        /// <summary>
        /// Shared UTF-8 encoding that emits no byte order mark. It is internal, so other code in
        /// the assembly can write package text with it.
        /// </summary>
        internal static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Rejects NaN and Infinity with an ArgumentException, then snaps any magnitude below 1e-14
        /// to exactly 0. For example, -3e-15 becomes 0, while 2e-14 is returned unchanged.
        /// </summary>
        public static double Clean(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
                throw new ArgumentException("Value contains NaN or Infinity.");
            return Math.Abs(v) < 1e-14 ? 0 : v;
        }

        /// <summary>
        /// Writes every element of v as a JSON number, whatever the array's length. It does no
        /// finiteness check, so values are emitted exactly as stored.
        /// </summary>
        private static JsonArray Vec(double[] v)
        {
            var a = new JsonArray();
            for (int i = 0; i < v.Length; i++) a.Add(new JsonNumber(v[i]));
            return a;
        }

        /// <summary>
        /// Accepts only an array of exactly three JsonNumber items, and a null or missing node
        /// fails the first test. The context string prefixes each message, giving errors such as
        /// "tool.json tcpInFlange.origin: element 1 is not a number."
        /// </summary>
        private static double[] ReadVec3(JsonNode? node, string context)
        {
            if (!(node is JsonArray a) || a.Items.Count != 3)
                throw new FormatException(context + ": expected a 3-element number array.");
            double[] v = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (!(a.Items[i] is JsonNumber n))
                    throw new FormatException($"{context}: element {i} is not a number.");
                v[i] = n.Value;
            }
            return v;
        }

        /// <summary>
        /// Emits the four plane members in the order origin, xAxis, yAxis, zAxis. The write side
        /// does not check vector lengths; only ReadPlane enforces three components.
        /// </summary>
        private static JsonObject PlaneNode(PlaneDto p)
        {
            var o = new JsonObject();
            o.Add("origin", Vec(p.Origin));
            o.Add("xAxis", Vec(p.XAxis));
            o.Add("yAxis", Vec(p.YAxis));
            o.Add("zAxis", Vec(p.ZAxis));
            return o;
        }

        /// <summary>
        /// Each axis context extends the caller's context with the member name. If any of the four
        /// members is absent, ReadVec3 receives null and throws, so a partial plane never loads.
        /// </summary>
        private static PlaneDto ReadPlane(JsonNode? node, string context)
        {
            if (!(node is JsonObject o)) throw new FormatException(context + ": expected a plane object.");
            return new PlaneDto
            {
                Origin = ReadVec3(o.Get("origin"), context + ".origin"),
                XAxis = ReadVec3(o.Get("xAxis"), context + ".xAxis"),
                YAxis = ReadVec3(o.Get("yAxis"), context + ".yAxis"),
                ZAxis = ReadVec3(o.Get("zAxis"), context + ".zAxis"),
            };
        }

        /// <summary>
        /// Writes the four coordinate-system strings in a fixed order. These are the counterpart of
        /// ReadCoordinateSystem.
        /// </summary>
        private static JsonObject CoordinateSystemNode(CoordinateSystemDto cs)
        {
            var o = new JsonObject();
            o.Add("handedness", new JsonString(cs.Handedness));
            o.Add("worldOrigin", new JsonString(cs.WorldOrigin));
            o.Add("planeEncoding", new JsonString(cs.PlaneEncoding));
            o.Add("toolApproachConvention", new JsonString(cs.ToolApproachConvention));
            return o;
        }

        /// <summary>
        /// Tolerant reader: a missing or non-object node returns a fresh CoordinateSystemDto with
        /// its defaults. Each default is replaced only when GetString yields a non-null value for
        /// that key.
        /// </summary>
        private static CoordinateSystemDto ReadCoordinateSystem(JsonNode? node)
        {
            var cs = new CoordinateSystemDto();
            if (node is JsonObject o)
            {
                cs.Handedness = o.GetString("handedness") ?? cs.Handedness;
                cs.WorldOrigin = o.GetString("worldOrigin") ?? cs.WorldOrigin;
                cs.PlaneEncoding = o.GetString("planeEncoding") ?? cs.PlaneEncoding;
                cs.ToolApproachConvention = o.GetString("toolApproachConvention") ?? cs.ToolApproachConvention;
            }
            return cs;
        }

        /// <summary>
        /// Turns a null from GetString into a FormatException that names both the document and the
        /// key, e.g. "assets.json: missing required string field 'path'."
        /// </summary>
        private static string RequireString(JsonObject o, string key, string doc)
            => o.GetString(key) ?? throw new FormatException($"{doc}: missing required string field '{key}'.");

        // --- frames.json ---

        public static string WriteFrames(FramesDoc doc)
        {
            // Each branch is written as path, count, planes. Count, BranchCount and FrameCount are
            // copied from the DTO as stored, not recomputed from the Planes or Branches lists, so
            // the written counts can differ from the array sizes.
            var branches = new JsonArray();
            foreach (var b in doc.Branches)
            {
                var o = new JsonObject();
                var path = new JsonArray();
                foreach (var p in b.Path) path.Add(new JsonNumber(p));
                o.Add("path", path);
                o.Add("count", new JsonNumber(b.Count));
                var planes = new JsonArray();
                foreach (var p in b.Planes) planes.Add(PlaneNode(p));
                o.Add("planes", planes);
                branches.Add(o);
            }
            var root = new JsonObject();
            root.Add("schema", new JsonString(doc.Schema));
            root.Add("units", new JsonString(doc.Units));
            root.Add("coordinateSystem", CoordinateSystemNode(doc.CoordinateSystem));
            root.Add("branchCount", new JsonNumber(doc.BranchCount));
            root.Add("frameCount", new JsonNumber(doc.FrameCount));
            root.Add("branches", branches);
            return root.ToJsonText();
        }

        public static FramesDoc ReadFrames(string json)
        {
            // Parse errors from JsonNode.Parse propagate unchanged. A root that parses but is not
            // an object becomes a FormatException with a frames.json message.
            JsonObject root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("frames.json: root is not an object.");
            // Absent branchCount or frameCount reads as -1, so a missing count can be told apart
            // from a real zero. The int cast truncates fractional numbers, e.g. 2.7 becomes 2.
            var doc = new FramesDoc
            {
                Schema = RequireString(root, "schema", "frames.json"),
                Units = RequireString(root, "units", "frames.json"),
                CoordinateSystem = ReadCoordinateSystem(root.Get("coordinateSystem")),
                BranchCount = (int)(root.GetNumber("branchCount") ?? -1),
                FrameCount = (int)(root.GetNumber("frameCount") ?? -1),
            };
            // Clears whatever list the new FramesDoc starts with, so the result holds exactly the
            // file's branches in file order.
            doc.Branches.Clear();
            JsonArray branches = root.Get("branches") as JsonArray ?? throw new FormatException("frames.json: missing 'branches' array.");
            foreach (var bn in branches.Items)
            {
                if (!(bn is JsonObject b)) throw new FormatException("frames.json: branch entry is not an object.");
                var branch = new FrameBranchDto();
                JsonArray path = b.Get("path") as JsonArray ?? throw new FormatException("frames.json: branch missing 'path' array.");
                branch.Path = new int[path.Items.Count];
                for (int i = 0; i < path.Items.Count; i++)
                {
                    // The Floor comparison rejects fractional path values such as 1.5, while 3.0
                    // passes and is stored as 3. Non-number entries fail the type test first.
                    if (!(path.Items[i] is JsonNumber jn) || jn.Value != Math.Floor(jn.Value))
                        throw new FormatException("frames.json: branch path element is not an integer.");
                    branch.Path[i] = (int)jn.Value;
                }
                // As with the document-level counts, an absent per-branch count becomes -1. It is
                // not checked against the number of planes.
                branch.Count = (int)(b.GetNumber("count") ?? -1);
                JsonArray planes = b.Get("planes") as JsonArray ?? throw new FormatException("frames.json: branch missing 'planes' array.");
                // Every plane gets the same context "frames.json plane", so a malformed plane's
                // error does not say which branch or index it came from.
                foreach (var pn in planes.Items) branch.Planes.Add(ReadPlane(pn, "frames.json plane"));
                doc.Branches.Add(branch);
            }
            return doc;
        }

        // --- tool.json ---

        public static string WriteTool(ToolDoc doc)
        {
            // A null Name is written as "tool". The optional members centroidInFlange,
            // sourceTcpWorld, flangeReferenceWorld, meshFile and meshCoordinateSpace are omitted
            // entirely when null, rather than written as JSON null.
            var o = new JsonObject();
            o.Add("schema", new JsonString(doc.Schema));
            o.Add("name", new JsonString(doc.Name ?? "tool"));
            o.Add("units", new JsonString(doc.Units));
            o.Add("weightKg", new JsonNumber(doc.WeightKg));
            o.Add("tcpInFlange", PlaneNode(doc.TcpInFlange));
            if (doc.CentroidInFlange != null) o.Add("centroidInFlange", Vec(doc.CentroidInFlange));
            o.Add("approachAxisInFlange", Vec(doc.ApproachAxisInFlange));
            o.Add("sourceTcpMode", new JsonString(doc.SourceTcpMode));
            if (doc.SourceTcpWorld != null) o.Add("sourceTcpWorld", PlaneNode(doc.SourceTcpWorld));
            if (doc.FlangeReferenceWorld != null) o.Add("flangeReferenceWorld", PlaneNode(doc.FlangeReferenceWorld));
            if (doc.MeshFile != null) o.Add("meshFile", new JsonString(doc.MeshFile));
            if (doc.MeshCoordinateSpace != null) o.Add("meshCoordinateSpace", new JsonString(doc.MeshCoordinateSpace));
            return o.ToJsonText();
        }

        public static ToolDoc ReadTool(string json)
        {
            JsonObject root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("tool.json: root is not an object.");
            // Only schema and units are required strings. Name, sourceTcpMode and the mesh fields
            // may come back null, and an absent weightKg reads as 0. The "tool" name default
            // applies only when writing.
            var doc = new ToolDoc
            {
                Schema = RequireString(root, "schema", "tool.json"),
                Name = root.GetString("name"),
                Units = RequireString(root, "units", "tool.json"),
                WeightKg = root.GetNumber("weightKg") ?? 0,
                TcpInFlange = ReadPlane(root.Get("tcpInFlange"), "tool.json tcpInFlange"),
                SourceTcpMode = root.GetString("sourceTcpMode"),
                MeshFile = root.GetString("meshFile"),
                MeshCoordinateSpace = root.GetString("meshCoordinateSpace"),
            };
            // When the key is present, its value must be a valid 3-vector or the read throws. When
            // the key is absent, CentroidInFlange stays null, which matches how WriteTool omits
            // it.
            if (root.Has("centroidInFlange"))
                doc.CentroidInFlange = ReadVec3(root.Get("centroidInFlange"), "tool.json centroidInFlange");
            JsonNode? approachNode = root.Get("approachAxisInFlange");
            // The approach axis is mandatory. Testing for an array first gives a "missing" message
            // instead of ReadVec3's generic shape error.
            if (!(approachNode is JsonArray))
                throw new FormatException("tool.json: missing 'approachAxisInFlange' array.");
            doc.ApproachAxisInFlange = ReadVec3(approachNode, "tool.json approachAxisInFlange");
            if (root.Has("sourceTcpWorld"))
                doc.SourceTcpWorld = ReadPlane(root.Get("sourceTcpWorld"), "tool.json sourceTcpWorld");
            if (root.Has("flangeReferenceWorld"))
                doc.FlangeReferenceWorld = ReadPlane(root.Get("flangeReferenceWorld"), "tool.json flangeReferenceWorld");
            return doc;
        }

        // --- provenance.json ---

        public static string WriteProvenance(ProvenanceDoc doc)
        {
            var records = new JsonArray();
            foreach (var r in doc.Records)
            {
                var o = new JsonObject();
                // Null Producer or RecordSchema is written as an explicit JSON null, so every
                // record always carries both keys.
                o.Add("producer", r.Producer == null ? (JsonNode)JsonNull.Instance : new JsonString(r.Producer));
                o.Add("schema", r.RecordSchema == null ? (JsonNode)JsonNull.Instance : new JsonString(r.RecordSchema));
                // Data is attached as its own member, so a record whose Data is the whole record
                // object, as ParseProvenanceItem produces, ends up nested again under "data".
                o.Add("data", r.Data);
                records.Add(o);
            }
            var root = new JsonObject();
            root.Add("schema", new JsonString(doc.Schema));
            // A null SceneName is written as an empty string. The reader does not turn it back
            // into null.
            root.Add("sceneName", new JsonString(doc.SceneName ?? ""));
            root.Add("records", records);
            return root.ToJsonText();
        }

        public static ProvenanceDoc ReadProvenance(string json)
        {
            JsonObject root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("provenance.json: root is not an object.");
            var doc = new ProvenanceDoc
            {
                Schema = RequireString(root, "schema", "provenance.json"),
                SceneName = root.GetString("sceneName"),
            };
            JsonArray records = root.Get("records") as JsonArray ?? throw new FormatException("provenance.json: missing 'records' array.");
            foreach (var rn in records.Items)
            {
                // Data is taken from the record's "data" member and becomes null when that member
                // is absent or not an object. Producer and schema are optional strings.
                if (!(rn is JsonObject o)) throw new FormatException("provenance.json: record entry is not an object.");
                doc.Records.Add(new ProvenanceRecordDto
                {
                    Producer = o.GetString("producer"),
                    RecordSchema = o.GetString("schema"),
                    Data = o.Get("data") as JsonObject,
                });
            }
            return doc;
        }

        // One provenance record: {"producer": ..., "schema": ..., ...}.
        // Data is the whole record object.
        public static ProvenanceRecordDto ParseProvenanceItem(string json, int index)
        {
            // A FormatException from parsing is rethrown as an ArgumentException carrying the item
            // index. The index is used only in messages and is not checked against anything.
            JsonNode root;
            try { root = JsonNode.Parse(json); }
            catch (FormatException ex)
            {
                throw new ArgumentException($"Invalid provenance JSON at item {index}: {ex.Message}");
            }
            if (!(root is JsonObject o))
                throw new ArgumentException($"Provenance item {index} is not a JSON object.");
            // Unlike ReadProvenance, Data here is the entire parsed object, including its producer
            // and schema keys.
            return new ProvenanceRecordDto
            {
                Producer = o.GetString("producer"),
                RecordSchema = o.GetString("schema"),
                Data = o,
            };
        }

        // --- assets.json ---

        public static string WriteAssets(AssetsDoc doc)
        {
            var assets = new JsonArray();
            foreach (var a in doc.Assets)
            {
                var o = new JsonObject();
                // Each asset is written as path, sha256, bytes, in that order. The values are not
                // checked or recomputed here.
                o.Add("path", new JsonString(a.Path));
                o.Add("sha256", new JsonString(a.Sha256));
                o.Add("bytes", new JsonNumber(a.Bytes));
                assets.Add(o);
            }
            var root = new JsonObject();
            root.Add("schema", new JsonString(doc.Schema));
            root.Add("algorithm", new JsonString(doc.Algorithm));
            root.Add("assets", assets);
            return root.ToJsonText();
        }

        public static AssetsDoc ReadAssets(string json)
        {
            JsonObject root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("assets.json: root is not an object.");
            var doc = new AssetsDoc
            {
                Schema = RequireString(root, "schema", "assets.json"),
                Algorithm = RequireString(root, "algorithm", "assets.json"),
            };
            // Each asset entry requires path and sha256 strings. An absent bytes value becomes -1,
            // and the long cast truncates any fraction.
            JsonArray assets = root.Get("assets") as JsonArray ?? throw new FormatException("assets.json: missing 'assets' array.");
            foreach (var an in assets.Items)
            {
                if (!(an is JsonObject o)) throw new FormatException("assets.json: asset entry is not an object.");
                doc.Assets.Add(new AssetEntryDto
                {
                    Path = RequireString(o, "path", "assets.json"),
                    Sha256 = RequireString(o, "sha256", "assets.json"),
                    Bytes = (long)(o.GetNumber("bytes") ?? -1),
                });
            }
            return doc;
        }

        // --- expected.json ---

        public static string WriteExpected(ExpectedDoc doc)
        {
            // All three strings are written unconditionally, with no null substitution.
            var o = new JsonObject();
            o.Add("schema", new JsonString(doc.Schema));
            o.Add("status", new JsonString(doc.Status));
            o.Add("warning", new JsonString(doc.Warning));
            return o.ToJsonText();
        }

        public static ExpectedDoc ReadExpected(string json)
        {
            JsonObject root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("expected.json: root is not an object.");
            // Only schema is required. Missing status reads as "unknown" and missing warning as
            // "", so neither field is ever null after reading.
            return new ExpectedDoc
            {
                Schema = RequireString(root, "schema", "expected.json"),
                Status = root.GetString("status") ?? "unknown",
                Warning = root.GetString("warning") ?? "",
            };
        }

        // --- scene.json ---

        public static string WriteScene(SceneDoc doc)
        {
            // Builds nested robot, process, tool and geometry sections, followed by reports,
            // expectedFile and optional notes. ReadScene looks up these same section names.
            var root = new JsonObject();
            root.Add("schema", new JsonString(doc.Schema));
            root.Add("sceneName", new JsonString(doc.SceneName));
            root.Add("units", new JsonString(doc.Units));
            root.Add("coordinateSystem", CoordinateSystemNode(doc.CoordinateSystem));

            var robot = new JsonObject();
            robot.Add("urdfFile", new JsonString(doc.RobotUrdfFile));
            root.Add("robot", robot);

            var process = new JsonObject();
            process.Add("framesFile", new JsonString(doc.FramesFile));
            process.Add("framesAreFrozen", new JsonBool(doc.FramesAreFrozen));
            process.Add("frameCount", new JsonNumber(doc.FrameCount));
            process.Add("branchCount", new JsonNumber(doc.BranchCount));
            process.Add("provenanceFile", new JsonString(doc.ProvenanceFile));
            root.Add("process", process);

            var tool = new JsonObject();
            tool.Add("toolFile", new JsonString(doc.ToolFile));
            // meshFile is written only when set. The reader then yields null for ToolMeshFile.
            if (doc.ToolMeshFile != null) tool.Add("meshFile", new JsonString(doc.ToolMeshFile));
            root.Add("tool", tool);

            // Field order: workpieceFile, tableFile, obstacleFiles, coordinateSpace.
            var geometry = new JsonObject();
            geometry.Add("workpieceFile", new JsonString(doc.WorkpieceFile));
            if (doc.TableFile != null) geometry.Add("tableFile", new JsonString(doc.TableFile));
            // obstacleFiles is left out when the list is null or empty. On reading, both cases
            // come back as an empty list.
            if (doc.ObstacleFiles != null && doc.ObstacleFiles.Count > 0)
            {
                var obs = new JsonArray();
                foreach (var f in doc.ObstacleFiles) obs.Add(new JsonString(f));
                geometry.Add("obstacleFiles", obs);
            }
            geometry.Add("coordinateSpace", new JsonString(doc.GeometryCoordinateSpace));
            root.Add("geometry", geometry);

            var reports = new JsonArray();
            foreach (var f in doc.Reports) reports.Add(new JsonString(f));
            root.Add("reports", reports);

            root.Add("expectedFile", new JsonString(doc.ExpectedFile));
            if (doc.Notes != null) root.Add("notes", new JsonString(doc.Notes));
            return root.ToJsonText();
        }

        public static SceneDoc ReadScene(string json)
        {
            JsonObject root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("scene.json: root is not an object.");
            // Only schema, sceneName and units are required. Each section below is optional, and a
            // missing or non-object section leaves the corresponding DTO fields at their initial
            // values.
            var doc = new SceneDoc
            {
                Schema = RequireString(root, "schema", "scene.json"),
                SceneName = RequireString(root, "sceneName", "scene.json"),
                Units = RequireString(root, "units", "scene.json"),
                CoordinateSystem = ReadCoordinateSystem(root.Get("coordinateSystem")),
                Notes = root.GetString("notes"),
            };
            if (root.Get("robot") is JsonObject robot)
            {
                doc.RobotUrdfFile = robot.GetString("urdfFile");
            }
            if (root.Get("process") is JsonObject process)
            {
                doc.FramesFile = process.GetString("framesFile");
                // framesAreFrozen defaults to true when it is absent or not a JSON boolean; a
                // string "false", for instance, still reads as true.
                doc.FramesAreFrozen = (process.Get("framesAreFrozen") as JsonBool)?.Value ?? true;
                // Absent counts become -1, matching ReadFrames, so the two documents' counts can
                // be compared for the missing case.
                doc.FrameCount = (int)(process.GetNumber("frameCount") ?? -1);
                doc.BranchCount = (int)(process.GetNumber("branchCount") ?? -1);
                doc.ProvenanceFile = process.GetString("provenanceFile");
            }
            if (root.Get("tool") is JsonObject tool)
            {
                doc.ToolFile = tool.GetString("toolFile");
                doc.ToolMeshFile = tool.GetString("meshFile");
            }
            if (root.Get("geometry") is JsonObject geometry)
            {
                doc.WorkpieceFile = geometry.GetString("workpieceFile");
                doc.TableFile = geometry.GetString("tableFile");
                // ObstacleFiles is cleared only inside the geometry branch, so a scene without
                // geometry keeps whatever list the new SceneDoc starts with.
                doc.ObstacleFiles.Clear();
                if (geometry.Get("obstacleFiles") is JsonArray obs)
                {
                    // Non-string entries in obstacleFiles are skipped silently instead of failing
                    // the read.
                    foreach (var f in obs.Items) if (f is JsonString s) doc.ObstacleFiles.Add(s.Value);
                }
                doc.GeometryCoordinateSpace = geometry.GetString("coordinateSpace");
            }
            // Reports is cleared unconditionally, so an absent or non-array reports member yields
            // an empty list. Non-string items are skipped as above.
            doc.Reports.Clear();
            if (root.Get("reports") is JsonArray reports)
            {
                foreach (var f in reports.Items) if (f is JsonString s) doc.Reports.Add(s.Value);
            }
            doc.ExpectedFile = root.GetString("expectedFile");
            return doc;
        }
    }
    #endregion
}
