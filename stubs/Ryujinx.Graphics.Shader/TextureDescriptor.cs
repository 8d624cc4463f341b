// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader
{
    public readonly struct TextureDescriptor
    {
        public int Binding { get; }
        public SamplerType Type { get; }
        public TextureFormat Format { get; }
        public int CbufSlot { get; }
        public int HandleIndex { get; }
        public int ArrayLength { get; }
        public bool Separate { get; }
        public int Flags { get; }
    }
}
