// Stand-in for Ryujinx's shader IR (not served by any registry): only the members TypedStorageAddress and its probe use.

namespace Ryujinx.Graphics.Shader.IntermediateRepresentation
{
    static class OperandHelper
    {
        public static Operand Argument(int value)
        {
            return new Operand(OperandType.Argument, value);
        }

        public static Operand Cbuf(int slot, int offset)
        {
            return new Operand(OperandType.ConstantBuffer, (slot << 16) | offset);
        }

        public static Operand Const(int value)
        {
            return new Operand(OperandType.Constant, value);
        }

        public static Operand Label()
        {
            return new Operand(OperandType.Label);
        }

        public static Operand Local()
        {
            return new Operand(OperandType.LocalVariable);
        }
    }
}
