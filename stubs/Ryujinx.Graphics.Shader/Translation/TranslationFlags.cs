// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

using System;

namespace Ryujinx.Graphics.Shader.Translation
{
    [Flags]
    public enum TranslationFlags
    {
        DebugMode = 1 << 0,
        Compute = 1 << 1,
        HwaoiIrBanks = 1 << 2,
    }
}
