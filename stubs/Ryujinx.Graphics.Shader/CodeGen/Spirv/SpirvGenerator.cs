// Stand-in for Ryujinx's SPIR-V code generator (not served by any registry): writes a module with the stage's
// entry point and execution modes, and the Hwaoi register banks when asked; it emits none of the shader's code.

using Ryujinx.Graphics.Shader.Translation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Ryujinx.Graphics.Shader.CodeGen.Spirv
{
    static class SpirvGenerator
    {
        public const uint OpName = 5;
        public const uint OpTypeBool = 20;
        public const uint OpTypeInt = 21;
        public const uint OpTypeArray = 28;
        public const uint OpTypePointer = 32;
        public const uint OpConstant = 43;
        public const uint OpVariable = 59;
        public const uint StorageClassPrivate = 6;

        private const uint OpMemoryModel = 14;
        private const uint OpEntryPoint = 15;
        private const uint OpExecutionMode = 16;
        private const uint OpCapability = 17;
        private const uint OpTypeVoid = 19;
        private const uint OpTypeFunction = 33;
        private const uint OpFunction = 54;
        private const uint OpFunctionEnd = 56;
        private const uint OpLabel = 248;
        private const uint OpReturn = 253;

        public static byte[] Generate(ShaderProgramInfo info, int outputTopology, IGpuAccessor gpuAccessor, TranslationFlags flags)
        {
            List<uint> header = new();
            List<uint> names = new();
            List<uint> types = new();
            uint bound = 1;
            uint main = bound++;

            (uint capability, uint model) = info.Stage switch
            {
                ShaderStage.Vertex => (1u, 0u),
                ShaderStage.TessellationControl => (3u, 1u),
                ShaderStage.TessellationEvaluation => (3u, 2u),
                ShaderStage.Geometry => (2u, 3u),
                ShaderStage.Fragment => (1u, 4u),
                ShaderStage.Compute => (1u, 5u),
                _ => throw new InvalidDataException("Unsupported shader stage " + info.Stage),
            };

            Emit(header, OpCapability, capability);
            Emit(header, OpMemoryModel, 0, 1);
            // The entry point lists no interface variable ids after its name, unlike Ryujinx's
            // generator, which lists the shader's inputs and outputs there.
            Emit(header, OpEntryPoint, [model, main, .. LiteralString("main")]);

            switch (info.Stage)
            {
                case ShaderStage.Compute:
                    Emit(header, OpExecutionMode, main, 17,
                        (uint)gpuAccessor.QueryComputeLocalSizeX(),
                        (uint)gpuAccessor.QueryComputeLocalSizeY(),
                        (uint)gpuAccessor.QueryComputeLocalSizeZ());
                    break;
                case ShaderStage.Geometry:
                    Emit(header, OpExecutionMode, main, 0, (uint)info.ThreadsPerInputPrimitive);
                    Emit(header, OpExecutionMode, main, 19 + (uint)gpuAccessor.GeometryInput);
                    Emit(header, OpExecutionMode, main, 26, (uint)info.GeometryMaxOutputVertices);
                    Emit(header, OpExecutionMode, main, outputTopology switch
                    {
                        1 => 27u,
                        6 => 28u,
                        7 => 29u,
                        _ => throw new InvalidDataException("Unsupported geometry output topology " + outputTopology),
                    });
                    break;
                case ShaderStage.Fragment:
                    Emit(header, OpExecutionMode, main, 7);
                    break;
            }

            if (flags.HasFlag(TranslationFlags.HwaoiIrBanks))
            {
                uint uintType = bound++;
                uint boolType = bound++;

                Emit(types, OpTypeInt, uintType, 32, 0);
                Emit(types, OpTypeBool, boolType);

                foreach ((string name, int length, bool isBool) in HwaoiPrivateRegisters.Banks)
                {
                    uint lengthId = bound++;
                    uint arrayType = bound++;
                    uint pointerType = bound++;
                    uint variable = bound++;

                    Emit(types, OpConstant, uintType, lengthId, (uint)length);
                    Emit(types, OpTypeArray, arrayType, isBool ? boolType : uintType, lengthId);
                    Emit(types, OpTypePointer, pointerType, StorageClassPrivate, arrayType);
                    Emit(types, OpVariable, pointerType, variable, StorageClassPrivate);
                    Emit(names, OpName, [variable, .. LiteralString("hwaoi_" + name)]);
                }
            }

            uint voidType = bound++;
            uint functionType = bound++;

            Emit(types, OpTypeVoid, voidType);
            Emit(types, OpTypeFunction, functionType, voidType);
            Emit(types, OpFunction, voidType, main, 0, functionType);
            Emit(types, OpLabel, bound++);
            Emit(types, OpReturn);
            Emit(types, OpFunctionEnd);

            List<uint> module = [0x07230203, 0x00010000, 0, bound, 0, .. header, .. names, .. types];

            return MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(module)).ToArray();
        }

        private static void Emit(List<uint> section, uint op, params uint[] operands)
        {
            section.Add(((uint)(operands.Length + 1) << 16) | op);
            section.AddRange(operands);
        }

        private static uint[] LiteralString(string value)
        {
            byte[] bytes = new byte[(Encoding.UTF8.GetByteCount(value) / 4 + 1) * 4];

            Encoding.UTF8.GetBytes(value, bytes);

            return MemoryMarshal.Cast<byte, uint>(bytes).ToArray();
        }
    }
}
