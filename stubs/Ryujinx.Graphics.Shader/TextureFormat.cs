// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader
{
    public enum TextureFormat
    {
        R8G8B8A8Unorm,
        R32Uint,
    }
}
