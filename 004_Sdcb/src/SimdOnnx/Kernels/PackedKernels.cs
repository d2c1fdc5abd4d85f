/*
 * Normalizes each row of a row-major float matrix to zero mean and unit variance, then scales by
 * per-column weights and adds per-column biases, running chunks of rows in parallel. Par picks the
 * thread count from a THREADS environment flag or the processor count, and a per-thread override
 * can be set, which a Scope restores when disposed. Simd offers Vector<float> load, store and
 * multiply-add helpers without bounds checks.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

namespace Sdcb.SimdOnnx.Kernels;

// Layer norm over whole rows, parallel over rows.
internal static class PackedKernels
{
    private static ParallelOptions PO => Par.Options;

    public static unsafe void LayerNorm(ReadOnlySpan<float> x, int rows, int c, ReadOnlySpan<float> w, ReadOnlySpan<float> b, Span<float> dst, float eps)
    {
        // Sizes chunks to about 16384 elements each; c=768 gives 21 rows per chunk, and any c
        // above 16384 gives 1.
        int chunk = Math.Max(1, 16384 / c);
        // Ceiling division: rows=100 and chunk=21 give 5 chunks, the last covering rows 84 to 99.
        int chunks = (rows + chunk - 1) / chunk;
        // Spans cannot be captured by the lambda, so the buffers are pinned and used through raw
        // pointers.
        fixed (float* xPin = &x.GetPinnableReference(), dPin = &dst.GetPinnableReference(), wPin = &w.GetPinnableReference(), bPin = &b.GetPinnableReference())
        {
            // Fixed locals cannot be used inside a lambda, so they are copied to ordinary pointer
            // locals first.
            float* xp = xPin, dp = dPin, wp = wPin, bp = bPin;
            Par.For(0, chunks, t =>
            {
                int lo = t * chunk, hi = Math.Min(rows, lo + chunk);
                // The long cast keeps r*c from overflowing int on large matrices.
                for (int r = lo; r < hi; r++)
                    LayerNormRow(xp + (long)r * c, dp + (long)r * c, c, wp, bp, eps);
            });
        }
    }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void LayerNormRow(float* xr, float* dr, int c, float* wp, float* bp, float eps)
    {
        // Four-lane running sum and sum of squares, reduced to scalars after the loop.
        Vector128<float> sv = Vector128<float>.Zero, qv = Vector128<float>.Zero;
        int j = 0;
        for (; j + 4 <= c; j += 4)
        {
            Vector128<float> v = PackedSimd.LoadVector128(xr + j);
            sv = PackedSimd.Add(sv, v);
            qv = PackedSimd.Add(qv, PackedSimd.Multiply(v, v));
        }
        float s = Vector128.Sum(sv), q = Vector128.Sum(qv);
        // Scalar tail for columns left over when c is not a multiple of 4.
        for (; j < c; j++) { float v = xr[j]; s += v; q += v * v; }
        float mean = s / c;
        // Variance is computed as mean of squares minus squared mean; rounding can make this
        // slightly negative, so it is clamped at zero before eps is added.
        float inv = 1f / MathF.Sqrt(MathF.Max(q / c - mean * mean, 0f) + eps);
        Vector128<float> mv = PackedSimd.Splat(mean), iv = PackedSimd.Splat(inv);
        j = 0;
        for (; j + 4 <= c; j += 4)
        {
            Vector128<float> v = PackedSimd.Subtract(PackedSimd.LoadVector128(xr + j), mv);
            // Folds inv into the weights so each lane computes b + (x - mean) * inv * w.
            Vector128<float> t = PackedSimd.Multiply(iv, PackedSimd.LoadVector128(wp + j));
            PackedSimd.Store(dr + j, PackedSimd.Add(PackedSimd.LoadVector128(bp + j), PackedSimd.Multiply(v, t)));
        }
        for (; j < c; j++) dr[j] = (xr[j] - mean) * inv * wp[j] + bp[j];
    }
}

// Thread count for this process and parallel regions.
internal static class Par
{public static readonly int DefaultThreads = InitThreads();
/// <summary>
/// One cached options object per thread count, with counts above 256 sharing the last slot;
/// t_threads is a per-thread override where 0 means use the default.
/// </summary>
private static readonly ParallelOptions[] s_options = new ParallelOptions[257];[ThreadStatic]
private static int t_threads;
/// <summary>
/// A missing, non-numeric or non-positive flag falls back to the processor count.
/// </summary>
private static int InitThreads() =>
    int.TryParse(SimdOnnx.Engine.Env.Flag("THREADS"), out int n) && n > 0 ? n : Environment.ProcessorCount;
    internal static int Threads => t_threads <= 0 ? DefaultThreads : t_threads;
    internal static ParallelOptions Options => s_options[Math.Min(Threads, 256)] ??= new ParallelOptions { MaxDegreeOfParallelism = Math.Min(Threads, 256) };
    /// <summary>
    /// Meant for a using block; each Scope restores the value it replaced, so nested scopes unwind
    /// in order.
    /// </summary>
    internal static Scope Use(int threads) { int prev = t_threads; t_threads = threads; return new Scope(prev); }
    internal static void For(int from, int to, Action<int> body)
    {
        // Runs inline when there is at most one iteration or one thread, avoiding scheduling
        // overhead.
        if (to - from <= 1 || Threads <= 1) { for (int i = from; i < to; i++) body(i); return; }
        System.Threading.Tasks.Parallel.For(from, to, Options, body);
    }
    internal readonly struct Scope(int prev) : IDisposable { public void Dispose() => t_threads = prev; }
}

internal static class Simd
{
    /// <summary>
    /// The caller must ensure offset plus Vector&lt;float&gt;.Count stays within the span.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector<float> VectorLoad(ReadOnlySpan<float> source, int offset) => Vector.LoadUnsafe(in Unsafe.Add(ref MemoryMarshal.GetReference(source), offset));
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static void VectorStore(Span<float> destination, int offset, Vector<float> value) => Vector.StoreUnsafe(value, ref Unsafe.Add(ref MemoryMarshal.GetReference(destination), offset));
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static unsafe Vector<float> VectorLoad(float* source) => Vector.LoadUnsafe(in Unsafe.AsRef<float>(source));
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static unsafe void VectorStore(float* destination, Vector<float> value) => Vector.StoreUnsafe(value, ref Unsafe.AsRef<float>(destination));
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector<float> VectorAddMul(Vector<float> acc, Vector<float> value, float weight) => acc + value * new Vector<float>(weight);
    [MethodImpl(MethodImplOptions.AggressiveInlining)] public static Vector<float> VectorAddMul(Vector<float> acc, Vector<float> value, Vector<float> weight) => acc + value * weight;
}
