// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

using System;
using System.Collections.Generic;

namespace Ryujinx.Graphics.Shader
{
    public class ShaderProgramInfo
    {
        /// <summary>
        /// These lists are always empty in this stub, unlike the real class, whose constructor
        /// fills them from the translated shader.
        /// </summary>
        public IReadOnlyCollection<BufferDescriptor> CBuffers { get; } = Array.Empty<BufferDescriptor>();
        public IReadOnlyCollection<BufferDescriptor> SBuffers { get; } = Array.Empty<BufferDescriptor>();
        public IReadOnlyCollection<TextureDescriptor> Textures { get; } = Array.Empty<TextureDescriptor>();
        public IReadOnlyCollection<TextureDescriptor> Images { get; } = Array.Empty<TextureDescriptor>();

        public ShaderStage Stage { get; }
        public int ThreadsPerInputPrimitive { get; }
        public int GeometryMaxOutputVertices { get; }
        public bool UsesFragCoord { get; }
        public int FragmentOutputMap { get; }

        internal ShaderProgramInfo(ShaderStage stage, int threadsPerInputPrimitive, int geometryMaxOutputVertices)
        {
            Stage = stage;
            ThreadsPerInputPrimitive = threadsPerInputPrimitive;
            GeometryMaxOutputVertices = geometryMaxOutputVertices;
        }
    }
}
