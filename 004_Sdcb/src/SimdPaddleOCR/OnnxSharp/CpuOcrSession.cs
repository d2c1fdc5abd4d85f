/*
 * Wraps a CPU engine session so OCR code can reshape the input, fill the engine's input buffer and
 * run one of three plans of a compiled model: the full graph, a CTC plan that stops before the
 * output projection, or a logits plan. Reshape picks the plan, tracks the largest input length
 * seen and clears cached output shapes, which each run then refills lazily for the plan it uses.
 * TryRunUntilCtcProjection hands back the pre-projection activations together with the projection,
 * so the caller can finish that step itself.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Sdcb.SimdOnnx.Decoding;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>
/// A recognition session backed by SimdOnnx's CPU engine, bound to one compiled OCR topology.
/// </summary>
internal sealed class CpuOcrSession : IOcrSession
{
    private enum Kind
    {
        Full,
        Ctc,
        Logits,
    }

    private readonly CompiledModel _compiled;
    private readonly CpuSession _session;
    /// <summary>
    /// One cached output shape per Kind, indexed by the enum value; entries stay null until Bind
    /// fills them and are cleared on every reshape.
    /// </summary>
    private readonly int[][] _outShapes = new int[3][];
    private int[] _shape = [];
    private int _highWater;
    private int _threads;
    private bool _disposed;

    internal CpuOcrSession(CompiledModel compiled)
    {
        _compiled = compiled;
        _session = new CpuSession(compiled.Full);
        _threads = compiled.IntraOpThreads;
        int[]? defaultShape = compiled.DefaultInputShape;
        if (defaultShape is not null)
            Reshape(defaultShape);
    }

    public TensorShape InputShape => new(_shape);

    public TensorShape OutputShape
    {
        get
        {
            // Prefers the full plan's cached shape; if only the CTC shape is known, its last
            // dimension is swapped for the head's column count, e.g. [1, 40, 120] with 97 columns
            // gives [1, 40, 97]; otherwise the full plan is bound.
            if (_outShapes[(int)Kind.Full] is { } full)
                return new TensorShape(full);
            if (_outShapes[(int)Kind.Ctc] is { } ctc &&
                _compiled.ResolveHead(_shape) is { } head)
            {
                int[] dims = [.. ctc.AsSpan()[..^1], head.Columns];
                return new TensorShape(dims);
            }
            return new TensorShape(Bind(Kind.Full));
        }
    }

    public Span<float> InputData => _session.Input;

    public bool InputIsNhwc => _compiled.InputIsNhwc;

    public int IntraOpThreads
    {
        get => _threads;
        // Clamped to 1..16, so 0 becomes 1 and 32 becomes 16.
        set => _threads = MathCompat.Clamp(value, 1, 16);
    }

    public int HighWaterInputVolume => _highWater;

    /// When set, reshaping plans the CTC variant that stops before the output projection.
    public bool PlanForCtcProjection { get; set; }

    public bool GpuAlive => true;

    public bool IsProfilingEnabled => EngineProfiler.Enabled;

    public void Reshape(ReadOnlySpan<int> inputShape)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CpuOcrSession));
        // An unchanged shape skips the engine reshape, but only once the input buffer is
        // non-empty, so a first call that matches the initial empty shape still reshapes.
        if (inputShape.SequenceEqual(_shape) && _session.Input.Length != 0)
            return;

        _shape = inputShape.ToArray();
        // The CTC plan is used only when requested and a head resolves for this shape; otherwise
        // the full plan is used.
        Kind kind = PlanForCtcProjection && _compiled.ResolveHead(_shape) is not null
            ? Kind.Ctc
            : Kind.Full;
        _session.Reshape(_shape, Variant(kind));
        _highWater = Math.Max(_highWater, _session.Input.Length);
        // Cached output shapes belong to the previous input shape; clearing them makes Bind query
        // the engine again.
        Array.Clear(_outShapes);
        Bind(kind);
    }

    public ReadOnlySpan<float> RunInternal(ReadOnlySpan<float> input) =>
        Run(Kind.Full, input);

    public bool TryRunUntilCtcProjection(ReadOnlySpan<float> input, out CtcProjectionOperands operands)
    {
        operands = default;
        if (_compiled.ResolveHead(_shape) is not { } head)
            return false;

        ReadOnlySpan<float> activations = Run(Kind.Ctc, input);
        int[] shape = _outShapes[(int)Kind.Ctc]!;
        int rows = shape[^2];
        int inner = shape[^1];
        if (inner != head.Inner)
            return false;
        // Batch is recovered from the activation length, e.g. 9600 floats with 40 rows and 120
        // inner gives 2; the long product avoids overflow and the checked cast throws if the
        // result exceeds int.
        int batch = checked((int)(activations.Length / ((long)rows * inner)));
        operands = new CtcProjectionOperands(activations, head.Projection, batch, rows, -1);
        return true;
    }

    public ReadOnlySpan<float> RunInternalSkipFinalSoftmax(ReadOnlySpan<float> input, out bool outputIsLogits)
    {
        _compiled.ResolveHead(_shape);
        outputIsLogits = _compiled.Logits is not null;
        return Run(outputIsLogits ? Kind.Logits : Kind.Full, input);
    }

    public void NoteProfile(string operation, long started)
    {
        EngineProfiler.Record(operation, Stopwatch.GetTimestamp() - started);
    }

    private ReadOnlySpan<float> Run(Kind kind, ReadOnlySpan<float> input)
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(CpuOcrSession));
        if (input.Length != _session.Input.Length)
            throw new ArgumentException("Input buffer size mismatch.", nameof(input));
        // Callers may write straight into InputData; the copy runs only when input is a different
        // buffer.
        if (!Unsafe.AreSame(
                in MemoryMarshal.GetReference(input),
                in MemoryMarshal.GetReference(_session.Input)))
        {
            input.CopyTo(_session.Input);
        }
        Bind(kind);
        _session.Threads = _threads;
        return _session.Run(Variant(kind));
    }

    /// <summary>
    /// Caches the plan's output shape on first use; a missing plan throws through Variant.
    /// </summary>
    private int[] Bind(Kind kind) =>
        _outShapes[(int)kind] ??= _session.OutputShape(Variant(kind));

    /// <summary>
    /// The CTC and logits plans may be null on the compiled model, and asking for a missing one
    /// throws InvalidOperationException.
    /// </summary>
    private CpuModel Variant(Kind kind) =>
        kind switch
        {
            Kind.Ctc => _compiled.Ctc,
            Kind.Logits => _compiled.Logits,
            _ => _compiled.Full,
        } ?? throw new InvalidOperationException($"{kind} plan is unavailable for this model.");

    public void Dispose()
    {
        // Repeat calls do nothing; after disposal Reshape and Run throw ObjectDisposedException.
        if (_disposed)
            return;
        _disposed = true;
        _session.Dispose();
    }
}

/// <summary>
/// Borrowed precondition of <see cref="IOcrSession.TryRunUntilCtcProjection"/>: the
/// activations of the layer right before the output projection, that projection, and the
/// dynamic batch recovered from the activation length.
/// </summary>
internal readonly ref struct CtcProjectionOperands
{
    internal CtcProjectionOperands(
        ReadOnlySpan<float> activations,
        CtcProjection projection,
        int batch,
        int rows,
        int matMulNodeIndex)
    {
        Activations = activations;
        Projection = projection;
        Batch = batch;
        Rows = rows;
        MatMulNodeIndex = matMulNodeIndex;
    }

    internal ReadOnlySpan<float> Activations { get; }

    internal CtcProjection Projection { get; }

    internal int Batch { get; }

    internal int Rows { get; }

    internal int Inner => Projection.Inner;

    internal int Columns => Projection.Columns;

    internal int MatMulNodeIndex { get; }

    /// <summary>
    /// Checked, so an overflowing Batch * Rows throws instead of wrapping.
    /// </summary>
    internal int RowCount => checked(Batch * Rows);
}
