/*
 * Provides the float32 AVX2/FMA compute routines of a neural-network inference engine: 3x3
 * convolutions at stride 1 and 2, 1x1 and depthwise convolutions, 2x2 max pooling, a row-major
 * matrix multiply, layer normalisation, element-wise and broadcast arithmetic, bilinear resize,
 * transpose, padding, and a fused resize-plus-1x1-conv row routine. Each public entry point pins
 * its spans and copies the pinned pointers into plain locals so the Par.For lambdas can capture
 * them. It then splits the output into tiles, rows or ranges so that no two tasks write the same
 * elements. Inside a task, small inlined helpers (loads, broadcasts, Reflect, Spill8, StoreRow,
 * ApplyAct) handle boundary lanes and partial vectors. Apart from values read from Par and the
 * read-only Evens permutation, the kernels share no state.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>SIMD kernels specialised for AVX2+FMA (256-bit float spans). All NCHW (planar). Contractions tiled by 4 output channels, 2x8 spatial pixels per tile to expose independent FMA chains.</summary>
internal static class Avx2Kernels
{
    /// <summary>
    /// Caps the task count of the element-wise kernels at four per worker thread.
    /// </summary>
    internal static int Threads => Par.Threads;
    private static ParallelOptions PO => Par.Options;

    // ---------- GEMM-ish fp32 ----------

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<float> Fma(Vector256<float> a, Vector256<float> b, Vector256<float> c) => Vector256.FusedMultiplyAdd(a, b, c);

    /// <summary>
    /// Unaligned 8-float load; the caller must ensure that all eight floats lie inside the buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<float> Ld(float* p) => Avx.LoadVector256(p);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void St(float* p, Vector256<float> v) => Avx.Store(p, v);

    /// <summary>
    /// Broadcasts one float to all eight lanes; used for per-channel weights and bias values.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<float> Bc(float* p) => Avx.BroadcastScalarToVector256(p);

    /// <summary>
    /// Mirrors an out-of-range index back into [0, dim) without repeating the edge element. It
    /// loops until the index lands inside, so offsets wider than the dimension still resolve. With
    /// dim = 5: -2 maps to 2, 5 maps to 3 and 6 maps to 2. A dimension of 0 or 1 always yields 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Reflect(int i, int dim)
    {
        if (dim <= 1) return 0;

        while ((uint)i >= (uint)dim)
        {
            // Negative indices flip around 0; indices past the end flip around dim - 1, hence 2 *
            // dim - 2 - i.
            i = i < 0 ? -i : 2 * dim - 2 - i;
        }
        return i;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyAct(ref Vector256<float> v, ActivationKind act)
    {
        // Relu is applied inline as a max with zero; every other non-None kind is delegated to
        // Nhwc.Act8, and None leaves the vector untouched.
        if (act == ActivationKind.Relu) v = Vector256.Max(v, Vector256<float>.Zero);
        else if (act != ActivationKind.None) v = Nhwc.Act8(v, act);
    }

    /// <summary>Assemble 8 possibly boundary-pad pixels from a row (used when the vector straddles the boundary).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<float> Spill8(float* sp, int ih, int iw, int sy, int sx, PadMode mode, float padVal, float* spill)
    {
        // Lane t stands for column sx + t of row sy, and that row must already be a real row,
        // because callers handle padded rows separately. In-range columns are read directly.
        // Out-of-range columns are mirrored under Reflect or take padVal otherwise. All lanes are
        // staged in the caller's 8-float spill buffer and then loaded as one vector.
        for (int t = 0; t < 8; t++)
        {
            int sxx = sx + t;
            if ((uint)sxx < (uint)iw) spill[t] = sp[sy * iw + sxx];
            else if (mode == PadMode.Reflect) spill[t] = sp[sy * iw + Reflect(sxx, iw)];
            else spill[t] = padVal;
        }
        return Ld(spill);
    }

    /// <summary>
    /// The four accumulators hold one row segment for four consecutive output channels, whose
    /// planes lie oStride floats apart. A full segment is stored directly. A partial one goes
    /// through a 32-float stack buffer, and only the first xw lanes of each channel are copied, so
    /// nothing is written past the row end. For example, ow = 20 leaves xw = 4 for the last
    /// segment.
    /// </summary>
    private static unsafe void StoreRow(float* dp, int oStride, int xw, ActivationKind act,
        Vector256<float> a0, Vector256<float> a1, Vector256<float> a2, Vector256<float> a3)
    {
        ApplyAct(ref a0, act); ApplyAct(ref a1, act); ApplyAct(ref a2, act); ApplyAct(ref a3, act);
        if (xw == 8)
        {
            St(dp, a0); St(dp + oStride, a1); St(dp + 2 * oStride, a2); St(dp + 3 * oStride, a3);
            return;
        }
        float* tmp = stackalloc float[32];
        St(tmp, a0); St(tmp + 8, a1); St(tmp + 16, a2); St(tmp + 24, a3);
        for (int i = 0; i < xw; i++) for (int o = 0; o < 4; o++) dp[o * oStride + i] = tmp[o * 8 + i];
    }

    // ---------- Conv 3x3 stride 1 NCHW ----------

    public static unsafe void Conv3x3S1(ReadOnlySpan<float> src, int ic, int ih, int iw,
        ReadOnlySpan<float> w, ReadOnlySpan<float> bias, Span<float> dst, int oc, int oh, int ow,
        int pt, int pl, PadMode mode, float padVal, ActivationKind act)
    {
        // Counts output row pairs, rounded up so that an odd oh still gets its last row; oh = 5
        // gives yb = 3, with pairs starting at rows 0, 2 and 4.
        int yb = (oh + 1) / 2;
        // Work is split into groups of four output channels; each tile owns one group and one row
        // pair.
        int oTiles = oc / 4;
        bool hasBias = !bias.IsEmpty;
        // An empty bias span pins to a null pointer; hasBias makes the tile start its accumulators
        // at zero in that case.
        fixed (float* sp0 = &src.GetPinnableReference(), wp0 = &w.GetPinnableReference(), bp0 = &bias.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            // Locals declared by fixed cannot be used inside a lambda, so the pointers are copied
            // first. They stay pinned only until the fixed block exits, so every tile must run
            // inside it.
            float* sp = sp0, wp = wp0, bp = bp0, dp = dp0;
            // The tile index decodes to channel group tile / yb and row pair tile % yb; with yb =
            // 3, tile 4 gives o0 = 4 and y0 = 2.
            Par.For(0, oTiles * yb, tile => Conv3x3Tile(sp, ic, ih, iw, wp, hasBias ? bp : (float*)0, dp, oc, oh, ow, pt, pl, mode, padVal, act, tile / yb * 4, tile % yb * 2));
        }
    }

    /// <summary>
    /// Computes output rows y0 and y0 + 1 of channels o0..o0+3 in segments of 8 columns. Eight
    /// accumulators (4 channels x 2 rows) stay live, so each loaded input vector feeds four
    /// independent FMAs. Weights are laid out [oc][ic][3][3]. A source window comes from a direct
    /// load when all 8 columns are inside the row, and from Spill8 otherwise. A padded row
    /// contributes padVal times the weight, or nothing when padVal is zero.
    /// </summary>
    private static unsafe void Conv3x3Tile(float* sp, int ic, int ih, int iw, float* wp, float* bp,
        float* dp, int oc, int oh, int ow, int pt, int pl, PadMode mode, float padVal, ActivationKind act,
        int o0, int y0)
    {
        // When oh is odd, the final pair has only row y0. The second accumulator set is then
        // aliased to y0, its source rows are marked -1, and its results are never stored.
        bool twoRows = y0 + 1 < oh;
        int y1 = twoRows ? y0 + 1 : y0;
        // Distance between the filters of consecutive output channels, one ic x 3 x 3 block each.
        int wStep = ic * 9;
        // Distance between output channel planes, passed to StoreRow.
        int oHW = oh * ow;
        float* spill = stackalloc float[8];

        for (int x0 = 0; x0 < ow; x0 += 8)
        {
            int xw = Math.Min(8, ow - x0);
            Vector256<float> c00, c01, c02, c03, c10, c11, c12, c13;
            // Accumulators start from the bias, so no separate bias pass is needed; both rows
            // start from the same per-channel value.
            if (bp == null) { c00 = c01 = c02 = c03 = c10 = c11 = c12 = c13 = Vector256<float>.Zero; }
            else { c00 = c10 = Bc(bp + o0); c01 = c11 = Bc(bp + o0 + 1); c02 = c12 = Bc(bp + o0 + 2); c03 = c13 = Bc(bp + o0 + 3); }

            for (int c = 0; c < ic; c++)
            {
                float* plane = sp + c * ih * iw;
                // Taps of output channel o0 on input channel c; the other three channels' taps are
                // reached by adding multiples of wStep.
                float* wc = wp + (o0 * ic + c) * 9;
                for (int ky = 0; ky < 3; ky++)
                {
                    int ry = y0 + ky - pt;
                    int ry1 = y1 + ky - pt;
                    // Source row for each output row: used as is when in range, mirrored under
                    // Reflect, or -1 when the whole row is padding.
                    int sy0 = (uint)ry < (uint)ih ? ry : (mode == PadMode.Reflect ? Reflect(ry, ih) : -1);
                    int sy1 = !twoRows ? -1 : ((uint)ry1 < (uint)ih ? ry1 : (mode == PadMode.Reflect ? Reflect(ry1, ih) : -1));
                    for (int kx = 0; kx < 3; kx++)
                    {
                        // With stride 1, lane t reads column x0 + t + kx - pl. For x0 = 0, kx = 0
                        // and pl = 1 this starts at -1, so lane 0 needs padding and the window
                        // goes through Spill8.
                        int sx0 = x0 + kx - pl;
                        int k = ky * 3 + kx;
                        // 4 weight vectors for the 4 output channels at this tap
                        Vector256<float> w0 = Bc(wc + k), w1 = Bc(wc + k + wStep), w2 = Bc(wc + k + 2 * wStep), w3 = Bc(wc + k + 3 * wStep);
                        // The fast path needs all eight columns sx0..sx0+7 inside the row.
                        bool interior = (uint)sx0 < (uint)iw && sx0 + 8 <= iw;
                        if (sy0 >= 0)
                        {
                            Vector256<float> s = interior ? Ld(plane + sy0 * iw + sx0) : Spill8(plane, ih, iw, sy0, sx0, mode, padVal, spill);
                            c00 = Fma(s, w0, c00); c01 = Fma(s, w1, c01); c02 = Fma(s, w2, c02); c03 = Fma(s, w3, c03);
                        }
                        else if (padVal != 0.0f)
                        {
                            // Constant padding with a non-zero value still adds padVal times each
                            // weight; zero padding adds nothing and is skipped.
                            Vector256<float> padv = Vector256.Create(padVal);
                            c00 = Fma(padv, w0, c00); c01 = Fma(padv, w1, c01); c02 = Fma(padv, w2, c02); c03 = Fma(padv, w3, c03);
                        }
                        if (sy1 >= 0)
                        {
                            Vector256<float> s = interior ? Ld(plane + sy1 * iw + sx0) : Spill8(plane, ih, iw, sy1, sx0, mode, padVal, spill);
                            c10 = Fma(s, w0, c10); c11 = Fma(s, w1, c11); c12 = Fma(s, w2, c12); c13 = Fma(s, w3, c13);
                        }
                        else if (sy1 < 0 && padVal != 0.0f)
                        {
                            Vector256<float> padv = Vector256.Create(padVal);
                            c10 = Fma(padv, w0, c10); c11 = Fma(padv, w1, c11); c12 = Fma(padv, w2, c12); c13 = Fma(padv, w3, c13);
                        }
                    }
                }
            }

            // Output channel o0's plane starts at o0 * oh * ow; StoreRow reaches the next three
            // channels at oHW strides.
            float* outp = dp + (o0 * oh + y0) * ow + x0;
            StoreRow(outp, oHW, xw, act, c00, c01, c02, c03);
            if (twoRows) StoreRow(outp + ow, oHW, xw, act, c10, c11, c12, c13);
        }
    }

    // ---------- Conv 1x1 NCHW ----------

    public static unsafe void Conv1x1(ReadOnlySpan<float> src, int ic, int hw, ReadOnlySpan<float> w, ReadOnlySpan<float> bias, Span<float> dst, int oc, ActivationKind act)
    {
        // stripes each spatial position set keeps src[:, hw0:hw1] around ~128KB so it's read from L2, not from DRAM per 4-channel group
        int stripes = Math.Clamp(hw / 32768, 1, 8);
        // The last stripe also takes the remainder. For example, hw = 100000 gives 3 stripes with
        // stride 33333, covering [0, 33333), [33333, 66666) and [66666, 100000).
        int stride = hw / stripes;
        bool hasBias = !bias.IsEmpty;
        fixed (float* sp0 = &src.GetPinnableReference(), wp0 = &w.GetPinnableReference(), bp0 = &bias.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* sp = sp0, wp = wp0, bp = bp0, dp = dp0;
            // Channel groups are rounded up, so the final group may hold fewer than four channels;
            // ocLim passes that count to the strip.
            Par.For(0, (oc + 3) / 4 * stripes, tile =>
            {
                int o0 = tile / stripes * 4;
                int hw0 = tile % stripes * stride;
                int hw1 = tile % stripes == stripes - 1 ? hw : hw0 + stride;
                Conv1x1Strip(sp, ic, wp, hasBias ? bp : (float*)0, dp, o0, Math.Min(4, oc - o0), hw0, hw1, hw, act);
            });
        }
    }

    /// <summary>
    /// Computes pixels [hw0, hw1) of up to four output channels as dot products over ic, with
    /// weights laid out [oc][ic]. Each 8-pixel source vector is read once per input channel and fed
    /// to every live channel. Channels beyond ocLim are neither accumulated nor stored, so the last
    /// partial group touches no output past oc.
    /// </summary>
    private static unsafe void Conv1x1Strip(float* sp, int ic, float* wp, float* bp, float* dp, int o0, int ocLim, int hw0, int hw1, int hw, ActivationKind act)
    {
        int i = hw0;
        for (; i + 8 <= hw1; i += 8)
        {
            Vector256<float> c0 = Vector256.Create(bp == null ? 0f : bp[o0]);
            Vector256<float> c1 = Vector256.Create(ocLim > 1 && bp != null ? bp[o0 + 1] : 0f);
            Vector256<float> c2 = Vector256.Create(ocLim > 2 && bp != null ? bp[o0 + 2] : 0f);
            Vector256<float> c3 = Vector256.Create(ocLim > 3 && bp != null ? bp[o0 + 3] : 0f);
            for (int c = 0; c < ic; c++)
            {
                // Source layout is [ic][hw], so the 8 pixels of channel c are contiguous at c * hw
                // + i.
                Vector256<float> s = Ld(sp + c * hw + i);
                c0 = Fma(s, Bc(wp + o0 * ic + c), c0);
                if (ocLim > 1) c1 = Fma(s, Bc(wp + (o0 + 1) * ic + c), c1);
                if (ocLim > 2) c2 = Fma(s, Bc(wp + (o0 + 2) * ic + c), c2);
                if (ocLim > 3) c3 = Fma(s, Bc(wp + (o0 + 3) * ic + c), c3);
            }
            float* op = dp + o0 * hw + i;
            ApplyAct(ref c0, act); St(op, c0);
            if (ocLim > 1) { ApplyAct(ref c1, act); St(op + hw, c1); }
            if (ocLim > 2) { ApplyAct(ref c2, act); St(op + 2 * hw, c2); }
            if (ocLim > 3) { ApplyAct(ref c3, act); St(op + 3 * hw, c3); }
        }
        // Pixels left over when the strip length is not a multiple of 8 are computed one dot
        // product at a time; hw1 - hw0 = 21 leaves 5 such pixels.
        for (; i < hw1; i++)
            for (int o = 0; o < ocLim; o++)
            {
                float v = bp == null ? 0f : bp[o0 + o];
                for (int c = 0; c < ic; c++) v += sp[c * hw + i] * wp[(o0 + o) * ic + c];
                dp[(o0 + o) * hw + i] = act switch { ActivationKind.Sigmoid => 1f / (1f + MathF.Exp(-v)), ActivationKind.Relu => MathF.Max(v, 0f), _ => v };
            }
    }

    // ---------- Conv 3x3 stride 2 NCHW ----------

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<float> LoadStride2(float* p)
    {
        // Collects the eight even-offset floats p[0], p[2], ..., p[14] from a 16-float window.
        // Each half is permuted with Evens so its even elements land in the low four lanes, and
        // the two low halves are joined. All 16 floats must be readable.
        Vector256<float> a = Ld(p), b = Ld(p + 8);
        Vector256<int> ea = Avx2.PermuteVar8x32(a.AsInt32(), Evens);
        Vector256<int> eb = Avx2.PermuteVar8x32(b.AsInt32(), Evens);
        return Vector256.Create(ea.GetLower().AsSingle(), eb.GetLower().AsSingle());
    }

    /// <summary>
    /// Stride-2 variant of Conv3x3S1, with the same channel-group and row-pair tiling and the same
    /// weight layout. Output row y reads input rows 2y + ky - pt, and output column x reads input
    /// columns 2x + kx - pl.
    /// </summary>
    public static unsafe void Conv3x3S2(ReadOnlySpan<float> src, int ic, int ih, int iw, ReadOnlySpan<float> w, ReadOnlySpan<float> bias, Span<float> dst, int oc, int oh, int ow, int pt, int pl, PadMode mode, float padVal, ActivationKind act)
    {
        int yb = (oh + 1) / 2;
        int oTiles = oc / 4;
        bool hasBias = !bias.IsEmpty;
        fixed (float* sp0 = &src.GetPinnableReference(), wp0 = &w.GetPinnableReference(), bp0 = &bias.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* sp = sp0, wp = wp0, bp = bp0, dp = dp0;
            Par.For(0, oTiles * yb, tile => ConvS2Tile(sp, ic, ih, iw, wp, hasBias ? bp : (float*)0, dp, oc, oh, ow, pt, pl, mode, padVal, act, tile / yb * 4, tile % yb * 2));
        }
    }

    /// <summary>
    /// Uses the same accumulator scheme as Conv3x3Tile, but each lane advances two input columns. A
    /// full window therefore spans 16 floats and is compacted by LoadStride2; edge windows are
    /// built lane by lane in the spill buffer.
    /// </summary>
    private static unsafe void ConvS2Tile(float* sp, int ic, int ih, int iw, float* wp, float* bp, float* dp, int oc, int oh, int ow, int pt, int pl, PadMode mode, float padVal, ActivationKind act, int o0, int y0)
    {
        bool twoRows = y0 + 1 < oh;
        int y1 = twoRows ? y0 + 1 : y0;
        int wStep = ic * 9;
        int oHW = oh * ow;
        float* spill = stackalloc float[16];

        for (int x0 = 0; x0 < ow; x0 += 8)
        {
            int xw = Math.Min(8, ow - x0);
            Vector256<float> c00, c01, c02, c03, c10, c11, c12, c13;
            if (bp == null) { c00 = c01 = c02 = c03 = c10 = c11 = c12 = c13 = Vector256<float>.Zero; }
            else { c00 = c10 = Bc(bp + o0); c01 = c11 = Bc(bp + o0 + 1); c02 = c12 = Bc(bp + o0 + 2); c03 = c13 = Bc(bp + o0 + 3); }

            for (int c = 0; c < ic; c++)
            {
                float* plane = sp + c * ih * iw;
                float* wc = wp + (o0 * ic + c) * 9;
                for (int ky = 0; ky < 3; ky++)
                {
                    // The two output rows read input rows two apart; y0 = 2, ky = 0 and pt = 1
                    // give rows 3 and 5.
                    int iy0 = y0 * 2 + ky - pt, iy1 = y1 * 2 + ky - pt;
                    int sy0 = (uint)iy0 < (uint)ih ? iy0 : (mode == PadMode.Reflect ? Reflect(iy0, ih) : -1);
                    int sy1 = !twoRows ? -1 : ((uint)iy1 < (uint)ih ? iy1 : (mode == PadMode.Reflect ? Reflect(iy1, ih) : -1));
                    for (int kx = 0; kx < 3; kx++)
                    {
                        // Lane i reads column ix0 + 2i; x0 = 8, kx = 2 and pl = 1 give columns 17,
                        // 19, ..., 31.
                        int ix0 = x0 * 2 + kx - pl;
                        int k = ky * 3 + kx;
                        Vector256<float> w0 = Bc(wc + k), w1 = Bc(wc + k + wStep), w2 = Bc(wc + k + 2 * wStep), w3 = Bc(wc + k + 3 * wStep);
                        // All 16 floats ix0..ix0+15 touched by LoadStride2 must lie in the row; in
                        // the example above, that needs iw >= 33.
                        bool interior = ix0 >= 0 && ix0 + 15 < iw;
                        if (sy0 >= 0)
                        {
                            Vector256<float> s;
                            if (interior) s = LoadStride2(plane + sy0 * iw + ix0);
                            else
                            {
                                // Lanes past ow get padVal without any read, so a narrow final
                                // segment reads no columns it does not need. The other lanes
                                // follow the same in-range, Reflect or padVal rule as Spill8.
                                for (int i = 0; i < 8; i++) { int ix = ix0 + 2 * i; spill[i] = (x0 + i < ow && (uint)ix < (uint)iw) ? plane[sy0 * iw + ix] : (x0 + i < ow && mode == PadMode.Reflect ? plane[sy0 * iw + Reflect(ix, iw)] : padVal); }
                                s = Ld(spill);
                            }
                            c00 = Fma(s, w0, c00); c01 = Fma(s, w1, c01); c02 = Fma(s, w2, c02); c03 = Fma(s, w3, c03);
                        }
                        else if (padVal != 0.0f)
                        {
                            Vector256<float> pv = Vector256.Create(padVal);
                            c00 = Fma(pv, w0, c00); c01 = Fma(pv, w1, c01); c02 = Fma(pv, w2, c02); c03 = Fma(pv, w3, c03);
                        }
                        if (sy1 >= 0)
                        {
                            Vector256<float> s;
                            if (interior) s = LoadStride2(plane + sy1 * iw + ix0);
                            else
                            {
                                for (int i = 0; i < 8; i++) { int ix = ix0 + 2 * i; spill[i] = (x0 + i < ow && (uint)ix < (uint)iw) ? plane[sy1 * iw + ix] : (x0 + i < ow && mode == PadMode.Reflect ? plane[sy1 * iw + Reflect(ix, iw)] : padVal); }
                                s = Ld(spill);
                            }
                            c10 = Fma(s, w0, c10); c11 = Fma(s, w1, c11); c12 = Fma(s, w2, c12); c13 = Fma(s, w3, c13);
                        }
                        else if (sy1 < 0 && padVal != 0.0f)
                        {
                            Vector256<float> pv = Vector256.Create(padVal);
                            c10 = Fma(pv, w0, c10); c11 = Fma(pv, w1, c11); c12 = Fma(pv, w2, c12); c13 = Fma(pv, w3, c13);
                        }
                    }
                }
            }

            float* outp = dp + (o0 * oh + y0) * ow + x0;
            StoreRow(outp, oHW, xw, act, c00, c01, c02, c03);
            // Output layout matches the stride-1 path, so the same StoreRow handles partial
            // segments and the odd final row.
            if (twoRows) StoreRow(outp + ow, oHW, xw, act, c10, c11, c12, c13);
        }
    }

    // ---------- Depthwise kh x kw NCHW ----------

    public static unsafe void Depthwise(ReadOnlySpan<float> src, int ic, int ih, int iw, ReadOnlySpan<float> w, ReadOnlySpan<float> bias, Span<float> dst, int oh, int ow, int kh, int kw, int pt, int pl, PadMode mode, float padVal, ActivationKind act)
    {
        // Each input channel is filtered by its own kh x kw kernel at stride 1, with weights laid
        // out [c][kh][kw] and one bias per channel, so output channel c depends only on input
        // channel c.
        fixed (float* sp0 = &src.GetPinnableReference(), wp0 = &w.GetPinnableReference(), bp0 = &bias.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* sp = sp0, wp = wp0, bp = bp0, dp = dp0;
            // One task per channel and output row, so tasks write disjoint rows.
            Par.For(0, ic * oh, task =>
            {
                int c = task / oh, y = task % oh;
                float* plane = sp + c * ih * iw;
                float* outRow = dp + (c * oh + y) * ow;
                float* wc = wp + c * kh * kw;
                // An empty bias span pins to a null pointer, which is read here as a zero bias.
                float bv = bp == null ? 0.0f : bp[c];
                // The spill buffer is allocated per task, so concurrent tasks never share it. It
                // also stages the partial final store.
                float* spill = stackalloc float[8];
                for (int x0 = 0; x0 < ow; x0 += 8)
                {
                    int xw = Math.Min(8, ow - x0);
                    Vector256<float> acc = Vector256.Create(bv);
                    for (int ky = 0; ky < kh; ky++)
                    {
                        int ry = y + ky - pt;
                        int sy = (uint)ry < (uint)ih ? ry : (mode == PadMode.Reflect ? Reflect(ry, ih) : -1);
                        for (int kx = 0; kx < kw; kx++)
                        {
                            int sx0 = x0 + kx - pl;
                            float wv = wc[ky * kw + kx];
                            Vector256<float> sVec;
                            // Direct load only when the source row is real and all eight columns
                            // sx0..sx0+7 are inside it.
                            if (sy >= 0 && sx0 >= 0 && sx0 + 8 <= iw) sVec = Ld(plane + sy * iw + sx0);
                            else
                            {
                                // Lanes past ow, and every lane of a padded row (sy < 0), take
                                // padVal. In a real row, out-of-range columns are mirrored under
                                // Reflect or padded otherwise.
                                for (int i = 0; i < 8; i++) { int sxx = sx0 + i; spill[i] = (x0 + i < ow && sy >= 0 && (uint)sxx < (uint)iw) ? plane[sy * iw + sxx] : (x0 + i < ow && sy >= 0 && mode == PadMode.Reflect ? plane[sy * iw + Reflect(sxx, iw)] : padVal); }
                                sVec = Ld(spill);
                            }
                            // Each tap is one broadcast weight times eight pixels, so a single
                            // accumulator carries the whole kernel sum for the segment.
                            acc = Fma(sVec, Vector256.Create(wv), acc);
                        }
                    }
                    ApplyAct(ref acc, act);
                    if (xw == 8) St(outRow + x0, acc);
                    else { St(spill, acc); for (int i = 0; i < xw; i++) outRow[x0 + i] = spill[i]; }
                }
            });
        }
    }

    // ---------- MaxPool 2x2 stride 2 NCHW ----------

    public static unsafe void MaxPool2x2(ReadOnlySpan<float> src, int c, int ih, int iw, Span<float> dst, int oh, int ow, bool fuseRelu)
    {
        fixed (float* sp0 = &src.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* sp = sp0, dp = dp0;
            // One task per channel and output row.
            Par.For(0, c * oh, task =>
            {
                int ch = task / oh, y = task % oh;
                float* plane = sp + ch * ih * iw;
                float* outRow = dp + (ch * oh + y) * ow;
                // Input rows 2y and 2y + 1 are clamped to ih - 1, so with odd ih the last output
                // row pools the last input row with itself; ih = 5 and y = 2 give rows 4 and 4.
                int r0 = Math.Min(y * 2, ih - 1) * iw;
                int r1 = Math.Min(y * 2 + 1, ih - 1) * iw;
                float* spill = stackalloc float[16];
                for (int x0 = 0; x0 < ow; x0 += 8)
                {
                    int xw = Math.Min(8, ow - x0);
                    int ix = x0 * 2;
                    Vector256<float> m;
                    // Full path: LoadStride2 at ix yields the even columns and at ix + 1 the odd
                    // columns, so two maxes per row cover eight 2x2 windows.
                    if (ix + 15 < iw)
                    {
                        m = Vector256.Max(LoadStride2(plane + r0 + ix), LoadStride2(plane + r0 + ix + 1));
                        m = Vector256.Max(m, Vector256.Max(LoadStride2(plane + r1 + ix), LoadStride2(plane + r1 + ix + 1)));
                    }
                    else
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            // Lanes past ow get negative infinity, which never wins a max and is
                            // never stored.
                            if (x0 + i >= ow) { spill[i] = float.NegativeInfinity; continue; }
                            // The window start is clamped to iw - 2 so both columns stay in the
                            // row. With iw = 5 and x0 = 0, output column 2 would start at column
                            // 4; it is clamped to 3 and pools columns 3 and 4.
                            int jx = Math.Min(ix + 2 * i, iw - 2);
                            float v = MathF.Max(plane[r0 + jx], plane[r0 + jx + 1]);
                            spill[i] = MathF.Max(v, MathF.Max(plane[r1 + jx], plane[r1 + jx + 1]));
                        }
                        m = Ld(spill);
                    }
                    // ReLU is applied after pooling; because ReLU is monotonic, this equals
                    // pooling the ReLU'd input.
                    if (fuseRelu) m = Vector256.Max(m, Vector256<float>.Zero);
                    if (xw == 8) St(outRow + x0, m); else { St(spill, m); for (int i = 0; i < xw; i++) outRow[x0 + i] = spill[i]; }
                }
            });
        }
    }

    // ---------- GEMM 4x16 micro-tile ----------

    public static unsafe void GemmKN(ReadOnlySpan<float> a, int M, int K, ReadOnlySpan<float> b, int N, ReadOnlySpan<float> bias, Span<float> dst)
    {
        // Computes dst[M x N] = a[M x K] * b[K x N], all row-major, and adds bias[n] to column n
        // of every row when a bias is given.
        bool hasBias = !bias.IsEmpty;
        fixed (float* ap0 = &a.GetPinnableReference(), bp0 = &b.GetPinnableReference(), cp0 = &bias.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* ap = ap0, bp = bp0, cp = cp0, dp = dp0;
            // Each task owns four rows. (M + 3) / 4 rounds up, and mc trims the last tile; M = 10
            // gives tiles of 4, 4 and 2 rows.
            Par.For(0, (M + 3) / 4, tile => GemmTile(ap, tile * 4, Math.Min(4, M - tile * 4), K, bp, N, hasBias ? cp : (float*)0, dp));
        }
    }

    /// <summary>
    /// Walks N in 16-column blocks and keeps a 4 x 16 block of the result in eight accumulators
    /// while streaming over K. For each k, it loads two 8-float slices of B's row k and broadcasts
    /// one A element per live row. Rows beyond mc are skipped in both the FMAs and the stores.
    /// Columns past the last multiple of 16 are finished with scalar dot products.
    /// </summary>
    private static unsafe void GemmTile(float* ap, int m0, int mc, int K, float* bp, int N, float* cp, float* dp)
    {
        // N rounded down to a multiple of 16; N = 40 leaves columns 32 to 39 for the scalar loop.
        int nMain = N & ~15;
        for (int n = 0; n < nMain; n += 16)
        {
            Vector256<float> c00, c01, c10, c11, c20, c21, c30, c31;
            if (cp == null) { c00 = c01 = c10 = c11 = c20 = c21 = c30 = c31 = Vector256<float>.Zero; }
            else { c00 = c10 = c20 = c30 = Ld(cp + n); c01 = c11 = c21 = c31 = Ld(cp + n + 8); }
            for (int k = 0; k < K; k++)
            {
                Vector256<float> b0 = Ld(bp + k * N + n), b1 = Ld(bp + k * N + n + 8);
                Vector256<float> a0 = Bc(ap + m0 * K + k);
                c00 = Fma(a0, b0, c00); c01 = Fma(a0, b1, c01);
                if (mc > 1) { Vector256<float> a1 = Bc(ap + (m0 + 1) * K + k); c10 = Fma(a1, b0, c10); c11 = Fma(a1, b1, c11); }
                if (mc > 2) { Vector256<float> a2 = Bc(ap + (m0 + 2) * K + k); c20 = Fma(a2, b0, c20); c21 = Fma(a2, b1, c21); }
                if (mc > 3) { Vector256<float> a3 = Bc(ap + (m0 + 3) * K + k); c30 = Fma(a3, b0, c30); c31 = Fma(a3, b1, c31); }
            }
            float* op = dp + m0 * N + n;
            St(op, c00); St(op + 8, c01);
            if (mc > 1) { St(op + N, c10); St(op + N + 8, c11); }
            if (mc > 2) { St(op + 2 * N, c20); St(op + 2 * N + 8, c21); }
            if (mc > 3) { St(op + 3 * N, c30); St(op + 3 * N + 8, c31); }
        }
        for (int n = nMain; n < N; n++)
            for (int m = 0; m < mc; m++)
            {
                float v = cp == null ? 0f : cp[n];
                for (int k = 0; k < K; k++) v += ap[(m0 + m) * K + k] * bp[k * N + n];
                dp[(m0 + m) * N + n] = v;
            }
    }

    // ---------- LayerNorm ----------

    public static unsafe void LayerNorm(ReadOnlySpan<float> x, int rows, int c, ReadOnlySpan<float> w, ReadOnlySpan<float> b, Span<float> dst, float eps)
    {
        fixed (float* xp0 = &x.GetPinnableReference(), dp0 = &dst.GetPinnableReference(), wp0 = &w.GetPinnableReference(), bp0 = &b.GetPinnableReference())
        {
            float* xp = xp0, dp = dp0, wp = wp0, bp = bp0;
            // One task per row of c values. Each row is normalised with its own mean and variance,
            // then scaled by w and shifted by b, both of length c.
            Par.For(0, rows, r =>
            {
                float* xr = xp + r * c, dr = dp + r * c;
                Vector256<float> s1 = Vector256<float>.Zero, s2 = Vector256<float>.Zero;
                int i = 0;
                // The first pass accumulates the sum and the sum of squares in eight lanes each;
                // the lanes and the scalar tail are folded afterwards.
                for (; i + 8 <= c; i += 8) { Vector256<float> v = Ld(xr + i); s1 = Vector256.Add(s1, v); s2 = Fma(v, v, s2); }
                float m = 0, m2 = 0;
                for (int t = 0; t < 8; t++) { m += s1[t]; m2 += s2[t]; }
                for (; i < c; i++) { float v = xr[i]; m += v; m2 += v * v; }
                // Variance is E[x^2] - mean^2, clamped at zero because rounding can push it
                // slightly negative for near-constant rows. The row [1, 2, 3] gives mean 2 and
                // variance 14/3 - 4 = 2/3.
                float mean = m / c, inv = 1f / MathF.Sqrt(MathF.Max(m2 / c - mean * mean, 0f) + eps);
                Vector256<float> mv = Vector256.Create(mean), iv = Vector256.Create(inv);
                i = 0;
                for (; i + 8 <= c; i += 8)
                {
                    Vector256<float> v = Ld(xr + i), wv = Ld(wp + i), bv = Ld(bp + i);
                    // Computes (x - mean) * (inv * w) + b with a single FMA.
                    St(dr + i, Fma(Vector256.Subtract(v, mv), Vector256.Multiply(iv, wv), bv));
                }
                for (; i < c; i++) dr[i] = (xr[i] - mean) * inv * wp[i] + bp[i];
            });
        }
    }

    // ---------- Elementwise ----------

    public static unsafe void Unary(ReadOnlySpan<float> src, Span<float> dst, int n, int op)
    {
        // Work is split into chunks of about 8192 elements, at least one task and at most four per
        // thread. With at least three threads, n = 100000 gives 12 tasks of stride 8334, and hi
        // trims the last one.
        int nTask = Math.Clamp(n / 8192, 1, Threads * 4);
        int stride = (n + nTask - 1) / nTask;
        fixed (float* sp0 = &src.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* sp = sp0, dp = dp0;
            Par.For(0, nTask, t =>
            {
                // Each task owns [lo, hi); its tail of fewer than 8 elements goes through the
                // scalar path.
                int lo = t * stride, hi = Math.Min(n, lo + stride);
                int i = lo;
                for (; i + 8 <= hi; i += 8)
                {
                    Vector256<float> v = Ld(sp + i);
                    ApplyUnary(ref v, op);
                    St(dp + i, v);
                }
                for (; i < hi; i++) dp[i] = UnaryScalar(sp[i], op);
            });
        }
    }

    /// <summary>
    /// Op codes: 0 is ReLU, 1 is SimdMath.SigmoidCore, 2 is SimdMath.GeluCore, and any other value
    /// is SimdMath.ErfCore.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ApplyUnary(ref Vector256<float> v, int op)
    {
        if (op == 0) { v = Vector256.Max(v, Vector256<float>.Zero); return; }
        if (op == 1) { v = SimdMath.SigmoidCore(v); return; }
        if (op == 2) { v = SimdMath.GeluCore(v); return; }
        v = SimdMath.ErfCore(v);
    }

    /// <summary>
    /// Scalar counterpart used for tail elements, with the same op codes; op 2 is the erf-based
    /// GELU.
    /// </summary>
    private static float UnaryScalar(float x, int op) => op switch
    {
        0 => MathF.Max(x, 0f),
        1 => 1f / (1f + MathF.Exp(-x)),
        2 => 0.5f * x * (1f + SimdMath.ErfScalar(x * 0.70710677f)),
        _ => SimdMath.ErfScalar(x),
    };

    /// <summary>
    /// Applies op element-wise to the first n elements of a and b (0 add, 1 subtract, 2 multiply,
    /// any other value divide), then the activation. Work is chunked the same way as in Unary.
    /// </summary>
    public static unsafe void Ew2(ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> dst, int n, int op, ActivationKind act = ActivationKind.None)
    {
        int nTask = Math.Clamp(n / 8192, 1, Threads * 4);
        int stride = (n + nTask - 1) / nTask;
        fixed (float* ap0 = &a.GetPinnableReference(), bp0 = &b.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* ap = ap0, bp = bp0, dp = dp0;
            Par.For(0, nTask, t =>
            {
                int lo = t * stride, hi = Math.Min(n, lo + stride);
                int i = lo;
                for (; i + 8 <= hi; i += 8) { Vector256<float> v = EwCore(Ld(ap + i), Ld(bp + i), op); ApplyAct(ref v, act); St(dp + i, v); }
                for (; i < hi; i++) { float v = EwScalar(ap[i], bp[i], op); dp[i] = Nhwc.ActS(v, act); }
            });
        }
    }

    /// <summary>
    /// Combines each element with the scalar s. rev swaps the operand order, so op 1 with rev
    /// computes s - x and op 3 computes s / x.
    /// </summary>
    public static unsafe void Ew1(ReadOnlySpan<float> src, Span<float> dst, int n, float s, int op, bool rev = false, ActivationKind act = ActivationKind.None)
    {
        int nTask = Math.Clamp(n / 8192, 1, Threads * 4);
        int stride = (n + nTask - 1) / nTask;
        fixed (float* sp0 = &src.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* sp = sp0, dp = dp0;
            // The scalar is broadcast once, outside the tasks.
            Vector256<float> vs = Vector256.Create(s);
            Par.For(0, nTask, t =>
            {
                int lo = t * stride, hi = Math.Min(n, lo + stride);
                int i = lo;
                for (; i + 8 <= hi; i += 8)
                {
                    Vector256<float> v = Ld(sp + i);
                    v = rev ? EwCore(vs, v, op) : EwCore(v, vs, op);
                    ApplyAct(ref v, act); St(dp + i, v);
                }
                for (; i < hi; i++) { float v = rev ? EwScalar(s, sp[i], op) : EwScalar(sp[i], s, op); dp[i] = Nhwc.ActS(v, act); }
            });
        }
    }

    /// <summary>
    /// Broadcast binary op in which b supplies one value per row of inner contiguous output
    /// elements. a and dst are dense, and b's element for each row is located through b's strides.
    /// </summary>
    public static unsafe void EwInner(ReadOnlySpan<float> a, ReadOnlySpan<float> b, int[] bStr, int[] outShape, int[] outStr, int rank, int inner, Span<float> dst, int n, int op, ActivationKind act = ActivationKind.None)
    {
        int rows = n / inner;
        fixed (float* ap0 = &a.GetPinnableReference(), bp0 = &b.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* ap = ap0, bp = bp0, dp = dp0;
            Par.For(0, rows, r =>
            {
                int t = r, bi = 0;
                // Decomposes row r over output dims 0..rank-2, using outStr[d] / inner as the
                // number of rows per step of dim d, and sums each coordinate times bStr[d].
                // Example: with outStr [12, 4, 1], inner 4 and bStr [3, 1, 0], r = 4 gives q = 1
                // on dim 0 (bi = 3), then q = 1 on dim 1 (bi = 4).
                for (int d = 0; d < rank - 1; d++) { int q = t / (outStr[d] / inner); t %= outStr[d] / inner; bi += q * bStr[d]; }
                float bv = bp[bi];
                Vector256<float> vb = Vector256.Create(bv);
                float* arow = ap + r * inner, drow = dp + r * inner;
                int i = 0;
                for (; i + 8 <= inner; i += 8) { Vector256<float> v = EwCore(Ld(arow + i), vb, op); ApplyAct(ref v, act); St(drow + i, v); }
                for (; i < inner; i++) { float v = EwScalar(arow[i], bv, op); drow[i] = act == ActivationKind.Relu ? MathF.Max(v, 0f) : v; }
            });
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<float> EwCore(Vector256<float> a, Vector256<float> b, int op) => op == 0 ? Vector256.Add(a, b) : op == 1 ? Vector256.Subtract(a, b) : op == 2 ? Vector256.Multiply(a, b) : Vector256.Divide(a, b);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float EwScalar(float a, float b, int op) => op == 0 ? a + b : op == 1 ? a - b : op == 2 ? a * b : a / b;

    // ---------- Bilinear resize (fp32, NCHW), precomputed per-dim taps ----------

    public static unsafe void Bilinear(ReadOnlySpan<float> src, int c, int ih, int iw, Span<float> dst, int oh, int ow,
        int[] y0, int[] y1, float[] wy, int[] x0, int[] x1, float[] wx, ActivationKind act = ActivationKind.None)
    {
        // For output row y, y0[y] and y1[y] are the two source rows blended by wy[y]. For output
        // column x, x0[x] and x1[x] are the two source columns blended by wx[x]. Every index must
        // be a valid source index.
        fixed (float* sp0 = &src.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        fixed (int* y0p = y0, y1p = y1, x0p = x0, x1p = x1)
        fixed (float* wyp = wy, wxp = wx)
        {
            float* sp = sp0, dp = dp0;
            int* y0a = y0p, y1a = y1p, x0a = x0p, x1a = x1p;
            float* wya = wyp, wxa = wxp;
            // One task per channel and output row.
            Par.For(0, c * oh, task =>
            {
                int ch = task / oh, y = task % oh;
                float* p0 = sp + (ch * ih + y0a[y]) * iw;
                float* p1 = sp + (ch * ih + y1a[y]) * iw;
                float* outRow = dp + (ch * oh + y) * ow;
                Vector256<float> vwy = Vector256.Create(wya[y]);
                int x = 0;
                for (; x + 8 <= ow; x += 8)
                {
                    Vector256<int> vi0 = Avx2.LoadVector256(x0a + x), vi1 = Avx2.LoadVector256(x1a + x);
                    Vector256<float> vwx = Ld(wxa + x);
                    // AVX2 gathers fetch the eight left and eight right neighbours by element
                    // index; scale 4 is the byte size of a float.
                    Vector256<float> v00 = Avx2.GatherVector256(p0, vi0, 4), v01 = Avx2.GatherVector256(p0, vi1, 4);
                    Vector256<float> v10 = Avx2.GatherVector256(p1, vi0, 4), v11 = Avx2.GatherVector256(p1, vi1, 4);
                    // Interpolates along x in both rows as v0 + (v1 - v0) * wx, then along y the
                    // same way; wx = 0.25 gives 0.75 of the left pixel plus 0.25 of the right.
                    Vector256<float> t0 = Fma(Vector256.Subtract(v01, v00), vwx, v00);
                    Vector256<float> t1 = Fma(Vector256.Subtract(v11, v10), vwx, v10);
                    Vector256<float> v = Fma(Vector256.Subtract(t1, t0), vwy, t0);
                    ApplyAct(ref v, act);
                    St(outRow + x, v);
                }
                for (; x < ow; x++)
                {
                    float v00 = p0[x0a[x]], v01 = p0[x1a[x]], v10 = p1[x0a[x]], v11 = p1[x1a[x]];
                    float t0 = v00 + (v01 - v00) * wxa[x], t1 = v10 + (v11 - v10) * wxa[x];
                    float v = t0 + (t1 - t0) * wya[y];
                    outRow[x] = act == ActivationKind.Relu ? MathF.Max(v, 0f) : v;
                }
            });
        }
    }

    // ---------- Transpose ----------

    public static unsafe void Transpose2D(ReadOnlySpan<float> src, int r, int c, Span<float> dst, int copies = 1, int srcStride = 0, int dstStride = 0)
    {
        // Zero strides mean the copies are packed back to back, r * c floats each.
        if (srcStride == 0) srcStride = r * c;
        if (dstStride == 0) dstStride = r * c;
        // Blocks of 8 rows and 8 columns, rounded up; r = 10 and c = 20 give 2 row blocks and 3
        // column blocks.
        int rb = (r + 7) / 8, cb = (c + 7) / 8;
        fixed (float* sp0 = &src.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        {
            float* sp = sp0, dp = dp0;
            // Each task transposes one row block of one copy across all column blocks, so
            // different tasks write disjoint column ranges of the destination.
            Par.For(0, copies * rb, task =>
            {
                int bi = task / rb, bj = task % rb;
                float* ss = sp + bi * srcStride, dd = dp + bi * dstStride;
                for (int bk = 0; bk < cb; bk++)
                {
                    int i0 = bj * 8, j0 = bk * 8;
                    // Full 8x8 blocks go through the register transpose; edge blocks are copied
                    // element by element, so r and c need not be multiples of 8.
                    if (i0 + 8 <= r && j0 + 8 <= c)
                    {
                        // The source is row-major r x c and the destination row-major c x r:
                        // element (i, j) moves to (j, i).
                        T8(ss + i0 * c + j0, c, dd + j0 * r + i0, r);
                        continue;
                    }
                    int iLim = Math.Min(i0 + 8, r), jLim = Math.Min(j0 + 8, c);
                    for (int i = i0; i < iLim; i++)
                        for (int j = j0; j < jLim; j++)
                            dd[j * r + i] = ss[i * c + j];
                }
            });
        }
    }

    /// <summary>
    /// Transposes an 8x8 block read as eight rows of stride ls into eight rows of stride ld. Unpack
    /// interleaves pairs of rows, and Shuffle gathers four-element column fragments within each
    /// 128-bit half. Permute2x128 then joins the low halves (0x20) into output rows 0 to 3 and the
    /// high halves (0x31) into rows 4 to 7.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void T8(float* s, int ls, float* d, int ld)
    {
        Vector256<float> r0 = Ld(s), r1 = Ld(s + ls), r2 = Ld(s + 2 * ls), r3 = Ld(s + 3 * ls), r4 = Ld(s + 4 * ls), r5 = Ld(s + 5 * ls), r6 = Ld(s + 6 * ls), r7 = Ld(s + 7 * ls);
        Vector256<float> t0 = Avx.UnpackLow(r0, r1), t1 = Avx.UnpackHigh(r0, r1), t2 = Avx.UnpackLow(r2, r3), t3 = Avx.UnpackHigh(r2, r3);
        Vector256<float> t4 = Avx.UnpackLow(r4, r5), t5 = Avx.UnpackHigh(r4, r5), t6 = Avx.UnpackLow(r6, r7), t7 = Avx.UnpackHigh(r6, r7);
        Vector256<float> u0 = Avx.Shuffle(t0, t2, 0b01_00_01_00), u1 = Avx.Shuffle(t0, t2, 0b11_10_11_10);
        Vector256<float> u2 = Avx.Shuffle(t1, t3, 0b01_00_01_00), u3 = Avx.Shuffle(t1, t3, 0b11_10_11_10);
        Vector256<float> u4 = Avx.Shuffle(t4, t6, 0b01_00_01_00), u5 = Avx.Shuffle(t4, t6, 0b11_10_11_10);
        Vector256<float> u6 = Avx.Shuffle(t5, t7, 0b01_00_01_00), u7 = Avx.Shuffle(t5, t7, 0b11_10_11_10);
        St(d, Avx.Permute2x128(u0, u4, 0b0010_0000));
        St(d + ld, Avx.Permute2x128(u1, u5, 0b0010_0000));
        St(d + 2 * ld, Avx.Permute2x128(u2, u6, 0b0010_0000));
        St(d + 3 * ld, Avx.Permute2x128(u3, u7, 0b0010_0000));
        St(d + 4 * ld, Avx.Permute2x128(u0, u4, 0b0011_0001));
        St(d + 5 * ld, Avx.Permute2x128(u1, u5, 0b0011_0001));
        St(d + 6 * ld, Avx.Permute2x128(u2, u6, 0b0011_0001));
        St(d + 7 * ld, Avx.Permute2x128(u3, u7, 0b0011_0001));
    }

    // ---------- Pad via precomputed source row/column maps (negative = pad value) ----------

    public static unsafe void Pad4(ReadOnlySpan<float> src, int nc, int ih, int iw, Span<float> dst, int oh, int ow, int[] mapY, int[] mapX, float padVal)
    {
        // mapY and mapX give, for each output row and column, the source index to copy, or a
        // negative value meaning padVal. The columns from the first mapped one to the last, [xl,
        // xr), are checked once for forming a run of consecutive source columns. When they do,
        // each row copies that run with vector loads.
        int xl = 0;
        while (xl < ow && mapX[xl] < 0) xl++;
        int xr = ow;
        while (xr > xl && mapX[xr - 1] < 0) xr--;
        // Example: ow = 6 with mapX = [-1, 0, 1, 2, 3, -1] gives xl = 1, xr = 5 and a straight
        // copy of source columns 0 to 3. A mirrored map such as [1, 0, 1, 2, 3, 2] breaks the run
        // at x = 1 and falls back to per-element mapping.
        bool interior = true;
        for (int x = xl; x < xr; x++)
            if (mapX[x] != x - xl + mapX[xl]) { interior = false; break; }
        // When every column is padding, xl equals xr, the first edge loop writes the whole row,
        // and srcX0 is never read.
        int srcX0 = xl < xr ? mapX[xl] : 0;
        fixed (float* sp0 = &src.GetPinnableReference(), dp0 = &dst.GetPinnableReference())
        fixed (int* myp = mapY, mxp = mapX)
        {
            float* sp = sp0, dp = dp0;
            int* my = myp, mx = mxp;
            // One task per plane (nc planes) and output row.
            Par.For(0, nc * oh, task =>
            {
                int ch = task / oh, y = task % oh;
                float* outRow = dp + (ch * oh + y) * ow;
                int sy = my[y];
                if (sy < 0)
                {
                    Vector256<float> pv = Vector256.Create(padVal);
                    int i = 0;
                    for (; i + 8 <= ow; i += 8) St(outRow + i, pv);
                    for (; i < ow; i++) outRow[i] = padVal;
                    return;
                }
                float* row = sp + (ch * ih + sy) * iw;
                // Columns outside [xl, xr) are mapped one by one; under a mirroring map they can
                // be real columns rather than padding.
                for (int x = 0; x < xl; x++) outRow[x] = mx[x] < 0 ? padVal : row[mx[x]];
                for (int x = xr; x < ow; x++) outRow[x] = mx[x] < 0 ? padVal : row[mx[x]];
                if (interior)
                {
                    float* s = row + srcX0;
                    int i = 0, len = xr - xl;
                    for (; i + 8 <= len; i += 8) St(outRow + xl + i, Ld(s + i));
                    for (; i < len; i++) outRow[xl + i] = s[i];
                    return;
                }
                for (int x = xl; x < xr; x++) outRow[x] = row[mx[x]];
            });
        }
    }

    /// <summary>
    /// Permutation indices for LoadStride2: lanes 0 to 3 pick elements 0, 2, 4 and 6. The upper
    /// four lanes are discarded by GetLower, so their indices have no effect.
    /// </summary>
    private static readonly Vector256<int> Evens = Vector256.Create(0, 2, 4, 6, 0, 0, 0, 0);

    /// <summary>
    /// Output columns [<paramref name="col0"/>, <paramref name="ow"/>) of a 1x1 conv (channels
    /// [<paramref name="oc0"/>, <paramref name="oc1"/>), weights packed by <see cref="Nhwc.Pack"/>)
    /// applied to row <c>lerp(y0, y1, wy)</c> of the bilinear resize of <paramref name="sp"/>;
    /// the resized value is ReLU'd first when <paramref name="preRelu"/> and gets the skip value
    /// already held in <paramref name="krow"/> added when <paramref name="preSkip"/>.
    /// </summary>
    internal static unsafe void ConvRowTile(float* sp, int c, int iw, int y0, int y1, float wy, int[] x0, int[] x1, float[] wx,
        float* w, float* bias, bool preRelu, bool preSkip, int col0, ActivationKind act, float* krow, int ow, int ldk, int oc0, int oc1)
    {
        // The source is channel-innermost, so pixel (y, x) starts at (y * iw + x) * c. Offsets are
        // widened to long so that large planes do not overflow int.
        float* r0 = sp + (long)y0 * iw * c, r1 = sp + (long)y1 * iw * c;
        float* v = stackalloc float[c];
        for (int d = col0; d < ow; d++)
        {
            float* a0 = r0 + (long)x0[d] * c, a1 = r0 + (long)x1[d] * c, b0 = r1 + (long)x0[d] * c, b1 = r1 + (long)x1[d] * c;
            // krow holds one row of output columns, ldk floats apart. Skip values are read from
            // k[n] into v before any k[o] is written, so an in-place update still sees the
            // original skip values.
            float* k = krow + (long)d * ldk;
            for (int n = 0; n < c; n++)
            {
                float ra = a0[n] + (a1[n] - a0[n]) * wx[d], rb = b0[n] + (b1[n] - b0[n]) * wx[d];
                float t = ra + (rb - ra) * wy;
                if (preRelu) t = MathF.Max(t, 0f);
                v[n] = preSkip ? t + k[n] : t;
            }
            for (int o = oc0; o < oc1; o++)
            {
                float acc = bias[o];
                // Weights are packed in blocks of 16 output channels: element (o, n) sits at (o /
                // 16) * c * 16 + n * 16 + o % 16, so o = 18, n = 2 lies at 16c + 34. bias is read
                // for every channel in [oc0, oc1).
                float* wo = w + (long)(o / 16) * c * 16 + o % 16;
                for (int n = 0; n < c; n++) acc += v[n] * wo[n * 16];
                k[o] = Nhwc.ActS(acc, act);
            }
        }
    }
}
