namespace Sdcb.SimdOnnx.Engine;

/// <summary>compiled plan: executable node list bound to one arena.</summary>
internal sealed class ExecPlan
{
    public required ExecNode[] Nodes;
    public required CValue[] Values;
    public required int[] BufSize, BufOffset;
    public required int ArenaFloats;
    public required int InputValue, OutputValue;
    public int[] InputValues = [];
    /// <summary>graph input value ids (InputValue only when the graph has a single input).</summary>
    internal int[] Inputs => InputValues.Length == 0 ? [InputValue] : InputValues;
    /// <summary>the I/O region spanning every graph input, in input order; throws when the inputs are
    /// not laid out in that order. Returns (offset, floats, relative offsets per input id).</summary>
    internal (long Offset, long Floats, long[] Rel) InputRegion()
    {
        int[] ids = Inputs;
        // The first input must sit lowest; any later input placed before it throws. Floats spans
        // from the first input's start to the furthest end.
        long lo = BufOffset[Values[ids[0]].Buf], end = lo;
        long[] rel = new long[ids.Length];
        for (int i = 0; i < ids.Length; i++)
        {
            long o = BufOffset[Values[ids[i]].Buf];
            if (o < lo) throw new InvalidOperationException("graph inputs are not laid out in input order");
            rel[i] = o - lo;
            // Gaps between inputs count toward Floats. Inputs at offset 0 (100 floats) and 128 (50
            // floats) give Floats 178 and Rel [0, 128].
            end = Math.Max(end, o + Values[ids[i]].ElementCount);
        }
        return (lo, end - lo, rel);
    }
    public bool Nhwc, PhysicalIo;
    public CompileOptions Options = null!;
}
