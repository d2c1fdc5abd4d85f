/*
 * Normalises each row of a rows×c matrix with per-channel scale w and shift b, using ARM AdvSimd
 * vectors. LayerNorm splits rows into parallel tasks, and LayerNormRow gets the mean and variance
 * from a single pass of sums before writing the normalised row.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>
/// Hand-written ARM64 (AdvSimd) kernels for large reductions (LayerNorm).
/// </summary>
internal static class NeonKernels
{
    private static ParallelOptions PO => Par.Options;

    /// <summary>LayerNorm over the rows of a [..., c] vector, one sweep per row
    /// (sum and sum of squares in a single vectorised read, then normalise).</summary>
    public static unsafe void LayerNorm(System.ReadOnlySpan<float> x, int rows, int c,
        System.ReadOnlySpan<float> w, System.ReadOnlySpan<float> b, System.Span<float> dst, float eps)
    {
        // Each task covers about 16384 floats: c = 768 gives 21 rows per task, so 100 rows become
        // 5 tasks, the last with 16 rows.
        int per = Math.Max(1, 16384 / c);
        int nTasks = (rows + per - 1) / per;
        fixed (float* px = &x.GetPinnableReference(), pw = &w.GetPinnableReference(),
                      pb = &b.GetPinnableReference(), pd = &dst.GetPinnableReference())
        {
            // Fixed locals cannot be captured by the lambda, so the pointers are copied first.
            float* xp = px, wp = pw, bp = pb, dp = pd;
            Par.For(0, nTasks, t =>
            {
                int r0 = t * per;
                int rEnd = Math.Min(rows, r0 + per);
                for (int r = r0; r < rEnd; r++)
                    LayerNormRow(xp + (long)r * c, dp + (long)r * c, c, wp, bp, eps);
            });
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void LayerNormRow(float* xr, float* dr, int c,
        float* wp, float* bp, float eps)
    {
        var s0 = Vector128<float>.Zero;
        var q0 = Vector128<float>.Zero;
        int i = 0;
        for (; i + 4 <= c; i += 4)
        {
            var v = AdvSimd.LoadVector128(xr + i);
            s0 = AdvSimd.Add(s0, v);
            q0 = AdvSimd.FusedMultiplyAdd(q0, v, v);
        }
        float sum = Vector128.Sum(s0), ss = Vector128.Sum(q0);
        for (; i < c; i++) { float v = xr[i]; sum += v; ss += v * v; }
        float mean = sum / c;
        // Variance is E[x²] - mean², clamped at zero so rounding cannot make it negative before
        // eps and the square root.
        float rstd = 1f / MathF.Sqrt(MathF.Max(ss / c - mean * mean, 0f) + eps);
        var vm = Vector128.Create(mean);
        var vr = Vector128.Create(rstd);
        i = 0;
        for (; i + 4 <= c; i += 4)
        {
            // Each lane computes b + (x - mean)·(rstd·w), the vector form of the scalar tail.
            var v = AdvSimd.Subtract(AdvSimd.LoadVector128(xr + i), vm);
            AdvSimd.Store(dr + i,
                AdvSimd.FusedMultiplyAdd(AdvSimd.LoadVector128(bp + i), v, AdvSimd.Multiply(vr, AdvSimd.LoadVector128(wp + i))));
        }
        for (; i < c; i++) dr[i] = (xr[i] - mean) * rstd * wp[i] + bp[i];
    }
}
