/*
 * Float kernels for NHWC tensors. ChannelGate turns an input into one gate value per channel by
 * pooling, then applying two dense layers and a sigmoid. ChannelBroadcast, ConcatInner and
 * HardSigmoid are element-wise or copy passes; the first two split their rows into chunks of about
 * 16384 floats and run them through For. On Arm, TileNeon accumulates a tile of up to 6 output
 * rows into a stack buffer through TileNeonK, then hands it to TileNeonStore. TileNeonStore adds
 * the residual, applies Act4 or ActS and writes each row.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Runtime.Intrinsics.Wasm;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>
/// NHWC-native kernel primitives: channel gating, channel-broadcast binary ops,
/// inner-axis concat, HardSigmoid and the NEON conv tile helpers.
/// </summary>
internal static partial class Nhwc
{
    // ---- element-wise/broadcast primitives (no inner ops) ----

    public static void ChannelGate(ReadOnlySpan<float> src, int hw, int c, bool nhwc, ReadOnlySpan<float> w1, ReadOnlySpan<float> b1,
        ReadOnlySpan<float> w2, ReadOnlySpan<float> b2, int r, ChannelGateP p, Span<float> dst)
    {
        // pool holds the c channel means and hid holds the r hidden values; both are allocated
        // anew on every call.
        float[] pool = new float[c], hid = new float[r];
        // In NHWC the channels are interleaved, so GlobalAvgPool does the pooling; otherwise each
        // channel is a contiguous run of hw values.
        if (nhwc)
        {
            GlobalAvgPool(src, hw, c, pool);
        }
        else
        {
            // NCHW mean per channel: for hw=4 and values 1,2,3,4 the sum is 10, giving
            // pool[ch]=2.5.
            for (int ch = 0; ch < c; ch++)
            {
                float acc = 0;
                ReadOnlySpan<float> row = src.Slice(ch * hw, hw);
                for (int i = 0; i < row.Length; i++) acc += row[i];
                pool[ch] = acc / hw;
            }
        }
        // First dense layer: w1 is read as r rows of c weights, and an empty b1 means a zero bias.
        for (int o = 0; o < r; o++)
        {
            float acc = b1.IsEmpty ? 0 : b1[o];
            ReadOnlySpan<float> wrow = w1.Slice(o * c, c);
            for (int i = 0; i < c; i++) acc += wrow[i] * pool[i];
            // Only Relu is applied here; any other Act1 leaves the hidden value linear.
            hid[o] = p.Act1 == ActivationKind.Relu ? MathF.Max(acc, 0) : acc;
        }
        // Second dense layer maps the r hidden values back to c channels, with w2 read as c rows
        // of r weights.
        for (int o = 0; o < c; o++)
        {
            float acc = b2.IsEmpty ? 0 : b2[o];
            ReadOnlySpan<float> wrow = w2.Slice(o * r, r);
            for (int i = 0; i < r; i++) acc += wrow[i] * hid[i];
            // Hard gate is clamp(acc*Alpha+Beta, 0, 1): for alpha 0.2, beta 0.5 and acc 1 it gives
            // 0.7; otherwise the logistic sigmoid. Offset is added afterwards, and dst receives
            // only the c gate values, not a scaled src.
            float s = p.Hard ? Math.Clamp(acc * p.Alpha + p.Beta, 0f, 1f) : 1f / (1f + MathF.Exp(-acc));
            dst[o] = s + p.Offset;
        }
    }
    /// <summary>Channel-broadcast binary (one operand is [...,1,C]).</summary>
    public static unsafe void ChannelBroadcast(ReadOnlySpan<float> full, ReadOnlySpan<float> vec, Span<float> dst, int c, EwOp op, bool rev, ActivationKind act)
    {
        // full is rows×c and vec holds c values reused for every row; a full length of 12 with c=4
        // gives 3 rows.
        int rows = full.Length / c;
        bool relu = act == ActivationKind.Relu;
        bool v = V128;
        // The pinned pointers are copied into plain locals below because C# does not let a lambda
        // capture fixed locals.
        fixed (float* pf = &full.GetPinnableReference(), pv = &vec.GetPinnableReference(), pd = &dst.GetPinnableReference())
        {
            float* fp = pf, vp = pv, dp = pd;
            // Aims for about 16384 floats per task: c=64 gives 256 rows per chunk, and c above
            // 16384 still gets one row.
            int chunk = Math.Max(1, (1 << 14) / c);
            // The task count is rows divided by chunk, rounded up; the second argument is the
            // total element count.
            For((rows + chunk - 1) / chunk, (long)rows * c, t =>
            {
                int r0 = t * chunk;
                for (int r = r0, e2 = Math.Min(rows, r0 + chunk); r < e2; r++)
                {
                    float* row = fp + (long)r * c, drow = dp + (long)r * c;
                    int x = 0;
                    if (v)
                    {
                        for (; x + 4 <= c; x += 4)
                        {
                            Vector128<float> a = Vector128.Load(row + x), b = Vector128.Load(vp + x);
                            // rev makes vec the left operand, which changes the result only for
                            // Sub and the division case.
                            if (rev) (a, b) = (b, a);
                            // Any op other than Add, Sub or Mul is computed as division.
                            Vector128<float> rn = op switch
                            {
                                EwOp.Add => a + b,
                                EwOp.Sub => a - b,
                                EwOp.Mul => a * b,
                                _ => a / b,
                            };
                            if (relu) rn = Vector128.Max(rn, Vector128<float>.Zero);
                            Vector128.Store(rn, drow + x);
                        }
                    }
                    // Scalar tail covers the last c%4 channels, or every channel when the vector
                    // path is off.
                    for (; x < c; x++)
                    {
                        float a = row[x], b = vp[x];
                        if (rev) (a, b) = (b, a);
                        float rn = op switch
                        {
                            EwOp.Add => a + b,
                            EwOp.Sub => a - b,
                            EwOp.Mul => a * b,
                            _ => a / b,
                        };
                        drow[x] = relu ? MathF.Max(rn, 0) : rn;
                    }
                }
            });
        }
    }

    /// <summary>Concat along the inner (contiguous) axis: per row copy each input's channel span back to back.</summary>
    public static unsafe void ConcatInner(float*[] ins, int[] counts, int outer, float* dst)
    {
        // total is the output row width, the sum of all input widths.
        int total = counts.Sum();
        int chunk = Math.Max(1, (1 << 14) / total);
        For((outer + chunk - 1) / chunk, (long)outer * total, t =>
        {
            int r0 = t * chunk;
            for (int r = r0, e2 = Math.Min(outer, r0 + chunk); r < e2; r++)
            {
                float* o = dst + (long)r * total;
                for (int k = 0; k < ins.Length; k++)
                {
                    // Input k is laid out as outer rows of counts[k] floats. With counts {2,3},
                    // row r takes 2 floats, then 3, into an output row of stride 5.
                    Copy(ins[k] + (long)r * counts[k], o, counts[k]);
                    o += counts[k];
                }
            }
        });
    }
    /// <summary>
    /// Computes clamp(x*alpha+beta, 0, 1) for each element.
    /// </summary>
    public static unsafe void HardSigmoid(ReadOnlySpan<float> src, Span<float> dst, float alpha, float beta)
    {
        int i = 0;
        if (V128)
        {
            Vector128<float> va = Vector128.Create(alpha), vb = Vector128.Create(beta), o1 = Vector128.Create(1f);
            fixed (float* s = &src.GetPinnableReference(), d = &dst.GetPinnableReference())
                for (; i + 4 <= src.Length; i += 4)
                    Vector128.Store(Vector128.Min(Vector128.Max(Vector128.Load(s + i) * va + vb, Vector128<float>.Zero), o1), d + i);
        }
        // Scalar tail handles the last src.Length%4 elements, or all of them when the vector path
        // is off.
        for (; i < src.Length; i++) dst[i] = Math.Clamp(src[i] * alpha + beta, 0f, 1f);
    }

    // ---- NEON-native conv primitives ----
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static unsafe Vector128<float> Ld4(float* p) => AdvSimd.LoadVector128(p);

    /// <summary>
    /// Computes acc + a*b with a single rounding.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> Fma4(Vector128<float> acc, Vector128<float> a, Vector128<float> b) =>
        AdvSimd.FusedMultiplyAdd(acc, a, b);

    /// <summary>
    /// Vector activation. HardSwish is v*clamp(0.5+v/6, 0, 1): v=3 gives 3 and v=-3 gives 0.
    /// Unknown kinds pass v through unchanged.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> Act4(Vector128<float> v, ActivationKind act) => act switch
    {
        ActivationKind.Relu => AdvSimd.Max(v, Vector128<float>.Zero),
        ActivationKind.Sigmoid => SimdMath.SigmoidCore(v),
        ActivationKind.Gelu => SimdMath.GeluCore(v),
        ActivationKind.HardSwish => v * AdvSimd.Min(AdvSimd.Max(AdvSimd.FusedMultiplyAdd(Vector128.Create(0.5f), v, Vector128.Create(1f / 6f)), Vector128<float>.Zero), Vector128.Create(1f)),
        ActivationKind.Swish => v * SimdMath.SigmoidCore(v),
        _ => v,
    };

    /// <summary>NEON conv tile: accumulates up to 6 rows of Ob outputs into a stack buffer, then stores them
    /// with optional residual add and activation.</summary>
    internal static unsafe void TileNeon(float** ptrs, int rows, int taps, int ic,
        float* wb, float* bb, float* outp, float* addp, int oc, int lanes, ActivationKind act)
    {
        // Holds 6 rows of Ob floats; TileNeonK writes them with row stride Ob, so rows must not
        // exceed 6.
        float* part = stackalloc float[Ob * 6];
        TileNeonK(ptrs, taps, ic, wb, bb, part, Ob);
        TileNeonStore(part, rows, outp, addp, oc, lanes, act);
    }

    /// <summary>Per-tile epilogue: adds the optional residual, applies the activation and writes
    /// each row's first <c>lanes</c> channels to the NHWC output (row stride oc).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TileNeonStore(float* part, int rows, float* outp, float* addp,
        int oc, int lanes, ActivationKind act)
    {
        // The output and the residual both advance by oc floats per row, while part advances by
        // Ob.
        int ohw = oc;
        for (int m = 0; m < rows; m++, part += Ob)
        {
            float* o0 = outp + (long)m * ohw;
            float* a0 = addp == null ? null : addp + (long)m * ohw;
            if (lanes == Ob) // full 16: no scalar tail
            {
                for (int j = 0; j < Ob; j += 4)
                {
                    Vector128<float> v = Ld4(part + j);
                    // The residual is added before the activation, so the activation applies to
                    // the sum.
                    if (a0 != null) v = Ld4(a0 + j) + v;
                    AdvSimd.Store(o0 + j, Act4(v, act));
                }
            }
            else
            {
                // Partial channel block: 4-wide stores while whole vectors fit, then a scalar
                // finish.
                int j = 0;
                for (; j + 4 <= lanes; j += 4)
                {
                    Vector128<float> v = Ld4(part + j);
                    if (a0 != null) v = Ld4(a0 + j) + v;
                    AdvSimd.Store(o0 + j, Act4(v, act));
                }
                // The remaining lanes%4 channels use the scalar ActS, with the residual added
                // first when present.
                for (int j2 = j; j2 < lanes; j2++) o0[j2] = ActS(a0 == null ? part[j2] : part[j2] + a0[j2], act);
            }
        }
    }

    /// <summary>The NEON k-loop over all taps starting at tap 0.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static unsafe void TileNeonK(float** ptrs, int taps, int ic, float* wb, float* bb, float* dst, int ds)
        => TileNeonK(ptrs, taps, 0, ic, (long)ic * Ob, wb, bb, dst, ds, false);
}
