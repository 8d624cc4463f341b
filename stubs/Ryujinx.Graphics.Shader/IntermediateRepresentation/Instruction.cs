// Stand-in for Ryujinx's shader IR (not served by any registry): only the members TypedStorageAddress and its probe use.

namespace Ryujinx.Graphics.Shader.IntermediateRepresentation
{
    enum Instruction
    {
        Add,
        BitwiseAnd,
        BranchIfFalse,
        BranchIfTrue,
        CompareLessU32,
        ConditionalSelect,
        Copy,
        Load,
        ShiftLeft,
        ShiftRightU32,
    }
}
