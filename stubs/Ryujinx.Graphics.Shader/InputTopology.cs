// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader
{
    public enum InputTopology
    {
        Points,
        Lines,
        LinesAdjacency,
        Triangles,
        TrianglesAdjacency,
    }
}
