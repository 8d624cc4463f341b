/*
 * Checks a shader-IR optimizer's test for whether two 32-bit values form a 64-bit address read
 * from a constant-buffer word pair. Everything is reached through reflection on the shader
 * assembly. Small IR graphs are built from constants, constant-buffer reads and emitted
 * operations. Each graph is passed to IsBase through Cert, and Check counts the result and throws
 * on a mismatch. PhiChecks covers graphs merged across branches. A random interpreter pass
 * confirms that the graphs expected to certify compute a true 64-bit sum.
 */
using System;
using System.Reflection;
using Ryujinx.Graphics.Shader;

static class TypedStorageAddressProbe
{
    static readonly Assembly Assembly = typeof(IGpuAccessor).Assembly;
    /// <summary>
    /// These fields are resolved when the class initializes, so an unknown type name fails at the
    /// first use of the probe, not inside a check.
    /// </summary>
    static readonly Type Operand = T("Operand"), Instruction = T("Instruction"), Operation = T("Operation"), Block = T("BasicBlock"), Helpers = T("OperandHelper");
    static int checks;
    static Type T(string name) { return Assembly.GetType("Ryujinx.Graphics.Shader.IntermediateRepresentation." + name, true)!; }
    static object H(string name, params object[] args) { return Helpers.GetMethod(name)!.Invoke(null, args)!; }
    static object C(int value) { return H("Const", value); }
    static object B(int slot, int word) { return H("Cbuf", slot, word); }
    static object Emit(string inst, params object[] sources)
    {
        // The Operation object is not kept. Evaluate reaches it again through the destination's
        // AsgOp property.
        object destination = H("Local");
        Array array = Array.CreateInstance(Operand, sources.Length);
        for (int i = 0; i < sources.Length; i++) array.SetValue(sources[i], i);
        Activator.CreateInstance(Operation, Enum.Parse(Instruction, inst), destination, array);
        return destination;
    }
    static object Source(object op, int index) { return op.GetType().GetMethod("GetSource")!.Invoke(op, new object[] { index })!; }
    static object Property(object value, string name) { return value.GetType().GetProperty(name)!.GetValue(value)!; }
    /// <summary>
    /// Builds the unsigned carry out of a 32-bit add: a wrapped sum is less than an addend. For
    /// example, 0xFFFFFFFF + 2 gives 1, and 1 &lt; 0xFFFFFFFF, so the select yields 1.
    /// </summary>
    static object Carry(object sum, object addend)
    {
        return Emit("ConditionalSelect", Emit("CompareLessU32", sum, addend), C(1), C(0));
    }
    /// <summary>
    /// Slot and word name the constant-buffer entry the low word must come from. The high word is
    /// the next cbuf word (9 after 8).
    /// </summary>
    static bool Cert(object low, object high, object? block = null, int slot = 0, int word = 8)
    {
        return (bool)Assembly.GetType("Ryujinx.Graphics.Shader.Translation.Optimizations.TypedStorageAddress", true)!
            .GetMethod("IsBase")!.Invoke(null, new object[] { block ?? Activator.CreateInstance(Block, 0)!, low, high, slot, word })!;
    }
    static void Check(bool condition, string message) { checks++; if (!condition) throw new Exception(message); }
    /// <summary>
    /// A minimal interpreter that covers only the instructions the probe emits. Constant-buffer
    /// operands are looked up by (slot, offset) in cb. Locals recurse through the operation that
    /// assigned them.
    /// </summary>
    static uint Evaluate(object value, System.Collections.Generic.Dictionary<(int, int), uint> cb)
    {
        string type = Property(value, "Type").ToString()!;
        if (type == "Constant") return (uint)(int)Property(value, "Value");
        if (type == "ConstantBuffer") return cb[((int)Operand.GetMethod("GetCbufSlot")!.Invoke(value, null)!, (int)Operand.GetMethod("GetCbufOffset")!.Invoke(value, null)!)];
        object op = Property(value, "AsgOp")!;
        uint V(int i) { return Evaluate(Source(op, i), cb); }
        string inst = Property(op, "Inst").ToString()!;
        uint result;
        switch (inst)
        {
            case "Add": result = V(0) + V(1); break;
            // Returns all ones for true, which is why Carry must turn the result into 1 or 0
            // before it is added.
            case "CompareLessU32": result = V(0) < V(1) ? uint.MaxValue : 0; break;
            case "ConditionalSelect": result = V(0) != 0 ? V(1) : V(2); break;
            case "BitwiseAnd": result = V(0) & V(1); break;
            case "ShiftLeft": result = V(0) << (int)V(1); break;
            case "ShiftRightU32": result = V(0) >> (int)V(1); break;
            default: throw new Exception("unimplemented probe interpreter instruction");
        }
        return result;
    }
    static void PhiChecks(object low, object high)
    {
        // Makes a block whose Next is body and which ends in BranchIfFalse on cond, so body is
        // guarded by that condition.
        object Parent(object body, object cond)
        {
            object parent = Activator.CreateInstance(Block, 1)!;
            Block.GetProperty("Next")!.SetValue(parent, body);
            Array array = Array.CreateInstance(Operand, 1);
            array.SetValue(cond, 0);
            object branch = Activator.CreateInstance(Operation, Enum.Parse(Instruction, "BranchIfFalse"), H("Label"), array)!;
            Block.GetMethod("Append")!.Invoke(parent, new object[] { branch });
            return parent;
        }
        object predicate = H("Argument", 0), assigned = Activator.CreateInstance(Block, 2)!, matched = Activator.CreateInstance(Block, 4)!, fallback = Activator.CreateInstance(Block, 3)!;
        // Merges value from the assigned block with the constant 0 from fallback. The pair is a
        // pointer only on the assigned path.
        object Phi(object value)
        {
            object destination = H("Local");
            object node = Activator.CreateInstance(T("PhiNode"), destination)!;
            node.GetType().GetMethod("AddSource")!.Invoke(node, new[] { assigned, value });
            node.GetType().GetMethod("AddSource")!.Invoke(node, new[] { fallback, C(0) });
            return destination;
        }
        Parent(assigned, predicate); Parent(matched, predicate);
        object phiLow = Phi(low), phiHigh = Phi(high);
        // Without a guarded block the Phi may also be 0, so IsBase must refuse it.
        Check(!Cert(phiLow, phiHigh), "unresolved Phi must retain candidates");
        Check(Cert(phiLow, phiHigh, matched), "matching predicate must recover the typed pair");
        object other = Activator.CreateInstance(Block, 5)!; Parent(other, H("Argument", 1));
        Check(!Cert(phiLow, phiHigh, other), "different predicates cannot certify a Phi alternative");
        object l1 = Phi(B(0, 8)), h1 = Phi(B(0, 9));
        // Rebuilds a full pointer add on Phi inputs, then wraps each result in another Phi and a
        // Copy.
        object sum = Emit("Add", l1, B(3, 10)), carry = Carry(sum, l1), h2 = Emit("Add", h1, carry);
        Check(Cert(Emit("Copy", Phi(sum)), Emit("Copy", Phi(h2)), matched), "nested predicate/copy chains must certify the actual pointer pair");
    }
    public static int Run()
    {
        object low = B(0, 8), high = B(0, 9), scalar = B(3, 0), sum = Emit("Add", low, scalar);
        object carry = Carry(sum, low), upper = Emit("Add", high, carry);
        Check(Cert(low, high), "literal adjacent pair");
        Check(Cert(sum, upper), "full-width pointer add");
        // Asks whether the pair is based at slot 3 word 0, where the added scalar lives. That must
        // fail.
        Check(!Cert(sum, upper, null, 3, 0), "scalar dependency cannot become a pointer");
        Check(!Cert(sum, high), "missing carry must retain candidates");
        Check(!Cert(sum, Emit("Add", high, Carry(Emit("Add", low, C(9)), low))), "unrelated sum carry");
        Check(!Cert(sum, Emit("Add", high, Carry(sum, B(3, 2)))), "unrelated comparison addend");
        // upper already contains the carry, so adding it again counts it twice.
        Check(!Cert(sum, Emit("Add", upper, carry)), "duplicate carry");
        Check(!Cert(sum, Emit("Add", upper, B(3, 1))), "unknown high addend");
        // Both loads have the same operands but are separate reads. Certifying would require
        // treating them as equal.
        object reportedLeft = Emit("Load", C(0), C(0)), reportedRight = Emit("Load", C(0), C(0));
        object reportedLow = Emit("Add", low, reportedLeft), reportedHigh = Emit("Add", low, reportedRight);
        Check(!Cert(reportedLow, Emit("Add", high, Carry(reportedHigh, low))), "distinct memory reads are not the same value");
        object boolCarry = Emit("BitwiseAnd", Emit("CompareLessU32", sum, low), C(1));
        Check(Cert(sum, Emit("Add", high, boolCarry)), "masked boolean carry");
        object wideBase = Emit("Add", sum, C(8));
        Check(Cert(wideBase, Emit("Add", upper, Carry(wideBase, sum))), "nested complete add");
        // wideBase adds a second carry, which upper does not account for.
        Check(!Cert(wideBase, upper), "unproven scalarized word carry");
        object signedLow = Emit("Add", low, C(-16));
        // Adding -16 means adding 0xFFFFFFF0, whose high word is 0xFFFFFFFF. For low 0x20: 0x20 +
        // 0xFFFFFFF0 wraps to 0x10, the carry is 1, and high + 0xFFFFFFFF + 1 = high, as a 64-bit
        // subtract of 16 requires.
        Check(Cert(signedLow, Emit("Add", Emit("Add", high, C(-1)), Carry(signedLow, low))), "signed immediate upper word");
        Check(!Cert(signedLow, Emit("Add", high, Carry(signedLow, low))), "missing signed immediate upper word");
        object shiftedScalar = Emit("ShiftLeft", scalar, C(4)), shiftedLow = Emit("Add", low, shiftedScalar);
        // A 64-bit add of scalar << 4 puts the top 4 bits of scalar into the high word. For scalar
        // 0x10000001, the low part gets 0x10 and the high part gets 1.
        object shiftedHigh = Emit("Add", Emit("Add", high, Emit("ShiftRightU32", scalar, C(28))), Carry(shiftedLow, low));
        Check(Cert(shiftedLow, shiftedHigh), "matching wide shift upper word");
        Check(!Cert(shiftedLow, Emit("Add", upper, Emit("ShiftRightU32", scalar, C(27)))), "unmatched upper shift");
        PhiChecks(sum, upper);
        // The fixed seed makes every run draw the same values.
        var random = new Random(1729);
        for (int i = 0; i < 4096; i++)
        {
            // The first 16 iterations use low words near 0xFFFFFFFF so the carry path is
            // exercised. NextInt64 with 2^32 as its bound covers the whole uint range.
            uint low32 = i < 16 ? uint.MaxValue - (uint)i : (uint)random.NextInt64(uint.MaxValue + 1L);
            uint high32 = (uint)random.NextInt64(uint.MaxValue + 1L), scalar32 = (uint)random.NextInt64(uint.MaxValue + 1L);
            var cb = new System.Collections.Generic.Dictionary<(int, int), uint> { { (0, 8), low32 }, { (0, 9), high32 }, { (3, 0), scalar32 } };
            ulong expected = low32 | ((ulong)high32 << 32), actual = Evaluate(sum, cb) | ((ulong)Evaluate(upper, cb) << 32);
            // unchecked keeps the reference addition wrapping mod 2^64, like the hardware pair.
            unchecked { expected += scalar32; }
            Check(actual == expected, "independent 64-bit arithmetic/carry oracle");
            ulong wideActual = Evaluate(shiftedLow, cb) | ((ulong)Evaluate(shiftedHigh, cb) << 32);
            unchecked { expected = (low32 | ((ulong)high32 << 32)) + ((ulong)scalar32 << 4); }
            Check(wideActual == expected, "independent shifted 64-bit arithmetic oracle");
        }
        Console.WriteLine($"typed storage address probe: {checks} checks");
        // Any failed check has already thrown, so reaching this line means every check passed.
        return 0;
    }
}
