// Stand-in for Ryujinx's shader IR (not served by any registry): only the members TypedStorageAddress and its probe use.

namespace Ryujinx.Graphics.Shader.IntermediateRepresentation
{
    class Operation : INode
    {
        private readonly Operand[] _sources;

        public Instruction Inst { get; }

        public Operation(Instruction inst, Operand dest, params Operand[] sources)
        {
            Inst = inst;
            _sources = sources;

            dest.AsgOp = this;
        }

        public Operand GetSource(int index)
        {
            return _sources[index];
        }
    }
}
