/*
 * Runs a compiled execution plan over one block of native float memory, the arena. Each plan value
 * either sits at a float offset inside the arena (`Buf >= 0`) or carries its own `Floats` array.
 * Callers fill inputs through `Input`/`GetInput`, call `Run`, then read `Output`. `Run` walks
 * `Plan.Nodes` in order and sends each node to `Exec`. `Exec` first offers the node to the
 * channel-last paths in `ExecNhwc` when the plan is NHWC, then falls back to its own switch. Spans
 * handed out point straight into the arena, so they are only meaningful until `Dispose` frees an
 * owned arena.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// Has both `Dispose` and a finalizer; both go through `Free`, which zeroes `_arena` so the release
/// happens at most once.
/// </summary>
internal sealed class InferenceSession : IDisposable
{
    /// <summary>
    /// Read once, when the type is initialized, and only the exact string "1" enables it; changing
    /// the variable later has no effect.
    /// </summary>
    private static readonly bool s_profile = Environment.GetEnvironmentVariable("GCDRNET_PROF") == "1";

    private readonly ExecPlan _plan;
    private nint _arena; // NativeMemory.AllocZeroed when owned; 0 after Free
    private readonly long _arenaBytes;   // for GC.AddMemoryPressure
    private readonly bool _ownsArena;    // false → caller-owned arena
    /// <summary>
    /// Indexed by `CValue.Buf`. These are offsets in floats, not bytes, because they are added to
    /// the `float*` returned by `Arena`.
    /// </summary>
    private readonly int[] _offsets;
    /// <summary>
    /// One Stopwatch tick counter per node, in the same order as `Plan.Nodes`. Counts accumulate
    /// across every profiled `Run` until `ResetProfile` clears them.
    /// </summary>
    private readonly long[] _nodeTicks;
    private readonly int _inputValue;
    private readonly int _outputValue;

    /// <summary>
    /// Owns a freshly-zeroed arena sized for the plan.
    /// </summary>
    public InferenceSession(CompiledModel model) : this(model.Plan) { }

    /// <summary>
    /// An arena of 0 is the "allocate and own my own" signal to the main constructor.
    /// </summary>
    internal InferenceSession(ExecPlan plan) : this(plan, 0) { }

    /// <summary>
    /// Binds to a caller-owned arena when <paramref name="arena"/> is non-zero; otherwise
    /// allocates and owns a zeroed one.
    /// </summary>
    internal unsafe InferenceSession(ExecPlan plan, nint arena)
    {
        _plan = plan;
        // For example, a plan with 1,000,000 arena floats gives 4,000,000 bytes; this value drives
        // both the memory-pressure calls and the allocation size.
        _arenaBytes = plan.ArenaFloats * sizeof(float);
        if (arena == 0)
        {
            // At least 64 bytes are requested so even a plan with an empty arena gets a real
            // non-zero pointer; `Arena` treats 0 as disposed.
            _arena = (nint)NativeMemory.AllocZeroed((nuint)Math.Max(_arenaBytes, 64));
            _ownsArena = true;
            // The arena is outside the GC heap, so account for it. Symmetric with the Free decrement.
            if (_arenaBytes > 0) GC.AddMemoryPressure(_arenaBytes);
        }
        else
        {
            // A caller-supplied arena is neither zeroed nor reported as memory pressure here. The
            // caller must size it for `ArenaFloats` and keep it alive for the session's lifetime.
            _arena = arena;
        }
        // The same array reference as the plan's, shared rather than copied.
        _offsets = plan.BufOffset;
        _inputValue = plan.InputValue;
        _outputValue = plan.OutputValue;
        _nodeTicks = new long[plan.Nodes.Length];
        // Called on every construction, so each new session over the same plan repeats this step
        // before any `Run`.
        CpuKernels.Pack(plan, null);
    }

    /// <summary>
    /// Returns the plan's own shape array, so writing into it changes the shape the plan holds.
    /// </summary>
    public int[] InputShape => _plan.Values[_inputValue].Shape;

    /// <summary>Thread cap for <see cref="Run"/> (passed to <c>Par.Use</c>).</summary>
    public int Threads { get; set; }
    internal ExecPlan Plan => _plan;

    public int[] OutputShape => _plan.Values[_outputValue].Shape;

    // ---- I/O access ------------------------------------------------------
    public Span<float> GetInput(int index) => GetSpan(_plan.Inputs[index]);
    /// <summary>
    /// `GetInput*` index into `Plan.Inputs` (the i-th graph input), whereas `Input` always targets
    /// the single `InputValue`.
    /// </summary>
    public int[] GetInputShape(int index) => _plan.Values[_plan.Inputs[index]].Shape;
    public string GetInputName(int index) => _plan.Values[_plan.Inputs[index]].Name;

    public Span<float> Input => GetSpan(_inputValue);
    public int InputCount => _plan.Inputs.Length;
    /// <summary>
    /// Read-only view of the primary output; it reflects whatever the last `Run` wrote.
    /// </summary>
    public ReadOnlySpan<float> Output => GetSpan(_outputValue);
    // ---------------------------------------------------------------------

    public unsafe Span<float> GetSpan(int valueId)
    {
        // Arena-backed values get a span built from the arena pointer. The `checked` cast throws
        // `OverflowException` when `ElementCount` exceeds `int.MaxValue`. A value with its own
        // array returns the whole array, whose length is not checked against `ElementCount`.
        CValue v = _plan.Values[valueId];
        if (v.Buf >= 0)
            return new Span<float>((float*)(Arena + _offsets[v.Buf]), checked((int)v.ElementCount));
        if (v.Floats != null) return v.Floats;
        throw new InvalidOperationException("Value '" + v.Name + "' has no float storage.");
    }

    public ReadOnlySpan<float> GetIn(int valueId) // helper for Exec
    {
        // Negative ids mark absent optional inputs and come back as an empty span instead of an
        // index error.
        if (valueId < 0) return ReadOnlySpan<float>.Empty;
        return GetSpan(valueId);
    }

    public void Run()
    {
        // The thread cap lives only for this call; the scope is disposed when `Run` returns or
        // throws.
        using var par = Par.Use(Threads);    // this session's thread cap
        ExecNode[] nodes = _plan.Nodes;
        CValue[] vals = _plan.Values;
        // Wraps any kernel failure with the node index, op, node name and every input/output as
        // "name:shape" (via `FmtVals`), keeping the original exception as the inner one.
        Exception FailWith(int i, ExecNode n, Exception e) => new InvalidOperationException(
            $"node[{i}] {n.Op} '{n.Name}' in=[{FmtVals(vals, n.In)}] out=[{FmtVals(vals, n.Out)}]", e);

        // Per-node timing is opt-in: GCDRNET_PROF=1, or EngineProfile.Enabled.
        bool prof = s_profile || EngineProfile.Enabled;
        // The fast path keeps `ix` outside the loop so the catch block can report exactly which
        // node threw.
        if (!prof)
        {
            int ix = 0;
            try
            {
                for (; ix < nodes.Length; ix++)
                    Exec(nodes[ix]);
            }
            catch (Exception e) { throw FailWith(ix, nodes[ix], e); }
        }
        else
            for (int i = 0; i < nodes.Length; i++)
            {
                // Ticks are only added after a node succeeds; a throwing node records no time.
                long t0 = Stopwatch.GetTimestamp();
                try { Exec(nodes[i]); }
                catch (Exception e) { throw FailWith(i, nodes[i], e); }
                long dt = Stopwatch.GetTimestamp() - t0;
                _nodeTicks[i] += dt;
                // With only `GCDRNET_PROF=1` set, timing goes into `_nodeTicks` alone;
                // `EngineProfile` is fed only when its own flag is on.
                if (EngineProfile.Enabled) EngineProfile.Add(nodes[i], dt);
            }
    }

    // "name:AxBxC" per value id, "-" for an absent (negative) id.
    private static string FmtVals(CValue[] vals, int[] ids)
        => string.Join(", ", ids.Select(v => v >= 0 ? vals[v].Name + ":" + string.Join('x', vals[v].Shape) : "-"));

    /// <summary>
    /// Sums per-node ticks by op kind and converts them to seconds with `Stopwatch.Frequency`. For
    /// example, two Conv nodes at 1,000 and 500 ticks with a frequency of 10,000,000 give Conv =
    /// 150 µs.
    /// </summary>
    internal Dictionary<ExecOp, TimeSpan> Profile()
    {
        var r = new Dictionary<ExecOp, TimeSpan>();
        for (int i = 0; i < _plan.Nodes.Length; i++)
        {
            ExecOp op = _plan.Nodes[i].Op;
            r.TryGetValue(op, out TimeSpan t);
            r[op] = t + TimeSpan.FromSeconds(_nodeTicks[i] / (double)Stopwatch.Frequency);
        }
        return r;
    }
    // Per-node breakdown of where Run() spends its time (already accumulated in _nodeTicks).
    internal IEnumerable<(int Index, ExecNode Node, TimeSpan Time)> NodeProfile()
        => _plan.Nodes.Select((n, i) => (i, n, TimeSpan.FromSeconds(_nodeTicks[i] / (double)Stopwatch.Frequency)));
    /// <summary>
    /// Clears only this session's counters; anything already passed to `EngineProfile` is
    /// untouched.
    /// </summary>
    internal void ResetProfile() => Array.Clear(_nodeTicks);

    /// <summary>
    /// Runs a single node directly, without `Run`'s thread cap, timing or exception wrapping.
    /// </summary>
    internal void ExecNode(int i) => Exec(_plan.Nodes[i]);
    internal int[] ShapeOf(int valueId) => _plan.Values[valueId].Shape;
    internal ReadOnlySpan<float> ValueSpan(int valueId) => GetSpan(valueId);

    private unsafe void Exec(ExecNode n)
    {
        CValue[] vals = _plan.Values;
        // Generic kernels below only run for non-NHWC plans or for ops that `ExecNhwc` declines by
        // returning false.
        if (_plan.Nhwc && ExecNhwc(n)) return;
        switch (n.Op)
        {
            case ExecOp.Conv:
                {
                    var p = (ConvP)n.P;
                    var xv = vals[n.In[0]];
                    var wv = vals[n.In[1]];
                    var yv = vals[n.Out[0]];
                    // Bias and fused residual are optional; a negative id turns into a default
                    // (empty) span for `Ops.Conv`.
                    ReadOnlySpan<float> bias = p.BiasValue >= 0 ? GetIn(p.BiasValue) : default;
                    ReadOnlySpan<float> add = p.AddValue >= 0 ? GetIn(p.AddValue) : default;
                    Ops.Conv(GetIn(n.In[0]), xv.Shape, GetIn(n.In[1]), wv.Shape, bias, GetSpan(n.Out[0]), yv.Shape, p, add);
                    break;
                }
            case ExecOp.MaxPool:
                {
                    var p = (PoolP)n.P;
                    // Pooling is given physical shapes, while `Conv` above is given logical
                    // `Shape`s.
                    Ops.MaxPool(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p);
                    break;
                }
            case ExecOp.Elementwise:
                {
                    var p = (EwP)n.P;
                    // Each operand's shape is padded to the output's layout by `PhysAligned`, so
                    // inputs of lower rank can be broadcast against the output.
                    Ops.Elementwise(GetIn(n.In[0]), PhysAligned(n.In[0], n.Out[0]), GetIn(n.In[1]), PhysAligned(n.In[1], n.Out[0]), GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p.Op, p.Act);
                    break;
                }
            case ExecOp.Sqrt:
                Ops.Sqrt(GetIn(n.In[0]), GetSpan(n.Out[0]));
                break;
            case ExecOp.HardSwish:
                Ops.Activation(GetIn(n.In[0]), GetSpan(n.Out[0]), ActivationKind.HardSwish);
                break;
            case ExecOp.Swish:
                Ops.Activation(GetIn(n.In[0]), GetSpan(n.Out[0]), ActivationKind.Swish);
                break;
            // These three ops share one block and pick their kernel from the node's parameter
            // type. When `P` is none of the recognised types, plain tanh with scales 1 and 1 is
            // used. Element count comes from the input span.
            case ExecOp.LeakyRelu:
            case ExecOp.Tanh:
            case ExecOp.Clip:
                {
                    var xs = GetIn(n.In[0]);
                    var ys = GetSpan(n.Out[0]);
                    unsafe
                    {
                        fixed (float* px = &MemoryMarshal.GetReference(xs))
                        fixed (float* py = &MemoryMarshal.GetReference(ys))
                        {
                            if (n.P is LeakyReluP lp)
                                Act.ApplyLeakyRelu(px, py, xs.Length, lp.Alpha);
                            else if (n.P is ClipP cp)
                                Act.ApplyClip(px, py, xs.Length, cp.Min, cp.Max);
                            else if (n.P is TanhP tp)
                                Act.ApplyTanh(px, py, xs.Length, tp.InScale, tp.OutScale);
                            else
                                Act.ApplyTanh(px, py, xs.Length, 1f, 1f);
                        }
                    }
                    break;
                }
            case ExecOp.DepthToSpace:
            case ExecOp.SpaceToDepth:
                {
                    var p = (DepthToSpaceP)n.P;
                    var sh = vals[n.In[0]].Shape;
                    // Runs once per batch item, passing (h, w, c) taken from the NCHW shape. The
                    // final `false` here matches the `true` the channel-last path passes to the
                    // same kernels.
                    for (int b = 0; b < sh[0]; b++)
                        if (n.Op == ExecOp.DepthToSpace)
                            Nhwc.DepthToSpace(Img(n.In[0], b, sh[0]), sh[2], sh[3], sh[1], ImgOut(n.Out[0], b, sh[0]), p.Block, p.Crd, false);
                        else
                            Nhwc.SpaceToDepth(Img(n.In[0], b, sh[0]), sh[2], sh[3], sh[1], ImgOut(n.Out[0], b, sh[0]), p.Block, p.Crd, false);
                    break;
                }
            case ExecOp.Softmax:
                {
                    var sh = vals[n.In[0]].Shape;
                    // Normalises along the last axis only; for example, shape [2,5,10] is treated
                    // as 10 rows of 10 values each.
                    Ops.Softmax(GetIn(n.In[0]), GetSpan(n.Out[0]), sh[sh.Length - 1]);
                    break;
                }
            case ExecOp.ReduceMean:
                {
                    var sh = vals[n.In[0]].Shape;
                    // Same last-axis rule: [2,5,10] gives 10 means, each over 10 values.
                    Ops.ReduceMeanLast(GetIn(n.In[0]), GetSpan(n.Out[0]), sh[sh.Length - 1]);
                    break;
                }
            case ExecOp.MatMul:
                Ops.MatMul(GetIn(n.In[0]), vals[n.In[0]].Shape, GetIn(n.In[1]), vals[n.In[1]].Shape, GetSpan(n.Out[0]), vals[n.Out[0]].Shape);
                break;
            case ExecOp.AvgPool:
                Ops.AvgPool(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, (PoolP)n.P);
                break;
            case ExecOp.GlobalAvgPool:
                Ops.GlobalAvgPool(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetSpan(n.Out[0]));
                break;
            case ExecOp.Relu:
                Ops.Relu(GetIn(n.In[0]), GetSpan(n.Out[0]));
                break;
            case ExecOp.Sigmoid:
                Ops.Sigmoid(GetIn(n.In[0]), GetSpan(n.Out[0]));
                break;
            case ExecOp.Erf:
                Ops.Erf(GetIn(n.In[0]), GetSpan(n.Out[0]));
                break;
            case ExecOp.Gelu:
                Ops.Gelu(GetIn(n.In[0]), GetSpan(n.Out[0]));
                break;
            case ExecOp.LayerNorm:
                {
                    var p = (LnP)n.P;
                    Ops.LayerNorm(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetIn(n.In[1]), GetIn(n.In[2]), GetSpan(n.Out[0]), p.Eps);
                    break;
                }
            case ExecOp.Gemm:
                {
                    var p = (GemmP)n.P;
                    ReadOnlySpan<float> bias = p.BiasValue >= 0 ? GetIn(p.BiasValue) : default;
                    Ops.Gemm(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetIn(n.In[1]), vals[n.In[1]].PhysShape, bias, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p);
                    break;
                }
            case ExecOp.ResizeBilinear:
                {
                    var p = (ResizeP)n.P;
                    Ops.ResizeBilinear(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p.Scales, p.FuseRelu ? ActivationKind.Relu : ActivationKind.None);
                    break;
                }
            case ExecOp.Pad:
                {
                    var p = (PadP)n.P;
                    Ops.Pad(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p);
                    break;
                }
            case ExecOp.Transpose:
                {
                    var p = (TransposeP)n.P;
                    Ops.Transpose(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p.Perm);
                    break;
                }
            case ExecOp.Slice:
                {
                    var p = (SliceP)n.P;
                    Ops.Slice(GetIn(n.In[0]), vals[n.In[0]].PhysShape, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p);
                    break;
                }
            case ExecOp.Concat:
                {
                    var p = (ConcatP)n.P;
                    // Wraps each input as an `FBuf`, either over its arena location or over its
                    // own array starting at index 0, sized by `ElementCount` in both cases.
                    var ins = new FBuf[n.In.Length];
                    var shapes = new int[n.In.Length][];
                    for (int i = 0; i < n.In.Length; i++)
                    {
                        var v = vals[n.In[i]];
                        ins[i] = v.Buf >= 0
                            ? new FBuf(Arena + _offsets[v.Buf], checked((int)v.ElementCount))
                            : new FBuf(v.Floats!, 0, checked((int)v.ElementCount));
                        shapes[i] = v.PhysShape;
                    }
                    Ops.Concat(ins, shapes, GetSpan(n.Out[0]), vals[n.Out[0]].PhysShape, p.Axis);
                    break;
                }
            case ExecOp.Copy:
                // `CopyTo` throws if the output span is shorter than the input.
                GetIn(n.In[0]).CopyTo(GetSpan(n.Out[0]));
                break;
            case ExecOp.Ext:
                // Hands control to the node's extension object, passing this session so it can
                // reach buffers through `GetSpan`/`ValueSpan`/`ShapeOf`.
                n.Ext!.RunCpu(this, n);
                break;

            case ExecOp.HardSigmoid:
                {
                    var p = (HardSigmoidP)n.P;
                    Nhwc.HardSigmoid(GetIn(n.In[0]), GetSpan(n.Out[0]), p.Alpha, p.Beta);
                    break;
                }
            case ExecOp.ChannelGate:
                {
                    var p = (ChannelGateP)n.P;
                    var xsh = vals[n.In[0]].Shape;
                    // Reads the input as NCHW: n0 batches, c channels, hw = h*w. For example,
                    // [2,64,8,8] gives hw = 64. Batch b then reads `x[b*4096, +4096)` and writes
                    // `c` = 64 values at `y[b*64]`. The plan's NHWC flag is forwarded because this
                    // op has no separate channel-last case.
                    int n0 = xsh[0], c = xsh[1], hw = xsh[2] * xsh[3];
                    int cRed = vals[n.In[1]].Shape[0];
                    var x = GetIn(n.In[0]); var w1 = GetIn(n.In[1]); var b1 = GetIn(n.In[2]);
                    var b1v = GetIn(p.B1); var b2v = GetIn(p.B2);
                    var y = GetSpan(n.Out[0]);
                    for (int b = 0; b < n0; b++)
                        Nhwc.ChannelGate(x.Slice(b * c * hw, c * hw), hw, c, _plan.Nhwc, w1, b1v, b1, b2v, cRed, p, y.Slice(b * c, c));
                    break;
                }

            default:
                // Inside `Run` this surfaces wrapped in the node-context
                // `InvalidOperationException`.
                throw new NotSupportedException($"ExecOp {n.Op}");
        }
    }

    // Channel-last fast paths; returns false for ops (or Gemm plans) without one.
    private unsafe bool ExecNhwc(ExecNode n)
    {
        var vals = _plan.Values;
        switch (n.Op)
        {
            case ExecOp.Conv:
                {
                    var p = (ConvP)n.P;
                    // `Nhwc4` reorders the logical NCHW shape so `xs`/`ys` read as [n, h, w, c].
                    var xs = Nhwc4(vals[n.In[0]]);
                    var ys = Nhwc4(vals[n.Out[0]]);
                    int nb = xs[0];
                    // The fused conv+pool kernel runs one image at a time, whereas plain `Conv`
                    // receives the whole batch and the count `nb`.
                    if (p.Pool != null)
                    {
                        for (int b = 0; b < nb; b++)
                            Nhwc.ConvPool(Img(n.In[0], b, nb), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, nb), ys[1], ys[2], ys[3], p, (NhwcConvPlan)p.KernelPlan!);
                    }
                    else
                    {
                        var add = p.AddValue >= 0 ? GetIn(p.AddValue) : default;
                        Nhwc.Conv(GetIn(n.In[0]), xs[1], xs[2], xs[3], GetSpan(n.Out[0]), ys[1], ys[2], ys[3], p, (NhwcConvPlan)p.KernelPlan!, add, nb);
                    }
                    return true;
                }
            case ExecOp.MaxPool:
                {
                    var xs = Nhwc4(vals[n.In[0]]);
                    var ys = Nhwc4(vals[n.Out[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.MaxPool(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), ys[1], ys[2], (PoolP)n.P);
                    return true;
                }
            case ExecOp.AvgPool:
                {
                    var xs = Nhwc4(vals[n.In[0]]);
                    var ys = Nhwc4(vals[n.Out[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.AvgPool(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), ys[1], ys[2], (PoolP)n.P);
                    return true;
                }
            case ExecOp.ResizeBilinear:
                {
                    var p = (ResizeP)n.P;
                    var xs = Nhwc4(vals[n.In[0]]);
                    var ys = Nhwc4(vals[n.Out[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.ResizeBilinear(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), ys[1], ys[2],
                            p.Scales[2], p.Scales[3], p.FuseRelu ? ActivationKind.Relu : ActivationKind.None, n.In.Length > 1 ? Img(n.In[1], b, xs[0]) : default, p.AddRelu);
                    return true;
                }
            case ExecOp.Pad:
                {
                    var p = (PadP)n.P;
                    var xs = Nhwc4(vals[n.In[0]]);
                    var ys = Nhwc4(vals[n.Out[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.Pad(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), ys[1], ys[2], p);
                    return true;
                }
            case ExecOp.Gemm:
                {
                    // Only a Gemm prepared with an `NhwcConvPlan` takes this path; any other plan
                    // breaks out, returns false, and uses the generic `Ops.Gemm`.
                    if (((GemmP)n.P).KernelPlan is not NhwcConvPlan pl) break;
                    var p = (GemmP)n.P;
                    var xsh = vals[n.In[0]].Shape;
                    int k = xsh[xsh.Length - 1];
                    // All leading axes are folded into rows; for example, [2,49,768] gives k = 768
                    // and rows = 98.
                    int rows = (int)(vals[n.In[0]].ElementCount / k);
                    Nhwc.Gemm(GetIn(n.In[0]), rows, k, GetSpan(n.Out[0]), vals[n.Out[0]].Shape[vals[n.Out[0]].Shape.Length - 1], pl, p.Act);
                    return true;
                }
            case ExecOp.GlobalAvgPool:
                {
                    var xs = Nhwc4(vals[n.In[0]]);
                    // Height and width are merged into one spatial count, so each image yields one
                    // average per channel.
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.GlobalAvgPool(Img(n.In[0], b, xs[0]), xs[1] * xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]));
                    return true;
                }
            case ExecOp.ConvTranspose:
                {
                    var p = (ConvTP)n.P;
                    var xs = Nhwc4(vals[n.In[0]]);
                    var ys = Nhwc4(vals[n.Out[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.ConvTranspose(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), ys[3], p.Kernel[0], p.Kernel[1], (ConvTPlan)p.KernelPlan!, p.Act);
                    return true;
                }
            case ExecOp.DepthToSpace:
                {
                    var p = (DepthToSpaceP)n.P;
                    var xs = Nhwc4(vals[n.In[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.DepthToSpace(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), p.Block, p.Crd, true);
                    return true;
                }
            case ExecOp.SpaceToDepth:
                {
                    var p = (DepthToSpaceP)n.P;
                    var xs = Nhwc4(vals[n.In[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.SpaceToDepth(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), p.Block, p.Crd, true);
                    return true;
                }
            case ExecOp.ResizeNearest:
                {
                    var p = (ResizeNearestP)n.P;
                    var xs = Nhwc4(vals[n.In[0]]);
                    var ys = Nhwc4(vals[n.Out[0]]);
                    for (int b = 0; b < xs[0]; b++)
                        Nhwc.ResizeNearest(Img(n.In[0], b, xs[0]), xs[1], xs[2], xs[3], ImgOut(n.Out[0], b, xs[0]), ys[1], ys[2], p.Scales[2], p.Scales[3], n.In.Length > 1 ? Img(n.In[1], b, xs[0]) : default, p.AddRelu);
                    return true;
                }
        }
        // Reached for every op without a channel-last case, and for a Gemm without an
        // `NhwcConvPlan`.
        return false;
    }

    // NHWC dims [n,h,w,c] of a 4-D value's NCHW shape; PhysShape for other ranks.
    private static int[] Nhwc4(CValue v)
    {
        // For example, NCHW [1,3,32,64] becomes [1,32,64,3]; a null shape or any rank other than 4
        // falls back to `PhysShape`.
        var sh = v.Shape;
        if (sh == null || sh.Length != 4) return v.PhysShape;
        return new[] { sh[0], sh[2], sh[3], sh[1] };
    }

    // Batch b's contiguous slice of a value; the whole buffer when nb == 1.
    private ReadOnlySpan<float> Img(int v, int b, int nb)
    {
        // Splits the whole span evenly by batch count. For example, 6,144 floats with nb = 2 gives
        // 3,072 per image, and b = 1 takes [3072, 6144). The length is assumed to divide evenly by
        // nb.
        ReadOnlySpan<float> s = GetIn(v);
        if (nb == 1) return s;
        int per = s.Length / nb;
        return s.Slice(b * per, per);
    }

    private Span<float> ImgOut(int v, int b, int nb)
    {
        // Writable twin of `Img`, with the same even split per batch item.
        Span<float> s = GetSpan(v);
        if (nb == 1) return s;
        int per = s.Length / nb;
        return s.Slice(b * per, per);
    }

    // Per-input logical dims padded to the OUT value's layout (1 for axes the input
    // lacks); the input's own PhysShape when the output has no layout.
    private int[] PhysAligned(int v, int outV)
    {
        // The output's `Layout` maps each physical axis to a logical axis. The input is
        // right-aligned by rank difference `off`, and axes it lacks become 1. For example, Layout
        // [0,2,3,1] with input shape [64,1,1] gives off = 1 and the result [1,1,1,64].
        var inValue = _plan.Values[v];
        var outLayout = _plan.Values[outV].Layout;
        if (outLayout == null) return inValue.PhysShape;
        int off = outLayout.Length - inValue.Shape.Length;
        var p = new int[outLayout.Length];
        for (int j = 0; j < outLayout.Length; j++) p[j] = outLayout[j] - off >= 0 ? inValue.Shape[outLayout[j] - off] : 1;
        return p;
    }

    /// <summary>
    /// All arena-backed spans and `FBuf`s are built from this getter. The disposed check therefore
    /// happens when a span is created, not when an existing one is read.
    /// </summary>
    private unsafe float* Arena
    {
        get
        {
            // Free() exchanges `_arena` to 0: access after Dispose fails loudly instead of
            // dereferencing a freed arena.
            if (_arena == 0)
                throw new ObjectDisposedException(nameof(InferenceSession));
            return (float*)_arena;
        }
    }

    /// <summary>
    /// The finalizer is suppressed only after `Free` has run, so an owned arena is released exactly
    /// once on this path.
    /// </summary>
    public void Dispose()
    {
        Free();
        GC.SuppressFinalize(this);
    }

    ~InferenceSession() => Free(); // releases an owned arena when Dispose was not called

    private unsafe void Free()
    {
        // Exchange to 0 so double-Dispose / finalizer-after-Dispose can't double-free — and so an
        // outliving span's `Arena` access (above) fails loudly instead of dereferencing a freed arena.
        nint a = Interlocked.Exchange(ref _arena, 0);
        if (a == 0 || !_ownsArena) return; // caller-owned arena stays with the caller
        // Reached only for an arena this session allocated and that had not yet been released.
        NativeMemory.Free((void*)a);
        if (_arenaBytes > 0) GC.RemoveMemoryPressure(_arenaBytes); // mirror of the AddMemoryPressure that accounted it
    }
}
