/*
 * Translates each shader job, a JSON record pointing at a guest shader binary, into SPIR-V with
 * the Ryujinx shader translator, and writes a .spv file plus a .res.json metadata file. Main runs
 * one of three self-check probes, or serves jobs read as JSON lines from stdin and answers each
 * with "ok" or "fail", or translates every job in a manifest array. For each job, Translate builds
 * an Accessor that checks the job in its constructor and then answers the translator's device
 * queries from job fields. Each query the Accessor cannot resolve adds a note, and each texture or
 * image slot it resolves is recorded; both lists are copied into the metadata after translation.
 * Binding numbers come from a counter held by the Accessor, so every job gets a fresh one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ryujinx.Graphics.Shader;
using Ryujinx.Graphics.Shader.CodeGen;
using Ryujinx.Graphics.Shader.Translation;

// 逐核翻译：.bin → SPIR-V + 结果元数据。
// 贴图类型 / 图像格式 / 代码段来自 job 里的采集记录（tex / img / code / c1）；
// 其余设备状态走接口默认值 + 采集值兜底。
//
// 用法：totk_xlate <manifest.json> <out_dir>      逐条翻译
//       totk_xlate --serve                        从 stdin 读 JSON 行 { "job", "out" }
static class SwshXlate
{
    /// <summary>
    /// Byte offsets used by TexSlot when the job has no c0 layout. TexBase is 90 * 4 = 360 and
    /// SampBase is 360 + 1024 = 1384. Offsets from 360 up to 1384 on an 8-byte stride become slots,
    /// so a byte offset of 368 gives slot 1.
    /// </summary>
    private const int TexBase = 90 * 4;
    private const int SampBase = TexBase + 256 * 4;

    // job 字段：
    //   key          输出文件名
    //   stage        vs/tcs/tes/gs/fs/cs
    //   code         .bin 路径（0x50 头 + 内容）
    //   c1           常量段 1 十六进制
    //   tex          { "槽" : "贴图类型" }   缺省按 2D
    //   img          { "槽" : { "type", "fmt" } }   缺省格式 R8G8B8A8Unorm
    //   local / shared / reduced
    //   geometry_version  1 普通 / 2 portable passthrough（仅 GS，GS 必填）
    //   gs_input     输入拓扑（points/lines/lines_adjacency/triangles/triangles_adjacency）
    //   gs_passthrough_skip  version 2 的八个 uint32 原始字段
    //   subgroup / gather_bias / sbuf_align  主机查询的覆盖值
    //   softfloat64      true：shaderFloat64 对译者报 false
    //   debug            false 时关闭 DebugMode（缺省开启）

    internal static string Translate(JsonObject job, string outDir)
    {
        // The key is read outside the try block. A missing or non-string key therefore throws to
        // the caller instead of coming back as an error string.
        string key = (string)job["key"]!;
        try
        {
            byte[] bytes = File.ReadAllBytes((string)job["code"]!);
            // The Accessor constructor does all of the job's validation. Any job it rejects throws
            // here and becomes the returned error string.
            var accessor = new Accessor(bytes, job);

            // DebugMode stays on unless "debug" is explicitly false. A non-boolean value makes the
            // cast throw.
            var flags = ((bool?)job["debug"] ?? true) ? TranslationFlags.DebugMode : 0;
            if ((string)job["stage"]! == "cs") flags |= TranslationFlags.Compute;
            // The mere presence of the key counts. A null value, a non-integer or any integer
            // other than 1 is rejected rather than ignored.
            if (job.TryGetPropertyValue("hwaoi_ir_banks", out var hwaoiBanks))
            {
                if (hwaoiBanks is not JsonValue bankVersion
                    || !bankVersion.TryGetValue<int>(out int bankVersionValue)
                    || bankVersionValue != 1)
                    throw new InvalidDataException("hwaoi_ir_banks must be integer protocol version 1");
                flags |= TranslationFlags.HwaoiIrBanks;
            }
            // Address 0 is passed, so GetCode slices the code from the start of the file, header
            // included.
            var context = Translator.CreateContext(0, accessor, new TranslationOptions(
                TargetLanguage.Spirv, TargetApi.Vulkan, flags));
            // The passthrough attribute mask is only filled in for geometry_version 2. For every
            // other job it stays 0 and is not applied.
            if (accessor.GeometryVersion == 2)
                context.SetGeometryPassthroughAttributes(accessor.GeometryPassthroughAttributes);

            var program = context.Translate(false);
            // Geometry jobs must come out of the translator as a geometry stage. Without this
            // check, the geometry metadata below could describe another kind of shader.
            if (accessor.GeometryVersion != 0 && program.Info.Stage != ShaderStage.Geometry)
                throw new InvalidDataException("Geometry translation produced a different stage");

            // The SPIR-V is written before the metadata. If a later step throws, a .spv file can
            // be left without its .res.json.
            File.WriteAllBytes(Path.Combine(outDir, key + ".spv"), program.BinaryCode);

            // Notes and the queried-slot sets hold whatever the translator asked for during
            // Translate above, so they must be read after it. The sets are sorted, so the slots
            // come out in ascending order without duplicates.
            var meta = new JsonObject
            {
                ["key"] = key,
                ["stage"] = (string)job["stage"]!,
                ["notes"] = new JsonArray(accessor.Notes.ConvertAll<JsonNode>(n => n).ToArray()),
                ["cbufs"] = new JsonArray(),
                ["sbufs"] = new JsonArray(),
                ["textures"] = new JsonArray(),
                ["images"] = new JsonArray(),
                ["uses_frag_coord"] = program.Info.UsesFragCoord,
                ["frag_out_map"] = program.Info.FragmentOutputMap,
                ["storage_candidates_version"] = accessor.StorageCandidatesVersion,
                ["tex_queried"] = new JsonArray(accessor.TexQueried.Select(x => (JsonNode)x).ToArray()),
                ["img_queried"] = new JsonArray(accessor.ImgQueried.Select(x => (JsonNode)x).ToArray()),
            };
            if (accessor.GeometryVersion != 0)
            {
                // Geometry metadata is written only for GS jobs, because GeometryVersion stays 0
                // for every other stage.
                meta["geometry_version"] = accessor.GeometryVersion;
                meta["gs_input"] = accessor.GeometryInputName;
                meta["geometry"] = new JsonObject
                {
                    ["input_vertices"] = accessor.GeometryInputVertices,
                    ["output_topology"] = accessor.GeometryOutputName,
                    ["invocations"] = program.Info.ThreadsPerInputPrimitive,
                    ["max_output_vertices"] = program.Info.GeometryMaxOutputVertices,
                    ["passthrough"] = false
                };
                if (accessor.GeometryVersion == 2)
                {
                    meta["gs_passthrough_skip"] = new JsonArray(accessor.GeometryPassthroughSkip.Select(x => (JsonNode)x).ToArray());
                    // For version 2, "passthrough" stays false and "source_passthrough" is added
                    // as true. This keeps the host-side flag separate from the flag in the source
                    // header.
                    meta["geometry"]!["source_passthrough"] = true;
                }
            }

            // Each binding number here comes from the Accessor's shared counter, and slot 0 of the
            // set is never handed out.
            foreach (var d in program.Info.CBuffers)
                meta["cbufs"]!.AsArray().Add(new JsonObject { ["binding"] = d.Binding, ["slot"] = d.Slot });
            foreach (var d in program.Info.SBuffers)
                meta["sbufs"]!.AsArray().Add(new JsonObject
                {
                    ["binding"] = d.Binding, ["slot"] = d.Slot,
                    ["cb_slot"] = d.SbCbSlot, ["cb_offset"] = d.SbCbOffset,
                    ["flags"] = (int)d.Flags,
                });
            // Textures and images share one record shape, so a single loop fills both arrays by
            // name.
            foreach ((var list, string name) in new[] {
                (program.Info.Textures, "textures"), (program.Info.Images, "images") })
                foreach (var d in list)
                    meta[name]!.AsArray().Add(new JsonObject
                    {
                        ["binding"] = d.Binding, ["type"] = (int)d.Type,
                        ["format"] = d.Format.ToString(), ["cbuf_slot"] = d.CbufSlot,
                        ["handle"] = d.HandleIndex, ["array"] = d.ArrayLength,
                        ["separate"] = d.Separate, ["flags"] = (int)d.Flags,
                    });
            // NVN c0 数据原样回传
            if (job["c0"] != null)
            {
                // When c0 is present, the constructor has already required c0_version 2 and an
                // eight-entry c0_roots array. The null-forgiving access to c0_roots cannot fail
                // here, and the version written is fixed at 2.
                meta["c0"] = job["c0"]!.DeepClone();
                meta["c0_version"] = 2;
                meta["c0_roots"] = job["c0_roots"]!.DeepClone();
            }
            // Metadata is written as indented JSON next to the .spv file, under the same key.
            File.WriteAllText(Path.Combine(outDir, key + ".res.json"), meta.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // A null return means success; Main counts it as "ok".
            return null;
        }
        catch (Exception ex)
        {
            // Setting DMSH_STACK to any value prints the stack trace to stderr. The same variable
            // enables Accessor.Log.
            if (Environment.GetEnvironmentVariable("DMSH_STACK") != null)
                Console.Error.WriteLine(ex.StackTrace);
            // Only the exception type and the first line of its message are kept, so that a
            // serve-mode reply stays on one line.
            return ex.GetType().Name + ": " + ex.Message.Split('\n')[0];
        }
    }

    // NVN 2 c0 布局自检：--probe-nvn2-c0
    private static int ProbeNvn2C0()
    {
        // The fixed layout gives rootBytes = 16 for root 3 plus 32 for root 5, which is 48. Then
        // imgBase = 16 + 48 + 16 * (1 + 2) = 112 and sampBase = 112 + 8 * 3 = 136.
        var job = JsonNode.Parse("""
{"c0_version":2,"c0":[7,1,2,3],"c0_roots":[3,0,5,0,0,0,0,0],
 "tex":{"0":"3d","1":"cube"},"img":{"0":{"type":"2d","fmt":"R32Uint"}}}
""")!.AsObject();
        var accessor = new Accessor([], job);
        int checks = 0;
        // The counter runs from 1, so the failure message names which check failed.
        void Check(bool ok)
        {
            checks++;
            if (!ok) throw new InvalidDataException("NVN 2 layout probe failed at check " + checks);
        }
        // A word offset of 28 gives byte 112, which is imgBase, so it maps to slot 0, whose "tex"
        // entry is "3d". Offset 30 gives byte 120, slot 1, "cube". Offset 34 gives byte 136, the
        // first sampler slot 0, whose "img" format is R32Uint.
        Check(accessor.QuerySamplerType(28, 0) == SamplerType.Texture3D);
        Check(accessor.QuerySamplerType(30, 0) == SamplerType.TextureCube);
        Check(accessor.QueryTextureFormat(34, 0) == TextureFormat.R32Uint);

        // c0[0] only sizes the sampler region, so shrinking it to 1 must not move the image slot
        // found at byte 112.
        job["c0"]![0] = 1;
        Check(new Accessor([], job).QuerySamplerType(28, 0) == SamplerType.Texture3D);
        // With every root at zero, rootBytes is 0 and imgBase drops to 16 + 48 = 64. Word offset
        // 16 (byte 64) must now land on slot 0.
        job["c0_roots"] = new JsonArray(0, 0, 0, 0, 0, 0, 0, 0);
        Check(new Accessor([], job).QuerySamplerType(16, 0) == SamplerType.Texture3D);
        // A job that has c0 but no c0_version must be refused by the constructor. The catch turns
        // that refusal into a passing check.
        job.Remove("c0_version");
        bool rejectedLegacyTwentyMap = false;
        try { _ = new Accessor([], job); }
        catch (InvalidDataException) { rejectedLegacyTwentyMap = true; }
        Check(rejectedLegacyTwentyMap);
        Console.WriteLine($"probe-nvn2-c0: passed ({checks} checks)");
        return 0;
    }

    /// <summary>
    /// Only an exact single argument selects a probe or serve mode. Anything else is taken as a
    /// manifest path followed by an output directory.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--probe-hwaoi-typed-storage-address")
            return TypedStorageAddressProbe.Run();
        if (args.Length == 1 && args[0] == "--probe-hwaoi-ir-banks")
        {
            Console.WriteLine(HwaoiPrivateRegisters.Probe());
            return 0;
        }
        if (args.Length == 1 && args[0] == "--probe-nvn2-c0")
            return ProbeNvn2C0();
        if (args.Length == 1 && args[0] == "--serve")
        {
            string line;
            // One request per line, until stdin reaches end of file. Each request gets exactly one
            // reply line.
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Length == 0) continue;
                // The key starts as "?", so a request that fails before its key is read is still
                // reported.
                string key = "?";
                string res;
                try
                {
                    var req = JsonNode.Parse(line)!.AsObject();
                    var job = req["job"]!.AsObject();
                    string dir = (string)req["out"]!;
                    key = (string)job["key"]!;
                    // The output directory is created for every request, because each request can
                    // name a different one.
                    Directory.CreateDirectory(dir);
                    res = Translate(job, dir);
                }
                catch (Exception ex)
                {
                    // This catches parse errors and anything Translate throws outside its own try
                    // block, such as a missing key.
                    res = ex.GetType().Name + ": " + ex.Message.Split('\n')[0];
                }
                // The reply is "ok <key>" or "fail <key> <error>".
                Console.WriteLine(res == null ? "ok " + key : "fail " + key + " " + res);
                // The flush makes each reply visible to the process on the other end as soon as it
                // is written.
                Console.Out.Flush();
            }
            return 0;
        }
        // The manifest is a JSON array of job objects, and all of them are written into one output
        // directory.
        var manifest = JsonNode.Parse(File.ReadAllText(args[0]))!.AsArray();
        string outDir = args[1];
        Directory.CreateDirectory(outDir);
        int ok = 0, fail = 0;
        foreach (var n in manifest)
        {
            var job = n!.AsObject();
            string err = Translate(job, outDir);
            if (err == null) ok++;
            else
            {
                fail++;
                // Failures are listed on stderr with their key, and the batch carries on.
                Console.Error.WriteLine($"【红】{(string)job["key"]!}：{err}");
            }
        }
        Console.WriteLine($"翻译 {ok} 成功，{fail} 失败");
        // The exit code is 1 if any job failed.
        return fail == 0 ? 0 : 1;
    }

    // --- 供应器 ------------------------

    private sealed class Accessor : IGpuAccessor, ILogger
    {
        /// <summary>
        /// The whole .bin file, header included. GetCode slices it by address.
        /// </summary>
        private readonly byte[] _code;
        private readonly JsonObject _job;
        /// <summary>
        /// Decoded from the hex string. When "c1" is absent it is empty, so every read goes out of
        /// bounds and returns 0 with a note.
        /// </summary>
        private readonly byte[] _c1;
        /// <summary>
        /// Total bytes of the eight root tables, each padded to a multiple of four words. TexSlot
        /// and QueryTypedStorageBuffer use it to find their regions.
        /// </summary>
        private readonly int _rootBytes;
        /// <summary>
        /// Shared by all four Create*Binding methods, so set 0 hands out numbers from 1 upward with
        /// no gaps.
        /// </summary>
        private int _binding = 1; // 0 预留
        /// <summary>
        /// It is 0 unless the job sets it, and only version 1 enables typed storage candidates.
        /// </summary>
        public int StorageCandidatesVersion { get; }
        /// <summary>
        /// It stays 0 for every non-GS job. Translate uses it to decide whether to write geometry
        /// metadata.
        /// </summary>
        public int GeometryVersion { get; }
        public string GeometryInputName { get; }
        public int GeometryInputVertices { get; }
        public InputTopology GeometryInput { get; } = InputTopology.Triangles;
        public string GeometryOutputName { get; }
        public uint[] GeometryPassthroughSkip { get; }
        /// <summary>
        /// Bit n is set when user attribute n passes through as a whole vec4. It is only filled for
        /// geometry_version 2.
        /// </summary>
        public int GeometryPassthroughAttributes { get; }

        public Accessor(byte[] code, JsonObject job)
        {
            _code = code;
            _job = job;
            // Convert.FromHexString throws on an odd-length or non-hex string, and that rejects
            // the job.
            _c1 = job["c1"] is { } c1v ? Convert.FromHexString((string)c1v!) : [];
            // A key that is present but holds a null, non-integer or out-of-range value is
            // rejected, not treated as 0.
            if (job.TryGetPropertyValue("storage_candidates_version", out var candidateVersion))
            {
                if (candidateVersion is not JsonValue candidateJson
                    || !candidateJson.TryGetValue<int>(out int value)
                    || value is < 0 or > 1)
                    throw new InvalidDataException("unsupported storage_candidates_version; expected integer 0 or 1");
                StorageCandidatesVersion = value;
            }
            // Version 1 needs a compute job with a c0 array. The c0 layout itself is checked
            // further down.
            if (StorageCandidatesVersion == 1)
            {
                if ((string)job["stage"]! != "cs" || job["c0"] is not JsonArray)
                    throw new InvalidDataException("storage candidates v1 requires NVN 2 compute root layout version 2");
            }
            if ((string)job["stage"]! == "gs")
            {
                if (job["geometry_version"] is not JsonValue geometryVersion
                    || !geometryVersion.TryGetValue<int>(out int geometryVersionValue)
                    || geometryVersionValue is not (1 or 2))
                    throw new InvalidDataException("GS requires geometry_version integer 1 or 2");
                if (job["gs_input"] is not JsonValue gsInput
                    || !gsInput.TryGetValue<string>(out var inputName))
                    throw new InvalidDataException("GS requires a supported gs_input topology");
                (GeometryInput, GeometryInputVertices) = inputName switch
                {
                    "points" => (InputTopology.Points, 1),
                    "lines" => (InputTopology.Lines, 2),
                    "lines_adjacency" => (InputTopology.LinesAdjacency, 4),
                    "triangles" => (InputTopology.Triangles, 3),
                    "triangles_adjacency" => (InputTopology.TrianglesAdjacency, 6),
                    _ => throw new InvalidDataException("Unsupported GS input topology: " + inputName)
                };

                // The code must be at least 0x60 bytes, which is the 0x50-byte header plus at
                // least two 8-byte words, and a multiple of 8 so that GetCode's 64-bit view covers
                // the whole file.
                if (code.Length < 0x60 || (code.Length & 7) != 0)
                    throw new InvalidDataException("GS requires a complete 0x50-byte SPH and instructions");
                // Bits 10 to 13 of header word 0 must equal 4, and bit 24 is read as the
                // passthrough flag.
                uint header0 = BitConverter.ToUInt32(code, 0);
                if (((header0 >> 10) & 0xf) != 4)
                    throw new InvalidDataException("GS request requires a geometry SPH stage");
                bool sourcePassthrough = (header0 & (1u << 24)) != 0;
                // Version 1 accepts only a header without passthrough and without skip words.
                // Version 2 demands a passthrough header.
                if (geometryVersionValue == 1 && sourcePassthrough)
                    throw new NotSupportedException("Passthrough GS requires explicit downstream varying linkage");
                if (geometryVersionValue == 1 && job.ContainsKey("gs_passthrough_skip"))
                    throw new InvalidDataException("Passthrough skip words require geometry_version 2");
                if (geometryVersionValue == 2 && !sourcePassthrough)
                    throw new InvalidDataException("geometry_version 2 requires a passthrough GS SPH");
                // The top byte of the word at offset 8 and the low 12 bits of the word at offset
                // 16 must both be nonzero.
                if (BitConverter.ToUInt32(code, 8) >> 24 == 0 || (BitConverter.ToUInt32(code, 16) & 0xfff) == 0)
                    throw new InvalidDataException("GS requires nonzero invocation and output vertex counts");
                // Bits 24 to 27 of the word at offset 12 pick the output topology. Only 1, 6 and 7
                // have names.
                uint outputTopology = (BitConverter.ToUInt32(code, 12) >> 24) & 0xf;
                GeometryOutputName = outputTopology switch
                {
                    1 => "points",
                    6 => "line_strip",
                    7 => "triangle_strip",
                    _ => throw new InvalidDataException("Unsupported GS output topology")
                };
                GeometryVersion = geometryVersionValue;
                GeometryInputName = inputName;
                if (geometryVersionValue == 2)
                {
                    // Version 2 also fixes the low 5 bits of word 0 at 1 and bits 5 to 9 at 3.
                    if ((header0 & 0x1f) != 1 || ((header0 >> 5) & 0x1f) != 3)
                        throw new InvalidDataException("Portable passthrough requires a Maxwell kind-1 version-3 SPH");
                    if (inputName != "triangles" || GeometryOutputName != "triangle_strip"
                        || BitConverter.ToUInt32(code, 8) >> 24 != 1
                        || (BitConverter.ToUInt32(code, 16) & 0xfff) != 1)
                        throw new NotSupportedException("Portable passthrough requires triangles, triangle strip, one invocation and raw maximum vertex count 1");
                    // Passthrough jobs must not carry any of the c0 fields.
                    if (job.ContainsKey("c0") || job.ContainsKey("c0_version") || job.ContainsKey("c0_roots"))
                        throw new InvalidDataException("Portable passthrough does not accept a compute driver layout");
                    if (job["gs_passthrough_skip"] is not JsonArray skipWords || skipWords.Count != 8)
                        throw new InvalidDataException("Portable passthrough requires exactly eight uint32 skip words");
                    GeometryPassthroughSkip = new uint[8];
                    for (int w = 0; w < 8; w++)
                    {
                        // TryGetValue<uint> rejects negatives and values above the uint32 range,
                        // so each word must fit.
                        if (skipWords[w] is not JsonValue skipWord || !skipWord.TryGetValue<uint>(out uint value))
                            throw new InvalidDataException("Passthrough skip words must be uint32 integers");
                        GeometryPassthroughSkip[w] = value;
                    }
                    // Word 0 and words 5 to 7 must equal fixed values. Only words 1 to 4 may vary,
                    // and they are decoded below.
                    if (GeometryPassthroughSkip[0] != 0xfffffff
                        || GeometryPassthroughSkip[5] != 0xffffffff
                        || GeometryPassthroughSkip[6] != 0xffffffff
                        || GeometryPassthroughSkip[7] != 0xffffffff)
                        throw new NotSupportedException("Portable passthrough requires full Position and no other builtin components");
                    // Words 1 to 4 hold a 4-bit mode for each of 32 attributes, eight per word.
                    // Attribute 10, for example, is in word 2, bits 8 to 11. Mode 0 puts the
                    // attribute in the mask, 15 leaves it out, and any other value rejects the
                    // job.
                    int attributes = 0;
                    for (int attribute = 0; attribute < 32; attribute++)
                    {
                        uint mode = (GeometryPassthroughSkip[1 + (attribute >> 3)] >>
                            ((attribute & 7) * 4)) & 0xf;
                        if (mode != 0 && mode != 15)
                            throw new NotSupportedException("Portable passthrough requires whole user vec4 attributes");
                        if (mode == 0) attributes |= 1 << attribute;
                    }
                    GeometryPassthroughAttributes = attributes;
                }
            }
            else if (job.ContainsKey("geometry_version") || job.ContainsKey("gs_input") ||
                job.ContainsKey("gs_passthrough_skip"))
            {
                throw new InvalidDataException("Geometry fields require the GS stage");
            }
            else if ((string)job["stage"]! != "cs" && code.Length >= 0x50 &&
                ((BitConverter.ToUInt32(code, 0) >> 10) & 0xf) == 4)
            {
                throw new InvalidDataException("Geometry SPH requires the GS request contract");
            }
            if (job["c0"] != null)
            {
                // c0 needs version 2, four counts and eight root sizes. Without these, the slot
                // math in TexSlot and QueryTypedStorageBuffer has no layout to work from.
                if (job["c0_version"]?.GetValue<int>() != 2 || job["c0"] is not JsonArray c0 ||
                    c0.Count != 4 || job["c0_roots"] is not JsonArray roots || roots.Count != 8)
                    throw new InvalidDataException("NVN 2 compute requires root layout version 2; regenerate shader inputs");
                foreach (var word in roots)
                {
                    int quads = word!.GetValue<int>();
                    if (quads is < 0 or > 64) throw new InvalidDataException("NVN 2 root table exceeds 64 words");
                    // Each root size is rounded up to a multiple of four words, then converted to
                    // bytes; a size of 5 becomes 8 words, or 32 bytes.
                    _rootBytes += ((quads + 3) & ~3) * 4;
                }
                // The layout is a 16-byte head, then the roots, then 16-byte entries for c0[1] and
                // c0[2], then 8-byte entries for c0[3] and c0[0]. The total must fit within 2048
                // bytes.
                if ((int)c0[0] is < 0 or > 32 || (int)c0[1] is < 0 or > 16 || (int)c0[2] is < 0 or > 16 || (int)c0[3] is < 0 or > 128 ||
                    16 + _rootBytes + 16 * ((int)c0[1] + (int)c0[2]) + 8 * ((int)c0[0] + (int)c0[3]) > 2048)
                    throw new InvalidDataException("NVN 2 compute parameter block exceeds the host layout");
            }
        }

        public uint ConstantBuffer1Read(int offset)
        {
            // An out-of-range read adds a note and returns 0 instead of throwing. With an 8-byte
            // c1, offset 6 needs bytes up to 10 and so returns 0.
            if (offset < 0 || offset + 4 > _c1.Length) { Notes.Add($"c1 读越界 +{offset:X}（c1 长 {_c1.Length}）"); return 0; }
            return BitConverter.ToUInt32(_c1, offset);
        }

        /// <summary>
        /// Texture and image bindings reserve count consecutive numbers. After a constant buffer
        /// takes 1, a 32-element texture array takes 2 to 33, and the next binding is 34.
        /// </summary>
        public SetBindingPair CreateConstantBufferBinding(int index) => new(0, _binding++);
        public SetBindingPair CreateImageBinding(int count, bool isBuffer)
        {
            int first = _binding; _binding += count; return new(0, first);
        }
        public SetBindingPair CreateStorageBufferBinding(int index) => new(0, _binding++);
        public SetBindingPair CreateTextureBinding(int count, bool isBuffer)
        {
            int first = _binding; _binding += count; return new(0, first);
        }

        /// <summary>
        /// The rest of the code from address is viewed as 64-bit words, and Cast drops any trailing
        /// bytes short of 8. An address past the end throws.
        /// </summary>
        public ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize) =>
            MemoryMarshal.Cast<byte, ulong>(new ReadOnlySpan<byte>(_code).Slice((int)address));

        /// <summary>
        /// All array-length queries get a fixed 32.
        /// </summary>
        public int QuerySamplerArrayLengthFromPool() => 32;
        public int QueryTextureArrayLengthFromBuffer(int slot) => 32;
        public int QueryTextureArrayLengthFromPool() => 32;

        /// <summary>
        /// Filled during translation and copied into the metadata. The sets sort and de-duplicate
        /// slots.
        /// </summary>
        public readonly List<string> Notes = [];
        public readonly SortedSet<int> TexQueried = [];
        public readonly SortedSet<int> ImgQueried = [];

        /// <summary>
        /// A "tex" entry is a plain type string, and an "img" entry is an object whose "type" field
        /// is read. A missing table or slot gives null.
        /// </summary>
        private string Get(string table, int slot)
        {
            if (_job[table] is JsonObject t && t[slot.ToString()] is { } n)
                return n is JsonObject o ? (string)o["type"]! : (string)n;
            return null;
        }
        /// <summary>
        /// With c0, slots are 8-byte steps into the c0[3] region or into the c0[0] region that
        /// follows it, so both regions number from 0. Without c0, cbufSlot must be negative or have
        /// low 16 bits equal to 2. Then byte offsets 360 up to 1384, or 32 up to 288, are accepted
        /// on an 8-byte stride; byte 40 gives slot 1. Anything else gives -1.
        /// </summary>
        private int TexSlot(int handle, int cbufSlot)
        {
            int w = TextureHandle.UnpackOffsets(handle).Item1 * 4;
            if (_job["c0"] is JsonArray c0 && c0.Count == 4)
            {
                int imgBase = 16 + _rootBytes + 16 * ((int)c0[1] + (int)c0[2]);
                int sampBase = imgBase + 8 * (int)c0[3];
                if (w >= imgBase && w < sampBase && (w - imgBase) % 8 == 0) return (w - imgBase) / 8;
                if (w >= sampBase && w < sampBase + 8 * (int)c0[0] && (w - sampBase) % 8 == 0) return (w - sampBase) / 8;
                return -1;
            }
            if (cbufSlot >= 0 && (cbufSlot & 0xFFFF) != 2) return -1;
            if (w >= TexBase && w < SampBase && (w - TexBase) % 8 == 0) return (w - TexBase) / 8;
            if (w >= 32 && w < 288 && (w - 32) % 8 == 0) return (w - 32) / 8;
            return -1;
        }

        public SamplerType QuerySamplerType(int handle, int cbufSlot = -1)
        {
            // Only resolved slots are recorded, so the reported list never holds -1.
            int slot = TexSlot(handle, cbufSlot);
            if (slot >= 0) TexQueried.Add(slot);
            // The "tex" table is tried first and "img" is the fallback, both under the same slot
            // number.
            string t = slot >= 0 ? (Get("tex", slot) ?? Get("img", slot)) : null;
            // Only a missing type adds a note. An unrecognised type string falls to 2D below
            // without one.
            if (t == null) { Notes.Add($"贴图句柄 {handle:X}（常量段 {cbufSlot}，槽 {slot}）无 PC 类型，按 2D"); return SamplerType.Texture2D; }
            // Depth variants map to the same sampler type as their base name, "2d_depth" to
            // Texture2D for example.
            if (t.EndsWith("_depth")) t = t[..^6];
            return t switch
            {
                "1d" => SamplerType.Texture1D,
                "1darray" => SamplerType.Texture1D | SamplerType.Array,
                "buffer" => SamplerType.TextureBuffer,
                "2d" => SamplerType.Texture2D,
                "2darray" => SamplerType.Texture2D | SamplerType.Array,
                "2dms" => SamplerType.Texture2D | SamplerType.Multisample,
                "2dmsarray" => SamplerType.Texture2D | SamplerType.Array | SamplerType.Multisample,
                "3d" => SamplerType.Texture3D,
                "cube" => SamplerType.TextureCube,
                "cubearray" => SamplerType.TextureCube | SamplerType.Array,
                _ => SamplerType.Texture2D,
            };
        }

        public TextureFormat QueryTextureFormat(int handle, int cbufSlot = -1)
        {
            int slot = TexSlot(handle, cbufSlot);
            if (slot >= 0) ImgQueried.Add(slot);
            var s = _job["img"] as JsonObject;
            var o = slot >= 0 ? s?[slot.ToString()] as JsonObject : null;
            string f = o?["fmt"] is { } v ? (string)v : null;
            // Only a missing format adds a note. A format name that does not parse, checked
            // case-insensitively, falls back to the same default without one.
            if (f == null) { Notes.Add($"图像句柄 {handle:X} 槽 {slot} 无 PC 格式，按 R8G8B8A8Unorm"); return TextureFormat.R8G8B8A8Unorm; }
            return Enum.TryParse<TextureFormat>(f, true, out var tf) ? tf : TextureFormat.R8G8B8A8Unorm;
        }

        /// <summary>
        /// Missing axes default to 1, so "local": [64] gives 64 × 1 × 1.
        /// </summary>
        private int Local(int i) => _job["local"] is JsonArray a && a.Count > i ? (int)a[i]! : 1;
        public int QueryComputeLocalSizeX() => Local(0);
        public int QueryComputeLocalSizeY() => Local(1);
        public int QueryComputeLocalSizeZ() => Local(2);
        public int QueryComputeSharedMemorySize() => (int?)_job["shared"] ?? 0;

        /// <summary>
        /// Any string other than "sint" or "uint" maps to Float.
        /// </summary>
        private static AttributeType Attr(string s) => s switch
        {
            "sint" => AttributeType.Sint, "uint" => AttributeType.Uint, _ => AttributeType.Float,
        };

        /// <summary>
        /// The host capabilities here are fixed rather than read from the job.
        /// </summary>
        public bool QueryHostSupportsDepthClipControl() => true;
        public bool QueryHostSupportsGeometryShaderPassthrough() => false;
        public bool QueryHostSupportsNonConstantTextureOffset() => false;

        // softfloat64 为真时不得报告 shaderFloat64
        public bool QueryHostSupportsShaderFloat64() => _job["softfloat64"] is not JsonValue sf || !(sf.TryGetValue<bool>(out bool soft) && soft);

        public bool QueryHostSupportsTextureShadowLod() => true;
        /// <summary>
        /// Query overrides come from the job and fall back to defaults when absent.
        /// </summary>
        public int QueryHostGatherBiasPrecision() => (int?)_job["gather_bias"] ?? 0;
        public bool QueryHostReducedPrecision() => _job["reduced"] is { } r && (bool)r;
        /// <summary>
        /// Any sbuf_align value, whatever its number, reports unaligned storage buffers.
        /// </summary>
        public bool QueryHasUnalignedStorageBuffer() => _job["sbuf_align"] != null;
        /// <summary>
        /// A word offset is a candidate only under version 1, for slot 0, when it falls on a
        /// 16-byte step of the c0[2] region. With the probe layout, the base is 16 + 48 + 16 = 80,
        /// so bytes 80 and 96 qualify, as do word offsets 20 and 24.
        /// </summary>
        public bool QueryTypedStorageBuffer(int slot, int wordOffset)
        {
            if (StorageCandidatesVersion != 1 || slot != 0 || _job["c0"] is not JsonArray c0) return false;
            int baseOffset = 16 + _rootBytes + 16 * (int)c0[1];
            int byteOffset = wordOffset * 4;
            return byteOffset >= baseOffset && byteOffset < baseOffset + 16 * (int)c0[2]
                && (byteOffset - baseOffset) % 16 == 0;
        }
        public bool QueryStorageBufferRuntimeCandidates() => StorageCandidatesVersion == 1;
        public bool QueryHostSupportsStorageBufferArrayLength() => true;
        /// <summary>
        /// Without sbuf_align, the alignment defaults to 16 and the subgroup size to 32.
        /// </summary>
        public int QueryHostStorageBufferOffsetAlignment() => (int?)_job["sbuf_align"] ?? 16;
        public int QueryHostSubgroupSize() => (int?)_job["subgroup"] ?? 32;

        /// <summary>
        /// Translator log messages reach stderr only when DMSH_STACK is set.
        /// </summary>
        public void Log(string message) { if (Environment.GetEnvironmentVariable("DMSH_STACK") != null) Console.Error.WriteLine(message); }
    }
}
