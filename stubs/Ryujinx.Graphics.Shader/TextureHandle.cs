// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader
{
    public static class TextureHandle
    {
        public static (int, int) UnpackOffsets(int handle)
        {
            return (handle & 0x3fff, (handle >> 14) & 0x3fff);
        }
    }
}
