// Stand-in for Ryujinx's shader translator (not served by any registry): only the members totk_xlate calls.

namespace Ryujinx.Graphics.Shader
{
    public class ShaderProgram
    {
        public ShaderProgramInfo Info { get; }
        public byte[] BinaryCode { get; }

        internal ShaderProgram(ShaderProgramInfo info, byte[] binaryCode)
        {
            Info = info;
            BinaryCode = binaryCode;
        }
    }
}
