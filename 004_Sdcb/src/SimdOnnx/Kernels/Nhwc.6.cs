/*
 * Provides the WebAssembly PackedSimd and SSE versions of the channel-last convolution, GEMM and
 * depthwise kernels. DenseRowPk builds, for each tile of four output pixels and each kernel row, a
 * pointer to kw*ic contiguous input floats. It hands that pointer table to TilePkK, which
 * accumulates one Ob-wide output-channel block, starting from the bias, into a scratch tile.
 * StorePk then adds any addend, applies the activation and writes only the valid rows and lanes.
 * GemmPk reuses the same tile-and-store pair with one tap per row and spreads tile groups and
 * channel blocks over For tasks. TileSseK and TileSseTail12 are SSE tile kernels for six, or one
 * or two, pixels that share the weight layout and write raw sums with no activation.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;
using Sdcb.SimdOnnx.Engine;
using VS = System.Runtime.Intrinsics.Vector256<float>;
using VF = System.Runtime.Intrinsics.Vector128<float>;
using VI = System.Runtime.Intrinsics.Vector128<int>;
using V5 = System.Runtime.Intrinsics.Vector512<float>;
using static System.Runtime.Intrinsics.Vector128;
using static System.Runtime.Intrinsics.X86.Sse;
using static System.Runtime.Intrinsics.X86.Sse2;
using static System.Runtime.Intrinsics.X86.Fma;
using static System.Runtime.Intrinsics.X86.Avx;
using static System.Runtime.Intrinsics.X86.Avx2;
using static System.Runtime.Intrinsics.X86.Avx512F;
using static Sdcb.SimdOnnx.Kernels.Kernel;
using static Sdcb.SimdOnnx.Engine.ActivationKind;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>Channel-last (NHWC) conv path: sliding im2col + oc-blocked register-tiled GEMM.</summary>
internal static partial class Nhwc
{
    /// <summary>
    /// Applies the fused activation to four lanes. HardSwish computes v*min(1, max(0, 0.5 + v/6))
    /// and Swish computes v*sigmoid(v). Any kind not listed, None included, returns v unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static VF ActP(VF v, ActivationKind act) => act switch
    {
        Relu => PackedSimd.PseudoMax(VF.Zero, v), // strict v>0 mask matches the maxps path
        Sigmoid => SimdMath.SigmoidPk(v),
        Gelu => SimdMath.GeluPk(v),
        HardSwish => PackedSimd.Multiply(v, PackedSimd.PseudoMin(Create(1f), PackedSimd.PseudoMax(VF.Zero,
            MadP(Create(0.5f), v, Create(0.16666667f))))),
        Swish => PackedSimd.Multiply(v, SimdMath.SigmoidPk(v)),
        _ => v,
    };

    /// <summary>K taps x ic (per-tile im2col row pointers, shared blocked weights) into a 4-row x 8-oc
    /// register tile: 8 acc + 2 w.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TilePkK(float** ptrs, int ps, int taps, int ic, long wTap, float* wb, float* bb,
        float* dst, int ds)
    {
        // Each pass covers eight output channels of the block, held as two four-lane vectors per
        // tile row, so the loop runs Ob/8 times.
        for (int o = 0; o < Ob; o += 8)
        {
            VF s0 = LdP(bb + o), s1 = LdP(bb + o + 4);
            // All four tile rows start from the bias, so after the loops each accumulator already
            // holds bias plus dot product.
            VF a0 = s0, a1 = s0, a2 = s0, a3 = s0;
            VF b0 = s1, b1 = s1, b2 = s1, b3 = s1;
            for (int k = 0; k < taps; k++)
            {
                // The pointer table is grouped per tap, with groups ps entries apart. Only the
                // first four entries of each group are read, one per tile row.
                float** tap = ptrs + k * ps;
                float* r0 = *tap, r1 = tap[1], r2 = tap[2], r3 = tap[3];
                // Weights for tap k start wTap floats after those of tap k-1 and are laid out as
                // ic rows of Ob floats, so stepping w by Ob moves to the next input channel at the
                // same output channel o.
                float* w = wb + (nint)k * wTap + o;
                int i = 0;
                for (; i < ic; i++, w += Ob)
                {
                    VF w0 = LdP(w), w1 = LdP(w + 4);
                    // Each input scalar is broadcast to every lane and multiplied against the
                    // eight weights, giving a rank-1 update of the 4x8 tile.
                    VF x = PackedSimd.LoadScalarAndSplatVector128(r0 + i);
                    a0 = MadP(a0, x, w0);
                    b0 = MadP(b0, x, w1);
                    x = PackedSimd.LoadScalarAndSplatVector128(r1 + i);
                    a1 = MadP(a1, x, w0);
                    b1 = MadP(b1, x, w1);
                    x = PackedSimd.LoadScalarAndSplatVector128(r2 + i);
                    a2 = MadP(a2, x, w0);
                    b2 = MadP(b2, x, w1);
                    x = PackedSimd.LoadScalarAndSplatVector128(r3 + i);
                    a3 = MadP(a3, x, w0);
                    b3 = MadP(b3, x, w1);
                }
            }
            // All four rows are stored at stride ds even for a short tile, so dst needs room for
            // four rows. StorePk later copies out only the valid ones.
            float* d1 = dst + o + ds;
            float* d2 = d1 + ds;
            float* d3 = d2 + ds;
            PackedSimd.Store(dst + o, a0);
            PackedSimd.Store(dst + o + 4, b0);
            PackedSimd.Store(d1, a1);
            PackedSimd.Store(d1 + 4, b1);
            PackedSimd.Store(d2, a2);
            PackedSimd.Store(d2 + 4, b2);
            PackedSimd.Store(d3, a3);
            PackedSimd.Store(d3 + 4, b3);
        }
    }

    /// <summary>Per tile row: partial (Ob floats, lanes&lt;=Ob used) + optional addend + activation -> output.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void StorePk(float* part, int rows, float* outp, float* addp, int oc, int lanes,
        ActivationKind act)
    {
        // part is read as consecutive Ob-float rows, while the output and addend advance by oc
        // floats per pixel because they are full NHWC rows.
        for (int t = 0; t < rows; t++)
        {
            float* o = outp + (nint)t * oc;
            float* a = addp == null ? null : addp + (nint)t * oc;
            // A full block is written with whole vectors. A partial last block uses vectors while
            // four lanes remain and ActS for the rest, so no channel past oc is written. For
            // example, lanes=7 gives one vector for lanes 0-3 and scalar stores for lanes 4-6.
            if (lanes == Ob)
                for (int o2 = 0; o2 < Ob; o2 += 4)
                {
                    VF v = LdP(part + o2);
                    // The addend is added before the activation, so it passes through the
                    // activation together with the convolution sum.
                    if (a != null) v = PackedSimd.Add(v, LdP(a + o2));
                    PackedSimd.Store(o + o2, ActP(v, act));
                }
            else
            {
                int i = 0;
                for (; i + 4 <= lanes; i += 4)
                {
                    VF v = LdP(part + i);
                    if (a != null) v = PackedSimd.Add(v, LdP(a + i));
                    PackedSimd.Store(o + i, ActP(v, act));
                }
                for (; i < lanes; i++) o[i] = ActS(a == null ? part[i] : part[i] + a[i], act);
            }
            part += Ob;
        }
    }

    /// <summary>Dense NHWC conv, one output row, one oc block. Per 4-pixel tile and kernel row, a pointer
    /// to kw*ic contiguous input floats is collected: the padding vector for rows outside the plane, the
    /// input itself when the pixel's columns are in range and consecutive, else a per-thread gather run.</summary>
    internal static unsafe void DenseRowPk(in DenseArgs a, int y, int blk, float* orow, float* arow)
    {
        int kh = a.Kh, kw = a.Kw, ic = a.Ic, ow = a.Ow, oc = a.Oc;
        // Inside one kernel row the kw window pixels are ic floats each, so one run of taps =
        // kw*ic floats serves as the inner length of a single TilePkK tap.
        int taps = kw * ic;
        float** ptrs = stackalloc float*[4 * kh]; // 4 tile rows per kernel row
        // Scratch tile of four rows of Ob floats: Ob*16 bytes equals 4*Ob floats.
        byte* scb = stackalloc byte[Ob * 16];
        float* sc = (float*)scb;
        // Weights are stored per output-channel block, each block being kh*taps rows of Ob floats.
        // The bias is stored in Ob-sized slices the same way.
        float* wb = (float*)a.W + (nint)blk * (kh * taps * Ob);
        float* bb = (float*)a.Bias + blk * Ob;
        // lanes equals Ob except in the last block, where it is the remaining oc - blk*Ob
        // channels.
        int lanes = Math.Min(Ob, oc - blk * Ob);
        // The gather buffer is fetched only when an edge pixel needs it. It is then reused for
        // every tile of the row, because TilePkK consumes each tile's pointers before the next
        // tile overwrites the slots.
        float* runs = null;
        for (int x = 0; x < ow; x += 4)
        {
            // The last tile may be short. For example, ow=10 gives tiles at x=0, 4 and 8; the last
            // has rows=2, and its slots t=2 and 3 point at pixel 9 again.
            int rows = Math.Min(4, ow - x);
            for (int k = 0; k < kh; k++)
            {
                // Rm holds the input row index for each output row and kernel row pair. A negative
                // value marks a row in the padding.
                int row = *(int*)((byte*)a.Rm + (y * kh + k) * 4);
                for (int t = 0; t < 4; t++)
                {
                    // the tile rows are consecutive output pixels; a short tile repeats its last pixel
                    int c0 = *(int*)((byte*)a.Cm + (x + Math.Min(t, rows - 1)) * kw * 4);
                    // Only the window's first and last columns are compared, and the last one is
                    // read from Cm only for rows inside the plane. The input is used directly when
                    // the first column is in range and the last is exactly kw-1 columns later.
                    int c1 = row >= 0 ? *(int*)((byte*)a.Cm + (x + Math.Min(t, rows - 1)) * kw * 4 + (kw - 1) * 4) : -1;
                    float* r;
                    if (row < 0) r = a.PadVec; // zero row above/below the plane
                    else if (c0 >= 0 && c1 == c0 + kw - 1) // in-bounds pixel: kw slices in one contiguous run
                        r = (float*)a.Src + ((long)row * a.Iw + c0) * ic;
                    else
                    {
                        // edge pixel: gather the kw slices, out-of-range columns read the padding vector
                        if (runs == null) runs = Pinned(ref t_runs, 4 * kh * taps);
                        // Each pair of kernel row and tile row owns its own kw*ic slice at slot
                        // k*4+t, which fits the 4*kh*taps floats requested above.
                        r = runs + (k * 4 + t) * kw * ic;
                        for (int q = 0; q < kw; q++)
                        {
                            int c = *(int*)((byte*)a.Cm + (x + Math.Min(t, rows - 1)) * kw * 4 + q * 4);
                            float* @base = c >= 0 ? (float*)a.Src + ((long)row * a.Iw + c) * ic : a.PadVec;
                            Buffer.MemoryCopy(@base, r + q * ic, ic * 4L, ic * 4L);
                        }
                    }
                    ptrs[k * 4 + t] = r;
                }
            }
            // Offset of pixel x, channel blk*Ob, within the NHWC output row. The same offset
            // locates the addend row.
            long p = (long)x * oc + blk * Ob;
            // Each kernel row is one tap: TilePkK treats the kw*ic floats as its inner length and
            // steps the weights by taps*Ob between kernel rows.
            TilePkK(ptrs, 4, kh, taps, (long)taps * Ob, wb, bb, sc, Ob);
            StorePk(sc, rows, (float*)orow + p, arow == null ? null : (float*)arow + p, oc, lanes, a.Act);
        }
    }

    /// <summary>GEMM against pre-transposed weights: [ceil(m/4)/12 x N/Ob x tiles-per-task].</summary>
    internal static unsafe void GemmPk(ReadOnlySpan<float> a, int m, int k, Span<float> dst, int n, NhwcConvPlan kp,
        ActivationKind act)
    {
        int nb = kp.Blocks;
        // Rows are grouped into tiles of four and tiles into task groups of up to twelve. For
        // example, m=50 gives 13 tiles and 2 groups, and the second group holds only tile 12.
        int tiles = (m + 3) / 4, taskTiles = (tiles + 11) / 12;
        fixed (float* pa = &a.GetPinnableReference(), pd = &dst.GetPinnableReference(), pw = kp.W, pb = kp.Bias)
        {
            float* ap = pa, dp = pd, wp = pw, bp = pb;
            // There are taskTiles*nb tasks. Each takes its tile group from t/nb and its channel
            // block from t%nb, so the blocks of one tile group have adjacent task numbers.
            For(taskTiles * nb, (long)m * n * k / 64, t =>
            {
                int tb = t / nb, blk = t % nb;
                // The pointer table and scratch are allocated inside the task body, so each
                // running task has its own.
                float** ptrs = stackalloc float*[4];
                float* scp = stackalloc float[64];
                float* wb = wp + (nint)blk * (k * Ob);
                float* bblk = bp + blk * Ob;
                int lanes = Math.Min(Ob, n - blk * Ob);
                for (int tile = tb * 12, e = Math.Min(tiles, tile + 12); tile < e; tile++)
                {
                    int r0 = tile * 4, rows = Math.Min(4, m - r0);
                    // A short final tile repeats its last row pointer, so TilePkK reads only rows
                    // within the m rows of a.
                    for (int i = 0; i < 4; i++) ptrs[i] = ap + (nint)(r0 + Math.Min(i, rows - 1)) * k;
                    // Uses a single tap whose inner length is the full k, with weights laid out as
                    // k rows of Ob floats per block.
                    TilePkK(ptrs, 4, 1, k, (long)k * Ob, wb, bblk, scp, Ob);
                    StorePk(scp, rows, (float*)dp + (nint)r0 * n + blk * Ob, null, n, lanes, act);
                }
            });
        }
    }

    /// <summary>One NHWC depthwise pixel over a channel range: raw tap rows covering the whole kernel.
    /// Widest accumulator tile that fits (4 vec = 16 ch, then 1 vec); returns the covered channel count.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe int DepthwisePixelPk(float** ptrs, int taps, int c, float* wp, float* bp, float* ad,
        float* o, ActivationKind act)
    {
        int k = 0;
        // The wide loop handles four vectors of channels per step, with accumulators starting from
        // the bias. The second loop then handles any remaining groups of four.
        for (; k + Ob <= c; k += Ob)
        {
            VF a0 = LdP(bp + k), a1 = LdP(bp + k + 4), a2 = LdP(bp + k + 8), a3 = LdP(bp + k + 12);
            float* w = wp + k;
            // Weights are tap-major: tap t's weights for all c channels start at wp + t*c. ptrs[t]
            // points at channel 0 of that tap's input pixel.
            for (int t = 0; t < taps; t++, w += c)
            {
                float* r = (float*)ptrs[t] + k;
                a0 = MadP(a0, LdP(r), LdP(w));
                a1 = MadP(a1, LdP(r + 4), LdP(w + 4));
                a2 = MadP(a2, LdP(r + 8), LdP(w + 8));
                a3 = MadP(a3, LdP(r + 12), LdP(w + 12));
            }
            // The addend is added before the activation, as in StorePk.
            if (ad != null)
            {
                a0 = PackedSimd.Add(a0, LdP(ad + k));
                a1 = PackedSimd.Add(a1, LdP(ad + k + 4));
                a2 = PackedSimd.Add(a2, LdP(ad + k + 8));
                a3 = PackedSimd.Add(a3, LdP(ad + k + 12));
            }
            PackedSimd.Store(o + k, ActP(a0, act));
            PackedSimd.Store(o + k + 4, ActP(a1, act));
            PackedSimd.Store(o + k + 8, ActP(a2, act));
            PackedSimd.Store(o + k + 12, ActP(a3, act));
        }
        for (; k + 4 <= c; k += 4)
        {
            VF a0 = LdP(bp + k);
            for (int t = 0; t < taps; t++)
                a0 = MadP(a0, LdP((float*)ptrs[t] + k), LdP(wp + (nint)t * c + k));
            if (ad != null) a0 = PackedSimd.Add(a0, LdP(ad + k));
            PackedSimd.Store(o + k, ActP(a0, act));
        }
        // On return fewer than four channels remain past the returned count, and this method
        // leaves them unwritten.
        return k;
    }

    /// <summary>SSE fallback when no wider path is available: 6 pixels x 8 oc per pass = 12 xmm acc
    /// + 2 weight vecs, ic unrolled by 2.</summary>
    internal static bool UseSse => !UseAvx && !UseAvx512 && !UseNeon && !UsePacked && Sse.IsSupported;
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe VF LdSse(float* p) => LoadVector128(p);
    /// <summary>
    /// Multiplies and then adds without fusing, so the rounding can differ in the last bit from the
    /// fused MadP path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static VF MadSse(VF acc, VF a, VF b) => Add(acc, Multiply(a, b));
    /// <summary>
    /// NoInlining keeps the larger sigmoid and GELU bodies out of every site where ActSse is
    /// inlined.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    static VF ActSlowSse(VF v, ActivationKind act) => act switch
    {
        Sigmoid => SimdMath.SigmoidCore(v),
        Gelu => SimdMath.GeluCore(v),
        Swish => Multiply(v, SimdMath.SigmoidCore(v)),
        _ => v,
    };
    /// <summary>
    /// None, Relu and HardSwish are handled inline. HardSwish computes v*min(max(v/6 + 0.5, 0), 1).
    /// Sigmoid, Gelu and Swish go to the out-of-line path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static VF ActSse(VF v, ActivationKind act) => act switch
    {
        ActivationKind.None => v,
        Relu => Max(v, VF.Zero),
        HardSwish => Multiply(v, Min(Max(Add(Multiply(v, Create(0.16666667f)), Create(0.5f)),
            VF.Zero), Create(1f))),
        _ => ActSlowSse(v, act),
    };
    /// <summary>
    /// Six-pixel counterpart of TilePkK. The pointer table needs six entries per tap at stride ps,
    /// dst needs room for six rows at stride ds, and no activation is applied.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TileSseK(float** ptrs, int ps, int taps, int ic, long wTap, float* wb, float* bb,
        float* dst, int ds)
    {
        for (int o = 0; o < Ob; o += 8)
        {
            VF s0 = LdSse(bb + o), s1 = LdSse(bb + o + 4);
            VF a0 = s0, a1 = s0, a2 = s0, a3 = s0, a4 = s0, a5 = s0;
            VF b0 = s1, b1 = s1, b2 = s1, b3 = s1, b4 = s1, b5 = s1;
            for (int k = 0; k < taps; k++)
            {
                float** tap = ptrs + (nint)k * ps;
                float* r0 = *tap, r1 = tap[1], r2 = tap[2], r3 = tap[3], r4 = tap[4], r5 = tap[5];
                float* w = wb + (nint)k * wTap + o;
                int i = 0;
                // Input channels are taken in pairs, the second using the weight row Ob floats
                // further on. For example, ic=5 runs pairs at i=0 and i=2, then the tail loop at
                // i=4.
                for (; i + 2 <= ic; i += 2, w += 2 * Ob)
                {
                    VF w0 = LdSse(w), w1 = LdSse(w + 4);
                    VF x = Create(r0[i]); a0 = MadSse(a0, x, w0); b0 = MadSse(b0, x, w1);
                    x = Create(r1[i]); a1 = MadSse(a1, x, w0); b1 = MadSse(b1, x, w1);
                    x = Create(r2[i]); a2 = MadSse(a2, x, w0); b2 = MadSse(b2, x, w1);
                    x = Create(r3[i]); a3 = MadSse(a3, x, w0); b3 = MadSse(b3, x, w1);
                    x = Create(r4[i]); a4 = MadSse(a4, x, w0); b4 = MadSse(b4, x, w1);
                    x = Create(r5[i]); a5 = MadSse(a5, x, w0); b5 = MadSse(b5, x, w1);
                    w0 = LdSse(w + Ob); w1 = LdSse(w + Ob + 4);
                    x = Create(r0[i + 1]); a0 = MadSse(a0, x, w0); b0 = MadSse(b0, x, w1);
                    x = Create(r1[i + 1]); a1 = MadSse(a1, x, w0); b1 = MadSse(b1, x, w1);
                    x = Create(r2[i + 1]); a2 = MadSse(a2, x, w0); b2 = MadSse(b2, x, w1);
                    x = Create(r3[i + 1]); a3 = MadSse(a3, x, w0); b3 = MadSse(b3, x, w1);
                    x = Create(r4[i + 1]); a4 = MadSse(a4, x, w0); b4 = MadSse(b4, x, w1);
                    x = Create(r5[i + 1]); a5 = MadSse(a5, x, w0); b5 = MadSse(b5, x, w1);
                }
                for (; i < ic; i++, w += Ob)
                {
                    VF w0 = LdSse(w), w1 = LdSse(w + 4), x = Create(r0[i]);
                    a0 = MadSse(a0, x, w0); b0 = MadSse(b0, x, w1);
                    x = Create(r1[i]); a1 = MadSse(a1, x, w0); b1 = MadSse(b1, x, w1);
                    x = Create(r2[i]); a2 = MadSse(a2, x, w0); b2 = MadSse(b2, x, w1);
                    x = Create(r3[i]); a3 = MadSse(a3, x, w0); b3 = MadSse(b3, x, w1);
                    x = Create(r4[i]); a4 = MadSse(a4, x, w0); b4 = MadSse(b4, x, w1);
                    x = Create(r5[i]); a5 = MadSse(a5, x, w0); b5 = MadSse(b5, x, w1);
                }
            }
            // All six rows are stored unconditionally, whatever the number of valid pixels.
            float* d1 = dst + o + ds, d2 = d1 + ds, d3 = d2 + ds, d4 = d3 + ds, d5 = d4 + ds;
            Store(dst + o, a0); Store(dst + o + 4, b0);
            Store(d1, a1); Store(d1 + 4, b1);
            Store(d2, a2); Store(d2 + 4, b2);
            Store(d3, a3); Store(d3 + 4, b3);
            Store(d4, a4); Store(d4 + 4, b4);
            Store(d5, a5); Store(d5 + 4, b5);
        }
    }

    /// <summary>Tail tile of 1 or 2 pixels x Ob oc: 4 acc per pixel, one weight vec at a time.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TileSseTail12(float** ptrs, int ps, int rows, int taps, int ic, long wTap,
        float* wb, float* bb, float* dst, int ds)
    {
        // Only rows == 1 takes this single-row path. Any other value takes the two-row path, which
        // reads two pointers per tap and writes two rows at stride ds.
        if (rows == 1)
        { // single trailing pixel: 1x16 tile, 4 acc, no over-store
            VF b0 = LdSse(bb), b1 = LdSse(bb + 4), b2 = LdSse(bb + 8), b3 = LdSse(bb + 12);
            for (int k = 0; k < taps; k++)
            {
                // Only the first pointer of each tap group is used.
                float* r = (float*)ptrs[(nint)k * ps];
                float* w = wb + (nint)k * wTap;
                for (int i = 0; i < ic; i++, w += Ob)
                {
                    VF x = Create(r[i]);
                    b0 = MadSse(b0, x, LdSse(w)); b1 = MadSse(b1, x, LdSse(w + 4));
                    b2 = MadSse(b2, x, LdSse(w + 8)); b3 = MadSse(b3, x, LdSse(w + 12));
                }
            }
            Store(dst, b0); Store(dst + 4, b1); Store(dst + 8, b2); Store(dst + 12, b3);
            return;
        }
        // Both pixels start from the same sixteen bias values: the a accumulators are for pixel 0
        // and the c accumulators for pixel 1.
        VF a0 = LdSse(bb), a1 = LdSse(bb + 4), a2 = LdSse(bb + 8), a3 = LdSse(bb + 12);
        VF c0 = a0, c1 = a1, c2 = a2, c3 = a3;
        for (int k = 0; k < taps; k++)
        {
            float** tap = ptrs + (nint)k * ps;
            float* r0 = *tap, r1 = tap[1]; // rows 0 and 1
            float* w = wb + (nint)k * wTap;
            for (int i = 0; i < ic; i++, w += Ob)
            {
                // Each weight vector is loaded once and shared by both pixels before the next of
                // the four is loaded.
                VF x = Create(r0[i]), y = Create(r1[i]);
                VF w0 = LdSse(w);
                a0 = MadSse(a0, x, w0); c0 = MadSse(c0, y, w0);
                w0 = LdSse(w + 4);
                a1 = MadSse(a1, x, w0); c1 = MadSse(c1, y, w0);
                w0 = LdSse(w + 8);
                a2 = MadSse(a2, x, w0); c2 = MadSse(c2, y, w0);
                w0 = LdSse(w + 12);
                a3 = MadSse(a3, x, w0); c3 = MadSse(c3, y, w0);
            }
        }
        Store(dst, a0); Store(dst + 4, a1); Store(dst + 8, a2); Store(dst + 12, a3);
        float* d1 = dst + ds;
        Store(d1, c0); Store(d1 + 4, c1); Store(d1 + 8, c2); Store(d1 + 12, c3);
    }
}
