/*
 * Wraps a parsed OnnxModel behind byte-array, memory, span and stream loaders. Every path ends in
 * OnnxModel.Load and the private constructor, and the in-memory sources reject a zero-length input
 * before parsing.
 */
using Sdcb.SimdOnnx.Onnx;

namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>A loaded ONNX recognition model.</summary>
public sealed class Model : IDisposable
{
    private Model(OnnxModel onnx) => Onnx = onnx;

    internal OnnxModel Onnx { get; }

    public static Model Load(ReadOnlyMemory<byte> source)
    {
        if (source.Length == 0) throw new InvalidDataException("ONNX model is empty.");
        return new(OnnxModel.Load(source.Span));
    }

    public static Model Load(byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Converting the array to memory routes an empty array through the same empty-model check.
        return Load(source.AsMemory());
    }

    public static Model Load(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return new(OnnxModel.Load(source));
    }

    public static Task<Model> LoadAsync(Stream source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        // The token is only checked before the work is scheduled; once the synchronous stream load
        // starts, cancellation cannot interrupt the parse.
        return Task.Run(() => Load(source), cancellationToken);
    }

    // Named adapters so a method-group conversion of the loads is unambiguous across the overloads.
    public static Model LoadOnnx(Stream source) => Load(source);

    public static Model LoadOnnx(ReadOnlyMemory<byte> source) => Load(source);

    public static Model LoadOnnx(byte[] source) => Load(source);

    public static Model LoadOnnx(ReadOnlySpan<byte> source)
    {
        if (source.Length == 0) throw new InvalidDataException("ONNX model is empty.");
        return new(OnnxModel.Load(source));
    }

    public void Dispose()
    {
        // Nothing to release.
    }
}
