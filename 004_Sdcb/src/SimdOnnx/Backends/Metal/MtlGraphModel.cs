namespace Sdcb.SimdOnnx.Backends.Metal;

using Engine;
using System.Runtime.CompilerServices;

/// <summary>
/// Execution plan realized as a list of Metal dispatches. Graph values live in one shared arena buffer; the consts
/// the plan touches (per (value, ConstKind)) are packed through MtlConstStore into shared MTLBuffers. Small scratch
/// space follows the arena.
/// </summary>
internal sealed partial class MtlGraphModel : IDisposable
{
    readonly MtlDevice _dev;
    readonly ExecPlan _plan;
    readonly MtlConstStore _store;
    readonly Dictionary<(int Id, ConstKind Kind), (MtlBuffer Buf, ulong Off)> _constOff = new();
    internal readonly MtlBuffer Consts;             // primary const page
    internal readonly MtlBuffer Dummy;              // backs optional-input slots
    internal readonly MtlDispatch[] Dispatches;
    internal readonly ulong ConstBytes;
    internal const bool F16 = true;                 // fp16 element storage
    public int Es => F16 ? 2 : 4;                   // element bytes: 2 for fp16, 4 for fp32
    readonly ulong _scratchOff;
    ulong _scratchBytes;
    internal readonly (int Start, int Count)[] NodeRanges; // per op: its slice of Dispatches

    /// <summary>
    /// Read this only after all dispatches are emitted, because Scratch grows _scratchBytes during
    /// emission.
    /// </summary>
    internal ulong ArenaBytes => _scratchOff + _scratchBytes;
    /// <summary>
    /// Every request starts at the same offset, so scratch from different dispatches overlaps; the
    /// reserved size is the largest request.
    /// </summary>
    MtlBind Scratch(ulong bytes) { _scratchBytes = Math.Max(_scratchBytes, bytes); return new MtlBind(MtlSlot.Arena, _scratchOff, bytes); }

    // Batched emission: while _images > 1, Bind selects the slice of image _image for batch-sized values.
    int _image = 0;
    int _images = 1;
    public MtlBind Bind(int valueId, ConstKind? kind = null) { kind ??= ConstKind.Raw; var v = _plan.Values[valueId];
        // Only 4-D arena values whose leading dim equals the image count are sliced; e.g. fp16
        // [4,32,100,64] gives per = 409600 bytes, and image 2 starts 819200 bytes past the buffer
        // offset.
        if (v.Buf >= 0 && _images > 1 && v.Shape is { Length: 4 } s && s[0] == _images) { var per = (ulong)(v.ElementCount / s[0]) * (ulong)Es;
            return new MtlBind(MtlSlot.Arena, (ulong)_plan.BufOffset[v.Buf] * (ulong)Es + (ulong)_image * per, per); }
        // A zero-element value still binds one element, so the range is never empty.
        if (v.Buf >= 0) return new MtlBind(MtlSlot.Arena, (ulong)_plan.BufOffset[v.Buf] * (ulong)Es, (ulong)Math.Max(v.ElementCount, 1) * (ulong)Es);
        if (_constOff.TryGetValue((valueId, kind), out var c))
        { ulong esz = kind.Fp32 ? 4UL : (ulong)Es; var n = kind.Elems?.Invoke(v) ?? Math.Max(v.ElementCount, 1); return new MtlBind(c.Buf, c.Off, (ulong)n * esz); }
        // Reached when a const was noted under a different kind than the one asked for here.
        if (v.Floats != null) throw new InvalidOperationException($"const value '{v.Name}' not packed as {kind}");
        throw new InvalidOperationException($"value '{v.Name}' has no GPU storage (ints must be folded)");
    }
    public static byte[] PcOf(params uint[] ints) { var b = new byte[ints.Length * 4]; Buffer.BlockCopy(ints, 0, b, 0, b.Length); return b; }
    /// <summary>
    /// Ints come first, then floats, each 4 bytes.
    /// </summary>
    public static byte[] PcOfF(uint[] ints, params float[] floats) { var b = new byte[(ints.Length + floats.Length) * 4];
        Buffer.BlockCopy(ints, 0, b, 0, ints.Length * 4); Buffer.BlockCopy(floats, 0, b, ints.Length * 4, floats.Length * 4); return b; }
    /// <summary>
    /// Negative ints wrap, so -1 becomes 0xFFFFFFFF.
    /// </summary>
    public static uint[] U(params int[] v) { var a = new uint[v.Length]; for (int i = 0; i < v.Length; i++) a[i] = (uint)v[i]; return a; }
    /// <summary>
    /// Ceiling division by 256: G(0)=0, G(256)=1, G(257)=2; n above uint.MaxValue-255 wraps in the
    /// addition.
    /// </summary>
    public static uint G(uint n) => (n + 255) / 256;
    internal MtlGraphModel(MtlDevice dev, ExecPlan plan, object? constKey = null)
    {
        _dev = dev; _plan = plan; if (!plan.Nhwc) throw new NotSupportedException("Metal backend requires a layout-planned (NHWC) plan.");
        var need = new List<(int Id, ConstKind Kind)>();
        // Skips absent slots (id < 0) and non-const values; a duplicate (id, kind) is kept once,
        // at its first position.
        void Note(int v, ConstKind k) { if (v < 0 || plan.Values[v].Floats == null) return; if (!need.Contains((v, k))) need.Add((v, k)); }
        foreach (var n0 in plan.Nodes) { if (n0.Ext is { } ex) { foreach (var (v, k) in ex.GpuConsts(n0)) Note(v, k); continue; }
            switch (n0.P)
            {
                // The weight kind chosen here must be the kind later passed to Bind, or Bind
                // throws.
                case ConvP cp: Note(n0.In[0], ConstKind.Raw); Note(n0.In[1], cp.Group>1 ? ConstKind.DwW : UseMmConv(plan, n0, cp) ? ConstKind.ConvWT : ConstKind.ConvW); Note(cp.BiasValue, ConstKind.F32); Note(cp.AddValue, ConstKind.Raw); break;
                // GemmNK repacking applies only on the matmul path with untransposed B.
                case GemmP gp: Note(n0.In[0], ConstKind.Raw); Note(n0.In[1], (UseMmGemm(plan,n0,gp) && !gp.TransB) ? ConstKind.GemmNK : ConstKind.Raw); Note(gp.BiasValue, ConstKind.F32); break;
                case LnP: Note(n0.In[0], ConstKind.Raw); Note(n0.In[1], ConstKind.F32); Note(n0.In[2], ConstKind.F32); break;
                case ChannelGateP g: Note(n0.In[1], ConstKind.F32); Note(n0.In[2], ConstKind.F32); Note(g.B1, ConstKind.F32); Note(g.B2, ConstKind.F32); break;
                case ConvTP tp: Note(n0.In[1], ConstKind.ConvTW); Note(tp.BiasValue, ConstKind.F32); break;
                default: foreach (int t in n0.In) Note(t, ConstKind.Raw); break;
            }
        }

        // Raw consts are bound as stored, so only identity layouts are accepted; other kinds are
        // repacked.
        foreach (var (v, k) in need) { var cv = plan.Values[v]; if (k == ConstKind.Raw && cv.Layout is { } _l && !Layout.IsIdentity(_l)) throw new NotSupportedException($"Metal: const '{cv.Name}' with non-identity layout"); }
        var src = need.Select(x => (plan.Values[x.Id].Floats!, x.Kind.Id, plan.Values[x.Id].Shape)).ToArray();
        _store = MtlConstStore.Acquire(dev, constKey);
        var placed = _store.Place(src, miss => GpuPack.Build(plan, [.. miss.Select(i => need[i])], true));
        // placed is index-aligned with need, so the order Note added entries decides each value's
        // offset.
        for (int i = 0; i < need.Count; i++) _constOff[need[i]] = placed[i];
        Consts = _store.Primary; Dummy = _store.Dummy;
        ConstBytes = _store.Bytes;
        // E.g. 1000 arena floats at 2 bytes give 2000, rounded up to 2048.
        _scratchOff = ((ulong)plan.ArenaFloats * (ulong)Es + 255UL) & ~255UL; // scratch follows the arena, 256-byte aligned
        var list = new List<MtlDispatch>(); NodeRanges = new (int, int)[plan.Nodes.Length];
        for (int i = 0; i < plan.Nodes.Length; i++) { int start = list.Count; var n = plan.Nodes[i];
            // Only these ops are emitted per image; b is the leading dim of a 4-D output,
            // otherwise 1.
            int b = n.Op is ExecOp.Conv or ExecOp.ConvT or ExecOp.ResizeBilinear or ExecOp.GemmDot or ExecOp.LayerNorm or ExecOp.Softmax ? (n.Out[0] is var o && plan.Values[o].Shape is {Length:4} s ? s[0] : 1) : 1;
            // While _images is b, each pass emits the node for one image, so b=3 with two
            // dispatches per image gives six in image order; resetting to 1 makes later Bind calls
            // cover whole buffers.
            if (b > 1) { _images = b; _image = 0; while (_image < b) { list.AddRange(Emit(n)); _image++; } _images = 1; } else list.AddRange(Emit(n));
            NodeRanges[i] = (start, list.Count - start); }
        Dispatches = [.. list];
    }
    /// <summary>
    /// Activations without a code map to 0; Sigmoid has none, and both matmul gates reject it.
    /// </summary>
    static uint MmAct(ActivationKind a) => a switch { ActivationKind.Relu => 1, ActivationKind.Gelu => 2, ActivationKind.HardSwish => 4, ActivationKind.Swish => 5, _ => 0 };
    static bool UseMmConv(ExecPlan plan, ExecNode n, ConvP cp)
    {
        if (cp.Group != 1 || cp.Pool != null || cp.Dilations.Any(d => d != 1)) return false;
        if (cp.Act == ActivationKind.Sigmoid) return false;
        if (cp.PadMode == PadMode.Constant && cp.PadValue != 0f) return false; // non-zero constant pad value is not expressible in the matmul lowering
        var os = plan.Values[n.Out[0]].PhysShape; long hw = (long)os[1] * os[2];
        return os[3] % 8 == 0 && hw / 64 <= int.MaxValue;
    }
    /// <summary>
    /// Matmul path for GEMM: requires a 2-D const B with a single consumer and channel-minor storage of A.
    /// </summary>
    static bool UseMmGemm(ExecPlan plan, ExecNode n, GemmP gp)
    {
        if (plan.Values[n.In[1]].Floats == null || plan.Values[n.In[1]].Shape.Length != 2) return false;
        // const has another consumer ⇒ keep row layout
        if (plan.Nodes.Count(m => m.In.Contains(n.In[1])) != 1) return false;
        if (gp.Act == ActivationKind.Sigmoid) return false;
        var a = plan.Values[n.In[0]]; // A's storage must already have the channel as its minor axis
        var sh = a.Shape; int K = sh[^1]; int N = plan.Values[n.Out[0]].Shape[^1]; var ph = a.PhysShape; if (ph[^1] != K) return false;
        // E.g. A [2,50,64] gives K=64 and M=100.
        long M = a.ElementCount / K; return K % 8 == 0 && N % 8 == 0 && M / 64 <= int.MaxValue;
    }
    // Per-axis element strides of a value's physical storage: [0] = offset of the fixed axis, [1..4] = strides of dims (-1 → 0).
    internal static uint[] StridedView(CValue v, int[] dims, int fix, int fixIndex)
    {
        var l = v.Layout ?? Layout.Identity(v.Shape.Length); var ps = v.PhysShape;
        // Product of physical dims to the right of the axis; for identity [1,32,100,64], axis 1
        // gives 6400.
        long Stride(int axis) { long s = 1; for (int i = ps.Length - 1; i >= 0 && l[i] != axis; i--) s *= ps[i]; return s; }
        var r = new uint[5];
        for (int c = 0; c < 4; c++) r[1 + c] = dims[c] < 0 ? 0u : (uint)Stride(dims[c]);
        r[0] = fix < 0 ? 0u : (uint)(fixIndex * Stride(fix));
        return r;
    }
    // Physical strides of a broadcast input, in the output's physical 4-D frame (0 for broadcast axes).
    static int[] PhysBroadcastStrides(CValue a, CValue o)
    {
        // off right-aligns a's shape against o's; a rank-1 input under a rank-4 output gives
        // off=3.
        int rank = o.Shape.Length, off = rank - a.Shape.Length;
        if (rank > 4) throw new NotSupportedException("Metal elementwise: rank > 4");
        var ol = o.Layout ?? Layout.Identity(rank); var al = a.Layout ?? Layout.Identity(a.Shape.Length);
        var ps = a.PhysShape; var st = new int[ps.Length];
        for (int i = ps.Length - 1, s = 1; i >= 0; i--) { st[i] = s; s *= ps[i]; }
        var r = new int[4];
        // Axes missing from a or of size 1 get stride 0; unused leading slots stay 0.
        for (int k = 0; k < rank; k++) { int d = ol[k] - off; r[4 - rank + k] = d < 0 || a.Shape[d] == 1 ? 0 : st[Array.IndexOf(al, d)]; }
        return r;
    }
    public MtlDispatch Dispatch(ExecNode n, string shader, MtlBind[] binds, byte[] pc, uint gx, uint gy = 1, uint gz = 1, System.Reflection.Assembly? owner = null) =>
        new() { Pipe = _dev.Pipe(shader, owner), Pc = pc, Binds = binds, Gx = gx, Gy = gy, Gz = gz, Name = $"{shader}({n.Name})" };

    /// <summary>Bind-or-dummy for an optional value slot (id &lt; 0: absent input).</summary>
    public MtlBind BindOrDummy(int valueId, ConstKind? kind = null) => valueId < 0 ? new MtlBind(MtlSlot.Dummy, 0, 64) : Bind(valueId, kind);
    internal MtlDevice Device => _dev;
    // Every NHWC graph-facing value must be an identity-stride (n,h,w,c) view of the arena.
    public void RequireNhwc(int v) { var vv = _plan.Values[v]; if (vv.Shape.Length != 4 || !Layout.Equivalent(vv.Shape, vv.Layout ?? Layout.Identity(4), Layout.Nhwc)) throw new NotSupportedException($"Metal: '{vv.Name}' expected NHWC storage, got {Layout.Str(vv.Layout)}"); }
    // Left-pad a shape with 1s to rank 4.
    static int[] Pad4(int[] s) { if (s.Length == 4) return s; var d = new[] { 1, 1, 1, 1 }; s.CopyTo(d, 4 - s.Length); return d; }
    // Row-major strides of a 4-D shape.
    static int[] Strides(int[] shape4) { var st = new int[4]; st[3] = 1; for (int i = 2; i >= 0; i--) st[i] = st[i + 1] * shape4[i + 1]; return st; }
    // Right-align a rank-<4 perm into the 4-D frame.
    static int[] PermuteTo4(int[] perm, int rank) { int n = 4 - rank; var p = new[] { 0, 1, 2, 3 }; for (int i = 0; i < rank; i++) p[i + n] = perm[i] + n; return p; }
    /// <summary>
    /// An increment landing at 1 or less means the count had already reached zero.
    /// </summary>
    public void Acquire() { if (Interlocked.Increment(ref _refs) <= 1) throw new ObjectDisposedException(nameof(MtlGraphModel), "const buffers already freed"); }
    internal (MtlBuffer Buf, ulong Off, bool IsFp16) DebugConst(int valueId, ConstKind kind) => _constOff.TryGetValue((valueId, kind), out var r) ? (r.Buf, r.Off, !kind.Fp32) : (Dummy, ulong.MaxValue, false);
    // Reference count; the const store is released when it drops to zero.
    int _refs = 1;
    /// <summary>
    /// Retries when another thread changed the count, and never raises a count from zero.
    /// </summary>
    public bool TryAcquire() { for (int c; ; ) { if ((c = Volatile.Read(ref _refs)) <= 0) return false; if (Interlocked.CompareExchange(ref _refs, c + 1, c) == c) return true; } }
    /// <summary>
    /// Only the decrement that reaches zero releases the const store.
    /// </summary>
    public void Release() { if (Interlocked.Decrement(ref _refs) == 0) _store.Release(); }
    public ExecPlan Plan => _plan;
    /// <summary>
    /// Drops one reference; the store stays alive while other holders remain.
    /// </summary>
    public void Dispose() => Release();
}
