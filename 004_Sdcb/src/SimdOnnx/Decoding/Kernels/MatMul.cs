/*
 * For each feature row, computes the arg-max of the row times the weight matrix plus bias,
 * together with that winner's softmax probability. Run checks the buffer sizes, pins the spans,
 * and calls a local Row function for each row. The rows run serially or through Parallel.For, and
 * each worker reuses one logits buffer of the column count. Project fills that buffer with Axpy
 * updates, taking 16-column packed panels where they exist and row-major weights for the remaining
 * columns. ArgMax.Find and SoftmaxMaximumProbability then reduce the buffer to the two outputs.
 */
using System.Numerics;

namespace Sdcb.SimdOnnx.Decoding.Kernels;

/// <summary>Projection rows <c>x[Inner] · W[Inner, Columns] + bias</c> reduced straight to the
/// arg-max and its softmax probability, one row at a time, so the logits never reach memory.</summary>
internal static class MatMul
{
    /// <summary>True when the weights come packed in 16-column panels (see CtcProjection.Pack).</summary>
    public static bool CanFuseArgMax(int batch, int inner, int columns, float[]? packed) =>
        batch > 0 && inner > 0 && columns >= 16 && packed != null && packed.Length == columns / 16 * inner * 16;

    /// <summary>
    /// All batch·rows feature rows are treated as one contiguous block; checked throws
    /// OverflowException when the product exceeds int.
    /// </summary>
    public static bool TryArgMax(ReadOnlySpan<float> features, float[] weights, float[] bias,
        Span<int> indices, Span<float> probabilities, int batch, int rows, int inner, int columns, float[]? packed, int threads)
        => Run(features, weights, bias, indices, probabilities, checked(batch * rows), inner, columns, packed, threads);

    public static bool TryArgMaxUnits(ReadOnlySpan<float> features, float[] weights, float[] bias,
        Span<int> indices, Span<float> probabilities, ReadOnlySpan<int> batches, ReadOnlySpan<int> rows,
        int inner, int columns, float[]? packed, int threads)
    {
        int total = 0;
        // batches and rows are paired by index, and their products add up to the total row count;
        // for example batches {2,1} and rows {5,7} give 17 rows.
        for (int i = 0; i < batches.Length; i++) total = checked(total + batches[i] * rows[i]);
        return Run(features, weights, bias, indices, probabilities, total, inner, columns, packed, threads);
    }

    private static unsafe bool Run(ReadOnlySpan<float> features, float[] weights, float[] bias,
        Span<int> indices, Span<float> probabilities, int count, int inner, int columns, float[]? packed, int threads)
    {
        // Short buffers make the call return false without writing anything; the long cast keeps
        // count·inner from overflowing.
        if (features.Length < (long)count * inner || indices.Length < count || probabilities.Length < count) return false;
        // The bias is either absent or exactly one value per column.
        if (bias.Length != 0 && bias.Length != columns) return false;
        // Passing batch 1 makes only the packed shape decide. For example, 40 columns and inner 8
        // need 2·8·16 = 256 packed floats covering columns 0–31, and columns 32–39 come from
        // weights.
        bool usePacked = CanFuseArgMax(1, inner, columns, packed);
        fixed (float* f = features)
        fixed (int* ix = indices)
        fixed (float* pr = probabilities)
        {
            // Copied to ordinary locals because fixed locals cannot be used inside the local
            // function and lambda below.
            float* fp = f; int* ip = ix; float* pp = pr;
            // Each row writes only its own slots ip[r] and pp[r], so parallel rows never share
            // output; logits is the caller's scratch buffer.
            void Row(int r, float[] logits)
            {
                var x = new ReadOnlySpan<float>(fp + (long)r * inner, inner);
                Project(x, weights, bias, usePacked ? packed : null, inner, columns, logits);
                int best = ArgMax.Find(logits, out float max);
                ip[r] = best;
                pp[r] = SimdKernels.SoftmaxMaximumProbability(logits, max);
            }
            // The thread-local initializer gives each worker its own logits buffer, and the final
            // delegate has nothing to release.
            if (threads > 1 && count > 1)
                Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = threads },
                    () => new float[columns], (r, _, buf) => { Row(r, buf); return buf; }, _ => { });
            else
            {
                var buf = new float[columns];
                for (int r = 0; r < count; r++) Row(r, buf);
            }
        }
        return true;
    }

    /// <summary>logits = bias + Σk x[k]·W[k, :], reading 16-column panels when packed.</summary>
    private static void Project(ReadOnlySpan<float> x, float[] w, float[] bias, float[]? packed, int inner, int columns, Span<float> logits)
    {
        // Logits start from the bias, or from zero when there is none, and the products are then
        // added on top.
        if (bias.Length != 0) bias.AsSpan(0, columns).CopyTo(logits); else logits.Clear();
        int done = 0;
        if (packed != null)
        {
            int panels = columns / 16;
            for (int p = 0; p < panels; p++)
            {
                Span<float> o = logits.Slice(p * 16, 16);
                // Panel p stores inner consecutive groups of 16 floats, where group k holds W[k,
                // 16p .. 16p+15] for multiplying by x[k].
                var src = packed.AsSpan(p * inner * 16, inner * 16);
                for (int k = 0; k < inner; k++) Axpy(x[k], src.Slice(k * 16, 16), o);
            }
            done = panels * 16;
            // When columns is a multiple of 16, the panels cover everything; otherwise the tail
            // from done onward is read from the row-major weights.
            if (done == columns) return;
        }
        // Without panels done is 0, so each weight row W[k, :] is added in full.
        for (int k = 0; k < inner; k++)
            Axpy(x[k], w.AsSpan(k * columns + done, columns - done), logits.Slice(done));
    }

    private static void Axpy(float a, ReadOnlySpan<float> src, Span<float> dst)
    {
        int i = 0;
        // dst += a·src across whole vectors, then a scalar loop for the elements left over.
        if (Vector.IsHardwareAccelerated)
        {
            var va = new Vector<float>(a);
            for (; i <= src.Length - Vector<float>.Count; i += Vector<float>.Count)
                (new Vector<float>(dst.Slice(i)) + va * new Vector<float>(src.Slice(i))).CopyTo(dst.Slice(i));
        }
        for (; i < src.Length; i++) dst[i] += a * src[i];
    }
}

/// <summary>Small vector reductions of the CTC decoder.</summary>
internal static class SimdKernels
{
    /// <summary>The largest softmax probability of a row whose maximum is <paramref name="max"/>:
    /// <c>1 / Σ exp(l − max)</c>.</summary>
    public static float SoftmaxMaximumProbability(ReadOnlySpan<float> logits, float max)
    {
        // Summed in double. Because the maximum term is exp(0) = 1, the result is at most 1; for
        // logits {2, 1, 0} the sum is about 1.503, giving about 0.665.
        double sum = 0;
        foreach (float l in logits) sum += MathF.Exp(l - max);
        return (float)(1.0 / sum);
    }
}

/// <summary>Portable <see cref="Vector{T}"/> helpers of the arg-max scan.</summary>
internal static class SimdOps
{
    public static unsafe Vector<float> VectorLoad(float* p) => Vector.Load(p);

    /// <summary>All-ones lanes where the value is NaN or infinite.</summary>
    public static Vector<int> VectorNonFiniteMask(Vector<float> v) =>
        Vector.OnesComplement(Vector.LessThan(Vector.Abs(v), new Vector<float>(float.PositiveInfinity)));

    /// <summary>
    /// True when at least one lane is non-zero, for example when the non-finite mask found a NaN or
    /// an infinity.
    /// </summary>
    public static bool VectorAnyNonZero(Vector<int> v) => !Vector.EqualsAll(v, Vector<int>.Zero);
}
