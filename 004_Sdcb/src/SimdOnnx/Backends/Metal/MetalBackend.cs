/*
 * Wraps one Metal device for the process, compiles ONNX models into cached, reference-counted
 * graph models, and builds sessions, arenas and batches from them. GraphFor looks up a compiled
 * graph by model, shape text and options under a lock, compiles outside the lock on a miss, and on
 * a race keeps whichever entry was stored first. Each graph GraphFor returns carries one reference
 * the caller must Release; NewSession and OutputShape drop theirs in finally blocks. MtlBatch
 * packs several graphs into one arena buffer, copies inputs in, commits one command buffer per
 * wave, and copies outputs back as each wave is waited on.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Sdcb.SimdOnnx.Engine;
using Sdcb.SimdOnnx.Onnx;

namespace Sdcb.SimdOnnx.Backends.Metal;

/// <summary>
/// Native Metal engine (macOS).
/// </summary>
internal sealed class MetalBackend : IDisposable
{
    /// <summary>
    /// Lazy defers probing until Default is first read; with the default thread-safety mode an
    /// exception from the constructor is cached and rethrown on every later read.
    /// </summary>
    static readonly Lazy<MetalBackend> s_default = new(() => new());
    public static MetalBackend Default => s_default.Value;
    public static bool TryGetDefault([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out MetalBackend backend)
    {
        // Off macOS, Default is never touched, so no probe runs; a missing device surfaces as
        // false, while OutOfMemoryException still propagates.
        try { backend = OperatingSystem.IsMacOS() ? Default : null; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { backend = null; }
        return backend is not null;
    }
    /// <summary>Plan-only options for the native Metal engine.</summary>
    public static CompileOptions PlanOptions => new(true, false, true, PlanTarget.Metal, null, null, false, true, false, null, null);
    /// <summary>Full pipeline options for the native Metal engine.</summary>
    public static CompileOptions PipeOptions => new(true, true, true, PlanTarget.Metal, null, null, false, true, false, null, null);
 
    /// <summary>Reference-counted compiled model state, keyed by
    /// (model, shape, options); entries beyond MaxGraphs are evicted.</summary>
    readonly Dictionary<(OnnxModel, string, CompileOptions), MtlGraphModel> _graphs = new();
    /// <summary>
    /// Guards _graphs and is held only for lookups and inserts, never while compiling.
    /// </summary>
    readonly object _gate = new();
    const int MaxGraphs = 256;

    internal readonly MtlDevice Dev;

    internal MetalBackend()
    {
        // A null probe result throws here, which TryGetDefault turns into false.
        Dev = MtlDevice.Probe() ?? throw new PlatformNotSupportedException("Metal: no device");
        Device = new GpuDeviceInfo(Dev.Name, 0, true,
            CooperativeMatrixFp16: false, SubgroupSizeMin: 32, SubgroupSizeMax: 32,
            UnifiedMemory: true, DeviceLocalBytes: 0);
        if (Environment.GetEnvironmentVariable("GCDRNET_MTL_VERBOSE") == "1")
            Console.Error.WriteLine("[metal] device: " + Dev.Name);
    }
    /// <summary>Device information for this backend.</summary>
    public GpuDeviceInfo Device { get; }
    public MtlInferenceSession NewSession(OnnxModel m, int[] shape)
        => NewSession(m, shape, null);

    internal MtlInferenceSession NewSession(OnnxModel m, int[] shape,
        EngineExtensions ext)
    {
        // The graph reference taken here is dropped in finally once the session is constructed.
        var g = AcquireGraph(m, shape, false, ext);
        try { return new MtlInferenceSession(Dev, g.Plan, g, null); }
        finally { g.Release(); }
    }

    /// <summary>
    /// physIo picks PipeOptions over PlanOptions; the two differ only in their second flag.
    /// </summary>
    internal MtlGraphModel GraphFor(OnnxModel m, int[] shape,
        bool physIo = false, EngineExtensions ext = null)
        => GraphFor(m, shape, (physIo ? PipeOptions : PlanOptions)
            with { Extensions = ext });

    internal MtlGraphModel GraphFor(OnnxModel m, int[] shape, CompileOptions opt)
    {
        // Target and Nhwc are forced, so callers cannot choose another target or layout. In the
        // key, shape {1,3,224,224} becomes "1x3x224x224", so shapes compare by value, not by array
        // reference.
        opt = opt with { Target = PlanTarget.Metal, Nhwc = true };
        var key = (m, string.Join('x', shape), opt);
        // Acquire happens inside the lock so eviction cannot release the hit between lookup and
        // acquire.
        lock (_gate)
            if (_graphs.TryGetValue(key, out var hit)) { hit.Acquire(); return hit; }
        var t0 = Stopwatch.GetTimestamp();
        // Compiling outside the lock keeps other lookups unblocked, so two threads may compile the
        // same key at once.
        var plan = GraphCompiler.Compile(m, shape, opt);
        var t1 = Stopwatch.GetTimestamp();
        var g = new MtlGraphModel(Dev, plan, m);
        if (EngineProfile.Enabled)
        {
            EngineProfile.AddOp("MtlCompilePlan", t1 - t0);
            EngineProfile.AddOp("MtlBuildGraph", Stopwatch.GetTimestamp() - t1);
        }
        lock (_gate)
        {
            // Another thread stored this key while we compiled; our copy is released and the
            // stored one is shared.
            if (_graphs.TryGetValue(key, out var race))
            {
                g.Release();
                race.Acquire();
                return race;
            }
            _graphs[key] = g;
            // Evicts whichever other key the dictionary enumerates first, which is not ordered by
            // use; the newly inserted key is never chosen.
            while (_graphs.Count > MaxGraphs)
            {
                var ev = _graphs.Keys.First(k => !k.Equals(key));
                _graphs.Remove(ev, out var old);
                old?.Release();
            }
            // The stored graph keeps its existing reference for the cache; this one belongs to the
            // caller.
            g.Acquire();
            return g;
        }
    }

    internal MtlGraphModel AcquireGraph(OnnxModel m, int[] shape, bool physIo,
        EngineExtensions ext = null) => GraphFor(m, shape, physIo, ext);

    public string DeviceName => Dev.Name;
    public MtlInferenceSession NewSession(OnnxModel m, int[] shape,
        CompileOptions opt, MtlArena arena = null)
    {
        var g = GraphFor(m, shape, opt);
        try { return new MtlInferenceSession(Dev, g.Plan, g, arena); }
        finally { g.Release(); }
    }

    public MtlArena CreateArena() => new(Dev);
    public MtlBatch CreateBatch() => new(this);

    public int[] OutputShape(OnnxModel m, int[] shape, CompileOptions opt)
    {
        var g = GraphFor(m, shape, opt);
        // Compiles the graph if it is not cached, just to read the planned output shape.
        try { return g.Plan.Values[g.Plan.OutputValue].Shape; }
        finally { g.Release(); }
    }

    public MtlImageSession CreateImageSession(OnnxModel model,
        Imaging.ImageSessionOptions options = null)
        => new(this, model, options);

    /// <summary>
    /// Only the device is disposed here; cached graphs are not released.
    /// </summary>
    public void Dispose() => Dev.Dispose();
}

/// <summary>
/// Per-device scratch storage: one GPU buffer plus host input and output arrays, each grown only
/// when too small and never shrunk.
/// </summary>
sealed class MtlArena : IDisposable
{
    readonly MtlDevice _dev; MtlBuffer _buf; ulong _bytes;
    float[] _hostIn = Array.Empty<float>(), _hostOut = Array.Empty<float>();
    internal MtlArena(MtlDevice dev) { _dev = dev; }
    internal float[] HostIn(int floats)
        => _hostIn.Length >= floats ? _hostIn : (_hostIn = new float[Grow(_hostIn.Length, floats)]);
    internal float[] HostOut(int floats)
        => _hostOut.Length >= floats ? _hostOut : (_hostOut = new float[Grow(_hostOut.Length, floats)]);
    static int Grow(int have, int need)
        => (int)Math.Min(int.MaxValue, Math.Max(need, (long)have + have / 2));

    internal MtlBuffer Ensure(ulong bytes)
    {
        // Old contents are not copied, so data must be written after Ensure. Example: holding 1000
        // bytes, asking for 1200 allocates 1500.
        if (_buf is null || bytes > _bytes)
        {
            var nb = Math.Max(bytes, _bytes + _bytes / 2);
            _buf?.Dispose();
            // Cleared before allocating so a failing NewBuffer leaves null and the next call
            // retries instead of returning a disposed buffer.
            _buf = null;
            _buf = _dev.NewBuffer((UIntPtr)nb);
            _bytes = nb;
        }
        return _buf;
    }
    public void Dispose() { _buf?.Dispose(); _buf = null; _bytes = 0; }
}

/// <summary>Heterogeneous batch over the native Metal executor. Units share
/// one arena buffer and are submitted in waves (a wave = units with no
/// mutual data dependencies), one command buffer per wave; within a wave the
/// units' dispatches are interleaved step by step with buffer barriers.</summary>
sealed class MtlBatch : IDisposable
{
    /// <summary>
    /// Base is the unit's byte offset in the shared arena buffer; InOff and OutOff are relative to
    /// it. InAt and OutAt index the host _in and _out arrays.
    /// </summary>
    sealed class Unit
    {
        public required MtlGraphModel G;
        public required ulong Base, InOff, OutOff;
        public required int InAt, InLen, OutAt, OutLen;
        public required int[] OutShape;
        public int Wave;
    }

    readonly MetalBackend _be;
    readonly MtlArena _arena;
    readonly List<Unit> _units = new();
    readonly List<int> _waveStart = new() { 0 };     // unit index where each wave begins
    /// <summary>
    /// One retained command buffer per committed wave; zero marks a wave already waited on.
    /// </summary>
    readonly List<nint> _cmds = new();
    ulong _total;
    int _inTotal, _outTotal;
    float[] _in = Array.Empty<float>(), _out = Array.Empty<float>();

    internal MtlBatch(MetalBackend be) { _be = be; _arena = new MtlArena(be.Dev); }
    public int Count => _units.Count;
    public int Waves => _waveStart.Count;
    public int WaveOf(int unit) => _units[unit].Wave;

    public void Clear()
    {
        // GPU work must end before the graphs taken in Add are released; results are discarded.
        try { WaitAll(); } catch { }
        foreach (var u in _units) u.G.Release();
        // Resets to a single open wave starting at unit 0.
        _units.Clear(); _waveStart.Clear(); _waveStart.Add(0);
        _total = 0; _inTotal = _outTotal = 0;
    }

    public int Add(OnnxModel m, int[] shape, CompileOptions opt)
    {
        // The graph reference is held until Clear releases it.
        var g = _be.GraphFor(m, shape, opt);
        var pl = g.Plan;
        var (inAt, inLen, _) = pl.InputRegion();
        ulong es = (ulong)g.Es;
        // Each unit starts on a 256-byte boundary: with _total at 100 the unit starts at 256, and
        // _total becomes 256 + ArenaBytes + 64.
        ulong at = (_total + 255) & ~255UL;
        _total = at + g.ArenaBytes + 64;
        var ov = pl.Values[pl.OutputValue];
        // Checked casts throw OverflowException for regions longer than int.MaxValue floats.
        int inL = checked((int)inLen), outL = checked((int)ov.ElementCount);
        _units.Add(new Unit
        {
            G = g, Base = at,
            InOff = (ulong)inAt * es,
            OutOff = (ulong)pl.BufOffset[ov.Buf] * es,
            InAt = _inTotal, InLen = inL, OutAt = _outTotal, OutLen = outL,
            OutShape = ov.Shape, Wave = _waveStart.Count - 1,
        });
        _inTotal = checked(_inTotal + inL);
        _outTotal = checked(_outTotal + outL);
        // Array.Resize keeps inputs already written through earlier Input spans; _out is replaced
        // because only Wait fills it.
        if (_in.Length < _inTotal) Array.Resize(ref _in, Math.Max(_inTotal, _in.Length + _in.Length / 2));
        if (_out.Length < _outTotal) _out = new float[Math.Max(_outTotal, _out.Length + _out.Length / 2)];
        return _units.Count - 1;
    }

    /// <summary>No unit added after this point depends on an earlier one.</summary>
    public void EndWave()
    {
        // Empty waves are never opened, so repeated EndWave calls do nothing.
        if (_waveStart[^1] < _units.Count) _waveStart.Add(_units.Count);
    }

    /// <summary>
    /// The span points into the current _in array; a later Add that grows it leaves older spans on
    /// the discarded array.
    /// </summary>
    public Span<float> Input(int unit) => _in.AsSpan(_units[unit].InAt, _units[unit].InLen);
    public ReadOnlySpan<float> Output(int unit) => _out.AsSpan(_units[unit].OutAt, _units[unit].OutLen);
    public int[] OutputShape(int unit) => _units[unit].OutShape;

    public unsafe void Submit()
    {
        // A previous submission is finished and its outputs copied out before the arena is
        // rewritten.
        WaitAll();
        // Drops the empty wave opened by a trailing EndWave so wave indices line up with _cmds.
        if (_waveStart[^1] == _units.Count && _waveStart.Count > 1)
            _waveStart.RemoveAt(_waveStart.Count - 1);
        var buf = _arena.Ensure(_total);
        byte* bp = (byte*)buf.Contents;
        foreach (var u in _units)
            MtlInferenceSession.ToStorage(_in.AsSpan(u.InAt, u.InLen), bp + (nuint)u.Base + (nuint)u.InOff);
        using var pool = AutoReleasePool.Create();
        for (int w = 0; w < _waveStart.Count; w++)
        {
            int from = _waveStart[w], to = w + 1 < _waveStart.Count ? _waveStart[w + 1] : _units.Count;
            int count = to - from;
            bool interleave = count > 1;
            var enc = _be.Dev.BeginCommands(interleave);
            if (interleave)
            {
                int maxSteps = 0;
                for (int i = from; i < to; i++) maxSteps = Math.Max(maxSteps, _units[i].G.Dispatches.Length);
                // Round-robin: step s of every unit, then a barrier so step s+1 sees step s's
                // writes. Units with 3 and 5 dispatches record 5 rounds; the last two hold only
                // the longer unit.
                for (int s = 0; s < maxSteps; s++)
                {
                    for (int i = from; i < to; i++)
                    {
                        var u = _units[i];
                        if (s < u.G.Dispatches.Length)
                            MtlInferenceSession.RecordOne(enc, u.G, u.G.Dispatches[s], buf, u.Base);
                    }
                    enc.BarrierBuffers();
                }
            }
            else
            {
                foreach (var d in _units[from].G.Dispatches)
                    MtlInferenceSession.RecordOne(enc, _units[from].G, d, buf, _units[from].Base);
            }
            enc.End();
            // Retained so the command buffer outlives the autorelease pool; Wait releases it.
            ObjC.Retain(enc.Cmd);
            enc.Commit();
            _cmds.Add(enc.Cmd);
        }
    }

    public unsafe void Wait(int wave)
    {
        var cmd = _cmds[wave];
        if (cmd == 0) return;
        ObjC.Send0(cmd, ObjC.S.WaitUntilCompleted);
        // Only status 4 is treated as success; anything else reads the buffer's error for the
        // message.
        long st = ObjC.SendLong(cmd, ObjC.S.Status);
        var err = st == 4 ? 0 : ObjC.Send0(cmd, ObjC.S.Error);
        var why = st == 4 ? null : MtlDevice.DescribeError(err);
        // Released and zeroed before any throw, so a failed wave is not waited on again.
        ObjC.Release(cmd);
        _cmds[wave] = 0;
        if (why != null)
            throw new InvalidOperationException(
                $"Metal command buffer failed (status={st}): {why}");
        // Outputs of this wave's units are copied back only when the command buffer succeeded.
        byte* bp = (byte*)_arena.Ensure(_total).Contents;
        int end = wave + 1 < _waveStart.Count ? _waveStart[wave + 1] : _units.Count;
        for (int i = _waveStart[wave]; i < end; i++)
        {
            var u = _units[i];
            MtlInferenceSession.FromStorage(bp + (nuint)u.Base + (nuint)u.OutOff, _out.AsSpan(u.OutAt, u.OutLen));
        }
    }

    /// <summary>
    /// Waits on every pending wave even after a failure, then rethrows the first exception once
    /// _cmds is cleared.
    /// </summary>
    public void WaitAll()
    {
        Exception first = null;
        for (int i = 0; i < _cmds.Count; i++)
            if (_cmds[i] != 0)
                try { Wait(i); } catch (Exception ex) { first ??= ex; }
        _cmds.Clear();
        if (first != null) throw first;
    }

    /// <summary>
    /// Clear waits for GPU work and releases graphs before the arena buffer is freed.
    /// </summary>
    public void Dispose() { Clear(); _arena.Dispose(); }
}
