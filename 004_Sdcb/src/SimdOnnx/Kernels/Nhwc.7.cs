/*
 * Vectorised NHWC convolution kernels. Because activations are channels-last, one pixel's channels
 * sit contiguously, and each kernel loads a channel vector per tap. Depthwise blocks (SSE and
 * Vector<float>) and the Vector<float> output tile preload bias into accumulators, run
 * multiply-adds over a table of input pointers, then add an optional residual and apply the
 * activation as they store. The Winograd path runs in order: PackWinograd transforms weights once,
 * InputTransform turns each 6×6 input tile into 36 channel vectors, a GEMM combines them, and
 * WinoOutput maps the 36 products back to 4×4 output pixels.
 */
using Sdcb.SimdOnnx.Engine;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>
/// NHWC convolution kernels: activations are channels-last, so channel vectors are contiguous. Depthwise channel blocks
/// (SSE and Vector&lt;float&gt;), a portable Vector&lt;float&gt; output tile, and the Winograd F(4x4,3x3) transforms.
/// </summary>
internal static partial class Nhwc
{
    /// <summary>
    /// SSE depthwise block for up to four output positions. The pointer table holds taps entries
    /// per position (position p, tap k at ptrs[p * taps + k]), and output position p lands at o + p
    /// * c. Ob-wide channel groups run first, then 4-wide groups. The return value is the count of
    /// channels done, leaving the rest to the caller: for 7 channels left after the Ob loop, one
    /// 4-wide step runs and 3 are left.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe int DwBlockSse(float** ptrs, int taps, int c, float* w, float* b,
        float* o, float* ad, int np, ActivationKind act)
    {
        int ch = 0;
        for (; ch + Ob <= c; ch += Ob)
        {
            // The first position pair always runs; the second output row is stored only when np is
            // at least 2.
            Dw2x16Sse(ptrs, ptrs + taps, taps, c, ch, w, b, o, ad, np >= 2, act);
            // Positions 2 and 3 run only when np > 2. Output and residual both move on by two rows
            // of c floats.
            if (np > 2) Dw2x16Sse(ptrs + 2 * taps, ptrs + 3 * taps, taps, c, ch, w, b,
                o + 2 * c, ad is null ? null : ad + 2 * c, np >= 4, act);
        }
        // Loads for unused positions still run, so the pointer table needs readable pointers for
        // all four positions even when np is smaller.
        for (; ch + 4 <= c; ch += 4)
            Dw4x4Sse(ptrs, taps, c, ch, w, b, o, ad, np, act);
        return ch;
    }

    /// <summary>2 rows × 16 channels (4 Vector128 accumulator groups per row).</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void Dw2x16Sse(float** pa, float** pb, int taps, int c, int ch,
        float* w, float* b, float* o, float* ad, bool second, ActivationKind act)
    {
        // Every accumulator starts at the bias, so after the tap loop it already holds bias plus
        // the sum of products.
        Vector128<float> a0 = LdSse(b + ch), a1 = LdSse(b + ch + 4), a2 = LdSse(b + ch + 8), a3 = LdSse(b + ch + 12);
        // c0..c3 belong to the second row (pb) and share each weight load with row a.
        Vector128<float> c0 = a0, c1 = a1, c2 = a2, c3 = a3;
        for (int k = 0; k < taps; k++)
        {
            // Tap k's weights are the k-th row of a [taps][C] table. Byte offsets are computed in
            // nint, so k * c does not overflow int.
            float* wk = (float*)((nint)w + (nint)k * c * sizeof(float)) + ch;
            // int and float are both 4 bytes, so stepping an int* by ch reaches the same address
            // as float* + ch.
            float* va = (float*)((int*)pa[k] + ch), vb = (float*)((int*)pb[k] + ch);
            var w0 = LdSse(wk);
            a0 = MadSse(a0, LdSse(va), w0);
            c0 = MadSse(c0, LdSse(vb), w0);
            var w1 = LdSse(wk + 4);
            a1 = MadSse(a1, LdSse(va + 4), w1);
            c1 = MadSse(c1, LdSse(vb + 4), w1);
            var w2 = LdSse(wk + 8);
            a2 = MadSse(a2, LdSse(va + 8), w2);
            c2 = MadSse(c2, LdSse(vb + 8), w2);
            var w3 = LdSse(wk + 12);
            a3 = MadSse(a3, LdSse(va + 12), w3);
            c3 = MadSse(c3, LdSse(vb + 12), w3);
        }
        // Each store adds the residual from ad at the same channel offset, where ad is not null,
        // and applies the activation.
        DwStore4Sse(o, ad, ch, a0, act);
        DwStore4Sse(o, ad, ch + 4, a1, act);
        DwStore4Sse(o, ad, ch + 8, a2, act);
        DwStore4Sse(o, ad, ch + 12, a3, act);
        // With second false the pb accumulators are computed but discarded.
        if (!second) return;
        // The second position is one NHWC pixel further on, c floats later in both the output and
        // the residual.
        o += c;
        if (ad is not null) ad += c;
        DwStore4Sse(o, ad, ch, c0, act);
        DwStore4Sse(o, ad, ch + 4, c1, act);
        DwStore4Sse(o, ad, ch + 8, c2, act);
        DwStore4Sse(o, ad, ch + 12, c3, act);
    }

    /// <summary>
    /// Four positions × one 4-channel group. It handles the channels left over after DwBlockSse's
    /// Ob-wide loop and follows the same pointer-table and output layout.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void Dw4x4Sse(float** p, int taps, int c, int ch, float* w, float* b,
        float* o, float* ad, int np, ActivationKind act)
    {
        // All four accumulators start from the same bias vector.
        Vector128<float> a = LdSse(b + ch), d = a, e = a, f = a;
        float** p1 = p + taps, p2 = p + 2 * taps, p3 = p + 3 * taps;
        for (int k = 0; k < taps; k++)
        {
            // This weight addressing matches Dw2x16Sse: row k of [taps][C], then ch channels in.
            var wk = LdSse((float*)((int*)((nint)w + (nint)k * c * sizeof(float)) + ch));
            a = MadSse(a, LdSse((float*)((int*)p[k] + ch)), wk);
            d = MadSse(d, LdSse((float*)((int*)p1[k] + ch)), wk);
            e = MadSse(e, LdSse((float*)((int*)p2[k] + ch)), wk);
            f = MadSse(f, LdSse((float*)((int*)p3[k] + ch)), wk);
        }
        DwStore4Sse(o, ad, ch, a, act);
        // Positions past np are computed but not stored.
        if (np > 1) DwStore4Sse(o, ad, c + ch, d, act);
        if (np > 2) DwStore4Sse(o, ad, 2 * c + ch, e, act);
        if (np > 3) DwStore4Sse(o, ad, 3 * c + ch, f, act);
    }

    /// <summary>Portable Vector&lt;float&gt; path: no AVX, NEON or WASM kernel applies and the hardware vector is 8 floats wide.</summary>
    internal static bool UseVec8 => !UseAvx && !UseNeon && !UsePacked && Vector.IsHardwareAccelerated && Vector<float>.Count == 8;

    /// <summary>
    /// Unaligned reads and writes let kernels load at any channel offset inside an NHWC row.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe Vector<float> Ld(float* p) => Unsafe.ReadUnaligned<Vector<float>>(p);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe void St(float* p, Vector<float> v) => Unsafe.WriteUnaligned(p, v);

    /// <summary>
    /// HardSwish is x * clamp(x/6 + 0.5, 0, 1): x = 3 gives 3, x = -3 gives 0, x = 1 gives about
    /// 0.667. Any activation not listed passes through unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<float> ActV(Vector<float> v, ActivationKind act) => act switch
    {
        ActivationKind.Relu => Vector.Max(v, Vector<float>.Zero),
        ActivationKind.HardSwish => v * Vector.Min(Vector.Max(v * (1f / 6) + new Vector<float>(.5f), Vector<float>.Zero), Vector<float>.One),
        ActivationKind.Sigmoid => SimdMath.SigmoidV(v),
        ActivationKind.Swish => v * SimdMath.SigmoidV(v),
        ActivationKind.Gelu => SimdMath.GeluV(v),
        _ => v,
    };

    /// <summary>
    /// Up to six rows × one <see cref="Ob"/>-channel NHWC output tile. ptrs holds six input-row pointers per tap; wb is packed [tap][ic][Ob];
    /// bb is the block's bias, pre-loaded into the accumulators so the inner loop is just broadcast, load, multiply-add.
    /// The accumulators are staged to a small buffer, then each row adds the optional residual, applies the activation once per vector
    /// and stores <c>lanes</c> channels at row stride oc.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TileVec8(float** ptrs, int rows, int taps, int ic,
        float* wb, float* bb, float* outp, float* addp, int oc, int lanes, ActivationKind act)
    {
        // Twelve accumulators: six input rows share each 16-value panel load.
        Vector<float> a0 = Ld(bb), b0 = Ld(bb + 8),
                      a1 = a0, a2 = a0, a3 = a0, a4 = a0, a5 = a0, b1 = b0, b2 = b0, b3 = b0, b4 = b0, b5 = b0;
        // Pointer layout is six rows per tap (ptrs[n * 6 + r]). All six are dereferenced even when
        // rows < 6, so unused rows still need readable pointers.
        for (int n = 0; n < taps; n++)
        {
            float** pp = ptrs + n * 6;
            float* p0 = (float*)pp[0], p1 = (float*)pp[1],
                   p2 = (float*)pp[2], p3 = (float*)pp[3],
                   p4 = (float*)pp[4], p5 = (float*)pp[5];
            // Each tap's packed weights span ic * Ob floats; the nint cast keeps the offset from
            // overflowing int.
            float* wn = wb + (nint)n * ic * Ob;
            for (int ci = 0; ci < ic; ci++, wn += Ob)
            {
                // The fixed offset of 8 matches an 8-float Vector<float>, the case UseVec8 tests.
                var wa = Ld(wn); var wbv = Ld(wn + 8);
                var va = new Vector<float>(p0[ci]); a0 += va * wa; b0 += va * wbv;
                var vb = new Vector<float>(p1[ci]); a1 += vb * wa; b1 += vb * wbv;
                var vc = new Vector<float>(p2[ci]); a2 += vc * wa; b2 += vc * wbv;
                var vd = new Vector<float>(p3[ci]); a3 += vd * wa; b3 += vd * wbv;
                var ve = new Vector<float>(p4[ci]); a4 += ve * wa; b4 += ve * wbv;
                var vf = new Vector<float>(p5[ci]); a5 += vf * wa; b5 += vf * wbv;
            }
        }
        // Row j's Ob sums are staged at m + j * Ob so the store loop can handle any lane count
        // with vector and scalar steps.
        var m = stackalloc float[6 * Ob];
        St(m, a0); St(m + 8, b0); St(m + Ob, a1); St(m + Ob + 8, b1); St(m + 2 * Ob, a2); St(m + 2 * Ob + 8, b2);
        St(m + 3 * Ob, a3); St(m + 3 * Ob + 8, b3); St(m + 4 * Ob, a4); St(m + 4 * Ob + 8, b4); St(m + 5 * Ob, a5); St(m + 5 * Ob + 8, b5);
        // Only the first rows rows are written; the remaining accumulators are dropped.
        for (int j = 0; j < rows; j++, m += Ob)
        {
            // The residual shares the output's row stride oc, so it is read at the same index as
            // the output.
            var o = outp + (nint)j * oc; var ad = addp is null ? null : addp + (nint)j * oc;
            int l = 0;
            // For lanes = 13, one vector covers channels 0–7 and the scalar tail writes 8–12.
            for (; l + 8 <= lanes; l += 8)
            {
                var v = Ld(m + l);
                if (ad is not null) v += Ld(ad + l);
                St(o + l, ActV(v, act));
            }
            for (; l < lanes; l++)                // scalar tail
                o[l] = ActS(ad is not null ? m[l] + ad[l] : m[l], act);
        }
    }

    /// <summary>
    /// Adds the residual at the same offset as the output before activating, so residual and output
    /// share one layout.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static unsafe void DwStoreV(float* o, float* ad, int off, Vector<float> acc, ActivationKind act)
    {
        if (ad is not null) acc += Ld(ad + off);
        St(o + off, ActV(acc, act));
    }

    /// <summary>NHWC depthwise channel block: per (tap, 8-channel group) Vector MACs for up to four output positions (np≤4), bias+add+activation folded. Weight is [kh*kw][C] contiguous. Returns channels done.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe int DwBlockVec(float** p, int taps, int c, float* w, float* b, float* o, float* ad, int np, ActivationKind act)
    {
        // Same pointer-table layout as DwBlockSse: taps pointers per position, four positions back
        // to back.
        float** p1 = p + taps, p2 = p + 2 * taps, p3 = p + 3 * taps;
        int ch = 0;
        // Only whole 8-channel groups run; the returned count tells the caller where the
        // unprocessed channels start.
        for (; ch + 8 <= c; ch += 8)
        {
            var a = Ld(b + ch); var a1 = a; var a2 = a; var a3 = a;
            for (int k = 0; k < taps; k++)
            {
                // Tap k's weight row starts k * c floats into w, computed in nint bytes.
                var wk = Ld((float*)((int*)((nint)w + (nint)k * c * sizeof(float)) + ch));
                a += Ld((float*)((int*)p[k] + ch)) * wk;
                a1 += Ld((float*)((int*)p1[k] + ch)) * wk;
                a2 += Ld((float*)((int*)p2[k] + ch)) * wk;
                a3 += Ld((float*)((int*)p3[k] + ch)) * wk;
            }
            // Each position p is stored at o + p * c; positions at or past np are skipped.
            DwStoreV(o, ad, ch, a, act);
            if (np > 1) DwStoreV(o, ad, c + ch, a1, act);
            if (np > 2) DwStoreV(o, ad, 2 * c + ch, a2, act);
            if (np > 3) DwStoreV(o, ad, 3 * c + ch, a3, act);
        }
        return ch;
    }

    /// <summary>Four adjacent NHWC depthwise output positions across all C channels, 8 channels per step. rows holds one input-row pointer per kernel row; the four positions are ps floats apart. Bias, residual and activation are folded into the store.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void DwRunVec(float** rows /* one input-row pointer per kernel row */,
        int kh, int kw, int c, int ps, /* ps = float stride between adjacent output positions */ float* w, float* b,
        float* o, float* ad, ActivationKind act)
    {
        // There is no scalar tail, so c is expected to be a multiple of 8; otherwise the last step
        // reaches past channel c.
        for (int ch = 0; ch < c; ch += 8)
        {
            // Accumulators a..a3 belong to the four output positions t..t+3 and start from the
            // bias.
            var a = Ld(b + ch); var a1 = a; var a2 = a; var a3 = a;
            for (int ky = 0; ky < kh; ky++)
            {
                // rows[ky] points at the leftmost input pixel for position t; ch selects the
                // channel group within it.
                float* r = (float*)((int*)rows[ky] + ch);
                // Weights are [kh*kw][C], so kernel row ky begins at tap ky * kw.
                float* wk = (float*)((int*)((nint)w + (nint)(ky * kw) * c * sizeof(float)) + ch);
                // Moving one tap right is one NHWC pixel, c floats, in both input and weights.
                for (int kx = 0; kx < kw; kx++, r += c, wk += c)
                {
                    // One weight load serves all four positions. With stride 1, ps equals c; with
                    // stride 2, it equals 2c.
                    var wv = Ld(wk);
                    a += Ld(r) * wv;     // position t
                    a1 += Ld(r + ps) * wv;   // t+1
                    a2 += Ld(r + 2 * ps) * wv;  // t+2
                    a3 += Ld(r + 3 * ps) * wv;  // t+3
                }
            }
            // The four outputs are adjacent NHWC pixels, c floats apart.
            DwStoreV(o, ad, ch, a, act); DwStoreV(o, ad, c + ch, a1, act); DwStoreV(o, ad, 2 * c + ch, a2, act); DwStoreV(o, ad, 3 * c + ch, a3, act);
        }
    }

    #region NHWC Winograd F(4x4,3x3)
    // Ungrouped 3×3, stride 1, dilation 1, with enough input channels to fill whole vectors.
    internal static bool WinogradEligible(ConvP p, int[] wShape, int ic)
        => s_winograd && Vector.IsHardwareAccelerated && p.Group == 1 && wShape[2] == 3 && wShape[3] == 3
           && p.Strides[0] == 1 && p.Strides[1] == 1 && p.Dilations[0] == 1 && p.Dilations[1] == 1
           && ic >= Ob && ic % Vector<float>.Count == 0 && ic % 8 == 0;

    // Panel-packed U = G g Gᵀ for the NHWC Winograd GEMM: [36, ocTiles, Ic, Ob], zero past Oc.
    internal static unsafe float[] PackWinograd(ReadOnlySpan<float> w, int oc, int ic)
    {
        // Ceiling division: oc = Ob + 1 gives 2 tiles, and the second holds one real lane followed
        // by zeros from the freshly allocated array.
        int ocTiles = (oc + Ob - 1) / Ob;
        // checked makes an oversized product throw OverflowException instead of wrapping.
        var packed = new float[checked(36 * ocTiles * ic * Ob)];
        // Intermediate G·g (6×3) is held in double, and each result is rounded to float only once.
        var tmp = stackalloc double[6 * 3];
        for (int o = 0; o < oc; o++)
        {
            for (int ci = 0; ci < ic; ci++)
            {
                // Weights are read as [oc][ic][3][3], nine floats per (output, input) channel
                // pair.
                var g = w.Slice((o * ic + ci) * 9, 9);
                // First pass: tmp[i][j] = Σk s_g[i,k] · g[k][j], i.e. s_g times the kernel.
                for (int i = 0; i < 6; i++)
                    for (int j = 0; j < 3; j++)
                        tmp[i * 3 + j] = s_g[i, 0] * g[j] + s_g[i, 1] * g[3 + j] + s_g[i, 2] * g[6 + j];
                // Second pass multiplies by the transpose, giving a 6×6 U per channel pair.
                for (int i = 0; i < 6; i++)
                    for (int j = 0; j < 6; j++)
                    {
                        double u = tmp[i * 3] * s_g[j, 0] + tmp[i * 3 + 1] * s_g[j, 1] + tmp[i * 3 + 2] * s_g[j, 2];
                        // Index layout is [i*6+j][o / Ob][ci][o % Ob], so the GEMM reads
                        // contiguous Ob-lane rows per input channel for each of the 36 positions.
                        packed[((i * 6 + j) * ocTiles + o / Ob) * ic * Ob + (nint)ci * Ob + (o % Ob)] = (float)u;
                    }
            }
        }
        return packed;
    }

    // Output transform for tn tiles → scatter Y[4][4][Ob] (+bias, +Add, act) into NHWC rows.
    internal static unsafe void WinoOutput(float* m, long mStride, int mRow, int tn, int t0, int tw, int oh, int ow, int oc, int ocOff,
        float* bb, float* dp, float* ap, int rowBase, ActivationKind act, float* tmp, bool avx, bool avx512)
    {
        // The last block of output channels may be partial; nOc counts its real lanes.
        int nOc = Math.Min(Ob, oc - ocOff);
        // The raw AVX-512 store handles only a full block with no activation or Relu. Other
        // activations and partial blocks fall to the later branches.
        bool bias = avx512 && nOc == Ob && act is ActivationKind.None or ActivationKind.Relu;
        // The NEON, WASM and SSE branches only handle full blocks. A partial block on those
        // targets falls to the AVX branch or the scalar loop.
        bool neon = UseNeon && nOc == Ob, wasm = UsePacked && nOc == Ob, sse = UseSse && nOc == Ob;
        for (int t = 0; t < tn; t++)
        {
            // Tile index t0 + t is split into tile row and column with tw tiles per row.
            int ht = (t0 + t) / tw, wt = (t0 + t) % tw;
            // m + t * mRow selects tile t's products; mStride separates its 36 transform
            // positions.
            if (avx512) OutputTransform512(m + (nint)t * mRow, mStride, tmp);
            else OutputTransform(m + (nint)t * mRow, mStride, tmp);   // Y in tmp[4][4][Ob]
            // Each tile covers output rows ht*4 .. ht*4+3 and columns wt*4 .. wt*4+3.
            for (int a = 0; a < 4; a++)
            {
                int hh = ht * 4 + a;
                // Edge tiles are clipped: with oh = 10, tile row 2 writes only rows 8 and 9.
                if (hh >= oh) break;
                for (int b = 0; b < 4; b++)
                {
                    int ww = wt * 4 + b;
                    if (ww >= ow) break;
                    // dp is addressed relative to rowBase, so the output buffer may begin
                    // mid-image; the residual uses the same offset.
                    long doff = ((long)(hh - rowBase) * ow + ww) * oc + ocOff;
                    // Y is laid out [4][4][Ob], so pixel (a, b) starts at (a*4 + b) * Ob.
                    float* src = tmp + (nint)(a * 4 + b) * Ob;
                    if (bias)   // full AVX-512 block, no activation or Relu: bias, residual and clamp in raw intrinsics
                    {
                        var v = Avx512F.Add(Avx512F.LoadVector512(src), Avx512F.LoadVector512(bb));
                        if (ap is not null) v = Avx512F.Add(v, Avx512F.LoadVector512(ap + (nint)doff));
                        if (act == ActivationKind.Relu) v = Avx512F.Max(v, Vector512<float>.Zero);
                        Avx512F.Store(dp + (nint)doff, v);
                    }
                    else if (neon)
                    {
                        // Four-float steps cover the full Ob block.
                        for (int q = 0; q < Ob; q += 4)
                        {
                            var v = AdvSimd.Add(AdvSimd.LoadVector128(src + q), AdvSimd.LoadVector128(bb + q));
                            if (ap is not null) v = AdvSimd.Add(v, AdvSimd.LoadVector128(ap + (nint)doff + q));
                            AdvSimd.Store(dp + (nint)doff + q, Act4(v, act));
                        }
                    }
                    else if (wasm)
                    {
                        for (int q = 0; q < Ob; q += 4)
                        {
                            var v = PackedSimd.Add(LdP(src + q), LdP(bb + q));
                            if (ap is not null) v = PackedSimd.Add(v, LdP(ap + (nint)doff + q));
                            PackedSimd.Store(dp + (nint)doff + q, ActP(v, act));
                        }
                    }
                    else if (sse)
                    {
                        for (int q = 0; q < Ob; q += 4)
                        {
                            var v = Sse.Add(LdSse(src + q), LdSse(bb + q));
                            if (ap is not null) v = Sse.Add(v, LdSse(ap + (nint)doff + q));
                            Sse.Store(dp + (nint)doff + q, ActSse(v, act));
                        }
                    }
                    else if (avx)
                    {
                        // two 8-wide halves; Store16 handles the residual, the activation and a partial block (nOc < Ob).
                        Store16(dp + (nint)doff, ap is null ? null : ap + (nint)doff,
                            Avx.Add(Avx.LoadVector256(src), Avx.LoadVector256(bb)),
                            Avx.Add(Avx.LoadVector256(src + 8), Avx.LoadVector256(bb + 8)), nOc, act);
                    }
                    else
                        for (int q = 0; q < nOc; q++)
                        {
                            // The scalar fallback honours nOc, so it is the path that writes a
                            // partial block without an AVX store.
                            float v = src[q] + bb[q];
                            if (ap is not null) v += ap[doff + q];
                            dp[doff + q] = ActS(v, act);
                        }
                }
            }
        }
    }

    /// <summary>
    /// The unsigned compare catches both i &lt; 0 and i &gt;= n in one test: i = -1 becomes a huge
    /// uint. Out-of-range indices go to Reflect or return -1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int SrcIdx(int i, int n, bool reflect)
        => (uint)i >= (uint)n ? (reflect ? Reflect(i, n) : -1) : i;

    // Transform one 6×6 input tile: V[(a*6+c)][ic] = Bᵀ d B from the 36 NHWC source pointers d[r*6+c], vectorised over ic:
    // one Vector load per tap, the column pass into tmpR, then the row pass stores one Vector per (a,c).
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void InputTransform(float** d, int ic, float* v, long vStride)
    {
        // The ci loop steps a whole vector, so ic must be a multiple of Vector<float>.Count, which
        // WinogradEligible requires.
        int vec = Vector<float>.Count;
        // tmp[6][6] Vectors (one per transformed element, in-place transform then store transposed)
        var tmpR = stackalloc Vector<float>[36];
        // These constants are the only multipliers the F(4,3) input transform uses.
        var v4 = new Vector<float>(4f); var v5 = new Vector<float>(5f); var v2 = new Vector<float>(2f);
        int ci = 0;
        while (ci < ic)
        {
            // Column pass: for each tile column j, the six rows d[r*6 + j] combine into six
            // transformed rows stored at tmpR[a*6 + j].
            for (int j = 0; j < 6; j++)
            {
                var d0 = Simd.VectorLoad(d[0 + j] + (nint)ci);
                var d1 = Simd.VectorLoad(d[6 + j] + (nint)ci);
                var d2 = Simd.VectorLoad(d[12 + j] + (nint)ci);
                var d3 = Simd.VectorLoad(d[18 + j] + (nint)ci);
                var d4 = Simd.VectorLoad(d[24 + j] + (nint)ci);
                var d5 = Simd.VectorLoad(d[30 + j] + (nint)ci);
                // For a column of all ones, rows 0..5 come out 0, -6, 0, 0, 0, 0.
                tmpR[0 * 6 + j] = v4 * d0 - v5 * d2 + d4;
                tmpR[1 * 6 + j] = d3 + d4 - v4 * (d1 + d2);
                tmpR[2 * 6 + j] = d4 - d3 + v4 * (d1 - d2);
                // Rows 3 and 4 share d4 - d2 and differ only in the sign of 2(d3 - d1).
                tmpR[3 * 6 + j] = d4 - d2 + v2 * (d3 - d1);
                tmpR[4 * 6 + j] = d4 - d2 - v2 * (d3 - d1);
                tmpR[5 * 6 + j] = v4 * d1 - v5 * d3 + d5;
            }
            // Row pass: the same coefficients combine each transformed row across its six columns.
            for (int a = 0; a < 6; a++)
            {
                var p0 = tmpR[a * 6 + 0]; var p1 = tmpR[a * 6 + 1]; var p2 = tmpR[a * 6 + 2]; var p3 = tmpR[a * 6 + 3]; var p4 = tmpR[a * 6 + 4]; var p5 = tmpR[a * 6 + 5];
                float* va = v + ci;
                // Element (a, c) is written at (a*6 + c) * vStride floats into v, with the
                // channels of each element contiguous from ci.
                long ro = (long)a * 6 * vStride;
                Simd.VectorStore(va + ro + 0 * vStride, v4 * p0 - v5 * p2 + p4);
                Simd.VectorStore(va + ro + 1 * vStride, p3 + p4 - v4 * (p1 + p2));
                Simd.VectorStore(va + ro + 2 * vStride, p4 - p3 + v4 * (p1 - p2));
                Simd.VectorStore(va + ro + 3 * vStride, p4 - p2 + v2 * (p3 - p1));
                Simd.VectorStore(va + ro + 4 * vStride, p4 - p2 - v2 * (p3 - p1));
                Simd.VectorStore(va + ro + 5 * vStride, v4 * p1 - v5 * p3 + p5);
            }
            ci += vec;
        }
    }

    /// <summary>
    /// Applies Aᵀ M A to one tile's 36 GEMM results, where element (r, c) is at m + (r*6 + c) *
    /// mStride. It writes the 4×4 output pixels, Ob channels each, into tmp.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void OutputTransform(float* m, long mStride, float* tmp)
    {
        int vec = Vector<float>.Count;
        // Y = Aᵀ M A for one tile, vectorised over the Ob lanes; tmp receives [4][4][Ob].
        var tmpV = stackalloc Vector<float>[24];
        // The rows of Aᵀ use only the weights 1, 2, 4 and 8 on the shared sums and differences
        // t1..t4.
        var v2 = new Vector<float>(2f); var v4 = new Vector<float>(4f); var v8 = new Vector<float>(8f);
        int q = 0;
        // Steps one vector at a time across the Ob lanes, so Ob must be a multiple of
        // Vector<float>.Count.
        while (q < Ob)
        {
            // Column pass: the six rows of column c reduce to four, stored at tmpV[a*6 + c].
            for (int c = 0; c < 6; c++) { var m0 = Simd.VectorLoad(m + (nint)(0 * 6 + c) * mStride + q); var m1 = Simd.VectorLoad(m + (nint)(1 * 6 + c) * mStride + q); var m2 = Simd.VectorLoad(m + (nint)(2 * 6 + c) * mStride + q); var m3 = Simd.VectorLoad(m + (nint)(3 * 6 + c) * mStride + q); var m4 = Simd.VectorLoad(m + (nint)(4 * 6 + c) * mStride + q); var m5 = Simd.VectorLoad(m + (nint)(5 * 6 + c) * mStride + q);
                var t1 = m1 + m2; var t2 = m1 - m2; var t3 = m3 + m4; var t4 = m3 - m4;
                // For a column of all ones the four results are 5, 0, 10 and 1.
                tmpV[0 * 6 + c] = m0 + t1 + t3; tmpV[1 * 6 + c] = t2 + v2 * t4; tmpV[2 * 6 + c] = t1 + v4 * t3; tmpV[3 * 6 + c] = t2 + v8 * t4 + m5; }
            // Row pass: each of the four intermediate rows reduces across its six columns to four
            // pixels.
            for (int a = 0; a < 4; a++)
            {
                var s0 = tmpV[a * 6 + 0]; var s1 = tmpV[a * 6 + 1]; var s2 = tmpV[a * 6 + 2]; var s3 = tmpV[a * 6 + 3]; var s4 = tmpV[a * 6 + 4]; var s5 = tmpV[a * 6 + 5];
                var t1 = s1 + s2; var t2 = s1 - s2; var t3 = s3 + s4; var t4 = s3 - s4;
                // Output row a starts at a * 4 * Ob in tmp, and pixel b within it at b * Ob.
                var tp = tmp + (nint)a * 4 * Ob;
                Simd.VectorStore(tp + 0 * Ob + q, s0 + t1 + t3); Simd.VectorStore(tp + 1 * Ob + q, t2 + v2 * t4); Simd.VectorStore(tp + 2 * Ob + q, t1 + v4 * t3); Simd.VectorStore(tp + 3 * Ob + q, t2 + v8 * t4 + s5);
            }
            q += vec;
        }
    }
    #endregion
}
