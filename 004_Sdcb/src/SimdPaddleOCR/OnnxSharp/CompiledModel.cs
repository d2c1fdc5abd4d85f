using Sdcb.SimdOnnx.Decoding;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>
/// A loaded model bound to the CPU engine: the full graph plus, once <see cref="ResolveHead"/>
/// has found a <c>Gemm → Softmax</c> tail, the variants that stop before the projection
/// (<see cref="Ctc"/>) or before the softmax (<see cref="Logits"/>). Plans are compiled per
/// input shape and shared by every session.
/// </summary>
internal sealed class CompiledModel : IDisposable
{
    private readonly object _gate = new();
    private bool _resolved;
    private Head? _head;

    public CompiledModel(Model model, ReadOnlySpan<int> shape, int threads)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        IntraOpThreads = MathCompat.Clamp(threads, 1, 16);
        foreach (int d in shape) if (d <= 0) throw new ArgumentOutOfRangeException(nameof(shape));
        DefaultInputShape = shape.IsEmpty ? null : shape.ToArray();
        Full = new CpuModel(model.Onnx, Options);
    }

    /// <summary>Options every plan of this model is compiled with; GPU sessions derive theirs from it.</summary>
    internal static CompileOptions Options => CompileOptions.Default;

    public Model Model { get; }

    public CpuModel Full { get; }

    /// <summary>Stops at the activation that feeds the output projection; null until a head is resolved.</summary>
    public CpuModel? Ctc { get; private set; }

    /// <summary>Stops before the final Softmax; null until a head is resolved.</summary>
    public CpuModel? Logits { get; private set; }

    public int IntraOpThreads { get; }

    /// <summary>The shape a new session is planned for, or null.</summary>
    public int[]? DefaultInputShape { get; }

    /// <summary>True when plans take their input channel-last.</summary>
    public bool InputIsNhwc => Full.Options.Nhwc && Full.Options.PhysicalIo;

    /// <summary>The output projection of a <c>Gemm (+bias) → Softmax</c> tail, found once by a probe
    /// compile under <paramref name="shape"/>; null when the model has no such tail.</summary>
    public Head? ResolveHead(int[] shape)
    {
        lock (_gate)
        {
            if (_resolved) return _head;
            var soft = ModelHeads.FindSoftmaxHead(Model.Onnx, shape, Options);
            if (soft != null)
            {
                Logits = Full.WithOutput(soft.LogitsName);
                if (soft.Projection is { } p)
                {
                    _head = new Head(new CtcProjection(p.Weights, p.Bias!, p.Inner, p.Columns), p.ActivationName);
                    Ctc = Full.WithOutput(p.ActivationName);
                }
            }
            _resolved = true;
            return _head;
        }
    }

    public void Dispose()
    {
        // Plans and packed weights are managed memory, released with this object.
    }

    /// <summary>The projection and the name of the activation it reads.</summary>
    internal sealed record Head(CtcProjection Projection, string ActivationName)
    {
        public int Inner => Projection.Inner;
        public int Columns => Projection.Columns;
    }
}
