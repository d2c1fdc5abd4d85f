namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>One recognition session on a device (CPU or GPU) bound to a compiled model.</summary>
internal interface IOcrSession : IDisposable
{
    TensorShape InputShape { get; }
    TensorShape OutputShape { get; }
    Span<float> InputData { get; }
    bool InputIsNhwc { get; }
    int IntraOpThreads { get; set; }
    int HighWaterInputVolume { get; }
    bool PlanForCtcProjection { get; set; }
    bool GpuAlive { get; }
    bool IsProfilingEnabled { get; }
    void Reshape(ReadOnlySpan<int> inputShape);
    ReadOnlySpan<float> RunInternal(ReadOnlySpan<float> input);
    bool TryRunUntilCtcProjection(ReadOnlySpan<float> input, out CtcProjectionOperands operands);
    ReadOnlySpan<float> RunInternalSkipFinalSoftmax(ReadOnlySpan<float> input, out bool outputIsLogits);
    void NoteProfile(string operation, long started);
}

/// <summary>A session that can run many crops at once up to the CTC projection.</summary>
internal interface IBatchedCtcSession
{
    bool CanRunMany { get; }
    Span<float> ReshapeMany(IReadOnlyList<int[]> shapes);
    bool TryResolveManyHead(out int[] rows, out CtcHead head);
    bool TryRunManyUntilCtcProjection(CtcUnitsReady onReady);
}

/// <summary>Reports activations of crops <paramref name="from"/>..from+count; false stops the run.</summary>
internal delegate bool CtcUnitsReady(float[] acts, int[] offsets, int from, int count);
