// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader.Translation
{
    public static class Translator
    {
        public static TranslatorContext CreateContext(ulong address, IGpuAccessor gpuAccessor, TranslationOptions options)
        {
            return new TranslatorContext(address, gpuAccessor, options);
        }
    }
}
