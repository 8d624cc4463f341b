/*
 * Checks that translating a one-instruction compute shader to SPIR-V declares one Private array
 * per Banks entry when the HwaoiIrBanks flag is set, and none when it is not. Probe translates
 * twice through TranslateProbe, which gives ProbeGpuAccessor's single EXIT instruction to the
 * translator. ReadPrivateArrays then walks the returned module and recovers each Private
 * variable's name, element type instruction and length. The arrays are compared against Banks in
 * declaration order, and the first mismatch throws InvalidDataException; otherwise a pass message
 * with the check count is returned.
 */
using Ryujinx.Graphics.Shader.Translation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using static Ryujinx.Graphics.Shader.CodeGen.Spirv.SpirvGenerator;

namespace Ryujinx.Graphics.Shader.CodeGen
{
    /// <summary>
    /// Protocol 1 of hwaoi_ir_banks: the IR registers live in per-invocation (Private) arrays, one bank per register kind.
    /// RZ and PT have no slot.
    /// </summary>
    public static class HwaoiPrivateRegisters
    {
        /// <summary>
        /// Order matters: Probe matches the Nth Private array found in the module against the Nth
        /// entry here. IsBool expects an OpTypeBool element, and false expects an unsigned 32-bit
        /// integer.
        /// </summary>
        public static readonly (string Name, int Length, bool IsBool)[] Banks =
        {
            ("gpr", 255, false),
            ("pred", 7, true),
            ("flag", 4, true),
        };

        public static string Probe()
        {
            int checks = 0;

            void Check(bool condition, string message)
            {
                checks++;

                if (!condition)
                {
                    throw new InvalidDataException("probe-hwaoi-ir-banks failed: " + message);
                }
            }

            Check(ReadPrivateArrays(TranslateProbe(0)).Count == 0, "banks declared without the flag");

            List<(string Name, uint[] Element, uint Length)> arrays = ReadPrivateArrays(TranslateProbe(TranslationFlags.HwaoiIrBanks));

            Check(arrays.Count == Banks.Length, $"{arrays.Count} private arrays, expected {Banks.Length}");

            for (int index = 0; index < Banks.Length; index++)
            {
                (string name, int length, bool isBool) = Banks[index];
                (string arrayName, uint[] element, uint arrayLength) = arrays[index];
                uint elementOp = element[0] & 0xffff;

                Check(arrayName == "hwaoi_" + name, $"bank {index} is named {arrayName}, expected hwaoi_{name}");
                // For OpTypeInt, words 2 and 3 are width and signedness, so 32 and 0 mean an
                // unsigned 32-bit integer.
                Check(isBool ? elementOp == OpTypeBool : elementOp == OpTypeInt && element[2] == 32 && element[3] == 0, $"hwaoi_{name} element type");
                Check(arrayLength == length, $"hwaoi_{name} has {arrayLength} elements, expected {length}");
            }

            return $"probe-hwaoi-ir-banks: passed ({checks} checks)";
        }

        private static byte[] TranslateProbe(TranslationFlags flags)
        {
            TranslationOptions options = new(TargetLanguage.Spirv, TargetApi.Vulkan, TranslationFlags.Compute | flags);

            return Translator.CreateContext(0, new ProbeGpuAccessor(), options).Translate(false).BinaryCode;
        }

        private static List<(string, uint[], uint)> ReadPrivateArrays(byte[] code)
        {
            ReadOnlySpan<uint> words = MemoryMarshal.Cast<byte, uint>(code);
            Dictionary<uint, string> names = new();
            Dictionary<uint, uint[]> results = new();
            List<(string, uint[], uint)> arrays = new();

            // Word 5 is the first instruction after the five-word SPIR-V header. The high 16 bits
            // of each instruction's first word give its word count, which advances the offset.
            for (int offset = 5; offset < words.Length; offset += (int)(words[offset] >> 16))
            {
                uint[] instruction = words.Slice(offset, (int)(words[offset] >> 16)).ToArray();

                switch (instruction[0] & 0xffff)
                {
                    case OpName:
                        names[instruction[1]] = Encoding.UTF8.GetString(MemoryMarshal.AsBytes(instruction.AsSpan(2))).TrimEnd('\0');
                        break;
                    case OpTypeBool or OpTypeInt or OpTypeArray or OpTypePointer:
                        results[instruction[1]] = instruction;
                        break;
                    case OpConstant:
                        results[instruction[2]] = instruction;
                        break;
                    // Follows the pointer type to its pointee array through word 3. In the array
                    // type, word 2 is the element type id and word 3 is the length constant id,
                    // whose value sits in word 3 of OpConstant. An id not seen earlier makes the
                    // indexer throw KeyNotFoundException.
                    case OpVariable when instruction[3] == StorageClassPrivate:
                        uint[] array = results[results[instruction[1]][3]];

                        arrays.Add((names.GetValueOrDefault(instruction[2]), results[array[2]], results[array[3]][3]));
                        break;
                }
            }

            return arrays;
        }

        private sealed class ProbeGpuAccessor : IGpuAccessor
        {
            private static readonly ulong[] _code = { 0xe30000000007000fUL }; // EXIT

            public InputTopology GeometryInput => InputTopology.Points;

            public ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize) => _code;

            public int QueryComputeLocalSizeX() => 1;

            public int QueryComputeLocalSizeY() => 1;

            public int QueryComputeLocalSizeZ() => 1;
        }
    }
}
