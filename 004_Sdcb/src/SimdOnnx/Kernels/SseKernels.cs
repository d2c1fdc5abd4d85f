/*
 * Provides 128-bit SSE float kernels: a layer normalization over rows of c features, and a
 * row-major matrix multiply with optional bias. LayerNorm pins its spans, splits the rows into
 * shards of roughly 16384 floats, and hands the shard indices to Par.For, where LayerNormRow
 * normalizes one row at a time using the shared weight and bias pointers. GemmKN runs on the
 * calling thread and walks the output in blocks of four rows by eight columns, then four columns,
 * then one column, so edge sizes fall through to the narrower loops.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Sdcb.SimdOnnx.Kernels;

// 128-bit SSE kernels; LayerNorm runs in row shards across threads.
internal static class SseKernels
{
    public static unsafe void LayerNorm(ReadOnlySpan<float> x, int rows, int c,
        ReadOnlySpan<float> w, ReadOnlySpan<float> b, Span<float> dst, float eps)
    {
        // Rows per shard: e.g. c = 768 gives 16384 / 768 = 21 rows, and any c above 16384 still
        // gets one row per shard.
        int per = Math.Max(1, 16384 / c);
        // Ceiling division: rows = 100 with per = 21 gives 5 shards, and the last one holds 16
        // rows.
        int shards = (rows + per - 1) / per;
        fixed (float* xPin = x, wPin = w, bPin = b, dPin = dst)
        {
            // Pinned locals from a fixed statement can't be captured by the lambda, so plain
            // copies of the pointers are used instead.
            float* xp = xPin, wp = wPin, bp = bPin, dp = dPin;
            Par.For(0, shards, t =>
            {
                // Shard t covers rows [t * per, min(rows, t * per + per)); the row offset is
                // widened to long so a * c can't overflow int.
                int a = t * per, end = Math.Min(rows, a + per);
                for (; a < end; a++)
                    LayerNormRow(xp + (long)a * c, dp + (long)a * c, c, wp, bp, eps);
            });
        }
    }

    // Compiled fully optimized on first call, without tiered JIT.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void LayerNormRow(float* xr, float* dr, int c, float* wp, float* bp, float eps)
    {
        // fused single pass: sum and sum-of-squares together.
        var vs = Vector128<float>.Zero;
        var vss = Vector128<float>.Zero;
        int d = 0;
        // Keeps four lanes each of the sum and the sum of squares; the lanes are only added
        // together after the loop.
        for (; d + 4 <= c; d += 4)
        {
            var v = Sse.LoadVector128(xr + d);
            vs = Sse.Add(vs, v);
            vss = Sse.Add(vss, Sse.Multiply(v, v));
        }
        float s = Vector128.Sum(vs), ss = Vector128.Sum(vss);
        // Scalar tail for the last c % 4 elements, e.g. 3 of them when c = 7.
        for (; d < c; d++)
        {
            float v = xr[d];
            s += v;
            ss += v * v;
        }

        float mean = s / c;
        // Variance is E[x²] − mean², clamped at 0 because rounding can push it slightly negative,
        // and eps is added before the reciprocal square root; e.g. values 1, 2, 3 give mean 2, ss
        // / c = 14 / 3 and variance 2 / 3.
        float istd = 1f / MathF.Sqrt(MathF.Max(ss / c - mean * mean, 0f) + eps);

        var vm = Vector128.Create(mean);
        var vi = Vector128.Create(istd);
        d = 0;
        for (; d + 4 <= c; d += 4)
        {
            var v = Sse.Subtract(Sse.LoadVector128(xr + d), vm);
            // The weight is scaled by the inverse std first, and the result is (x − mean) times
            // that plus the bias, four lanes at a time.
            var sw = Sse.Multiply(vi, Sse.LoadVector128(wp + d));
            Sse.Store(dr + d, Sse.Add(Sse.LoadVector128(bp + d), Sse.Multiply(v, sw)));
        }

        for (; d < c; d++)
            dr[d] = (xr[d] - mean) * istd * wp[d] + bp[d];
    }

    // dst[M,N] = a[M,K] @ b[K,N] (+bias), all row-major. Register-blocked over four rows of a:
    // each B vector loads once per K-step per tile.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static unsafe void GemmKN(ReadOnlySpan<float> a, int M, int K,
        ReadOnlySpan<float> b, int N,
        ReadOnlySpan<float> bias, Span<float> dst)
    {
        // Four LHS rows at a time.
        bool hasBias = !bias.IsEmpty;
        // An empty bias span means no bias. When a bias is given it is read at columns 0..N−1, so
        // it needs at least N entries.
        fixed (float* ap = a, bp = b, pb = bias, dp = dst)
        {
            int mi = 0;
            for (; mi + 4 <= M; mi += 4)
            {
                // Pointers to four consecutive LHS rows and their matching output rows; the
                // offsets use long so mi * K can't overflow int.
                float* a0 = ap + ((long)mi) * K, a1 = a0 + K, a2 = a1 + K, a3 = a2 + K;
                float* d0 = dp + ((long)mi) * N, d1 = d0 + N, d2 = d1 + N, d3 = d2 + N;
                int jo = 0;
                // Main tile of 4 rows × 8 columns held in eight accumulators. They are seeded with
                // the bias, so no add is needed after the K loop.
                for (; jo + 8 <= N; jo += 8)
                {
                    var bi = hasBias ? Sse.LoadVector128(pb + jo) : Vector128<float>.Zero;
                    var bi2 = hasBias ? Sse.LoadVector128(pb + jo + 4) : Vector128<float>.Zero;
                    var c00 = bi; var c01 = bi2;
                    var c10 = bi; var c11 = bi2;
                    var c20 = bi; var c21 = bi2;
                    var c30 = bi; var c31 = bi2;
                    float* bq = bp + jo;
                    // Each k step loads the 8-wide slice of B row k once and multiplies it by
                    // a[r][k], broadcast for each of the four rows; bq then advances one B row (N
                    // floats).
                    for (int k = 0; k < K; k++)
                    {
                        var bv = Sse.LoadVector128(bq);
                        var bv2 = Sse.LoadVector128(bq + 4);
                        var a0k = Vector128.Create(a0[k]);
                        c00 = Sse.Add(c00, Sse.Multiply(a0k, bv)); c01 = Sse.Add(c01, Sse.Multiply(a0k, bv2));
                        var a1k = Vector128.Create(a1[k]);
                        c10 = Sse.Add(c10, Sse.Multiply(a1k, bv)); c11 = Sse.Add(c11, Sse.Multiply(a1k, bv2));
                        var a2k = Vector128.Create(a2[k]);
                        c20 = Sse.Add(c20, Sse.Multiply(a2k, bv)); c21 = Sse.Add(c21, Sse.Multiply(a2k, bv2));
                        var a3k = Vector128.Create(a3[k]);
                        c30 = Sse.Add(c30, Sse.Multiply(a3k, bv)); c31 = Sse.Add(c31, Sse.Multiply(a3k, bv2));
                        bq += N;
                    }
                    Sse.Store(d0 + jo, c00); Sse.Store(d0 + jo + 4, c01);
                    Sse.Store(d1 + jo, c10); Sse.Store(d1 + jo + 4, c11);
                    Sse.Store(d2 + jo, c20); Sse.Store(d2 + jo + 4, c21);
                    Sse.Store(d3 + jo, c30); Sse.Store(d3 + jo + 4, c31);
                }

                // For N = 14, columns 0–7 use the 8-wide tile, 8–11 use this 4-wide one, and 12–13
                // use the scalar loop below.
                for (; jo + 4 <= N; jo += 4)
                {
                    var bi = hasBias ? Sse.LoadVector128(pb + jo) : Vector128<float>.Zero;
                    var c0 = bi; var c1 = bi; var c2 = bi; var c3 = bi;
                    float* bq = bp + jo;
                    for (int k = 0; k < K; k++)
                    {
                        var bv = Sse.LoadVector128(bq);
                        c0 = Sse.Add(c0, Sse.Multiply(Vector128.Create(a0[k]), bv));
                        c1 = Sse.Add(c1, Sse.Multiply(Vector128.Create(a1[k]), bv));
                        c2 = Sse.Add(c2, Sse.Multiply(Vector128.Create(a2[k]), bv));
                        c3 = Sse.Add(c3, Sse.Multiply(Vector128.Create(a3[k]), bv));
                        bq += N;
                    }
                    Sse.Store(d0 + jo, c0);
                    Sse.Store(d1 + jo, c1);
                    Sse.Store(d2 + jo, c2);
                    Sse.Store(d3 + jo, c3);
                }

                // remaining 1..3 columns.
                for (; jo < N; jo++)
                {
                    // Scalar column: the same four-row sharing as above, with B read one element
                    // per k step.
                    float i0 = hasBias ? pb[jo] : 0f, i1 = i0, i2 = i0, i3 = i0;
                    float* bq = bp + jo;
                    for (int k = 0; k < K; k++, bq += N)
                    {
                        float bv = bq[0];
                        i0 += a0[k] * bv;
                        i1 += a1[k] * bv;
                        i2 += a2[k] * bv;
                        i3 += a3[k] * bv;
                    }

                    d0[jo] = i0; d1[jo] = i1; d2[jo] = i2; d3[jo] = i3;
                }
            }

            // Leftover 1 to 3 rows when M isn't a multiple of 4 (e.g. M = 10 leaves rows 8 and 9),
            // done one row at a time with the same 8/4/1 column split.
            for (; mi < M; mi++)
            {
                float* a0 = ap + ((long)mi) * K;
                float* d = dp + ((long)mi) * N;
                int jo = 0;
                for (; jo + 8 <= N; jo += 8)
                {
                    var c0 = hasBias ? Sse.LoadVector128(pb + jo) : Vector128<float>.Zero;
                    var c1 = hasBias ? Sse.LoadVector128(pb + jo + 4) : Vector128<float>.Zero;
                    float* bq = bp + jo;
                    for (int k = 0; k < K; k++)
                    {
                        var av = Vector128.Create(a0[k]);
                        c0 = Sse.Add(c0, Sse.Multiply(av, Sse.LoadVector128(bq)));
                        c1 = Sse.Add(c1, Sse.Multiply(av, Sse.LoadVector128(bq + 4)));
                        bq += N;
                    }

                    Sse.Store(d + jo, c0);
                    Sse.Store(d + jo + 4, c1);
                }

                for (; jo + 4 <= N; jo += 4)
                {
                    var c0 = hasBias ? Sse.LoadVector128(pb + jo) : Vector128<float>.Zero;
                    float* bq = bp + jo;
                    for (int k = 0; k < K; k++)
                    {
                        c0 = Sse.Add(c0, Sse.Multiply(Vector128.Create(a0[k]), Sse.LoadVector128(bq)));
                        bq += N;
                    }

                    Sse.Store(d + jo, c0);
                }

                for (; jo < N; jo++)
                {
                    // The accumulator starts from the bias, or from 0 without one, just like the
                    // vector paths.
                    float acc = hasBias ? pb[jo] : 0f;
                    float* bq = bp + jo;
                    for (int k = 0; k < K; k++, bq += N)
                        acc += a0[k] * bq[0];
                    d[jo] = acc;
                }
            }
        }
    }
}
