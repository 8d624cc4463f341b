// Stand-in for Ryujinx's shader IR (not served by any registry): only the members TypedStorageAddress and its probe use.

using System.Collections.Generic;

namespace Ryujinx.Graphics.Shader.IntermediateRepresentation
{
    class BasicBlock
    {
        private readonly LinkedList<INode> _operations = new();
        private BasicBlock _next;

        public int Index { get; }

        public List<BasicBlock> Predecessors { get; } = new();

        public BasicBlock Next
        {
            get => _next;
            set
            {
                _next = value;
                value?.Predecessors.Add(this);
            }
        }

        public BasicBlock(int index)
        {
            Index = index;
        }

        public void Append(INode node)
        {
            _operations.AddLast(node);
        }

        public INode GetLastOp()
        {
            return _operations.Last?.Value;
        }
    }
}
