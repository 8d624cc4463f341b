// Stand-in for Ryujinx's shader IR (not served by any registry): only the members TypedStorageAddress and its probe use.

namespace Ryujinx.Graphics.Shader.IntermediateRepresentation
{
    enum OperandType
    {
        Argument,
        Constant,
        ConstantBuffer,
        Label,
        LocalVariable,
    }
}
