// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

using System;

namespace Ryujinx.Graphics.Shader
{
    [Flags]
    public enum SamplerType
    {
        Texture1D = 1,
        TextureBuffer,
        Texture2D,
        Texture3D,
        TextureCube,

        Array = 1 << 8,
        Multisample = 1 << 9,
    }
}
