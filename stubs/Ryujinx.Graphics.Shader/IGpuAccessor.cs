// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

using System;

namespace Ryujinx.Graphics.Shader
{
    public interface IGpuAccessor
    {
        InputTopology GeometryInput { get; }

        ReadOnlySpan<ulong> GetCode(ulong address, int minimumSize);

        int QueryComputeLocalSizeX();

        int QueryComputeLocalSizeY();

        int QueryComputeLocalSizeZ();
    }
}
