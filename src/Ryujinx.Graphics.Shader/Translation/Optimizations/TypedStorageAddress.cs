/*
 * Decides whether two 32-bit IR operands form a 64-bit address that starts as the consecutive
 * constant-buffer words cb[slot][word] and cb[slot][word + 1], possibly followed by 64-bit offset
 * additions. IsBase undoes one addition at a time by matching the low add, a carry built from an
 * unsigned compare, and the high add. It then recurses on the base halves until both are
 * constant-buffer reads. Each operand first goes through Resolve, which looks through copies and
 * through phis that a fall-through guard of the block given to IsBase lets it pick.
 */
using Ryujinx.Graphics.Shader.IntermediateRepresentation;
using System;

namespace Ryujinx.Graphics.Shader.Translation.Optimizations
{
    static class TypedStorageAddress
    {
        /// <summary>
        /// Proves that (low, high) is the 64-bit pointer read from cb[slot][word] and cb[slot][word + 1],
        /// plus 64-bit offsets added with a correct carry.
        /// </summary>
        public static bool IsBase(BasicBlock block, Operand low, Operand high, int slot, int word)
        {
            low = Resolve(block, low);
            high = Resolve(block, high);

            if (low.Type == OperandType.ConstantBuffer && high.Type == OperandType.ConstantBuffer)
            {
                return low.GetCbufSlot() == slot && low.GetCbufOffset() == word &&
                       high.GetCbufSlot() == slot && high.GetCbufOffset() == word + 1;
            }

            if (GetOperation(block, low, Instruction.Add) is not Operation lowAdd ||
                GetOperation(block, high, Instruction.Add) is not Operation highAdd)
            {
                return false;
            }

            for (int baseIndex = 0; baseIndex < 2; baseIndex++)
            {
                Operand baseLow = lowAdd.GetSource(baseIndex);
                Operand addend = Resolve(block, lowAdd.GetSource(1 - baseIndex));

                for (int carryIndex = 0; carryIndex < 2; carryIndex++)
                {
                    // Both source orders of each add are tried. Example with slot 0, word 8: t =
                    // cb[0][8], u = cb[0][9], low = t + 16, c = select(low <u t, 1, 0), high = u +
                    // c. Here baseIndex 0 gives baseLow t and addend 16, carryIndex 1 finds c,
                    // GetBaseHigh returns u, and IsBase(t, u) ends in the base case.
                    if (IsCarry(block, highAdd.GetSource(carryIndex), low, baseLow) &&
                        GetBaseHigh(block, highAdd.GetSource(1 - carryIndex), addend) is Operand baseHigh &&
                        IsBase(block, baseLow, baseHigh, slot, word))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts select(cond, 1, 0) or cond &amp; 1 with the constant on either side, where cond
        /// must be low &lt;u baseLow with the sum on the left. That compare is true exactly when
        /// the 32-bit add wrapped; for example 0xFFFFFFF0 + 0x20 gives 0x10, which is below
        /// 0xFFFFFFF0.
        /// </summary>
        private static bool IsCarry(BasicBlock block, Operand carry, Operand low, Operand baseLow)
        {
            Operand condition = null;

            if (GetOperation(block, carry, Instruction.ConditionalSelect) is Operation select &&
                IsConst(block, select.GetSource(1), 1) &&
                IsConst(block, select.GetSource(2), 0))
            {
                condition = select.GetSource(0);
            }
            else if (GetOperation(block, carry, Instruction.BitwiseAnd) is Operation mask)
            {
                condition = GetOther(mask, source => IsConst(block, source, 1));
            }

            return condition != null &&
                   GetOperation(block, condition, Instruction.CompareLessU32) is Operation compare &&
                   IsSame(block, compare.GetSource(0), low) &&
                   IsSame(block, compare.GetSource(1), baseLow);
        }

        /// <summary>
        /// Returns what is left of the high add once the offset's high word is removed, or null if
        /// that word is not found. A negative constant addend is sign-extended, so rest must be
        /// baseHigh + -1. For x &lt;&lt; s with s from 1 to 31, rest must be baseHigh + (x
        /// &gt;&gt;u (32 - s)); for example s = 4 needs x &gt;&gt;u 28. Any other addend counts as
        /// high word zero, and rest is returned unchanged.
        /// </summary>
        private static Operand GetBaseHigh(BasicBlock block, Operand rest, Operand addend)
        {
            if (addend.Type == OperandType.Constant && addend.Value < 0)
            {
                return GetOperation(block, rest, Instruction.Add) is Operation add
                    ? GetOther(add, source => IsConst(block, source, -1))
                    : null;
            }

            if (GetOperation(block, addend, Instruction.ShiftLeft) is Operation shiftLeft &&
                Resolve(block, shiftLeft.GetSource(1)) is { Type: OperandType.Constant, Value: >= 1 and <= 31 } shift)
            {
                return GetOperation(block, rest, Instruction.Add) is Operation add
                    ? GetOther(add, source =>
                        GetOperation(block, source, Instruction.ShiftRightU32) is Operation shiftRight &&
                        IsSame(block, shiftRight.GetSource(0), shiftLeft.GetSource(0)) &&
                        IsConst(block, shiftRight.GetSource(1), 32 - shift.Value))
                    : null;
            }

            return rest;
        }

        private static Operand GetOther(Operation operation, Func<Operand, bool> match)
        {
            for (int index = 0; index < 2; index++)
            {
                if (match(operation.GetSource(index)))
                {
                    return operation.GetSource(1 - index);
                }
            }

            return null;
        }

        private static Operation GetOperation(BasicBlock block, Operand operand, Instruction inst)
        {
            return Resolve(block, operand).AsgOp is Operation operation && operation.Inst == inst ? operation : null;
        }

        private static bool IsConst(BasicBlock block, Operand operand, int value)
        {
            operand = Resolve(block, operand);

            return operand.Type == OperandType.Constant && operand.Value == value;
        }

        /// <summary>
        /// Separate Operand objects can hold the same constant or constant-buffer word, so those
        /// compare by value; every other kind must be the same object.
        /// </summary>
        private static bool IsSame(BasicBlock block, Operand x, Operand y)
        {
            x = Resolve(block, x);
            y = Resolve(block, y);

            return x == y || (x.Type == y.Type && x.Type switch
            {
                OperandType.Constant => x.Value == y.Value,
                OperandType.ConstantBuffer => x.GetCbufSlot() == y.GetCbufSlot() && x.GetCbufOffset() == y.GetCbufOffset(),
                _ => false,
            });
        }

        /// <summary>
        /// Loops so that chains such as a copy of a phi of a copy are followed, and stops at the
        /// first operand that neither rule can step through.
        /// </summary>
        private static Operand Resolve(BasicBlock block, Operand operand)
        {
            while (true)
            {
                if (operand.AsgOp is Operation { Inst: Instruction.Copy } copy)
                {
                    operand = copy.GetSource(0);
                }
                else if (operand.AsgOp is PhiNode phi && GetGuard(block) is Operation guard && GetGuardedSource(block, phi, guard) is Operand source)
                {
                    operand = source;
                }
                else
                {
                    return operand;
                }
            }
        }

        /// <summary>
        /// Takes the single phi input whose incoming block falls through a branch of the same
        /// instruction on the same condition operand (compared by reference) as the current block's
        /// guard. The phi stays unresolved if any incoming block's index is not below the current
        /// one, such as a body feeding its own loop-header phi, or if a second input matches.
        /// </summary>
        private static Operand GetGuardedSource(BasicBlock block, PhiNode phi, Operation guard)
        {
            Operand source = null;

            for (int index = 0; index < phi.SourcesCount; index++)
            {
                if (phi.GetBlock(index).Index >= block.Index)
                {
                    return null;
                }

                if (GetGuard(phi.GetBlock(index)) is Operation other &&
                    other.Inst == guard.Inst &&
                    other.GetSource(0) == guard.GetSource(0))
                {
                    if (source != null)
                    {
                        return null;
                    }

                    source = phi.GetSource(index);
                }
            }

            return source;
        }

        /// <summary>
        /// A guard exists only when the sole predecessor falls into this block through Next and its
        /// last node is a conditional branch; every other block gives null.
        /// </summary>
        private static Operation GetGuard(BasicBlock block)
        {
            if (block.Predecessors.Count == 1 &&
                block.Predecessors[0].Next == block &&
                block.Predecessors[0].GetLastOp() is Operation branch &&
                branch.Inst is Instruction.BranchIfFalse or Instruction.BranchIfTrue)
            {
                return branch;
            }

            return null;
        }
    }
}
