/*
 * Implements NHWC float kernels over raw pointers: depthwise convolution tiles (NEON, plus a
 * 4-pixel by 8-channel AVX/FMA tile), transposed convolution, global average pooling,
 * nearest-neighbour resize with an optional addend, and DepthToSpace/SpaceToDepth. The depthwise
 * tiles all work the same way: bias-seeded accumulators gain one fused multiply-add per kernel
 * tap, then DwStore4 or DwStore8 adds an optional residual and applies the activation. Transposed
 * convolution needs a ConvTPlan from PackConvT first. That plan carries per-tap packed GEMM
 * weights, plus a dot-product layout when there are at most four output channels. The other
 * operators split output rows or pixel ranges into independent tasks through For.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using Sdcb.SimdOnnx.Engine;
using static Sdcb.SimdOnnx.Engine.Conv;

namespace Sdcb.SimdOnnx.Kernels;

internal static partial class Nhwc
{
    /// <summary>
    /// Computes four neighbouring output pixels for eight channels starting at ch with AVX/FMA.
    /// Successive output pixels read input ps floats apart and write output c floats apart. Weights
    /// are laid out as [kh][kw][c], so each tap's weights are c floats after the previous tap's.
    /// </summary>
    private static unsafe void Run4x8(float** rows, int kh, int kw, int c, int ps, int ch,
        float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        // Every accumulator starts at the bias, so no separate bias add is needed after the tap
        // loop.
        var acc = Avx.LoadVector256(b + ch);
        var s0 = acc; var s1 = acc; var s2 = acc; var s3 = acc;
        for (int g = 0; g < kh; g++)
        {
            // rows[g] is the input row for kernel row g. Stepping sp and wp by c moves both to the
            // next horizontal tap in the same channel block.
            float* sp = rows[g] + ch;
            float* wp = w + (long)g * kw * c + ch;
            for (int i = 0; i < kw; i++)
            {
                var wv = Avx.LoadVector256(wp);
                // Fma.MultiplyAdd(x, y, z) computes x*y+z. The NEON tiles below use
                // AdvSimd.FusedMultiplyAdd with the addend first instead.
                s0 = Fma.MultiplyAdd(Avx.LoadVector256(sp), wv, s0);
                s1 = Fma.MultiplyAdd(Avx.LoadVector256(sp + ps), wv, s1);
                s2 = Fma.MultiplyAdd(Avx.LoadVector256(sp + 2 * ps), wv, s2);
                s3 = Fma.MultiplyAdd(Avx.LoadVector256(sp + 3 * ps), wv, s3);
                sp += c; wp += c;
            }
        }

        // The four results go to consecutive output pixels at offsets 0, c, 2c and 3c.
        DwStore8(o, ad, ch, s0, act);
        DwStore8(o, ad, c + ch, s1, act);
        DwStore8(o, ad, 2 * c + ch, s2, act);
        DwStore8(o, ad, 3 * c + ch, s3, act);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void DwRunNeon(float** rows, int kh, int kw, int c, int ps, float* w,
        float* b, float* o, float* ad, ActivationKind act)
    {
        // Full channel blocks go to two Run2x16 calls per block, and the rest go to 4-channel
        // Run4x4 steps.
        int l = 0;
        for (; l + Ob <= c; l += Ob)
        {
            // Covers output pixels 0 and 1 for channels l..l+15.
            Run2x16(rows, 0, kh, kw, c, ps, l, w, b, o, ad, act);
            // Pixels 2 and 3 start 2*ps input floats in and 2*c output floats in. The addend is
            // offset the same way only when one is given.
            Run2x16(rows, 2 * ps, kh, kw, c, ps, l, w, b, o + 2 * c, ad == null ? null : ad + 2 * c, act);
        }

        // Each step covers 4 channels and four pixels. It lands exactly on c when the remaining
        // channel count is a multiple of 4.
        for (; l < c; l += 4)
            Run4x4(rows, kh, kw, c, ps, l, w, b, o, ad, act);
    }

    /// <summary>
    /// Two output pixels by 16 channels. off is the input offset of the first pixel, and the second
    /// pixel reads ps floats further on. The a* accumulators hold pixel 0 and the e* accumulators
    /// hold pixel 1.
    /// </summary>
    private static unsafe void Run2x16(float** rows, long off, int kh, int kw, int c, int ps,
        int ch, float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        var b0 = Vector128.Load(b + ch);
        var b1 = Vector128.Load(b + ch + 4);
        var b2 = Vector128.Load(b + ch + 8);
        var b3 = Vector128.Load(b + ch + 12);
        var a0 = b0; var a1 = b1; var a2 = b2; var a3 = b3;
        var e0 = a0; var e1 = a1; var e2 = a2; var e3 = a3;

        for (int g = 0; g < kh; g++)
        {
            // The int* casts only change the pointer type. int and float are both 4 bytes, so the
            // offsets count the same elements as float arithmetic would.
            float* sp = (float*)((int*)rows[g] + off) + ch;
            float* wp = (float*)((int*)w + (long)g * kw * c) + ch;
            for (int j = 0; j < kw; j++)
            {
                // Each tap's four weight vectors are loaded once and shared by both pixels.
                var q0 = Vector128.Load(wp); var q1 = Vector128.Load(wp + 4);
                var q2 = Vector128.Load(wp + 8); var q3 = Vector128.Load(wp + 12);
                a0 = AdvSimd.FusedMultiplyAdd(a0, Vector128.Load(sp), q0);
                a1 = AdvSimd.FusedMultiplyAdd(a1, Vector128.Load(sp + 4), q1);
                a2 = AdvSimd.FusedMultiplyAdd(a2, Vector128.Load(sp + 8), q2);
                a3 = AdvSimd.FusedMultiplyAdd(a3, Vector128.Load(sp + 12), q3);
                float* s1p = sp + ps;
                e0 = AdvSimd.FusedMultiplyAdd(e0, Vector128.Load(s1p), q0);
                e1 = AdvSimd.FusedMultiplyAdd(e1, Vector128.Load(s1p + 4), q1);
                e2 = AdvSimd.FusedMultiplyAdd(e2, Vector128.Load(s1p + 8), q2);
                e3 = AdvSimd.FusedMultiplyAdd(e3, Vector128.Load(s1p + 12), q3);
                sp += c;
                wp += c;
            }
        }

        DwStore4(o, ad, ch, a0, act); DwStore4(o, ad, ch + 4, a1, act); DwStore4(o, ad, ch + 8, a2, act); DwStore4(o, ad, ch + 12, a3, act);
        // Moves to the second pixel's output row and addend row before the e* stores.
        o += c; if (ad != null) ad += c;
        DwStore4(o, ad, ch, e0, act); DwStore4(o, ad, ch + 4, e1, act); DwStore4(o, ad, ch + 8, e2, act); DwStore4(o, ad, ch + 12, e3, act);
    }

    /// <summary>
    /// NEON counterpart of Run4x8 for four pixels by four channels. It is used for the channels
    /// left after the 16-wide blocks.
    /// </summary>
    private static unsafe void Run4x4(float** rows, int kh, int kw, int c, int ps, int ch,
        float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        var acc = Vector128.Load(b + ch);
        var s0 = acc; var s1 = acc; var s2 = acc; var s3 = acc;
        for (int g = 0; g < kh; g++)
        {
            float* sp = (float*)((int*)rows[g]) + ch;
            float* wp = (float*)((int*)w + (long)g * kw * c) + ch;
            for (int i = 0; i < kw; i++)
            {
                var wv = Vector128.Load(wp);
                s0 = AdvSimd.FusedMultiplyAdd(s0, Vector128.Load(sp), wv);
                s1 = AdvSimd.FusedMultiplyAdd(s1, Vector128.Load(sp + ps), wv);
                s2 = AdvSimd.FusedMultiplyAdd(s2, Vector128.Load(sp + 2 * ps), wv);
                s3 = AdvSimd.FusedMultiplyAdd(s3, Vector128.Load(sp + 3 * ps), wv);
                sp += c; wp += c;
            }
        }

        DwStore4(o, ad, ch, s0, act);
        DwStore4(o, ad, c + ch, s1, act);
        DwStore4(o, ad, 2 * c + ch, s2, act);
        DwStore4(o, ad, 3 * c + ch, s3, act);
    }

    /// <summary>Returns the channel index it stopped at (a multiple of 4), so a scalar tail can continue
    /// from there.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe int DwBlockNeon(float** ptrs, int taps, int c,
        float* w, float* b, float* o, float* ad, int np, ActivationKind act)
    {
        // ptrs holds np pixels, each with taps consecutive input pointers. For example, with 37
        // channels and 16-channel blocks, the blocks cover 0..31, one Dw4x4 step covers 32..35,
        // and the method returns 36 for the scalar tail.
        int l = 0;
        for (; l + Ob <= c; l += Ob)
        {
            // The second pixel is stored only when np >= 2.
            Dw2x16(ptrs, ptrs + taps, taps, c, l, w, b, o, ad, np >= 2, act);
            // Pixels 2 and 3 run only when np > 2. Pixel 3 is stored only when np is 4 or more.
            if (np > 2) Dw2x16(ptrs + 2 * taps, ptrs + 3 * taps, taps, c, l, w, b,
                o + 2 * c, ad == null ? null : ad + 2 * c, np >= 4, act);
        }

        for (; l + 4 <= c; l += 4)
            Dw4x4(ptrs, taps, c, l, w, b, o, ad, np, act);
        return l;
    }

    /// <summary>
    /// Computes all four pixels' sums but stores only the first np of them. The pointer groups for
    /// pixels 1 to 3 start taps entries after the previous group.
    /// </summary>
    private static unsafe void Dw4x4(float** p, int taps, int c, int ch,
        float* w, float* b, float* o, float* ad, int np, ActivationKind act)
    {
        // Each pointer is a different input pixel (a horizontal tap); all four share w[t,ch].
        var acc = Vector128.Load(b + ch);
        var s0 = acc; var s1 = acc; var s2 = acc; var s3 = acc;
        // Tap t of pixel k is p[k*taps + t].
        float** p1 = p + taps; float** p2 = p + 2 * taps; float** p3 = p + 3 * taps;
        for (int t = 0; t < taps; t++)
        {
            var wv = Vector128.Load(w + (long)t * c + ch);
            s0 = AdvSimd.FusedMultiplyAdd(s0, Vector128.Load(*(p + t) + ch), wv);
            s1 = AdvSimd.FusedMultiplyAdd(s1, Vector128.Load(*(p1 + t) + ch), wv);
            s2 = AdvSimd.FusedMultiplyAdd(s2, Vector128.Load(*(p2 + t) + ch), wv);
            s3 = AdvSimd.FusedMultiplyAdd(s3, Vector128.Load(*(p3 + t) + ch), wv);
        }

        DwStore4(o, ad, ch, s0, act);
        // The extra stores are skipped when np is 1 to 3, so output rows past np are left
        // untouched.
        if (np > 1) DwStore4(o, ad, c + ch, s1, act);
        if (np > 2) DwStore4(o, ad, 2 * c + ch, s2, act);
        if (np > 3) DwStore4(o, ad, 3 * c + ch, s3, act);
    }

    /// <summary>
    /// Adds the optional residual before the activation, so the activation sees bias + convolution
    /// + addend.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void DwStore4(float* o, float* ad, int off, Vector128<float> acc,
        ActivationKind act)
    {
        if (ad != null) acc = AdvSimd.Add(acc, Vector128.Load(ad + off));
        AdvSimd.Store(o + off, Act4(acc, act));
    }

    /// <summary>
    /// Weights are laid out [tap][c]. pa and pb are the tap pointer lists for two output pixels.
    /// second controls only whether pixel pb's result is stored; its sums are computed in any case.
    /// </summary>
    private static unsafe void Dw2x16(float** pa, float** pb, int taps, int c, int ch,
        float* w, float* b, float* o, float* ad, bool second, ActivationKind act)
    {
        var b0 = Vector128.Load(b + ch);
        var b1 = Vector128.Load(b + ch + 4);
        var b2 = Vector128.Load(b + ch + 8);
        var b3 = Vector128.Load(b + ch + 12);
        var a = b0; var a1 = b1; var a2 = b2; var a3 = b3;
        var e = b0; var e1 = b1; var e2 = b2; var e3 = b3;
        for (int k = 0; k < taps; k++)
        {
            // The pointer is built as int* and cast back to float* for the loads. The element
            // offset k*c + ch is the same either way.
            var q = (int*)w + (long)k * c + ch;
            var wv = Vector128.Load((float*)q);
            var wv1 = Vector128.Load((float*)(q + 4));
            var wv2 = Vector128.Load((float*)(q + 8));
            var wv3 = Vector128.Load((float*)(q + 12));
            a = AdvSimd.FusedMultiplyAdd(a, Vector128.Load(*(pa + k) + ch), wv);
            a1 = AdvSimd.FusedMultiplyAdd(a1, Vector128.Load(*(pa + k) + ch + 4), wv1);
            a2 = AdvSimd.FusedMultiplyAdd(a2, Vector128.Load(*(pa + k) + ch + 8), wv2);
            a3 = AdvSimd.FusedMultiplyAdd(a3, Vector128.Load(*(pa + k) + ch + 12), wv3);
            e = AdvSimd.FusedMultiplyAdd(e, Vector128.Load(*(pb + k) + ch), wv);
            e1 = AdvSimd.FusedMultiplyAdd(e1, Vector128.Load(*(pb + k) + ch + 4), wv1);
            e2 = AdvSimd.FusedMultiplyAdd(e2, Vector128.Load(*(pb + k) + ch + 8), wv2);
            e3 = AdvSimd.FusedMultiplyAdd(e3, Vector128.Load(*(pb + k) + ch + 12), wv3);
        }

        DwStore4(o, ad, ch, a, act);
        DwStore4(o, ad, ch + 4, a1, act);
        DwStore4(o, ad, ch + 8, a2, act);
        DwStore4(o, ad, ch + 12, a3, act);
        // When the second pixel is not wanted, its accumulators are discarded before any store.
        if (!second) return;
        o += c;
        if (ad != null) ad += c;
        DwStore4(o, ad, ch, e, act);
        DwStore4(o, ad, ch + 4, e1, act);
        DwStore4(o, ad, ch + 8, e2, act);
        DwStore4(o, ad, ch + 12, e3, act);
    }

    /// <summary>
    /// Used to choose the 4-lane vector paths over plain scalar loops.
    /// </summary>
    internal static bool V128 => Vector128.IsHardwareAccelerated;

    /// <summary>
    /// ws is read as [input channels bj, output channels m, kh, kw]. The weights are rearranged
    /// into one GEMM plan per tap. When m is 4 or less, a dot-product layout is built as well.
    /// </summary>
    public static ConvTPlan PackConvT(ReadOnlySpan<float> w, int[] ws, ReadOnlySpan<float> bias)
    {
        // bi counts the kernel taps, kh*kw.
        int bj = ws[0], m = ws[1], bi = ws[2] * ws[3];
        var taps = new NhwcConvPlan[bi];
        // One scratch buffer is reused for every tap. Each pass rewrites all bj*m entries before
        // PackGemm reads them.
        var perTap = new float[bj * m];
        for (int t = 0; t < bi; t++)
        {
            // taps[(bj, m)] slice at t; PackGemm reads B(k, n) = taps[k, n].
            for (int k = 0; k < bj; k++)
                for (int n = 0; n < m; n++)
                    perTap[k * m + n] = w[(k * m + n) * bi + t];
            // Every tap's plan gets the same bias.
            taps[t] = PackGemm(perTap, bj, m, false, bias);
        }

        // With more than four output channels only the GEMM plans are kept. Leaving Dot null
        // routes ConvTranspose to the tiled path.
        if (m > 4) return new() { Taps = taps };
        var wdot = new float[bi * m * bj];
        var bp = new float[m];
        // The dot layout is [tap][output channel][input channel], so each output value's weights
        // are contiguous. For example, with m=3 and bj=2, the pair t=1, n=2 starts at (1*3+2)*2 =
        // 10.
        for (int t = 0; t < bi; t++)
            for (int n = 0; n < m; n++)
                for (int k = 0; k < bj; k++)
                    wdot[(t * m + n) * bj + k] = w[(k * m + n) * bi + t];
        // bp stays all zeros when no bias is given.
        if (!bias.IsEmpty) bias.CopyTo(bp);
        return new() { Taps = taps, Dot = wdot, Bias = bp };
    }

    /// <summary>Tap-GEMM for a transposed conv: one task per input row, tap and 16-channel output block.</summary>
    public static unsafe void ConvTranspose(ReadOnlySpan<float> src, int ih, int iw, int ic,
        Span<float> dst, int oc, int kh, int kw, ConvTPlan kp, ActivationKind act)
    {
        // A plan that carries Dot, which happens when there are at most four output channels, uses
        // the direct dot-product kernel instead.
        if (kp.Dot != null)
        {
            ConvTDot(src, ih, iw, ic, dst, oc, kh, kw, kp, act);
            return;
        }

        int taps = kh * kw, nb = kp.Taps[0].Blocks;
        // Output width is iw*kw, and each input pixel's outputs lie kw*oc floats after the
        // previous pixel's. Each tap writes its own output positions, so results are stored
        // directly without summing across taps.
        int ow = iw * kw, stride = kw * oc;
        // AVX takes priority, then the packed kernel, then SSE, then the generic vector tile.
        bool avx = UseAvx, pk = !avx && UsePacked;
        bool sse = !avx && UseSse;
        // tr is the number of input pixels per tile: 4 for the packed kernel and 6 for the others.
        int tr = pk ? 4 : 6;
        float* sp0, dp0;
        fixed (float* sf = &src.GetPinnableReference(), df = &dst.GetPinnableReference())
        {
            sp0 = sf; dp0 = df;
            // One task per (input row, tap, channel block). The second argument is a work estimate
            // scaled down by 64.
            For(ih * taps * nb, (long)ih * iw * ic * oc * taps / 64, t =>
            {
                // Example with taps=4 and nb=2: t=13 gives row 1 and rem 5, so tap 2 and block 1.
                // With kw=2 that tap is dy=1, dx=0.
                int row = t / (taps * nb);
                int rem = t % (taps * nb);
                int tp = rem / nb, blk = rem % nb;
                int dy = tp / kw, dx = tp % kw;
                var plan = kp.Taps[tp];
                // The last block may cover fewer than Ob channels. lanes limits how many the store
                // writes.
                int lanes = Math.Min(Ob, oc - blk * Ob);
                float** pp = stackalloc float*[6];
                float* accp = stackalloc float[Ob * 6];
                fixed (float* bp = plan.W, bias = plan.Bias)
                {
                    // Each block's packed weights occupy ic*Ob floats.
                    var bb = bp + (long)blk * ic * Ob;
                    var bi = bias + blk * Ob;
                    // Input row row, tap (dy, dx) writes output row row*kh+dy, starting at column
                    // dx, in this block's channels.
                    var drow = dp0 + ((long)(row * kh + dy) * ow + dx) * oc + blk * Ob;
                    // Walks the input row in tiles of up to tr pixels. Each input pixel becomes
                    // one GEMM row with ic inputs.
                    for (int tx = 0; tx < iw; tx += tr)
                    {
                        int mr = Math.Min(tr, iw - tx);
                        int r;
                        for (r = 0; r < mr; r++)
                            pp[r] = sp0 + ((long)row * iw + tx + r) * ic;
                        // Unused tile slots repeat the last valid pointer so the kernels can read
                        // a full tile. Only mr rows are stored.
                        for (; r < tr; r++) pp[r] = pp[mr - 1];
                        var d = drow + (long)tx * stride;
                        if (avx) TileAvx(pp, mr, 1, ic, bb, bi, d, null, stride, lanes, act);
                        else if (pk) { TilePkK(pp, 4, 1, ic, (long)ic * Ob, bb, bi, accp, Ob); StorePk(accp, mr, d, null, stride, lanes, act); }
                        else if (sse)
                        {
                            // Short tiles of one or two rows go to the SSE tail kernel. Both SSE
                            // kernels write into accp before StoreSse copies mr rows out.
                            if (mr <= 2) TileSseTail12(pp, 6, mr, 1, ic, (long)ic * Ob, bb, bi, accp, Ob);
                            else TileSseK(pp, 6, 1, ic, (long)ic * Ob, bb, bi, accp, Ob);
                            StoreSse(accp, mr, d, null, stride, lanes, act);
                        }
                        else TileVec(pp, mr, 1, ic, bb, bi, d, null, stride, lanes, act);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Direct transposed convolution for plans with a Dot layout. For each input pixel and tap,
    /// output channel o is bias[o] plus the dot product of the pixel's ic inputs with that tap's
    /// weight row for o.
    /// </summary>
    internal static unsafe void ConvTDot(ReadOnlySpan<float> src, int ih, int iw, int ic,
        Span<float> dst, int oc, int kh, int kw, ConvTPlan kp, ActivationKind act)
    {
        int taps = kh * kw, ow = iw * kw;
        bool v = V128;
        float* sp0, dp0, wp0, bi;
        fixed (float* sf = &src.GetPinnableReference(), df = &dst.GetPinnableReference(),
        wf = kp.Dot, bf = kp.Bias)
        {
            sp0 = sf; dp0 = df; wp0 = wf; bi = bf;
            For(ih, (long)ih * iw * ic * oc * taps, y =>
            {
                for (int x = 0; x < iw; x++)
                {
                    // Addresses are built from byte offsets, which is why sizeof(float) is
                    // included.
                    var sp = (float*)((nint)sp0 + (long)(y * iw + x) * ic * sizeof(float));
                    for (int tap = 0; tap < taps; tap++)
                    {
                        // Output row y*kh + tap/kw, column x*kw + tap%kw. Each pair of input pixel
                        // and tap maps to its own output pixel.
                        var drow = (float*)((nint)dp0 + ((long)(y * kh + tap / kw) * ow + x * kw + tap % kw) * oc * sizeof(float));
                        for (int o = 0; o < oc; o++)
                        {var w = (float*)((nint)wp0 + (long)(tap * oc + o) * ic * sizeof(float));
                            int i = 0; float s = bi[o];
                            // Four products are summed per lane and folded into s afterwards. This
                            // adds in a different order from the scalar loop, which can change the
                            // last bits of the result.
                            if (v) { var acc = Vector128<float>.Zero; for (; i + 4 <= ic; i += 4) acc += Vector128.Load(sp + i) * Vector128.Load(w + i); s += Vector128.Sum(acc); }
                            for (; i < ic; i++) s += sp[i] * w[i];
                            drow[o] = s;
                        }
                    }
                }
                // Each task has written output rows y*kh through y*kh+kh-1, which are kh*ow*oc
                // contiguous floats. The activation is applied to that band only after all its
                // values are final.
                if (act != ActivationKind.None) ActRow((float*)((nint)dp0 + (long)y * kh * ow * oc * sizeof(float)), kh * ow * oc, act, UseAvx);
            });
        }
    }

    /// <summary>Mean over every pixel, NHWC. Parallel over pixels (per-task channel partials, reduced in task
    /// order).</summary>
    public static unsafe void GlobalAvgPool(ReadOnlySpan<float> src, int hw, int c, Span<float> dst)
    {
        // The number of chunks grows with the data size, one per 65536 elements, and is capped at
        // the thread count. For example, 3136 pixels by 256 channels gives 12.
        int chunks = int.Clamp((int)((long)hw * c >> 16), 1, Par.Threads);
        // A new array starts at zero, so each chunk can accumulate its own row of c partial sums
        // with no locking.
        var part = new float[chunks * c];
        bool v = V128;
        float* sp0, pp0;
        fixed (float* sf = &src.GetPinnableReference(), pf = part)
        {
            sp0 = sf; pp0 = pf;
            For(chunks, (long)hw * c, k =>
            {
                // Splits the pixels evenly. For example, hw=10 with chunks=3 gives the ranges
                // [0,3), [3,6) and [6,10).
                int lo = (int)((long)k * hw / chunks), hi = (int)((long)(k + 1) * hw / chunks);
                var pp = pp0 + (long)k * c;
                for (int p = lo; p < hi; p++)
                {var sp = sp0 + (long)p * c; int i = 0;
                    if (v) for (; i + 4 <= c; i += 4) Vector128.Store(Vector128.Load(pp + i) + Vector128.Load(sp + i), pp + i);
                    for (; i < c; i++) pp[i] += sp[i];
                }
            });
        }
        float inv = 1f / hw;
        for (int ci = 0; ci < c; ci++)
        {
            float s = 0;
            // The partials are summed in chunk order on one thread, so the result does not depend
            // on task scheduling.
            for (int k2 = 0; k2 < chunks; k2++) s += part[k2 * c + ci];
            dst[ci] = s * inv;
        }
    }

    /// <summary>Nearest upsample NHWC.</summary>
    public static unsafe void ResizeNearest(ReadOnlySpan<float> src, int ih, int iw, int c,
        Span<float> dst, int oh, int ow, float sy, float sx,
        ReadOnlySpan<float> add = default, bool addRelu = false)
    {
        // The addend must have the same shape as the output, one value per output element.
        if (!add.IsEmpty && add.Length != dst.Length) throw new NotSupportedException(
            $"resize addend has {add.Length} elems, expected {dst.Length}.");
        var xs = new int[ow];
        // Source column is floor(ox/sx), clamped to the last input column. For example, sx=2 maps
        // ox=5 to column 2.
        for (int ox = 0; ox < ow; ox++) xs[ox] = Math.Min((int)MathF.Floor(ox / sx), iw - 1);
        bool hasAdd = !add.IsEmpty, v = V128;
        float* sp0, dp0, ap0;
        fixed (float* sf = &src.GetPinnableReference(), df = &dst.GetPinnableReference(),
            af = &add.GetPinnableReference())
        {
            sp0 = sf; dp0 = df; ap0 = af;
            For(oh, (long)oh * ow * c, y =>
            {
                // Each output row picks its source row the same way, using sy.
                int sy0 = Math.Min((int)MathF.Floor(y / sy), ih - 1);
                var sp = sp0 + (long)sy0 * iw * c;
                var dp = dp0 + (long)y * ow * c;
                if (!hasAdd)
                {
                    for (int ox = 0; ox < ow; ox++) Copy(sp + (long)xs[ox] * c, dp + (long)ox * c, c);
                }
                else
                {
                    var ap = ap0 + (long)y * ow * c;
                    for (int ox = 0; ox < ow; ox++)
                    {
                        var s = sp + (long)xs[ox] * c; var a = ap + (long)ox * c; var d = dp + (long)ox * c;
                        int ci = 0;
                        if (v) for (; ci + 4 <= c; ci += 4)
                        {
                            var av = Vector128.Load(a + ci);
                            // With addRelu, the ReLU is applied to the addend alone before adding,
                            // not to the sum.
                            if (addRelu) av = Vector128.Max(av, Vector128<float>.Zero);
                            Vector128.Store(Vector128.Load(s + ci) + av, d + ci);
                        }
                        for (; ci < c; ci++) d[ci] = s[ci] + (addRelu ? MathF.Max(a[ci], 0) : a[ci]);
                    }
                }
            });
        }
    }

    // --- DepthToSpace / SpaceToDepth --------------------------------------------------------------

    public static unsafe void DepthToSpace(ReadOnlySpan<float> src, int ih, int iw, int ic,
        Span<float> dst, int b, bool crd, bool nhwc)
    {
        // Output has ic/(b*b) channels and b times the height and width. Each task fills one
        // output row y, sourced from input row y/b.
        int oc = ic / (b * b), oh = ih * b, ow = iw * b;
        float* sp0, dp0;
        fixed (float* sf = &src.GetPinnableReference(), df = &dst.GetPinnableReference())
        {
            sp0 = sf; dp0 = df;
            For(oh, (long)oh * ow * oc, y =>
            {
                // col is the output row's position inside its b-by-b block.
                int c1 = y / b, col = y % b;
                if (nhwc)
                {
                    var dp = dp0 + (long)y * ow * oc;
                    for (int x = 0; x < ow; x++)
                    {
                        var sp = sp0 + ((long)c1 * iw + x / b) * ic;
                        var d = dp + (long)x * oc;
                        // c2 is the position of output pixel (y, x) inside its block. For example,
                        // with b=2 and y=3, x=5: c1=1, col=1, and c2=1*2+1=3.
                        int c2 = col * b + x % b;
                        // With crd false, a block position's channels are contiguous at c2*oc.
                        // With crd true, channel oi is read from oi*b*b + c2, so it is gathered
                        // with a stride.
                        if (!crd) Copy(sp + (long)c2 * oc, d, oc);
                        else for (int oi = 0; oi < oc; oi++) d[oi] = sp[oi * b * b + c2];
                    }
                }
                else for (int od = 0; od < oc; od++)
                {
                    var dp = dp0 + ((long)od * oh + y) * ow;
                    for (int x = 0; x < ow; x++)
                    {
                        int c2 = col * b + x % b;
                        // In the planar layout the same crd/non-crd channel choice is used, and
                        // then the source plane idx is read at row c1, column x/b.
                        int idx = crd ? od * b * b + c2 : c2 * oc + od;
                        dp[x] = *(sp0 + ((long)idx * ih + c1) * iw + x / b);
                    }
                }
            });
        }
    }

    /// <summary>Inverse rearrangement.</summary>
    public static unsafe void SpaceToDepth(ReadOnlySpan<float> src, int ih, int iw, int ic,
        Span<float> dst, int b, bool crd, bool nhwc)
    {
        // Output has ic*b*b channels at 1/b of the height and width. Each task fills output row y
        // from input rows y*b to y*b+b-1.
        int bb = b * b, oc = ic * bb, oh = ih / b, ow = iw / b;
        float* sp0, dp0;
        fixed (float* sf = &src.GetPinnableReference(), df = &dst.GetPinnableReference())
        {
            sp0 = sf; dp0 = df;
            For(oh, (long)oh * ow * oc, y =>
            {
                if (nhwc)
                {
                    var dp = dp0 + (long)y * ow * oc;
                    for (int x = 0; x < ow; x++)
                    {
                        var d = dp + (long)x * oc;
                        for (int t = 0; t < bb; t++)
                        {
                            // Block position t reads input pixel (y*b + t/b, x*b + t%b).
                            var sp = sp0 + ((long)(y * b + t / b) * iw + x * b + t % b) * ic;
                            // With crd false, position t's ic channels land contiguously at t*ic.
                            // With crd true, channel ici goes to ici*bb + t.
                            if (!crd) Copy(sp, d + (long)t * ic, ic);
                            else for (int ici = 0; ici < ic; ici++) d[ici * bb + t] = sp[ici];
                        }
                    }
                    // Ends this row's task so the planar branch below does not run for NHWC data.
                    return;
                }
                for (int ond = 0; ond < oc; ond++)
                {
                    // Splits output channel ond into block position bi and input channel ici, the
                    // inverse of the mapping DepthToSpace reads with.
                    int bi = crd ? ond % bb : ond / ic, ici = crd ? ond / bb : ond % ic;
                    var dp = dp0 + ((long)ond * oh + y) * ow;
                    // Points at input plane ici, row y*b + bi/b, column bi%b. The loop then takes
                    // every b-th column.
                    var sp = sp0 + ((long)ici * ih + y * b + bi / b) * iw + bi % b;
                    for (int x = 0; x < ow; x++) dp[x] = sp[x * b];
                }
            });
        }
    }

}
