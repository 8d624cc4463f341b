/*
 * Runs the built totk_xlate.dll as a child dotnet process and checks its manifest mode, its
 * line-per-job --serve mode and its probe switches. The checks use the exit code, the exact stdout
 * and stderr text, the written .spv files (validated with spirv-val) and the .res.json results.
 * Each test writes synthetic 0x60-byte shader headers into a temporary directory owned by xUnit's
 * per-test instance, which Dispose deletes. One test instead calls TypedStorageAddress.IsBase
 * through reflection on a hand-built loop, since the IR types are internal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

public sealed class TranslateTests : IDisposable
{
    /// <summary>
    /// Word-0 header values handed to Sph; Passthrough is OR-ed onto Geometry to build the
    /// passthrough header that GeometryRequestContract uses.
    /// </summary>
    private const uint Vertex = 0x461, Geometry = 0x1061, Fragment = 0x1461, Passthrough = 1 << 24;
    /// <summary>
    /// Eight skip words as a JSON array, the count that case d shows is required; case e alters the
    /// second word, and g2's result must echo that word back as 4294967280.
    /// </summary>
    private const string Skip = "[268435455,4294967280,4294967295,4294967295,4294967295,4294967295,4294967295,4294967295]";
    /// <summary>
    /// A JSON fragment spliced into request objects; the c0 job expects both arrays to be echoed
    /// unchanged in its result.
    /// </summary>
    private const string C0 = "\"c0\":[7,1,2,3],\"c0_roots\":[3,0,5,0,0,0,0,0]";
    private readonly string _dir = Directory.CreateTempSubdirectory("totk_xlate").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // SPH：word 0 阶段，word 2 调用数，word 3 输出拓扑，word 4 最大输出顶点
    private string Sph(uint word0, uint invocations = 0, uint topology = 0, uint maxVertices = 0)
    {
        // 0x60 bytes is 24 words, and every word not set on the next line stays zero. For example,
        // Sph(Geometry, 2, 6, 4) gives words[2] = 0x02000000, words[3] = 0x06000000 and words[4] =
        // 4.
        uint[] words = new uint[0x60 / 4];
        (words[0], words[2], words[3], words[4]) = (word0, invocations << 24, topology << 24, maxVertices);
        // The name holds all four arguments, so equal calls share one file and rewrite the same
        // bytes, while different headers never collide.
        string path = Path.Combine(_dir, $"{word0:x}_{invocations}_{topology}_{maxVertices}.bin");
        File.WriteAllBytes(path, words.SelectMany(BitConverter.GetBytes).ToArray());
        return path;
    }

    private static (int Exit, string Out, string Err) Run(string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "totk_xlate.dll"));
        args.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        // Closing stdin after writing gives the child end of input; an empty input string still
        // closes it at once.
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read, so a child that fills the stderr
        // pipe cannot stall both processes.
        var err = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, err.Result);
    }

    private string[] Serve(params string[] jobs)
    {
        // Each job becomes one line of the form {"job":..., "out":dir}. Serve mode exits 0 even
        // when jobs fail; a failure shows only in that job's answer line.
        var (exit, output, _) = Run(string.Concat(jobs.Select(j => $"{{\"job\":{j},\"out\":\"{_dir}\"}}\n")), "--serve");
        Assert.Equal(0, exit);
        // Dropping empty entries keeps the trailing newline from counting as an answer.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    private JsonNode Result(string key) => JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, key + ".res.json")))!;

    private void AssertValid(string key)
    {
        using var validate = Process.Start(new ProcessStartInfo("spirv-val", Path.Combine(_dir, key + ".spv")) { RedirectStandardError = true })!;
        string err = validate.StandardError.ReadToEnd();
        validate.WaitForExit();
        Assert.True(validate.ExitCode == 0, key + ": " + err);
    }

    [Fact]
    public void ManifestTranslatesEveryJobAndReportsTheFailedOne()
    {
        string manifest = Path.Combine(_dir, "m.json");
        File.WriteAllText(manifest, $$"""
            [{"key":"v","stage":"vs","code":"{{Sph(Vertex)}}"},
             {"key":"f","stage":"fs","code":"{{Sph(Fragment)}}"},
             {"key":"g","stage":"gs","code":"{{Sph(Geometry, 2, 6, 4)}}","geometry_version":1,"gs_input":"lines_adjacency"},
             {"key":"c","stage":"cs","code":"{{Sph(0)}}","local":[8,4,2]},
             {"key":"bad","stage":"gs","code":"{{Sph(Geometry, 2, 6, 4)}}"}]
            """);

        var (exit, output, err) = Run("", manifest, _dir);

        // One failed job makes the exit code 1 while the other four still translate; stdout reads
        // "translation: 4 succeeded, 1 failed".
        Assert.Equal(1, exit);
        Assert.Equal("翻译 4 成功，1 失败", output.Trim());
        // bad is the GS job without geometry_version; the request contract rejects it, and no
        // bad.spv is left.
        Assert.StartsWith("【红】bad：InvalidDataException: GS requires geometry_version", err);
        Assert.False(File.Exists(Path.Combine(_dir, "bad.spv")));
        foreach (string key in new[] { "v", "f", "g", "c" })
        {
            AssertValid(key);
            Assert.Equal(key, (string)Result(key)["key"]!);
        }
        Assert.Equal("fs", (string)Result("f")["stage"]!);
        var geometry = Result("g")["geometry"]!;
        // From Sph(Geometry, 2, 6, 4) and gs_input lines_adjacency come 4 input vertices, topology
        // 6 reported as line_strip, 2 invocations and 4 maximum output vertices.
        Assert.Equal((4, "line_strip", 2, 4), ((int)geometry["input_vertices"]!, (string)geometry["output_topology"]!,
            (int)geometry["invocations"]!, (int)geometry["max_output_vertices"]!));
    }

    [Fact]
    public void ServeAnswersEachLine()
    {
        // Four input lines: a valid job writing into a subdirectory, a blank line that gets no
        // answer, text that is not JSON, and a job whose code file does not exist.
        var (exit, output, _) = Run($$"""
            {"job":{"key":"v","stage":"vs","code":"{{Sph(Vertex)}}"},"out":"{{_dir}}/served"}

            not json
            {"job":{"key":"lost","stage":"vs","code":"{{_dir}}/none.bin"},"out":"{{_dir}}"}
            """, "--serve");

        Assert.Equal(0, exit);
        string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.Equal("ok v", lines[0]);
        // A line that cannot be parsed has no key, so ? takes the key's place.
        Assert.StartsWith("fail ? JsonReaderException", lines[1]);
        Assert.StartsWith("fail lost FileNotFoundException", lines[2]);
        // Nothing in the test creates served, so the tool makes the out directory itself.
        Assert.True(File.Exists(Path.Combine(_dir, "served", "v.spv")));
    }

    [Theory]
    [InlineData("--probe-nvn2-c0", "probe-nvn2-c0: passed (6 checks)")]
    [InlineData("--probe-hwaoi-ir-banks", "probe-hwaoi-ir-banks: passed (11 checks)")]
    [InlineData("--probe-hwaoi-typed-storage-address", "typed storage address probe: 8212 checks")]
    public void ProbePasses(string probe, string expected)
    {
        var (exit, output, _) = Run("", probe);

        Assert.Equal(0, exit);
        Assert.Equal(expected, output.Trim());
    }

    [Fact]
    public void TypedStorageAddressDoesNotTakeTheLoopBackEdge()
    {
        var assembly = typeof(Ryujinx.Graphics.Shader.IGpuAccessor).Assembly;
        Type Ir(string name) => assembly.GetType("Ryujinx.Graphics.Shader.IntermediateRepresentation." + name, true)!;
        object Helper(string name, params object[] args) => Ir("OperandHelper").GetMethod(name)!.Invoke(null, args)!;
        // Blocks 0, 1 and 2 are the preheader, loop header and body; setting header.Next to body
        // also makes header body's only predecessor.
        object preheader = Activator.CreateInstance(Ir("BasicBlock"), 0)!, header = Activator.CreateInstance(Ir("BasicBlock"), 1)!, body = Activator.CreateInstance(Ir("BasicBlock"), 2)!;
        Ir("BasicBlock").GetProperty("Next")!.SetValue(header, body);
        var condition = Array.CreateInstance(Ir("Operand"), 1);
        condition.SetValue(Helper("Argument", 0), 0);
        // header ends in BranchIfFalse on argument 0, so GetGuard(body) finds a guard and Resolve
        // goes on to try the phis.
        Ir("BasicBlock").GetMethod("Append")!.Invoke(header, new[] { Activator.CreateInstance(Ir("Operation"), Enum.Parse(Ir("Instruction"), "BranchIfFalse"), Helper("Label"), condition)! });
        // 循环头的 Phi：body 跳回 header，回边上的值属于下一次迭代
        object Phi(int word)
        {
            object dest = Helper("Local"), phi = Activator.CreateInstance(Ir("PhiNode"), dest)!;
            phi.GetType().GetMethod("AddSource")!.Invoke(phi, new[] { preheader, Helper("Const", 0) });
            phi.GetType().GetMethod("AddSource")!.Invoke(phi, new[] { body, Helper("Cbuf", 0, word) });
            return dest;
        }
        var isBase = assembly.GetType("Ryujinx.Graphics.Shader.Translation.Optimizations.TypedStorageAddress", true)!.GetMethod("IsBase")!;

        // Phi(8) and Phi(9) each have an input from body itself (index 2, not below body's own
        // index 2), so GetGuardedSource gives null. The phis stay unresolved and are neither
        // constant-buffer reads nor adds, so IsBase returns false instead of pairing cb[0][8] with
        // cb[0][9].
        Assert.False((bool)isBase.Invoke(null, new[] { body, Phi(8), Phi(9), 0, 8 })!);
    }

    [Fact]
    public void GeometryRequestContract()
    {
        string gs = Sph(Geometry, 1, 7, 3), pass = Sph(Geometry | Passthrough, 1, 7, 1);
        string[] answers = Serve(
            $$"""{"key":"g1","stage":"gs","code":"{{gs}}","geometry_version":1,"gs_input":"triangles"}""",
            $$"""{"key":"g2","stage":"gs","code":"{{pass}}","geometry_version":2,"gs_input":"triangles","gs_passthrough_skip":{{Skip}}}""",
            $$"""{"key":"a","stage":"gs","code":"{{pass}}","geometry_version":1,"gs_input":"triangles"}""",
            $$"""{"key":"b","stage":"gs","code":"{{gs}}","geometry_version":1,"gs_input":"triangles","gs_passthrough_skip":{{Skip}}}""",
            $$"""{"key":"c","stage":"gs","code":"{{gs}}","geometry_version":2,"gs_input":"triangles","gs_passthrough_skip":{{Skip}}}""",
            $$"""{"key":"d","stage":"gs","code":"{{pass}}","geometry_version":2,"gs_input":"triangles","gs_passthrough_skip":[1,2]}""",
            $$"""{"key":"e","stage":"gs","code":"{{pass}}","geometry_version":2,"gs_input":"triangles","gs_passthrough_skip":{{Skip.Replace("4294967280", "4294967281")}}}""",
            $$"""{"key":"f","stage":"gs","code":"{{pass}}","geometry_version":2,"gs_input":"triangles","gs_passthrough_skip":{{Skip}},"c0_version":2,{{C0}}}""",
            $$"""{"key":"h","stage":"gs","code":"{{gs}}","geometry_version":1,"gs_input":"quads"}""",
            $$"""{"key":"i","stage":"vs","code":"{{Sph(Vertex)}}","gs_input":"triangles"}""",
            $$"""{"key":"j","stage":"vs","code":"{{gs}}"}""");

        // Answers come one per job in request order. a is a passthrough header at version 1, b has
        // skip words at version 1, and c is version 2 without a passthrough header. d has two skip
        // words, e has an altered skip word, and f puts a c0 layout on a GS. h has an unknown
        // input topology, i has a geometry field on a vertex job, and j has a GS header on a
        // vertex job.
        Assert.Equal(new[]
        {
            "ok g1",
            "ok g2",
            "fail a NotSupportedException: Passthrough GS requires explicit downstream varying linkage",
            "fail b InvalidDataException: Passthrough skip words require geometry_version 2",
            "fail c InvalidDataException: geometry_version 2 requires a passthrough GS SPH",
            "fail d InvalidDataException: Portable passthrough requires exactly eight uint32 skip words",
            "fail e NotSupportedException: Portable passthrough requires whole user vec4 attributes",
            "fail f InvalidDataException: Portable passthrough does not accept a compute driver layout",
            "fail h InvalidDataException: Unsupported GS input topology: quads",
            "fail i InvalidDataException: Geometry fields require the GS stage",
            "fail j InvalidDataException: Geometry SPH requires the GS request contract",
        }, answers);
        AssertValid("g2");
        Assert.Equal(2, (int)Result("g2")["geometry_version"]!);
        // Read as long because 4294967280 does not fit in an int.
        Assert.Equal(4294967280, (long)Result("g2")["gs_passthrough_skip"]![1]!);
        Assert.True((bool)Result("g2")["geometry"]!["source_passthrough"]!);
        // A missing property reads as null, so a version 1 result carries no skip words.
        Assert.Null(Result("g1")["gs_passthrough_skip"]);
    }

    [Fact]
    public void ComputeLayoutAndProtocolVersions()
    {
        string cs = Sph(0);
        string[] answers = Serve(
            $$"""{"key":"c0","stage":"cs","code":"{{cs}}","c0_version":2,{{C0}},"storage_candidates_version":1,"hwaoi_ir_banks":1}""",
            $$"""{"key":"old","stage":"cs","code":"{{cs}}",{{C0}}}""",
            $$"""{"key":"big","stage":"cs","code":"{{cs}}","c0_version":2,"c0":[32,16,16,128],"c0_roots":[64,64,64,64,0,0,0,0]}""",
            $$"""{"key":"vs1","stage":"vs","code":"{{Sph(Vertex)}}","storage_candidates_version":1}""",
            $$"""{"key":"sc2","stage":"cs","code":"{{cs}}","storage_candidates_version":2}""",
            $$"""{"key":"b2","stage":"cs","code":"{{cs}}","hwaoi_ir_banks":2}""",
            $$"""{"key":"plain","stage":"cs","code":"{{cs}}"}""");

        // old lacks c0_version, and big's values exceed the host layout. vs1 asks for storage
        // candidates outside NVN 2 compute, sc2 and b2 use unsupported versions, and plain sets
        // none of these fields.
        Assert.Equal(new[]
        {
            "ok c0",
            "fail old InvalidDataException: NVN 2 compute requires root layout version 2; regenerate shader inputs",
            "fail big InvalidDataException: NVN 2 compute parameter block exceeds the host layout",
            "fail vs1 InvalidDataException: storage candidates v1 requires NVN 2 compute root layout version 2",
            "fail sc2 InvalidDataException: unsupported storage_candidates_version; expected integer 0 or 1",
            "fail b2 InvalidDataException: hwaoi_ir_banks must be integer protocol version 1",
            "ok plain",
        }, answers);
        var result = Result("c0");
        Assert.Equal("[7,1,2,3]", result["c0"]!.ToJsonString());
        Assert.Equal("[3,0,5,0,0,0,0,0]", result["c0_roots"]!.ToJsonString());
        Assert.Equal((2, 1), ((int)result["c0_version"]!, (int)result["storage_candidates_version"]!));
        AssertValid("c0");
        // OpName strings are stored as UTF-8 bytes in the module, so reading the binary as text is
        // enough to find the bank names.
        string banks = File.ReadAllText(Path.Combine(_dir, "c0.spv"));
        Assert.True(banks.Contains("hwaoi_gpr") && banks.Contains("hwaoi_pred") && banks.Contains("hwaoi_flag"));
        Assert.DoesNotContain("hwaoi_", File.ReadAllText(Path.Combine(_dir, "plain.spv")));
    }
}
