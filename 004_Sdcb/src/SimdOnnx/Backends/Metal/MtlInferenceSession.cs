using System.Diagnostics;
using System.Runtime.InteropServices;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Metal;

/// <summary>GPU session backed by Apple Metal: compiled graph resident on device, arena on
/// device, Run() submits one command buffer.</summary>
internal sealed class MtlInferenceSession : IDisposable
{
    readonly MtlDevice _dev;
    readonly MtlGraphModel _graph;
    readonly ExecPlan _plan;
    readonly MtlBuffer? _ownArena; // member sessions only
    readonly MtlArena? _pool;      // worker arena, sized lazily to max over the batch
    readonly ulong _arenaBytes;
    readonly float[]? _ownIn, _ownOut; // member sessions only
    readonly ulong _inOff, _outOff;
    readonly int _inFloats, _outFloats;
    readonly long[] _inSub; // per-input float sub-offset within the plan input region

    /// <summary>This run's arena: the worker's shared buffer (grown to max seen) or the member's own.</summary>
    internal MtlBuffer Arena => _pool is not null ? _pool.Ensure(_arenaBytes) : _ownArena!;

    float[] InHost => _pool is not null ? _pool.HostIn(_inFloats) : _ownIn!;
    float[] OutHost => _pool is not null ? _pool.HostOut(_outFloats) : _ownOut!;
    internal int Es => _graph.Es;

    /// <summary>per-dispatch GPU ms with the kernel name — filled by DebugProfile, else null.</summary>
    internal (string Name, double Ms)[] PerDispatch;

    internal MtlInferenceSession(MtlDevice dev, ExecPlan plan, MtlGraphModel graph, MtlArena? pool = null)
    {
        _dev = dev; _plan = plan;
        _graph = graph;
        // Paired with Release in Dispose.
        _graph.Acquire();
        // Sized from the graph plus 64 bytes, the same ask MtlImageSession makes for its arena.
        _arenaBytes = graph.ArenaBytes + 64;
        _pool = pool;
        if (pool is null)
        {
            long sw = Stopwatch.GetTimestamp();
            _ownArena = dev.NewBuffer((nuint) _arenaBytes);
            if (EngineProfile.Enabled) EngineProfile.AddOp("MtlNewArena", Stopwatch.GetTimestamp() - sw);
        }

        // The input region is in storage units; inSub holds each input's float offset within it,
        // which GetInput uses.
        var (inOff, inFloats, inSub) = plan.InputRegion();
        _inSub = inSub;
        // Checked casts throw rather than wrap when a count exceeds int.MaxValue.
        _inFloats = checked((int) inFloats);
        _outFloats = checked((int) plan.Values[plan.OutputValue].ElementCount);
        _inOff = (ulong) inOff * (ulong) Es; // storage units → bytes
        _outOff = (ulong) plan.BufOffset[plan.Values[plan.OutputValue].Buf] * (ulong) Es;
        // Member sessions keep their own host arrays, while pooled sessions borrow the pool's,
        // sized per call.
        if (pool is null) { _ownIn = new float[_inFloats]; _ownOut = new float[_outFloats]; }
    }

    // ---- raw buffer access ----

    internal MtlBuffer ResolveBuf(MtlBind b) => Resolve(b).Buf;
    internal ulong ResolveOff(MtlBind b) => b.Offset;

    /// <summary>Resolve a symbolic binding against this session's own arena and graph regions.</summary>
    internal (MtlBuffer Buf, ulong Off, ulong Size) Resolve(MtlBind b) => b.Slot switch
    {
        MtlSlot.Arena => (Arena, b.Offset, b.Size),
        MtlSlot.Consts => (_graph.Consts, b.Offset, b.Size),
        MtlSlot.Direct => (b.Buf!, b.Offset, b.Size),
        _ => (_graph.Dummy, b.Offset, b.Size),
    };

    public int[] InputShape => _plan.Values[_plan.InputValue].Shape;
    public int[] OutputShape => _plan.Values[_plan.OutputValue].Shape;
    // Host staging buffers may be pool-owned (a member session owns its own pair), so spans are
    // sliced to the layout's element counts.
    public Span<float> Input => GetInput(0);

    public int InputCount => _inSub.Length;
    public Span<float> GetInput(int index)
        => InHost.AsSpan(checked((int) _inSub[index]), checked((int) _plan.Values[_plan.Inputs[index]].ElementCount));

    public int[] GetInputShape(int index) => _plan.Values[_plan.Inputs[index]].Shape;
    public ReadOnlySpan<float> Output => OutHost.AsSpan(0, _outFloats);

    internal ulong InputOffset => _inOff;
    internal ulong OutputOffset => _outOff;
    internal ulong InputBytes => (ulong) _inFloats * (ulong) Es;
    internal ulong OutputBytes => (ulong) _outFloats * (ulong) Es;

    /// <summary>
    /// Writes src.Length halves (2 bytes each) at dst; values beyond the Half range become
    /// infinities.
    /// </summary>
    internal static unsafe void ToStorage(ReadOnlySpan<float> src, void* dst)
    {
        var d = new Span<Half>(dst, src.Length);
        for (int i = 0; i < src.Length; i++) d[i] = (Half) src[i];
    }

    /// <summary>
    /// Reads exactly dst.Length halves from src.
    /// </summary>
    internal static unsafe void FromStorage(void* src, Span<float> dst)
    {
        var s = new ReadOnlySpan<Half>(src, dst.Length);
        for (int i = 0; i < dst.Length; i++) dst[i] = (float) s[i];
    }

    /// <summary>Reads fp16 storage back as floats (for downstream CPU-resident ops).</summary>
    internal unsafe void DownloadElems(MtlBuffer buf, ulong off, Span<float> dst)
        => FromStorage((byte*) buf.Contents + off, dst);

    /// <summary>
    /// Buffers bind at indexes 0..n-1 in Binds order, and push constants go at index n, right after
    /// them. Only arena bindings are shifted by arenaBase. Gx, Gy and Gz count threadgroups of
    /// 256×1×1 threads.
    /// </summary>
    internal static unsafe void RecordOne(MtlEncoder enc, MtlGraphModel g, MtlDispatch d, MtlBuffer arena,
        ulong arenaBase = 0)
    {
        enc.SetPipeline(d.Pipe);
        for (int b = 0; b < d.Binds.Length; b++)
        {
            var x = d.Binds[b];
            (MtlBuffer buf, ulong off) = x.Slot switch
            {
                MtlSlot.Arena => (arena, arenaBase + x.Offset),
                MtlSlot.Consts => (g.Consts, x.Offset),
                MtlSlot.Direct => (x.Buf!, x.Offset),
                _ => (g.Dummy, x.Offset),
            };
            enc.SetBuffer(buf, off, b);
        }
        if (d.Pc.Length > 0)
            fixed (byte* p = d.Pc)
                enc.SetPc(p, (nuint) d.Pc.Length, d.Binds.Length);
        unchecked { enc.Dispatch(d.Gx, d.Gy, d.Gz, 256, 1, 1); }
    }

    /// <summary>Records the device compute into an ALREADY-OPEN encoder (no upload, sync or
    /// readback) — for callers that batch several of their own dispatches into one command
    /// buffer. Such callers move inputs and outputs themselves.</summary>
    internal void RecordCompute(MtlEncoder enc)
    {
        foreach (var d in _graph.Dispatches) RecordOne(enc, _graph, d, Arena);
    }

    /// <summary>Runs the dispatches of node i in their own command buffer (debug).</summary>
    internal void DebugRunNode(int i)
    {
        // Nodes with no dispatches are skipped.
        var (ds, dn) = _graph.NodeRanges[i];
        if (dn > 0) DebugRunRange(ds, dn);
    }

    internal float[] DebugValue(int valueId)
    {
        var dst = new float[checked((int) _plan.Values[valueId].ElementCount)];
        DebugDownload(valueId, dst);
        return dst;
    }

    internal void DebugRunRange(int dStart, int dCount)
    {
        // There is no upload or readback; the range runs on whatever the arena already holds.
        using (var pool = AutoReleasePool.Create())
        {
            var enc = _dev.BeginCommands();
            for (int d = dStart; d < dStart + dCount; d++)
                RecordOne(enc, _graph, _graph.Dispatches[d], Arena);
            enc.End();
            enc.CommitAndWait();
        }
    }

    /// <summary>per-dispatch GPU ms: warm, then take each dispatch's min over 2 isolated sweeps
    /// (one dispatch per command buffer, commit+wait); returns the sums per kernel name.</summary>
    internal Dictionary<string, double> DebugProfile()
    {
        int n = _graph.Dispatches.Length;
        var ms = new double[n];
        Array.Fill(ms, double.MaxValue);
        // The first full pass fills the arena with real intermediates, so each isolated dispatch
        // below reads the values it would see in a normal run.
        using (var pool = AutoReleasePool.Create())
        {
            var enc = _dev.BeginCommands();
            foreach (var d in _graph.Dispatches) RecordOne(enc, _graph, d, Arena);
            enc.End();
            enc.CommitAndWait();
        }
        var sw = new Stopwatch();
        for (int rep = 0; rep < 2; rep++)
            for (int i = 0; i < n; i++)
            {
                using var pool = AutoReleasePool.Create();
                var enc = _dev.BeginCommands();
                RecordOne(enc, _graph, _graph.Dispatches[i], Arena);
                enc.End();
                // Timing spans commit and wait, so each figure includes submission latency as well
                // as GPU execution; the minimum over the two sweeps is kept.
                sw.Restart();
                enc.CommitAndWait();
                double t = sw.Elapsed.TotalMilliseconds;
                if (t < ms[i]) ms[i] = t;
            }
        var sum = new Dictionary<string, double>();
        PerDispatch = new (string Name, double Ms)[n];
        for (int i = 0; i < n; i++)
        {
            // Unnamed dispatches are reported as d0, d1, and so on.
            var name = _graph.Dispatches[i].Name ?? $"d{i}";
            PerDispatch[i] = (name, ms[i]);
            // Totals are grouped on the name before '(', so "conv(3x3)" counts as "conv". A name
            // starting with '(' is kept whole.
            int p = name.IndexOf('(');
            name = name[..(p > 0 ? p : name.Length)];
            sum[name] = sum.TryGetValue(name, out var v) ? v + ms[i] : ms[i];
        }
        return sum;
    }

    internal ExecPlan DebugPlan => _plan;

    internal ulong DebugConstOff(int valueId, ConstKind kind) => _graph.DebugConst(valueId, kind).Item2;

    internal unsafe float[] DebugConst(int valueId, ConstKind kind, int len)
    {
        var (buf, off, isHalf) = _graph.DebugConst(valueId, kind);
        var r = new float[len];
        // Constants are stored either as halves or as floats, as the graph reports.
        if (isHalf)
        {
            var h = new ReadOnlySpan<Half>((byte*) buf.Contents + off, len);
            for (int i = 0; i < len; i++) r[i] = (float) h[i];
        }
        else new ReadOnlySpan<float>((byte*) buf.Contents + off, len).CopyTo(r);
        return r;
    }

    internal string[] DebugNodeDispatches(int i)
    {
        var (ds, dn) = _graph.NodeRanges[i];
        return _graph.Dispatches.Skip(ds).Take(dn).Select(d => d.Name ?? "").ToArray();
    }

    /// <summary>
    /// dst must hold at least ArenaFloats elements, and that arena prefix is read as halves.
    /// </summary>
    internal unsafe void DebugArena(Span<float> dst)
        => FromStorage((void*) Arena.Contents, dst.Slice(0, _plan.ArenaFloats));

    internal (MtlBuffer Consts, MtlBuffer Arena) DebugBuffers => (_graph.Consts, Arena);

    internal unsafe void DebugDownload(int valueId, float[] dst)
    {
        var v = _plan.Values[valueId];
        // The long cast keeps a large storage offset from overflowing int before it is scaled by
        // Es.
        FromStorage((byte*) Arena.Contents + (long) _plan.BufOffset[v.Buf] * Es,
            dst.AsSpan(0, checked((int) v.ElementCount)));
    }

    internal unsafe void DebugUploadInput()
        => ToStorage(InHost.AsSpan(0, _inFloats), (byte*) Arena.Contents + _inOff);

    public unsafe void Run()
    {
        bool prof = EngineProfile.Enabled;
        long t0 = prof ? Stopwatch.GetTimestamp() : 0;
        // both buffers are unified memory: shared-storage copies, no staging buffers
        var arena = Arena; // the worker's grown shared buffer, or this member's own
        // Order matters: inputs must be in the arena before the command buffer is committed, and
        // outputs are read only after the wait.
        ToStorage(InHost.AsSpan(0, _inFloats), (byte*) arena.Contents + _inOff);
        long upload = prof ? Stopwatch.GetTimestamp() : 0;
        using (var pool = AutoReleasePool.Create())
        {
            var enc = _dev.BeginCommands();
            foreach (var d in _graph.Dispatches)
                RecordOne(enc, _graph, d, arena);
            enc.End();
            long record = prof ? Stopwatch.GetTimestamp() : 0;
            enc.CommitAndWait();
            long gpu = prof ? Stopwatch.GetTimestamp() : 0;
            FromStorage((byte*) arena.Contents + _outOff, OutHost.AsSpan(0, _outFloats));
            if (prof)
            {
                EngineProfile.AddOp("MtlToStorage", upload - t0);
                EngineProfile.AddOp("MtlRecord", record - upload);
                EngineProfile.AddOp("MtlGpuWait", gpu - record);
                EngineProfile.AddOp("MtlFromStorage", Stopwatch.GetTimestamp() - gpu);
            }
        }
    }

    public void Dispose()
    {
        // A pooled arena belongs to the pool and is not disposed here.
        _ownArena?.Dispose();
        _graph.Release();
    }
}
