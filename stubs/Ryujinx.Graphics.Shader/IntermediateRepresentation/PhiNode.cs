// Stand-in for Ryujinx's shader IR (not served by any registry): only the members TypedStorageAddress and its probe use.

using System.Collections.Generic;

namespace Ryujinx.Graphics.Shader.IntermediateRepresentation
{
    class PhiNode : INode
    {
        private readonly List<(BasicBlock Block, Operand Operand)> _sources = new();

        public int SourcesCount => _sources.Count;

        public PhiNode(Operand dest)
        {
            dest.AsgOp = this;
        }

        public void AddSource(BasicBlock block, Operand operand)
        {
            _sources.Add((block, operand));
        }

        public BasicBlock GetBlock(int index)
        {
            return _sources[index].Block;
        }

        public Operand GetSource(int index)
        {
            return _sources[index].Operand;
        }
    }
}
