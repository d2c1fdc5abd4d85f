/*
 * Implements channels-last (NHWC) float kernels for depthwise convolution, max pooling, bilinear
 * resize, padding and an in-place activation pass. Each one relies on a pixel's c channels being
 * contiguous, so every step works on a run of c floats. Row and column index maps (from Map or
 * ResizeAxis) are built once per call, with negative entries marking padding, and For then spreads
 * output rows across workers. The depthwise row routine plans tap pointers for groups of four
 * pixels and hands them to AVX, NEON, SSE or portable block kernels. Those kernels report how many
 * channels they finished, and the caller completes the rest with portable vector or scalar loops;
 * residual addends and activations are fused into each store.
 */
using Sdcb.SimdOnnx.Engine;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>NHWC (channels-last) kernels.</summary>
internal static partial class Nhwc
{
    // ── Depthwise ───────────────
    // Processes up to 4 consecutive output pixels of one row per iteration. Each tap's source pointer is planned once,
    // then the channel-contiguous src [h][w][c] is swept with one weight vector shared by all pixels.

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void DwRow(in DwArgs a, int t)
    {
        // The task index t packs batch and output row: with Oh = 5, t = 12 gives b = 2, y = 2.
        int b = t / a.Oh, y = t - b * a.Oh;
        float* s = a.Sp + b * a.InImg, d = a.Dp + b * a.OutImg;
        // ka is the optional residual image for this batch; it stays null when no addend was
        // supplied, which every store path checks before adding.
        float* ka = a.Ap != null ? a.Ap + b * a.OutImg : null, w = a.Wp, bs = a.Bp, pv = a.Pv;
        // rm points at this output row's kh source-row indices, where a negative index means the
        // kernel row falls in padding.
        int* cm = a.Cm, rm = a.Rm + y * a.Kh;
        int iw = a.Iw, c = a.C, ow = a.Ow, kh = a.Kh, kw = a.Kw, taps;
        var act = a.Act;
        bool avx = UseAvx, neon = UseNeon, sse = UseSse;
        int vl = Vector<float>.Count, sw = a.Sw;
        if (a.ClipRows)
        {
            // Drop the all-pad top/bottom kernel rows of this output row.
            int kh0 = 0, kh1 = kh;
            while (kh0 < kh && rm[kh0] < 0) kh0++;
            while (kh1 > kh0 && rm[kh1 - 1] < 0) kh1--;
            // Skipping kh0 leading kernel rows also skips their weights, kh0 * kw * c floats, so
            // tap k still pairs with weight row k. Example: kh = 3 with rm = {-1, 4, 5} gives kh0
            // = 1 and kh = 2.
            rm += kh0; w += kh0 * kw * c; kh = kh1 - kh0;
        }
        // taps counts only the kept kernel rows, and the plan below holds taps pointers for each
        // of the four pixel slots.
        taps = kh * kw;

        // Tap pointer plan for up to 4 pixels (pixel-major, taps each).
        float** plan = stackalloc float*[taps * 4];
        // usAll is true only when no intrinsic path is available and the portable 8-wide path is
        // enabled.
        bool usAll = !avx && !neon && !sse && UseVec8;
        // Hardware-vector sweep: 8-wide on AVX / portable Vector<float>, 4-wide on NEON/SSE.
        bool sweep = (avx || usAll) ? c % 8 == 0
            : (neon || sse) && c % 4 == 0;
        // Source row start per kernel row (pad rows point at the pad row).
        float** pa = stackalloc float*[kh];
        // Pad kernel rows resolve to PadRow rather than a computed address, so the interior path
        // can add column offsets to them like any real row.
        for (int k = 0; k < kh; k++) { int iy = rm[k]; pa[k] = iy < 0 ? a.PadRow : s + (long)iy * iw * c; }
        for (int x = 0; x < ow; x += 4)
        {
            // cnt is 4 except for the last group of a row; ow = 10 gives groups of 4, 4 and 2.
            int cnt = Math.Min(4, ow - x);
            // The interior path needs a full group of four, a channel count the chosen vector
            // width divides, and in-bounds contiguous columns.
            if (sweep && cnt == 4 && Interior(cm + x * kw, kw, sw))
            {
                // Interior: the 4 pixels' taps are contiguous, so one pointer per kernel row suffices;
                // the pixels are reached by the pixel stride sw * c.
                long jb = ((long)y * ow + x) * c;
                // jo is the channel offset of the first tap column of pixel x; the other taps and
                // pixels follow at steps of c and sw * c from it.
                long jo = (long)cm[x * kw] * c;
                float** up = plan;
                // A single pointer per kernel row is stored in plan, reusing the same stack buffer
                // as the gathered layout.
                for (int k = 0; k < kh; k++) *up++ = *(pa + k) + jo;
                if (avx) DwRunAvx(plan, kh, kw, c, sw * c, w, bs, d + jb, ka != null ? ka + jb : null, act);
                else if (neon) DwRunNeon(plan, kh, kw, c, sw * c, w, bs, d + jb, ka != null ? ka + jb : null, act);
                else if (sse) DwRunSse(plan, kh, kw, c, sw * c, w, bs, d + jb, ka != null ? ka + jb : null, act);
                else DwRunVec(plan, kh, kw, c, sw * c, w, bs, d + jb, ka != null ? ka + jb : null, act);
                // Interior run kernels store all four pixels and all c channels, so no tail work
                // remains for this group.
                continue;
            }
            float** pp = plan;
            for (int r = 0; r < 4; r++)
            {
                // Slots past cnt repeat the last real pixel, so each of the four slots holds valid
                // pointers; the block kernels read them but store only cnt pixels.
                int* cy = cm + (x + Math.Min(r, cnt - 1)) * kw;
                // A tap in a pad row or pad column points at pv instead of the source, so the
                // block kernels need no bounds checks. Pixel-major order puts pixel r's taps at
                // plan + r * taps.
                for (int k = 0; k < kh; k++) { int iy = rm[k]; float* tp = s + (long)iy * iw * c; for (int p = 0; p < kw; p++) { int pcx = cy[p]; *pp++ = iy < 0 || pcx < 0 ? pv : tp + (long)pcx * c; } }
            }

            // bb is the float offset of pixel x in row y of this batch's output, used for both d
            // and the residual df.
            long bb = ((long)y * ow + x) * c;
            float* df = ka != null ? ka + bb : null;
            // Each block kernel returns the number of leading channels it finished; 0 means
            // nothing was vectorized and the loop below handles every channel.
            int done = avx ? DwBlockAvx(plan, taps, c, w, bs, d + bb, df, cnt, act)
                : neon ? DwBlockNeon(plan, taps, c, w, bs, d + bb, df, cnt, act)
                : sse ? DwBlockSse(plan, taps, c, w, bs, d + bb, df, cnt, act)
                : usAll ? DwBlockVec(plan, taps, c, w, bs, d + bb, df, cnt, act) : 0;
            // Remaining channels per pixel.
            if (done != c)
            {
                // The remainder is computed one pixel at a time over channels done..c, reading
                // pixel i's taps from its slot in the plan.
                for (int i = 0; i < cnt; i++)
                {
                    float** pi = plan + i * taps;
                    float* d1 = d + bb + i * c, da = df != null ? df + i * c : null;
                    int cc = done;
                    // This branch runs only when no block kernel ran, so cc is still 0 here.
                    if (!avx && !neon && !sse && !UseVec8)
                    {
                        // The packed path returns how far it got, and the scalar tail continues
                        // from there.
                        if (UsePacked) cc = DepthwisePixelPk(pi, taps, c, w, bs, da, d1, act);
                        else if (Vector.IsHardwareAccelerated && (act == ActivationKind.None || act == ActivationKind.Relu))
                            for (; cc + vl <= c; cc += vl) // portable Vector<float> path
                            {
                                var acc = Simd.VectorLoad(bs + cc);
                                for (int k = 0; k < taps; k++) acc += Simd.VectorLoad(pi[k] + cc) * Simd.VectorLoad(w + k * c + cc);
                                if (da != null) acc += Simd.VectorLoad(da + cc);
                                if (act == ActivationKind.Relu) acc = Vector.Max(acc, Vector<float>.Zero);
                                Simd.VectorStore(d1 + cc, acc);
                            }
                    }
                    // The residual is added before the activation, matching the vector stores.
                    for (; cc < c; cc++) // scalar tail
                    {
                        float acc = bs[cc];
                        for (int k = 0; k < taps; k++) acc += pi[k][cc] * w[k * c + cc];
                        if (da != null) acc += da[cc];
                        d1[cc] = ActS(acc, act);
                    }
                }
            }
        }
    }

    // True when the 4 pixels' column taps are in bounds and contiguous with stride sw.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool Interior(int* cmx, int kw, int sw)
    {
        // A negative first column means the first tap is in padding, so the group cannot be
        // interior.
        int c0 = *cmx;
        if (c0 < 0) return false;
        for (int pp = 0; pp < 4; pp++) for (int q = 0; q < kw; q++)
                if (cmx[pp * kw + q] != c0 + pp * sw + q) return false;
        return true;
    }


    // ── Channel-run helpers ─────────────────────
    [MethodImpl(MethodImplOptions.AggressiveInlining)] internal static unsafe void Copy(float* s, float* d, int n) => Buffer.MemoryCopy(s, d, n * 4L, n * 4L);
    /// <summary>
    /// n is a float count, so Copy converts it to n * 4 bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)] internal static unsafe void Fill(float* d, int n, float v) => new Span<float>(d, n).Fill(v);

    // Per-thread scratch buffer, reallocated when too small.
    internal static float[] BandBuf(long floats)
    {
        var b = t_band;
        // A buffer that is already large enough is returned with its old contents. A larger
        // request allocates a new one, and checked makes a count above int.MaxValue throw instead
        // of wrapping.
        return b is not null && b.Length >= floats ? b : t_band = new float[checked((int)floats)];
    }

    // 2×2 stride-2 max pool over a strip of source rows: each output pixel is the max of
    // source pixels (2x, 2x+1) in rows (2b, 2b+1), optionally followed by ReLU.
    internal static unsafe void PoolBand(float* sb, int prows, int ow, int c, float* drow, int pw, bool relu)
    { int v = Vector<float>.Count;
      // Output row bb reads source rows 2bb and 2bb + 1; both the strip and drow are packed with
      // row strides ow * c and pw * c.
      for (int bb = 0; bb < prows; bb++) { float* r0 = sb + (long)2 * bb * ow * c, r1 = r0 + (long)ow * c; float* d = drow + (long)bb * pw * c;
        for (int x = 0; x < pw; x++) { float* y0 = r0 + (long)2 * x * c, y1 = y0 + c, b0 = r1 + (long)2 * x * c, b1 = b0 + c, z = d + (long)x * c;
          int ci = 0;
          // Whole vectors first, then the loop below covers channels left over when c is not a
          // multiple of the vector width.
          for (; ci + v <= c; ci += v)
          { var m = Vector.Max(Simd.VectorLoad(y0 + ci), Simd.VectorLoad(y1 + ci));
            m = Vector.Max(m, Simd.VectorLoad(b0 + ci));
            Simd.VectorStore(z + ci, Vector.Max(m, Simd.VectorLoad(b1 + ci))); }
          for (; ci < c; ci++) z[ci] = MathF.Max(MathF.Max(MathF.Max(y0[ci], y1[ci]), b0[ci]), b1[ci]);
          // ReLU runs as a second pass over the pooled run, after all four maxima are taken.
          if (relu) { ci = 0; for (; ci < c; ci++) z[ci] = MathF.Max(z[ci], 0); } } } }

    // ── MaxPool (NHWC = contiguous C-run per tap) ──
    public static unsafe void MaxPool(ReadOnlySpan<float> src, int ih, int iw, int c, Span<float> dst, int oh, int ow, PoolP p)
    {
        fixed (float* sp0 = src, dp0 = dst)
        {
            float* sp = sp0, dp = dp0;
            int kh = p.Kernel[0], kw = p.Kernel[1];
            // Constant padding makes out-of-range taps map to negative indices, which are skipped
            // below rather than treated as values.
            int[] rm = Map(oh, kh, p.Strides[0], p.Pads[0], ih, PadMode.Constant), cm = Map(ow, kw, p.Strides[1], p.Pads[1], iw, PadMode.Constant);
            bool relu = p.FuseRelu;
            int VL = Vector<float>.Count;
            // AVX-512 with 16-aligned channels uses the dedicated kernel.
            if (UseAvx512 && c % 16 == 0)
            { MaxPool512(sp, iw, c, dp, oh, ow, kh, kw, rm, cm, relu); return; }
            // The second argument is the work estimate for the whole call, output elements times
            // kernel taps.
            For(oh, (long)oh * ow * c * kh * kw, y =>
            {
                for (int x = 0; x < ow; x++)
                {
                    float* zp = dp + ((long)y * ow + x) * c;
                    bool seen = false;
                    for (int dy = 0; dy < kh; dy++)
                    {
                        int sy = rm[y * kh + dy]; if (sy < 0) continue;
                        for (int dx = 0; dx < kw; dx++)
                        {
                            int sx = cm[x * kw + dx]; if (sx < 0) continue;
                            float* ip = sp + ((long)sy * iw + sx) * c;
                            // The first in-bounds tap seeds the output by copying, so no initial
                            // minus-infinity fill is needed.
                            if (!seen) { Copy(ip, zp, c); seen = true; continue; }
                            int ci = 0;
                            for (; ci + VL <= c; ci += VL) Simd.VectorStore(zp + ci, Vector.Max(Simd.VectorLoad(zp + ci), Simd.VectorLoad(ip + ci)));
                            for (; ci < c; ci++) zp[ci] = MathF.Max(zp[ci], ip[ci]);
                        }
                    }
                    // A window lying entirely in padding writes zeros and skips ReLU, which would
                    // leave them unchanged anyway.
                    if (!seen) { Fill(zp, c, 0); continue; }
                    if (relu) for (int ci = 0; ci < c; ci++) zp[ci] = MathF.Max(zp[ci], 0);
                }
            });
        }
    }

    // ── NHWC ResizeBilinear (per-pixel C-run lerp over precomputed indices/weights) ──
    // Half-pixel source coordinate per output index, clamped corner indices and the fractional weight.
    internal static void ResizeAxis(int outLen, int inLen, float scale, int[] i0, int[] i1, float[] wt)
    {
        for (int o = 0; o < outLen; o++)
        { float src = (o + 0.5f) / scale - 0.5f, fl = MathF.Floor(src); i0[o] = Math.Clamp((int)fl, 0, inLen - 1);
            // At the edges both indices clamp to the same pixel. With scale 2 and o = 0, src =
            // -0.25, fl = -1 and i0 = i1 = 0, so wt = 0.75 has no effect.
            i1[o] = Math.Clamp((int)fl + 1, 0, inLen - 1); wt[o] = src - fl; }
    }

    // One output pixel: bilinear lerp of the four corner channel runs, optional ReLU, then optional residual add.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe void ResizePixel(float* a, float* b, float* e, float* f, float wX, float wY, Vector<float> vX, Vector<float> vY, int c,
        bool relu, float* add, bool addRelu, float* o)
    {
        int VL = Vector<float>.Count, ci = 0;
        for (; ci + VL <= c; ci += VL)
        { var t0 = Simd.VectorLoad(a + ci); var t1 = Simd.VectorLoad(e + ci);
            // a and b are the top-left and top-right corners and e and f the bottom pair; each
            // pair is lerped by the x weight, then the two results by the y weight.
            var r0 = t0 + (Simd.VectorLoad(b + ci) - t0) * vX;
            var r1 = t1 + (Simd.VectorLoad(f + ci) - t1) * vX;
            var r = r0 + (r1 - r0) * vY;
            if (relu) r = Vector.Max(r, Vector<float>.Zero);
            // ReLU applies to the interpolated value before the residual, and addRelu separately
            // clips the residual itself.
            if (add != null) { var av = Simd.VectorLoad(add + ci); r += addRelu ? Vector.Max(av, Vector<float>.Zero) : av; }
            Simd.VectorStore(o + ci, r); }
        for (; ci < c; ci++)
        { float t0 = a[ci] + (b[ci] - a[ci]) * wX, t1 = e[ci] + (f[ci] - e[ci]) * wX, r = t0 + (t1 - t0) * wY;
            if (relu) r = MathF.Max(r, 0);
            if (add != null) r += addRelu ? MathF.Max(add[ci], 0) : add[ci];
            o[ci] = r; }
    }

    public static unsafe void ResizeBilinear(ReadOnlySpan<float> src, int ih, int iw, int c, Span<float> dst, int oh, int ow, float sy, float sx, ActivationKind act,
        ReadOnlySpan<float> add = default, bool addRelu = false)
    {
        // An addend must match the output element for element; an empty span means no residual.
        if (add.Length > 0 && add.Length != dst.Length) throw new NotSupportedException($"resize addend has {add.Length} elems, expected {dst.Length}.");
        var y0 = new int[oh]; var y1 = new int[oh]; var x0 = new int[ow]; var x1 = new int[ow];
        var wy = new float[oh]; var wx = new float[ow];
        ResizeAxis(oh, ih, sy, y0, y1, wy);
        ResizeAxis(ow, iw, sx, x0, x1, wx);
        // Relu is the only activation this path applies from act.
        bool relu = act == ActivationKind.Relu;
        bool hasAdd = add.Length > 0;
        bool v512 = UseAvx512 && c % 16 == 0;
        // When add is empty the pointer is only dereferenced behind hasAdd, so its value does not
        // matter.
        fixed (float* sp0 = src, dp0 = dst) fixed (float* ap0 = add)
        {
            float* sp = sp0, dp = dp0, ap = ap0;
            For(oh, (long)oh * ow * c, y =>
            {
                for (int ox = 0; ox < ow; ox++)
                {
                    float* a = sp + ((long)y0[y] * iw + x0[ox]) * c, b = sp + ((long)y0[y] * iw + x1[ox]) * c;
                    float* e = sp + ((long)y1[y] * iw + x0[ox]) * c, f = sp + ((long)y1[y] * iw + x1[ox]) * c;
                    // lerp + activation + residual add in a single pass over the output
                    ResizePixel(a, b, e, f, wx[ox], wy[y], new Vector<float>(wx[ox]), new Vector<float>(wy[y]), c, relu,
                        hasAdd ? ap + ((long)y * ow + ox) * c : null, addRelu, dp + ((long)y * ow + ox) * c);
                }
            });
        }
    }

    // ── Activation epilogue ──────
    // Applies the activation in place over n floats.
    internal static unsafe void ActRow(float* p, int n, ActivationKind act, bool avx)
    {
        int i = 0;
        // Each branch vectorizes in whole 8- or 4-float blocks, and the scalar loop at the end
        // finishes the rest.
        if (avx) { for (; i + 8 <= n; i += 8) Avx.Store(p + i, Act8(Avx.LoadVector256(p + i), act)); }
        else if (Nhwc.UseNeon) { for (; i + 4 <= n; i += 4) AdvSimd.Store(p + i, Act4(AdvSimd.LoadVector128(p + i), act)); }
        else if (UsePacked) { for (; i + 4 <= n; i += 4) System.Runtime.Intrinsics.Wasm.PackedSimd.Store(p + i, ActP(LdP(p + i), act)); }
        else if (act == ActivationKind.Sigmoid) { var s = new Span<float>(p + i, n - i); SimdMath.Sigmoid(s, s); return; }
        for (; i < n; i++) p[i] = ActS(p[i], act);
    }

    // ── Pad (each output pixel is a channel-run fill or copy) ──
    public static unsafe void Pad(ReadOnlySpan<float> src, int ih, int iw, int c, Span<float> dst, int oh, int ow, PadP p)
    {
        // Pads must hold 8 entries, a begin and end pair for each of four axes.
        if (p.Pads.Length / 2 != 4) throw new NotSupportedException("NHWC Pad supports rank-4 only.");
        fixed (float* sp0 = src, dp0 = dst)
        {
            float* sp = sp0, dp = dp0;
            // With kernel 1 and stride 1, Map yields one source index per output index; negative
            // means a cell outside the source.
            int[] rm = Map(oh, 1, 1, p.Pads[2], ih, p.Mode), cm = Map(ow, 1, 1, p.Pads[3], iw, p.Mode);
            float val = p.Value;
            For(oh, (long)oh * ow * c, y =>
            {
                int r = rm[y];
                for (int x = 0; x < ow; x++)
                {
                    float* zp = dp + ((long)y * ow + x) * c; int cs = cm[x];
                    // Each output pixel is either entirely fill value or a full copy of one source
                    // pixel's channel run.
                    if (r < 0 || cs < 0) Fill(zp, c, val); else Copy(sp + ((long)r * iw + cs) * c, zp, c);
                }
            });
        }
    }

    // ── AVX depthwise blocks ──────
    // Gathered plan: 2 pixels × 32 channels per call, then 4 pixels × 8 channels. Returns the channels done.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe int DwBlockAvx(float** ptrs, int taps, int c, float* w, float* b, float* o, float* ad, int np, ActivationKind act)
    {
        int cc = 0;
        // Each 32-channel chunk covers pixels 0 and 1, then pixels 2 and 3 when np > 2.
        for (; cc + 32 <= c; cc += 32)
        {
            Dw2x32(ptrs, ptrs + taps, taps, c, cc, w, b, o, ad, np >= 2, act);
            // Pixel 3 is stored only when np is 4; with np = 3 the pair computes it from the
            // repeated slot but discards it.
            if (np > 2) Dw2x32(ptrs + 2 * taps, ptrs + 3 * taps, taps, c, cc, w, b, o + 2 * c, ad != null ? ad + 2 * c : null, np >= 4, act);
        }
        // Example: c = 44 runs one 32-chunk and one 8-chunk and returns 40, leaving 4 channels to
        // the caller.
        for (; cc + 8 <= c; cc += 8) Dw4x8(ptrs, taps, c, cc, w, b, o, ad, np, act);
        return cc;
    }

    // Adds the residual (if any), applies the activation and stores 8 floats.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void DwStore8(float* o, float* ad, int off, Vector256<float> acc, ActivationKind act)
    {
        if (ad != null) acc = Avx.Add(acc, Avx.LoadVector256(ad + off));
        Avx.Store(o + off, Act8(acc, act));
    }

    // Two pixels (tap pointers pa / pb) × 32 channels starting at ch; the second pixel is stored only when `second`.
    private static unsafe void Dw2x32(float** pa, float** pb, int taps, int c, int ch, float* w, float* b, float* o, float* ad, bool second, ActivationKind act)
    {
        // The accumulators for both pixels start at the bias, so the taps add directly onto it.
        var a0 = Avx.LoadVector256(b + ch); var a1 = Avx.LoadVector256(b + ch + 8);
        var a2 = Avx.LoadVector256(b + ch + 16); var a3 = Avx.LoadVector256(b + ch + 24);
        Vector256<float> b0 = a0, b1 = a1, b2 = a2, b3 = a3;
        for (int k = 0; k < taps; k++)
        {
            // The weights for tap k are at row k * c and are shared by both pixels in the pair.
            float* wk = w + (long)k * c + ch, xa = pa[k] + ch, xb = pb[k] + ch;
            var w0 = Avx.LoadVector256(wk); var w1 = Avx.LoadVector256(wk + 8);
            var w2 = Avx.LoadVector256(wk + 16); var w3 = Avx.LoadVector256(wk + 24);
            a0 = Fma.MultiplyAdd(Avx.LoadVector256(xa), w0, a0);
            a1 = Fma.MultiplyAdd(Avx.LoadVector256(xa + 8), w1, a1);
            a2 = Fma.MultiplyAdd(Avx.LoadVector256(xa + 16), w2, a2);
            a3 = Fma.MultiplyAdd(Avx.LoadVector256(xa + 24), w3, a3);
            b0 = Fma.MultiplyAdd(Avx.LoadVector256(xb), w0, b0);
            b1 = Fma.MultiplyAdd(Avx.LoadVector256(xb + 8), w1, b1);
            b2 = Fma.MultiplyAdd(Avx.LoadVector256(xb + 16), w2, b2);
            b3 = Fma.MultiplyAdd(Avx.LoadVector256(xb + 24), w3, b3);
        }
        DwStore8(o, ad, ch, a0, act); DwStore8(o, ad, ch + 8, a1, act);
        DwStore8(o, ad, ch + 16, a2, act); DwStore8(o, ad, ch + 24, a3, act);
        // The first pixel is always stored; the second is skipped when the block has fewer real
        // pixels.
        if (!second) return;
        o += c;
        if (ad != null) ad += c;
        DwStore8(o, ad, ch, b0, act); DwStore8(o, ad, ch + 8, b1, act);
        DwStore8(o, ad, ch + 16, b2, act); DwStore8(o, ad, ch + 24, b3, act);
    }

    // Four pixels × 8 channels starting at ch; only the first np pixels are stored.
    private static unsafe void Dw4x8(float** p, int taps, int c, int ch, float* w, float* b, float* o, float* ad, int np, ActivationKind act)
    {
        // All four pixels start from the same bias vector and share one weight load per tap.
        var acc0 = Avx.LoadVector256(b + ch);
        Vector256<float> acc1 = acc0, acc2 = acc0, acc3 = acc0;
        // p1 to p3 index the pixel-major plan for pixels 1 to 3.
        float** p1 = p + taps, p2 = p + 2 * taps, p3 = p + 3 * taps;
        for (int k = 0; k < taps; k++)
        {
            var wv = Avx.LoadVector256(w + (long)k * c + ch);
            acc0 = Fma.MultiplyAdd(Avx.LoadVector256(p[k] + ch), wv, acc0);
            acc1 = Fma.MultiplyAdd(Avx.LoadVector256(p1[k] + ch), wv, acc1);
            acc2 = Fma.MultiplyAdd(Avx.LoadVector256(p2[k] + ch), wv, acc2);
            acc3 = Fma.MultiplyAdd(Avx.LoadVector256(p3[k] + ch), wv, acc3);
        }
        DwStore8(o, ad, ch, acc0, act);
        // Pixel i's outputs, and its residual, sit i * c floats after pixel 0.
        if (np > 1) DwStore8(o, ad, c + ch, acc1, act);
        if (np > 2) DwStore8(o, ad, 2 * c + ch, acc2, act);
        if (np > 3) DwStore8(o, ad, 3 * c + ch, acc3, act);
    }

    // Interior plan: one row pointer per kernel row, 4 pixels reached by pixel stride ps.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void DwRunAvx(float** rows, int kh, int kw, int c, int ps, float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        int cc = 0;
        // Interior groups always hold four pixels, so both pairs of each chunk are computed and
        // stored.
        for (; cc + 32 <= c; cc += 32)
        {
            Run2x32(rows, 0, kh, kw, c, ps, cc, w, b, o, ad, act);
            // The second pair starts two pixel strides, 2 * ps floats, into each kernel row.
            Run2x32(rows, 2L * ps, kh, kw, c, ps, cc, w, b, o + 2 * c, ad != null ? ad + 2 * c : null, act);
        }
        // Callers reach this only when c is a multiple of 8, so this 8-step loop ends exactly at
        // c.
        for (; cc < c; cc += 8) Run4x8(rows, kh, kw, c, ps, cc, w, b, o, ad, act);
    }

    // Two adjacent pixels (at off and off + ps) × 32 channels starting at ch.
    private static unsafe void Run2x32(float** rows, long off, int kh, int kw, int c, int ps, int ch, float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        var a0 = Avx.LoadVector256(b + ch); var a1 = Avx.LoadVector256(b + ch + 8);
        var a2 = Avx.LoadVector256(b + ch + 16); var a3 = Avx.LoadVector256(b + ch + 24);
        Vector256<float> b0 = a0, b1 = a1, b2 = a2, b3 = a3;
        for (int k = 0; k < kh; k++)
        {
            // rows[k] already includes the first tap column's offset; off selects the pixel within
            // the group.
            float* xa = rows[k] + off + ch;
            float* wk = w + (long)k * kw * c + ch;
            // Stepping both xa and wk by c moves to the next kernel column, matching the
            // [row][column][channel] weight layout.
            for (int q = 0; q < kw; q++, xa += c, wk += c)
            {
                // The paired pixel reads the same taps one pixel stride ps further along the row.
                float* xb = xa + ps;
                var w0 = Avx.LoadVector256(wk); var w1 = Avx.LoadVector256(wk + 8);
                var w2 = Avx.LoadVector256(wk + 16); var w3 = Avx.LoadVector256(wk + 24);
                a0 = Fma.MultiplyAdd(Avx.LoadVector256(xa), w0, a0);
                a1 = Fma.MultiplyAdd(Avx.LoadVector256(xa + 8), w1, a1);
                a2 = Fma.MultiplyAdd(Avx.LoadVector256(xa + 16), w2, a2);
                a3 = Fma.MultiplyAdd(Avx.LoadVector256(xa + 24), w3, a3);
                b0 = Fma.MultiplyAdd(Avx.LoadVector256(xb), w0, b0);
                b1 = Fma.MultiplyAdd(Avx.LoadVector256(xb + 8), w1, b1);
                b2 = Fma.MultiplyAdd(Avx.LoadVector256(xb + 16), w2, b2);
                b3 = Fma.MultiplyAdd(Avx.LoadVector256(xb + 24), w3, b3);
            }
        }
        DwStore8(o, ad, ch, a0, act); DwStore8(o, ad, ch + 8, a1, act);
        DwStore8(o, ad, ch + 16, a2, act); DwStore8(o, ad, ch + 24, a3, act);
        // The second pixel's output and residual follow the first by one pixel, c floats.
        o += c;
        if (ad != null) ad += c;
        DwStore8(o, ad, ch, b0, act); DwStore8(o, ad, ch + 8, b1, act);
        DwStore8(o, ad, ch + 16, b2, act); DwStore8(o, ad, ch + 24, b3, act);
    }
}
