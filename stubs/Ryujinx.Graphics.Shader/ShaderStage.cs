// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader
{
    public enum ShaderStage
    {
        Compute,
        Vertex,
        TessellationControl,
        TessellationEvaluation,
        Geometry,
        Fragment,
    }
}
