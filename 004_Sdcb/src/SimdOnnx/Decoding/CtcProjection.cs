using Sdcb.SimdOnnx.Decoding.Kernels;

namespace Sdcb.SimdOnnx.Decoding;

/// <summary>
/// The recognizer's final linear layer: a constant matrix applied to hidden rows produced at runtime.
/// Constant operands are packed once into panels matching the kernel's access pattern, so inference
/// never reorders weights and the fused argmax consumes raw scores directly.
/// </summary>
internal sealed class CtcProjection
{
    /// <summary>
    /// Threshold on output columns. Packing happens only at or above this width, and only when
    /// inner is at least 64.
    /// </summary>
    private const int MinPackedColumns = 1024;

    public CtcProjection(float[] weights, float[] bias, int inner, int columns)
    {
        if (inner <= 0 || columns <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(inner));
        }

        // The product is taken in long so a large inner x columns cannot wrap around int and still
        // pass the check.
        if (weights.Length != (long)inner * columns)
        {
            throw new ArgumentException("weights must hold inner x columns floats.", nameof(weights));
        }

        if (bias is not null && bias.Length != columns)
        {
            throw new ArgumentException("bias must hold columns floats.", nameof(bias));
        }

        Weights = weights;
        Bias = bias;
        Inner = inner;
        Columns = columns;
        Packed = Pack(weights, inner, columns);
    }

    public int Inner { get; }

    public int Columns { get; }

    public float[] Weights { get; }

    public float[] Bias { get; }

    internal float[] Packed { get; }

    /// <summary>True when the layout can run the projection and argmax as one fused pass.</summary>
    public bool IsFused => MatMul.CanFuseArgMax(1, Inner, Columns, Packed);

    /// <summary>
    /// Applies the projection to every row and reduces each to the arg-max of its softmax, entirely
    /// inside one fused pass when the layout allows it.
    /// </summary>
    public bool ArgMax(
        ReadOnlySpan<float> features,
        int batch,
        int rows,
        Span<int> indices,
        Span<float> probabilities,
        int threads = 1)
    {
        // Computed in long for the same reason as the weight length check.
        if (features.Length != (long)batch * rows * Inner)
        {
            throw new ArgumentException("features must hold batch x rows x inner floats.", nameof(features));
        }

        return MatMul.TryArgMax(
            features,
            Weights,
            Bias ?? Array.Empty<float>(),
            indices,
            probabilities,
            batch,
            rows,
            Inner,
            Columns,
            Packed,
            threads);
    }

    /// <summary>
    /// Reduces rows belonging to individually packed text lines through the same fused pass,
    /// writing one index and probability per row.
    /// </summary>
    public bool ArgMaxUnits(
        ReadOnlySpan<float> features,
        ReadOnlySpan<int> batches,
        ReadOnlySpan<int> rows,
        Span<int> indices,
        Span<float> probabilities,
        int threads = 1)
    {
        // Each unit pairs one batch count with one row count, so the two spans must line up.
        if (batches.Length != rows.Length)
        {
            throw new ArgumentException("batches and rows differ in length.", nameof(rows));
        }

        return MatMul.TryArgMaxUnits(
            features,
            Weights,
            Bias ?? Array.Empty<float>(),
            indices,
            probabilities,
            batches,
            rows,
            Inner,
            Columns,
            Packed,
            threads);
    }

    /// <summary>
    /// Reorders the weights into 16-column panels the fused kernel streams sequentially. Narrow
    /// layouts keep the original layout because packing touches more data than it saves there.
    /// </summary>
    private static float[]? Pack(float[] w, int inner, int columns)
    {
        if (inner < 64 || columns < MinPackedColumns)
        {
            return null;
        }

        // Each panel stores 16 consecutive columns of every weight row k, one after another.
        // Example: inner 64 and columns 1030 give 64 panels and 65,536 floats, and weight (k, 35)
        // lands at (2 * 64 + k) * 16 + 3. Only whole panels are copied, so columns past the last
        // multiple of 16 exist only in Weights.
        int panels = columns / 16;
        // checked raises OverflowException instead of allocating a wrapped length.
        float[] packed = new float[checked(panels * inner * 16)];
        for (int panel = 0; panel < panels; panel++)
        {
            for (int k = 0; k < inner; k++)
            {
                Array.Copy(w, k * columns + panel * 16, packed, (panel * inner + k) * 16, 16);
            }
        }

        return packed;
    }
}
