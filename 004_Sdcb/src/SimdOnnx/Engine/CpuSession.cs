using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>A resizable per-caller CPU arena. Plans remain immutable in the shared CpuModel; this object binds them to its own scratch. Not thread-safe; not zeroed per run.</summary>
internal sealed unsafe class CpuSession : IDisposable
{
    private readonly CpuModel _model; private int _volume; private nint _arena; private long _arenaBytes;
    private bool _disposed;
    // Bind cache keyed by variant identity; cleared on reshape and on arena growth.
    private (CpuModel Model, InferenceSession S)[] _bound = Array.Empty<(CpuModel, InferenceSession)>();
    private int[] _shape = Array.Empty<int>();
    public CpuSession(CpuModel model) => _model = model ?? throw new ArgumentNullException(nameof(model));
    public CpuModel Model => _model;
    /// <summary>Thread count handed to the bound session on each run.</summary>
    public int Threads { get; set; }
    public ReadOnlySpan<int> InputShape => _shape;
    public long ArenaBytes => _arenaBytes;
    /// <summary>The input span; valid after Reshape and invalidated by the next resize/dispose.</summary>
    public Span<float> Input => _arena == 0 ? default : new((void*)_arena, _volume);
    public void Reshape(ReadOnlySpan<int> inputShape) => Reshape(inputShape, null);
    /// <summary>Same as <see cref="Reshape"/>; the plan it sizes for (and later auto-binds) is <paramref name="prepare"/>, or the model itself when null.</summary>
    public void Reshape(ReadOnlySpan<int> inputShape, CpuModel? prepare)
    {
        ThrowIfDisposed();
        // Same shape: keep the arena and the sessions already bound.
        if (_arena != 0 && inputShape.SequenceEqual(_shape))
        {
            if (prepare != null) Bind(prepare);
            return;                                                // same shape: keep the arena
        }
        long volume = 1;
        foreach (var d in inputShape)
        {
            if (d <= 0)
                throw new ArgumentException("Input dims must be positive.", nameof(inputShape));
            // checked makes an overflowing volume throw instead of wrapping.
            volume = checked(volume * d);
        }
        var v = prepare;
        if (v != null && !ReferenceEquals(v.Root, _model.Root))
            throw new ArgumentException("The variant is not a WithOutput sibling of this session's model.", nameof(prepare));
        // Compiling first means a failing compile leaves the previous shape and arena as they
        // were.
        var plan = v?.Plan(inputShape);                            // compile before touching arena state
        _shape = inputShape.ToArray();
        // The input span length is an int, so the volume must fit one.
        _volume = checked((int)volume);
        // Sessions bound to the old shape are dropped.
        _bound = Array.Empty<(CpuModel, InferenceSession)>();
        // Bytes = max(plan floats, input floats) × 4, at least 64. For example, 1×3×48×320 = 46080
        // floats gives 184320 bytes when the plan needs fewer floats.
        var need = Math.Max(System.Math.Max((long)(plan?.ArenaFloats ?? 0), volume) * 4, 64);
        // The arena only grows, never shrinks.
        if (need > _arenaBytes)
            Grow(need);
        if (v != null) Bind(v);
    }
    public ReadOnlySpan<float> Run(CpuModel? variant = null)
    {
        var g = Bind(variant);
        // Set on every run so a changed Threads reaches cached sessions.
        g.Threads = Threads;
        g.Run();
        return g.Output;
    }
    public int[] OutputShape(CpuModel? variant = null) => (int[])Bind(variant).OutputShape.Clone();
    /// <summary>Rebinds to <paramref name="variant"/> (must share this session's model root), reusing the arena for any sibling; reuses the last InferenceSession on repeats. Cross-thread calls are unsupported.</summary>
    private InferenceSession Bind(CpuModel? variant)
    {
        ThrowIfDisposed();
        if (_arena == 0)
            throw new InvalidOperationException("Call Reshape first.");
        var v = variant ?? _model;
        if (!ReferenceEquals(v.Root, _model.Root))
            throw new ArgumentException("The variant is not a WithOutput sibling of this session's model.", nameof(variant));
        foreach (var (m, s) in _bound)
            if (ReferenceEquals(m, v))
                return s;
        var plan = v.Plan(_shape);
        // Input exposes the arena from its base, so the plan's input buffer must start at offset
        // 0.
        if (plan.BufOffset[plan.Values[plan.InputValue].Buf] != 0)
            throw new InvalidOperationException("Plan input is not at arena offset 0.");
        // A sibling plan may need more arena than the plan Reshape sized for.
        var need = Math.Max(System.Math.Max((long)plan.ArenaFloats, _volume) * 4, 64);
        if (need > _arenaBytes)
            Grow(need);
        // Grow clears _bound, so no cached session keeps the freed pointer; only this new one is
        // added.
        var session = new InferenceSession(plan, _arena);
        _bound = [.. _bound, (v, session)];
        return session;
    }
    private void Grow(long bytes)
    {
        // Zeroed so growth stays deterministic; the live input is carried over
        var p = (nint)NativeMemory.AllocZeroed((nuint)bytes);
        if (_arena != 0)
        {
            // Copies only the input prefix, capped at the old size; the rest stays zero.
            System.Buffer.MemoryCopy((void*)_arena, (void*)p, bytes, Math.Min(_arenaBytes, (long)_volume * 4));
            NativeMemory.Free((void*)_arena);
            GC.RemoveMemoryPressure(_arenaBytes);
        }
        _arena = p; _arenaBytes = bytes;
        GC.AddMemoryPressure(bytes);
        // Every bound session points at the freed block.
        _bound = Array.Empty<(CpuModel, InferenceSession)>();
    }
    private void ThrowIfDisposed() { if (_disposed) throw new ObjectDisposedException(nameof(CpuSession)); }
    public void Dispose()
    {
        if (_disposed)
            return;
        // Set first so a second Dispose returns at once.
        _disposed = true;
        _bound = Array.Empty<(CpuModel, InferenceSession)>();
        if (_arena == 0)
            return;
        NativeMemory.Free((void*)_arena);
        GC.RemoveMemoryPressure(_arenaBytes);
        // After this, Input returns an empty span.
        _arena = 0;
    }
}
