// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

using Ryujinx.Graphics.Shader.CodeGen.Spirv;
using System;
using System.Runtime.InteropServices;

namespace Ryujinx.Graphics.Shader.Translation
{
    public class TranslatorContext
    {
        private const int HeaderSize = 0x50;

        private readonly ulong _address;
        private readonly IGpuAccessor _gpuAccessor;
        private readonly TranslationOptions _options;

        internal int GeometryPassthroughAttributes { get; private set; }

        internal TranslatorContext(ulong address, IGpuAccessor gpuAccessor, TranslationOptions options)
        {
            _address = address;
            _gpuAccessor = gpuAccessor;
            _options = options;
        }

        public void SetGeometryPassthroughAttributes(int mask)
        {
            GeometryPassthroughAttributes = mask;
        }

        /// <summary>
        /// This stub decodes no instructions. It reads only the header fields for stage and
        /// geometry and passes them to SpirvGenerator.Generate, whereas the real translator decodes
        /// and translates the shader code.
        /// </summary>
        public ShaderProgram Translate(bool asCompute)
        {
            ShaderStage stage = ShaderStage.Compute;
            int invocations = 0;
            int outputTopology = 0;
            int maxOutputVertices = 0;

            if (!asCompute && !_options.Flags.HasFlag(TranslationFlags.Compute))
            {
                ReadOnlySpan<uint> header = MemoryMarshal.Cast<ulong, uint>(_gpuAccessor.GetCode(_address, HeaderSize))[..(HeaderSize / 4)];

                stage = (ShaderStage)((header[0] >> 10) & 0xf);

                if (stage == ShaderStage.Geometry)
                {
                    invocations = (int)(header[2] >> 24);
                    outputTopology = (int)((header[3] >> 24) & 0xf);
                    maxOutputVertices = (int)(header[4] & 0xfff);
                }
            }

            ShaderProgramInfo info = new(stage, invocations, maxOutputVertices);

            return new ShaderProgram(info, SpirvGenerator.Generate(info, outputTopology, _gpuAccessor, _options.Flags));
        }
    }
}
