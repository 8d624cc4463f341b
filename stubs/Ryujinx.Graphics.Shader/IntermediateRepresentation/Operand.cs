// Stand-in for Ryujinx's shader IR (not served by any registry): only the members TypedStorageAddress and its probe use.

namespace Ryujinx.Graphics.Shader.IntermediateRepresentation
{
    class Operand
    {
        public OperandType Type { get; }
        public int Value { get; }

        public INode AsgOp { get; set; }

        public Operand(OperandType type, int value = 0)
        {
            Type = type;
            Value = value;
        }

        public int GetCbufSlot()
        {
            return (Value >> 16) & 0xffff;
        }

        public int GetCbufOffset()
        {
            return Value & 0xffff;
        }
    }
}
