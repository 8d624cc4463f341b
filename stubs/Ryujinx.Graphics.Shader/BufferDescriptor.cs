// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader
{
    public readonly struct BufferDescriptor
    {
        public int Binding { get; }
        public int Slot { get; }
        public int SbCbSlot { get; }
        public int SbCbOffset { get; }
        public int Flags { get; }
    }
}
