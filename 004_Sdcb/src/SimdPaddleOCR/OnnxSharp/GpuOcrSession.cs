using System.Diagnostics;
using Sdcb.SimdOnnx.Backends.Metal;
using Sdcb.SimdOnnx.Backends.Vulkan;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>
/// An OCR session that runs the model on the GPU, through Vulkan or Metal. If the GPU path
/// fails, a CPU session takes over.
///
/// Executors are kept per kind of run and per concrete input shape, because compiling plans
/// for one shape. Only a bounded number are kept, and the least recently used one is dropped
/// first.
/// </summary>
sealed class GpuOcrSession : IOcrSession, IBatchedCtcSession {
    enum Kind { Full, Ctc, Logits }

    const int MaxExecs = 96, MaxMetalExecs = 16;

    readonly CompiledModel _compiled;
    readonly List<(string Shape, IExec Exec)> _execs = [];
    readonly bool _metal;
    VkBufferPool? _vkBuffers; // shared by the shape executors
    MtlArena? _mtlArena;
    CpuOcrSession? _cpu;    // answers once the GPU path gives up
    bool _disposed;

    // Device losses are recovered up to MaxDeviceLosses times. Each loss drops the executors
    // and buffers, and the CPU answers that request. After that, the CPU graph answers for good.
    const int MaxDeviceLosses = 3;
    int _deviceLosses;
    CpuOcrSession? _lostCpu;

    int _volume, _highWater, _threads;
    int[] _shape = [];
    float[] _input = [];
    float[] _splitOut = [];
    VkBatch? _runner;
    MtlBatch? _mtlRunner;
    CtcHead? _ctcHead;

    // The batched units' inputs back to back, and the activations handed to the callback.
    float[] _unitInput = [], _unitActs = [];
    int[][] _units = [];

    internal GpuOcrSession(CompiledModel compiled, bool metal) {
        _compiled = compiled;
        _metal = metal;
        _threads = compiled.IntraOpThreads;
        // Sizing from the default shape lets InputData be filled before any caller reshapes.
        if (compiled.DefaultInputShape is { } shape) Reshape(shape);
    }

    public TensorShape InputShape => new(_shape);

    /// The full graph's output shape for the current input shape, as the GPU plan compiles it.
    public TensorShape OutputShape {
        get {
            if (_cpu is not null) return _cpu.OutputShape;
            var options = OptionsFor(Kind.Full, _shape);
            try {
                return new((int[])(_metal
                    ? MetalBackend.Default.OutputShape(_compiled.Model.Onnx, _shape, options)
                    : VkBackend.Default.OutputShape(_compiled.Model.Onnx, _shape, options)).Clone());
            } catch (Exception ex) { return Fallback(ex).OutputShape; }
        }
    }

    /// The CPU session's input once it has taken over; otherwise the host staging buffer.
    public Span<float> InputData => _cpu is not null ? _cpu.InputData : _input.AsSpan(0, _volume);

    public bool InputIsNhwc => _compiled.InputIsNhwc;

    public int IntraOpThreads {
        get => _threads;
        set {
            _threads = Math.Clamp(value, 1, MaxMetalExecs);
            _cpu?.IntraOpThreads = _threads;
        }
    }

    /// The largest input volume Reshape has seen.
    public int HighWaterInputVolume => _highWater;

    public bool PlanForCtcProjection { get; set; }

    /// False once the CPU session has taken over for good.
    public bool GpuAlive => _cpu is null;

    public bool IsProfilingEnabled => EngineProfiler.Enabled;

    public void Reshape(ReadOnlySpan<int> inputShape) {
        if (_disposed) throw new ObjectDisposedException(nameof(GpuOcrSession));
        // The shape is still recorded, so InputShape stays right after the CPU has taken over.
        if (_cpu is not null) { _cpu.Reshape(inputShape); _shape = inputShape.ToArray(); return; }
        // An equal shape returns early only once a buffer exists, so the first call still
        // allocates.
        if (inputShape.SequenceEqual(_shape) && _input.Length > 0) return;

        _shape = inputShape.ToArray();
        long volume = 1;
        // The product is checked. A shape of 1 × 3 × 48 × 320 gives 46080, and a volume past
        // int.MaxValue throws instead of wrapping.
        foreach (int d in _shape) volume = checked(volume * d);
        _volume = checked((int)volume);
        _highWater = Math.Max(_highWater, _volume);
        // The staging buffer only grows, and InputData slices it to the current volume.
        if (_input.Length < _volume) _input = new float[_volume];

        // The executor for this shape is prefetched now, so a later run does not pay for it.
        Warm([_shape], PlanForCtcProjection && _compiled.Ctc is not null ? Kind.Ctc : Kind.Full);
    }

    public ReadOnlySpan<float> RunInternal(ReadOnlySpan<float> input) {
        if (_cpu is not null) return _cpu.RunInternal(input);
        try {
            return Run(Kind.Full, input).Output;
        } catch (Exception ex) {
            // The failing request is answered by the CPU with the same input.
            return Fallback(ex).RunInternal(input);
        }
    }

    public bool TryRunUntilCtcProjection(ReadOnlySpan<float> input, out CtcProjectionOperands operands) {
        if (_cpu is not null) return _cpu.TryRunUntilCtcProjection(input, out operands);
        operands = default;
        var head = _compiled.ResolveHead(_shape);
        if (head is null || _compiled.Ctc is null) return false;
        IExec exec;
        try { exec = Run(Kind.Ctc, input); } catch (Exception ex) { return Fallback(ex).TryRunUntilCtcProjection(input, out operands); }
        int[] shape = exec.OutputShape;
        int rows = shape[^2], inner = shape[^1];
        // An activation whose inner size disagrees with the head cannot be projected, so the
        // caller gets false.
        if (inner != head.Inner) return false;
        // The batch is whatever is left after rows and inner. An output of 9600 values with 40
        // rows and an inner size of 120 gives a batch of 2. The product is taken in long so it
        // cannot wrap.
        int batch = checked((int)(exec.Output.Length / ((long)rows * inner)));
        operands = new(exec.Output, head.Projection, batch, rows, -1);
        return true;
    }

    /// <summary>
    /// The CTC path: the graph's own Logits output is the answer, so the trailing Softmax never
    /// runs. If there is no Logits output, the flag comes back false and the full graph runs.
    /// </summary>
    public ReadOnlySpan<float> RunInternalSkipFinalSoftmax(
        ReadOnlySpan<float> input, out bool outputIsLogits
    ) {
        if (_cpu is not null) return _cpu.RunInternalSkipFinalSoftmax(input, out outputIsLogits);
        _compiled.ResolveHead(_shape);
        outputIsLogits = _compiled.Logits is not null;
        // On failure the CPU session sets the flag again.
        try { return Run(outputIsLogits ? Kind.Logits : Kind.Full, input).Output; }
        catch (Exception ex) { return Fallback(ex).RunInternalSkipFinalSoftmax(input, out outputIsLogits); }
    }

    /// <summary>
    /// Batched units go out as one submission split into waves. Each wave's activations are
    /// handed to the caller as soon as that wave is read back.
    /// </summary>
    public bool CanRunMany => _cpu is null && _compiled.Ctc is not null;

    public Span<float> ReshapeMany(IReadOnlyList<int[]> shapes) {
        long total = 0;
        foreach (var s in shapes) { long v = 1; foreach (int d in s) v *= d; total += v; }
        _units = [.. shapes.Select(x => x.ToArray())];
        // The buffer only grows, and a total past int.MaxValue throws here.
        if (_unitInput.Length < total) _unitInput = new float[checked((int)total)];
        // Warming happens only when the first unit resolves a head.
        if (_units.Length > 0 && _compiled.ResolveHead(_units[0]) is not null)
            Warm(_units, Kind.Ctc);
        // The cast holds because the total fits the buffer.
        return _unitInput.AsSpan(0, (int)total);
    }

    public bool TryResolveManyHead(out int[] rows, out CtcHead head) {
        rows = [];
        head = null!;
        if (_units.Length == 0 || _compiled.ResolveHead(_units[0]) is not { } resolved) return false;
        // The head is built on the first call and reused by later batches.
        var h = _ctcHead ??= new CtcHead { Projection = resolved.Projection, MatMulIndex = -1 };
        head = h;
        rows = new int[_units.Length];
        try {
            for (int i = 0; i < _units.Length; i++) {
                // Metal runs a unit one sample at a time, so it is asked about a single sample.
                int[] shape = _metal ? [1, .. _units[i].AsSpan(1)] : _units[i];
                int[] echo = CtcOutputShape(shape);
                // One unit whose last dimension differs from the head's inner size fails the whole
                // batch.
                if (echo[^1] != resolved.Inner) return false;
                // On Metal this is the row count of one sample.
                rows[i] = echo[^2];
            }
        } catch (Exception ex) { Fallback(ex); return false; }
        return true;
    }

    int[] CtcOutputShape(int[] shape) => _metal
        ? MetalBackend.Default.OutputShape(_compiled.Model.Onnx, shape, OptionsFor(Kind.Ctc, shape))
        : VkBackend.Default.OutputShape(_compiled.Model.Onnx, shape, OptionsFor(Kind.Ctc, shape));

    public bool TryRunManyUntilCtcProjection(CtcUnitsReady onReady) {
        // This needs a prior successful TryResolveManyHead, which creates _ctcHead.
        if (_cpu is not null || _ctcHead is null) return false;
        return _metal ? RunManyMetal(onReady) : RunManyVulkan(onReady);
    }

    /// <summary>
    /// The wave form of RunMany on Metal. Every sample of a unit is its own batch entry with
    /// batch size one. A unit's outputs are joined in sample order.
    /// </summary>
    bool RunManyMetal(CtcUnitsReady onReady) {
        int count = _units.Length, inner = _ctcHead!.Inner;
        if (count == 0) return true;
        var offsets = new int[count];
        // Each unit's end in _unitInput, cumulative.
        var end = new long[count + 1];
        // A unit's batch entries start at first[u] and end before first[u + 1].
        var first = new int[count + 1];
        MtlBatch batch;
        float[] acts;
        try {
            batch = _mtlRunner ??= MetalBackend.Default.CreateBatch();
            batch.Clear();
            // From six units on, the batch goes out as three waves: the first quarter, up to
            // the half, and the rest.
            int firstWaveEnd = count >= 6 ? (count + 3) / 4 : count;
            int secondWaveEnd = count >= 6 ? (count + 1) / 2 : count;
            int pasted = 0;
            for (int u = 0; u < count; u++) {
                long volume = 1;
                foreach (int dim in _units[u]) volume *= dim;
                end[u + 1] = end[u] + volume;
                int samples = _units[u][0];
                int[] single = [1, .. _units[u].AsSpan(1)];
                var options = OptionsFor(Kind.Ctc, single);
                first[u] = batch.Count;
                long echoed = 0;
                for (int s = 0; s < samples; s++) {
                    int entry = batch.Add(_compiled.Model.Onnx, single, options);
                    long elements = 1;
                    foreach (int dim in batch.OutputShape(entry)) elements *= dim;
                    echoed += elements;
                }
                // A unit whose output does not split into whole rows of inner values fails the
                // batch before anything is submitted.
                if (echoed % inner != 0) return false;
                offsets[u] = pasted;
                // Offsets are cumulative output sizes, not input sizes. Units that echo 4800 and
                // 9600 values land at 0 and 4800, and pasted ends at 14400. An overflow throws
                // and, through the catch, sends the session to the CPU.
                pasted = checked(pasted + (int)echoed);
                if (u + 1 == firstWaveEnd || u + 1 == secondWaveEnd) batch.EndWave();
            }
            first[count] = batch.Count;
            for (int u = 0; u < count; u++) {
                int entries = first[u + 1] - first[u];
                // Every sample of a unit has the same volume, so the unit's input splits evenly. A
                // unit of 4 × 3 × 48 × 320 gives 46080 values per entry.
                int sampleVolume = (int)((end[u + 1] - end[u]) / entries);
                for (int s = 0; s < entries; s++)
                    _unitInput.AsSpan((int)end[u] + s * sampleVolume, sampleVolume).CopyTo(batch.Input(first[u] + s));
            }
            if (_unitActs.Length < pasted) _unitActs = new float[pasted];
            acts = _unitActs;
            batch.Submit();
        } catch (Exception ex) { Fallback(ex); return false; }

        int done = 0; // units whose activations are in acts
        // The stop flag wakes the feeder when the readback ends early. That way it never waits
        // for a unit that will not come.
        bool stop = false;
        var gate = new object();
        var feeder = Task.Run(() => {
            int setFrom = 0;
            while (setFrom < count) {
                int reach;
                // The feeder sleeps until the readback publishes more finished units or the stop
                // flag is set. Each wakeup hands over, as one range, every unit finished since the
                // last call.
                lock (gate) while ((reach = done) == setFrom && !stop) Monitor.Wait(gate);
                // No progress with the flag set means the readback ended before every unit was
                // published, so the run reports false.
                if (reach == setFrom) return false;
                // The callback runs on a pool thread while the readback keeps writing later units
                // into acts. Each unit owns its own region, and done only moves under the lock, so
                // a unit handed over is fully written. If the callback returns false the feeder
                // ends, and the readback then stops waiting on further waves.
                if (!onReady(acts, offsets, setFrom, reach - setFrom)) return false;
                setFrom = reach;
            }
            return true;
        });
        bool notStopped = true;
        try {
            int unitFrom = 0, wave = 0;
            // Checking the feeder lets a rejected or failed callback end the readback early,
            // instead of waiting out every wave.
            while (wave < batch.Waves && !feeder.IsCompleted) {
                batch.Wait(wave);
                // A unit belongs to the wave of its first batch entry.
                while (unitFrom < count && batch.WaveOf(first[unitFrom]) == wave) {
                    int at = offsets[unitFrom];
                    for (int entry = first[unitFrom]; entry < first[unitFrom + 1]; entry++) {
                        var logits = batch.Output(entry);
                        logits.CopyTo(acts.AsSpan(at));
                        at += logits.Length;
                    }
                    unitFrom++;
                }
                // done is published only after the whole wave is copied, so the feeder never sees
                // a partly copied unit.
                lock (gate) { done = unitFrom; Monitor.Pulse(gate); }
                wave++;
            }
        } catch (Exception ex) { Fallback(ex); notStopped = false; }
        finally { lock (gate) { stop = true; Monitor.Pulse(gate); } }
        // This blocks until the feeder ends, and an exception thrown by the callback is rethrown
        // here.
        bool ranAll = feeder.GetAwaiter().GetResult();
        // Nothing of this batch may still be in flight when the next one starts.
        try { batch.WaitAll(); } catch { }
        return notStopped & ranAll;
    }

    bool RunManyVulkan(CtcUnitsReady onReady) {
        int count = _units.Length, inner = _ctcHead!.Inner;
        if (count == 0) return true;
        var offsets = new int[count];
        var units = new int[count];
        // Each unit's end in _unitInput, cumulative.
        var end = new long[count + 1];
        VkBatch batch;
        float[] acts;
        try {
            var backend = VkBackend.Default;
            // The runner belongs to one backend, so it is rebuilt whenever the backend is replaced.
            if (_runner is null || !ReferenceEquals(_runner.Backend, backend)) {
                _runner?.Dispose();
                _runner = backend.CreateBatch();
            }
            batch = _runner;
            batch.Clear();
            // From six units on, the batch goes out as three waves: the first quarter, up to
            // the half, and the rest. Smaller batches stay one wave.
            int firstWaveEnd = count >= 6 ? (count + 3) / 4 : count;
            int secondWaveEnd = count >= 6 ? (count + 1) / 2 : count;
            int pasted = 0;
            for (int i = 0; i < count; i++) {
                long volume = 1;
                foreach (int dim in _units[i]) volume *= dim;
                end[i + 1] = end[i] + volume;
                // There is one entry per unit, so entry index and unit index match in OutputShape,
                // Input, WaveOf and Output below.
                batch.Add(_compiled.Model.Onnx, _units[i], OptionsFor(Kind.Ctc, _units[i]));
                // The callback reads a unit's output as rows of `inner` values.
                long echoed = 1;
                foreach (int dim in batch.OutputShape(i)) echoed *= dim;
                if (echoed % inner != 0) return false;
                // This is the unit's exact output size, and the copy below cuts the readback to
                // it.
                units[i] = (int)echoed;
                offsets[i] = pasted;
                pasted = checked(pasted + (int)echoed);
                if (i + 1 == firstWaveEnd || i + 1 == secondWaveEnd) batch.EndWave();
            }
            for (int i = 0; i < count; i++) {
                var whole = _unitInput.AsSpan((int)end[i], (int)(end[i + 1] - end[i]));
                whole.CopyTo(batch.Input(i));
            }
            if (_unitActs.Length < pasted) _unitActs = new float[pasted];
            acts = _unitActs;
            batch.Submit();
        } catch (Exception ex) { Fallback(ex); return false; }

        int done = 0; // units whose activations are in acts
        bool stop = false;
        var gate = new object();
        var feeder = Task.Run(() =>
           {
               int setFrom = 0;
               while (setFrom < count) {
                   int reach;
                   lock (gate) while ((reach = done) == setFrom && !stop) Monitor.Wait(gate);
                   if (reach == setFrom) return false;
                   if (!onReady(acts, offsets, setFrom, reach - setFrom)) return false;
                   setFrom = reach;
               }
               return true;
           }
        );

        bool notStopped = true;
        try {
            int unitFrom = 0, wave = 0;
            while (wave < batch.Waves && !feeder.IsCompleted) {
                batch.Wait(wave);
                while (unitFrom < count && batch.WaveOf(unitFrom) == wave) {
                    var flat = batch.Output(unitFrom);
                    // The readback may be larger than the output. The unit's tensor is its
                    // leading region.
                    flat[..units[unitFrom]].CopyTo(acts.AsSpan(offsets[unitFrom]));
                    unitFrom++;
                }
                lock (gate) { done = unitFrom; Monitor.Pulse(gate); }
                wave++;
            }
        } catch (Exception ex) { Fallback(ex); notStopped = false; }
        finally { lock (gate) { stop = true; Monitor.Pulse(gate); } }
        bool ranAll = feeder.GetAwaiter().GetResult();
        // An abandoned batch must not leave submissions in flight for the next one.
        if (!feeder.IsCompletedSuccessfully || !ranAll) {
            try { batch.WaitAll(); } catch { }
        }
        return notStopped & ranAll;
    }

    public void NoteProfile(string operation, long started)
        => EngineProfiler.Record(operation, Stopwatch.GetTimestamp() - started);

    IExec Run(Kind kind, ReadOnlySpan<float> input) {
        if (input.Length != _volume) throw new ArgumentException("Input buffer size mismatch.", nameof(input));
        // A batched rank-4 input on Metal takes the split path and never goes through Exec.
        if (_metal && _shape.Length == 4 && _shape[0] > 1) return RunMetalSplit(kind, input);
        var exec = Exec(kind);
        input.CopyTo(exec.Input);
        long started = EngineProfiler.Enabled ? Stopwatch.GetTimestamp() : 0;
        exec.Run();
        if (EngineProfiler.Enabled) NoteProfile(_metal ? "MetalRun" : "VulkanRun", started);
        return exec;
    }

    // On Metal, a batched rank-4 input runs one sample per batch entry. The outputs are joined
    // in sample order.
    IExec RunMetalSplit(Kind kind, ReadOnlySpan<float> input) {
        int samples = _shape[0];
        int[] single = [1, .. _shape.AsSpan(1)];
        // A shape of 4 × 3 × 48 × 320 gives 46080 values per sample.
        int sampleVolume = _volume / samples;
        var batch = _mtlRunner ??= MetalBackend.Default.CreateBatch();
        batch.Clear();
        var options = OptionsFor(kind, single);
        for (int i = 0; i < samples; i++) batch.Add(_compiled.Model.Onnx, single, options);
        for (int i = 0; i < samples; i++) input.Slice(i * sampleVolume, sampleVolume).CopyTo(batch.Input(i));
        long started = EngineProfiler.Enabled ? Stopwatch.GetTimestamp() : 0;
        batch.Submit();
        batch.Wait(0);
        if (EngineProfiler.Enabled) NoteProfile("MetalRun", started);
        // All samples share one shape, so the output length of sample 0 holds for each.
        int length = batch.Output(0).Length;
        if (_splitOut.Length < samples * length) _splitOut = new float[samples * length];
        for (int i = 0; i < samples; i++) batch.Output(i).CopyTo(_splitOut.AsSpan(i * length));
        int[] shape = batch.OutputShape(0);
        // _splitOut is reused by every split run, so the returned output holds only until the next
        // one.
        return new SplitExec(_splitOut, samples * length, [samples, .. shape.AsSpan(1)]);
    }

    interface IExec : IDisposable {
        Span<float> Input { get; }
        ReadOnlySpan<float> Output { get; }
        int[] OutputShape { get; }
        bool Current { get; }
        void Run();
        void Submit();
        void Wait();
    }

    sealed class VkExec(VkInferenceSession s) : IExec {
        public Span<float> Input => s.Input;
        public ReadOnlySpan<float> Output => s.Output;
        public int[] OutputShape => s.OutputShape;
        /// <summary>
        /// A stale Vulkan session is replaced by Exec on its next lookup.
        /// </summary>
        public bool Current => !s.IsStale;
        public void Run() => s.Run();
        public void Submit() => s.Submit();
        public void Wait() => s.Wait();
        public void Dispose() => s.Dispose();
    }

    /// <summary>
    /// The joined outputs of a batch that ran one sample at a time on Metal.
    /// </summary>
    sealed class SplitExec(float[] output, int length, int[] shape) : IExec {
        public Span<float> Input => throw new NotSupportedException();
        public ReadOnlySpan<float> Output => output.AsSpan(0, length);
        public int[] OutputShape => shape;
        public bool Current => true;
        public void Run() { }
        public void Submit() { }
        public void Wait() { }
        public void Dispose() { }
    }

    sealed class MtlExec(MtlInferenceSession s) : IExec {
        public Span<float> Input => s.Input;
        public ReadOnlySpan<float> Output => s.Output;
        public int[] OutputShape => s.OutputShape;
        public bool Current => true;
        public void Run() => s.Run();
        /// <summary>
        /// A Metal session runs synchronously, so Submit runs it and Wait has nothing left to do.
        /// </summary>
        public void Submit() => s.Run();
        public void Wait() { }
        public void Dispose() => s.Dispose();
    }

    IExec? Cached(Kind kind) {
        string key = $"{kind}:{string.Join('x', _shape)}";
        foreach (var (shape, exec) in _execs)
            if (shape == key && exec.Current) return exec;
        return null;
    }

    IExec Exec(Kind kind) {
        // A key joins the kind and the shape, as in "Ctc:1x3x48x320".
        string key = $"{kind}:{string.Join('x', _shape)}";
        for (int i = 0; i < _execs.Count; i++) {
            if (_execs[i].Shape != key) continue;
            var pair = _execs[i];
            _execs.RemoveAt(i);
            // A stale executor is disposed and rebuilt below under the same key. Keys are unique,
            // so the first match ends the search.
            if (pair.Exec.Current) {
                // Moving a hit to the end keeps _execs in recency order, least recently used
                // first.
                _execs.Add(pair);
                return pair.Exec;
            }
            pair.Exec.Dispose(); // superseded session
            break;
        }
        var options = OptionsFor(kind, _shape);
        var exec = _metal
            ? (IExec)new MtlExec(MetalBackend.Default.NewSession(_compiled.Model.Onnx, _shape, options, _mtlArena ??= MetalBackend.Default.CreateArena()))
            : new VkExec(VkBackend.Default.NewSession(_compiled.Model.Onnx, _shape, options, _vkBuffers ??= VkBackend.Default.CreateBufferPool()));
        _execs.Add((key, exec));
        int cap = _metal ? MaxMetalExecs : MaxExecs;
        // This evicts from the front until the cap holds: 96 on Vulkan, 16 on Metal.
        while (_execs.Count > cap) {
            _execs[0].Exec.Dispose();
            _execs.RemoveAt(0);
        }
        return exec;
    }

    string? LogitsName() => _compiled.Logits?.Options.OutputName;

    CompileOptions OptionsFor(Kind kind, int[] shape) => CompiledModel.Options with {
        Vec4Eltwise = true,
        OutputName = kind switch {
            Kind.Ctc => _compiled.ResolveHead(shape)?.ActivationName,
            Kind.Logits => LogitsName(),
            _ => null
        },
    };

    void Warm(int[][] shapes, Kind kind) {
        // Prefetching is a Vulkan step. Metal and the CPU fallback skip it.
        if (_metal || _cpu is not null) return;
        // Shapes that already have an executor are skipped, and so are repeated shapes.
        var todo = new List<int[]>();
        foreach (var shape in shapes) {
            string key = $"{kind}:{string.Join('x', shape)}";
            if (!_execs.Exists(e => e.Shape == key) && !todo.Exists(c => c.SequenceEqual(shape))) todo.Add(shape);
        }
        if (todo.Count == 0) return;
        var model = _compiled.Model.Onnx;
        var options = todo.Select(shape => OptionsFor(kind, shape)).ToArray();
        var backend = VkBackend.Default;
        for (int i = 0; i < todo.Count; i++) backend.Prefetch(model, todo[i], options[i]);
    }

    CpuOcrSession Fallback(Exception ex) {
        if (_cpu is null) {
            Console.Error.WriteLine($"SimdPaddleOCR: {(_metal ? "Metal" : "Vulkan")} failed ({ex.GetType().Name}: {ex.Message}), falling back to CPU");
            var cpu = new CpuOcrSession(_compiled) { PlanForCtcProjection = PlanForCtcProjection, IntraOpThreads = _threads };
            // The staged input is carried over, so a caller that filled InputData before the
            // failure need not fill it again.
            if (_shape.Length > 0) {
                cpu.Reshape(_shape);
                _input.AsSpan(0, _volume).CopyTo(cpu.InputData);
            }
            foreach (var (_, exec) in _execs) { try { exec.Dispose(); } catch { } }
            _execs.Clear();
            try { _runner?.Dispose(); } catch { }
            _runner = null;
            try { _mtlRunner?.Dispose(); } catch { }
            _mtlRunner = null;
            try { _mtlArena?.Dispose(); } catch { }
            _mtlArena = null;
            // Every buffer died with the device, the shared pool's too.
            if (ex is VkDeviceLostException && ++_deviceLosses <= MaxDeviceLosses) {
                try { _vkBuffers?.Dispose(); } catch { }
                _vkBuffers = null;
                // The span a caller gets back points into this CPU session, so the session is kept
                // until the next loss or Dispose. Only the latest one is held.
                _lostCpu?.Dispose();
                // _cpu stays null, so the next request tries the GPU again with fresh executors
                // and buffers, and GpuAlive stays true.
                return _lostCpu = cpu;
            }
            // Any other failure, or a fourth device loss, makes the CPU permanent. From now on
            // every public member forwards to it.
            _cpu = cpu;
        }
        return _cpu;
    }

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        foreach (var (_, exec) in _execs) {
            try {
                exec.Dispose();
            } catch {
            }
        }

        _execs.Clear();
        // The shared pool goes only after the executors that draw from it.
        try {
            _vkBuffers?.Dispose();
        } catch {
        }

        try {
            _runner?.Dispose();
        } catch {
        }

        try {
            _mtlRunner?.Dispose();
        } catch {
        }

        try {
            _mtlArena?.Dispose();
        } catch {
        }

        _cpu?.Dispose();
        _lostCpu?.Dispose();
    }
}
