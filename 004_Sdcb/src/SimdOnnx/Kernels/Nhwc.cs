/*
 * Runs convolution and 1x1 GEMM over channels-last (NHWC) float tensors on the CPU. Pack and
 * PackGemm reorder weights into output-channel blocks of Ob lanes with zero-padded tails, with the
 * bias padded to the same length; the resulting NhwcConvPlan is then passed to Conv or Gemm. Conv
 * picks a path (batch folding, per-image recursion, Winograd, SSE 1x1, depthwise, AVX-512 or the
 * generic dense path) and rents row and column index maps plus a pad vector, returning them
 * afterwards. The generic path splits work into (output row, oc block) items run through For.
 * DenseRow builds six input pointers per kernel row, and a tile kernel accumulates six pixels by
 * Ob lanes; Store16 or a scalar loop then adds the residual, applies the activation and writes
 * only valid rows and lanes.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

internal static unsafe partial class Nhwc
{
    public static NhwcConvPlan Pack(ReadOnlySpan<float> w, int[] wShape, ReadOnlySpan<float> bias, int group, int ic)
    {
        // wShape is read as [OC][IC per group][kh][kw]; kk is the tap count, so a 3x3 kernel gives
        // kk = 9.
        int oc = wShape[0], icg = wShape[1], kk = wShape[2] * wShape[3];
        if (group > 1)
        {
            // Grouped weights are accepted only in the depthwise shape: one input channel per
            // group and one output channel per input channel. Any other grouping throws
            // NotSupportedException.
            if (group != ic || icg != 1 || oc != ic)
                throw new NotSupportedException($"NHWC grouped conv supports depthwise only (g={group}, ic={ic}, oc={oc}).");
            // Depthwise weights are transposed to [tap][channel], so for a given tap the weights
            // of consecutive channels sit side by side, matching the channel-contiguous NHWC
            // pixels.
            var dw = new float[kk * oc];
            for (int o = 0; o < oc; o++)
                for (int t = 0; t < kk; t++)
                    dw[t * oc + o] = w[o * kk + t];
            // The bias is always materialized and zero-filled when absent, so kernels can add it
            // unconditionally; the dense and Gemm plans below do the same.
            var b0 = new float[oc];
            if (!bias.IsEmpty)
                bias.CopyTo(b0);
            return new NhwcConvPlan { W = dw, Bias = b0, Depthwise = true };
        }
        // Output channels are rounded up to whole blocks. With 16-lane blocks, oc = 20 gives 2
        // blocks, and lanes for channels 20 to 31 keep zero weights and zero bias.
        int blocks = (oc + Ob - 1) / Ob;
        // checked makes an oversized plan throw OverflowException rather than allocate a wrapped
        // length.
        var p = new float[checked(blocks * kk * ic * Ob)];
        // Tap t is ky * kw + kx, so within a block each kernel row holds kw * ic consecutive
        // weight vectors. DenseRow relies on this when it treats a whole kw run of source pixels
        // as one contiguous channel vector.
        for (int o = 0; o < oc; o++)  // W[OC][IC][kk] -> per-block [kk][ic][16], zero-padded tail
            for (int c = 0; c < ic; c++)
                for (int t = 0; t < kk; t++)
                    p[((o / Ob * kk + t) * ic + c) * Ob + o % Ob] = w[(o * ic + c) * kk + t];
        // The bias spans every padded lane, so tile kernels can load a full 16-value bias for the
        // last block without reading past the array.
        var pb = new float[blocks * Ob];
        if (!bias.IsEmpty)
            bias.CopyTo(pb);
        return new NhwcConvPlan { W = p, Bias = pb, Blocks = blocks };
    }

    // B [K][N] (or [N][K] when transposed) -> per-block [k][16], zero-padded tail
    public static NhwcConvPlan PackGemm(ReadOnlySpan<float> b, int k, int n, bool transB, ReadOnlySpan<float> bias)
    {
        // This is the same block layout as the dense conv with a single tap. Column o of B lands
        // in block o / Ob at lane o % Ob; with transB, element (c, o) is read from b[o * k + c],
        // otherwise from b[c * n + o].
        int blocks = (n + Ob - 1) / Ob;
        var p = new float[checked(blocks * k * Ob)];
        for (int o = 0; o < n; o++)
            for (int c = 0; c < k; c++)
                p[(o / Ob * k + c) * Ob + o % Ob] = transB ? b[o * k + c] : b[c * n + o];
        var pb = new float[blocks * Ob];
        if (!bias.IsEmpty)
            bias.CopyTo(pb);
        return new NhwcConvPlan { W = p, Bias = pb, Blocks = blocks };
    }

    /// <summary>NHWC Gemm 1x1: [N 1 1 IC] × dense-packed B (NHWC-core) -> [N OC], bias+activation epilogue, blocked like <see cref="Conv"/>.</summary>
    public static void Gemm(ReadOnlySpan<float> a, int m, int k, Span<float> dst, int n, NhwcConvPlan kp, ActivationKind act)
    {
        // Platform-specific kernels take over when their flags are set; the code from here on is
        // the AVX / portable fallback.
        if (UseAvx512) { Gemm512(a, m, k, dst, n, kp, act); return; }
        if (UsePacked) { GemmPk(a, m, k, dst, n, kp, act); return; }
        if (UseSse) { GemmSse(a, m, k, dst, n, kp, act); return; }
        // Rows are taken in tiles of six, and tiles in groups of eight; each work item is one (row
        // group, oc block) pair. Example with 16-lane blocks: m = 20, n = 40 gives 4 tiles, 1
        // group and 3 blocks, so 3 items.
        int nb = kp.Blocks, tiles = (m + 6 - 1) / 6, groups = (tiles + 8 - 1) / 8;
        bool avx = UseAvx;
        fixed (float* ap0 = a, dp0 = dst, wp0 = kp.W, bp0 = kp.Bias)
        {
            float* ap = ap0, dp = dp0, wp = wp0, bp = bp0;
            // The second argument grows with the m * n * k multiply-adds. Items write disjoint
            // rows or disjoint block columns of dst.
            For(groups * nb, (long)m * n * k / 64, t =>
            {
                // The block index varies fastest, so consecutive items share a row group and use
                // different weight blocks.
                int blk = t / nb, rt = t % nb;
                float** rows = stackalloc float*[6];
                float* wb = wp + (long)rt * k * Ob;
                float* bb = bp + rt * Ob;
                // lanes is how many output columns this block really owns; for the last block of n
                // = 40 it is 8.
                int lanes = Math.Min(Ob, n - rt * Ob);
                for (int rr = blk * 8, e = Math.Min(tiles, rr + 8); rr < e; rr++)
                {
                    int r = rr * 6, rows3 = Math.Min(6, m - r);
                    // A short final tile repeats its last valid row in the unused slots, so the
                    // kernel always reads six real rows, and only rows3 results are stored. For m
                    // = 20 the last tile starts at row 18, rows3 = 2, and slots 2 to 5 all point
                    // at row 19.
                    for (int k6 = 0; k6 < 6; k6++)
                        rows[k6] = ap + (long)(r + Math.Min(k6, rows3 - 1)) * k;
                    float* outp = (float*)((byte*)dp + (long)r * n * 4) + rt * Ob;
                    // Passing taps = 1 and ic = k treats a GEMM row as a single tap whose channel
                    // vector is the whole k-length row of A, with no residual.
                    if (avx)
                        TileAvx(rows, rows3, 1, k, wb, bb, outp, null, n, lanes, act);
                    else
                        TileVec(rows, rows3, 1, k, wb, bb, outp, null, n, lanes, act);
                }
            });
        }
    }

    /// <summary>NHWC Conv over NHWC input [N×ih×iw×C]; W pre-packed [Blocks][taps][IC][16] (zero-padded OC tail; depthwise [taps][IC]).
    /// Blocked GEMM: each worker takes (oc-block × row-group) tiles and runs SIX rows through the taps at once; every tap issues a
    /// CONTIGUOUS IC-vector per row, and out-of-bounds reads route through a pad vector.</summary>
    public static void Conv(ReadOnlySpan<float> src, int ih, int iw, int ic, Span<float> dst, int oh, int ow, int oc, ConvP p, NhwcConvPlan kp, ReadOnlySpan<float> add, int batch = 1)
    {
        // A residual addend must match dst element for element; the store step adds it before the
        // activation.
        if (!add.IsEmpty && add.Length != dst.Length) throw new NotSupportedException($"conv residual addend has {add.Length} elems, expected {dst.Length}.");
        // With a 1x1, stride-1, unpadded kernel, each output pixel depends only on the same input
        // pixel. Stacking images as extra rows therefore gives the same result as looping per
        // image.
        if (batch > 1 && p.Kernel is [1, 1] && p.Strides is [1, 1] && p.Pads.All(x => x == 0))
        {
            // fold batch into rows so weights stay hot across the whole batch
            ih *= batch;
            oh *= batch;
            batch = 1;
        }
        // The Winograd and AVX-512 dense paths take one image at a time. Batches are split here,
        // and each image recurses with batch = 1, slicing input, output and addend by per-image
        // sizes.
        if (batch > 1 && (kp.WinoU is not null || UseAvx512 && !kp.Depthwise))
        {
            int si = ih * iw * ic, di = oh * ow * oc;
            for (int n = 0; n < batch; n++)
                Conv(src.Slice(n * si, si), ih, iw, ic, dst.Slice(n * di, di), oh, ow, oc, p, kp, add.IsEmpty ? add : add.Slice(n * di, di), 1);
            return;
        }
        if (kp.WinoU is not null)
        {
            WinogradConv(src, ih, iw, ic, dst, oh, ow, oc, p, kp, add);
            return;
        }
        // A pointwise convolution reaching here has had its batch folded, so batch * oh * ow is
        // the total pixel count.
        if (UseSse && !kp.Depthwise && p.Kernel is [1, 1] && p.Strides is [1, 1] && p.Pads.All(x => x == 0))
        {
            Conv1x1Sse(src, batch * oh * ow, ic, dst, oc, kp, add, p.Act);
            return;
        }
        int kh = p.Kernel[0], kw = p.Kernel[1];
        // rowMap holds an input row index for each (output row, kernel row) pair, and colMap does
        // the same for columns. Negative entries mark out-of-bounds positions that read padding.
        var rowMap = MapRented(oh, kh, p.Strides[0], p.Pads[0], ih, p.PadMode);
        var colMap = MapRented(ow, kw, p.Strides[1], p.Pads[1], iw, p.PadMode);
        // The pad vector covers one full kernel row of padding (kw * ic values) plus Ob, so an
        // out-of-bounds kernel row can point straight at it.
        var padVec = PadRented(ic * kw + Ob, p.PadValue);
        // The buffers go back to the pool in finally, so a throwing kernel does not keep them.
        try
        {
            if (kp.Depthwise) Depthwise(src, ih, iw, ic, dst, oh, ow, kh, kw, p.Strides[1], rowMap, colMap, padVec, p.PadValue, kp, add, p.Act, batch);
            else if (UseAvx512) Dense512(src, iw, ic, dst, oh, ow, oc, kh, kw, rowMap, colMap, padVec, kp, add, p.Act);
            else Dense(src, ih, iw, ic, dst, oh, ow, oc, kh, kw, rowMap, colMap, padVec, kp, add, p.Act, batch);
        }
        finally
        {
            ArrayPool<int>.Shared.Return(rowMap);
            ArrayPool<int>.Shared.Return(colMap);
            ArrayPool<float>.Shared.Return(padVec);
        }
    }

    internal static int[] MapRented(int outLen, int k, int stride, int pad, int inLen, PadMode mode)
    {
        // The caller owns the rented map and must return it to ArrayPool<int>.Shared; Rent may
        // hand back a longer array than outLen * k.
        var m = ArrayPool<int>.Shared.Rent(outLen * k);
        FillMap(m, outLen, k, stride, pad, inLen, mode);
        return m;
    }

    internal static float[] PadRented(int n, float value)
    {
        var a = ArrayPool<float>.Shared.Rent(n);
        // Only the first n elements are filled; any longer tail from the pool holds stale data.
        a.AsSpan(0, n).Fill(value);
        return a;
    }

    internal static unsafe void Dense(ReadOnlySpan<float> src, int ih, int iw, int ic, Span<float> dst, int oh, int ow, int oc, int kh, int kw, int[] rm, int[] cm, float[] padVec, NhwcConvPlan kp, ReadOnlySpan<float> add, ActivationKind act, int batch = 1)
    {
        // Work items are (image, output row, oc block) triples, flattened as n * oh * nb + y * nb
        // + blk.
        int nb = kp.Blocks, perImg = oh * nb;
        long inImg = (long)ih * iw * ic, outImg = (long)oh * ow * oc;
        bool hasAdd = !add.IsEmpty, avx = UseAvx;
        fixed (float* sp0 = src, dp0 = dst, ap0 = add, wp0 = kp.W, bp0 = kp.Bias, pz0 = padVec)
        fixed (int* rmp0 = rm, cmp0 = cm)
        {
            // DenseArgs bundles the pinned pointers and shapes. WithSrc below rebases the source
            // pointer onto image n.
            var args = new DenseArgs(sp0, wp0, bp0, pz0, rmp0, cmp0, iw, ic, ow, oc, kh, kw, nb, act, avx);
            float* dp = dp0;
            float* ap = ap0;

            // The pointers Work uses are pinned only inside these fixed statements.
            void Work(int t)
            {
                int n = t / perImg, rt = t % perImg;
                int y = rt / nb, blk = rt % nb;
                var img = args.WithSrc(args.Src + n * inImg);
                // This is the offset of output row y of image n; the addend uses the same offset
                // because it has dst's shape.
                long o = n * outImg + (long)y * ow * oc;
                DenseRow(img, y, blk, dp + o, hasAdd ? ap + o : null);
            }

            int groups = batch * perImg;
            // The work estimate for For counts one multiply-add per output element, kernel tap and
            // input channel.
            long work = (long)batch * outImg * (kh * kw) * ic;
            For(groups, work / 64, Work);
        }
    }

    // One output row × one oc block: six row pointers per kernel row; out-of-bounds rows read the pad vector,
    // and kw runs that are not contiguous in the source are gathered into a per-thread buffer.
    internal static unsafe void DenseRow(in DenseArgs a, int y, int blk, float* orow, float* arow)
    {
        if (UseNeon) { DenseRowNeon(in a, y, blk, orow, arow); return; }
        if (UsePacked) { DenseRowPk(in a, y, blk, orow, arow); return; }
        if (UseSse) { DenseRowSse(in a, y, blk, orow, arow); return; }
        // taps is one kernel row's worth of inputs, kw * ic, which Pack stores contiguously per
        // kernel row.
        int kh = a.Kh, ic = a.Ic, ow = a.Ow, oc = a.Oc, kw = a.Kw, taps = kw * ic;
        // ptrs holds six pointers per kernel row, indexed k * 6 + k6, which is the layout the tile
        // kernels read as ptrs + t * 6.
        float** ptrs = stackalloc float*[6 * kh];
        float* wb = a.W + (long)blk * kh * taps * Ob;
        float* bb = a.Bias + blk * Ob;
        int lanes = Math.Min(Ob, oc - blk * Ob);
        // The gather buffer is fetched lazily, only when a run cannot be read in place.
        float* runp = null;
        for (int ox = 0; ox < ow; ox += 6)
        {
            int rows = Math.Min(6, ow - ox);
            for (int k = 0; k < kh; k++)
            {
                int iy = a.Rm[y * kh + k];
                for (int k6 = 0; k6 < 6; k6++)
                {
                    // Past the last valid pixel of a short tile, the last valid column is reused
                    // so all six slots hold real runs.
                    int* cms = a.Cm + (ox + Math.Min(k6, rows - 1)) * kw;
                    int ix0 = *cms;
                    float* pp;
                    // A negative row index sends the whole run to the pad vector, which is why
                    // that vector holds at least kw * ic values.
                    if (iy < 0)
                        pp = a.PadVec;
                    else if (ix0 >= 0 && *(cms + kw - 1) == ix0 + kw - 1)
                        pp = a.Src + ((long)iy * a.Iw + ix0) * ic;      // in-row: whole kw run is contiguous in the source
                    else
                    {   // gather the kw pixels into the run, out-of-bounds pixels from the pad vector
                        if (runp == null)
                            runp = Pinned<float>(ref t_runs, 6 * kh * taps);
                        // Each (kernel row, slot) pair gets its own taps-sized region, so every
                        // pointer stays valid until the tile is computed.
                        pp = runp + ((k * 6 + k6) * taps);
                        for (int t = 0; t < kw; t++)
                        {
                            // Example: at the left border with kw = 3, a column map of -1, 0, 1
                            // copies the first ic values from the pad vector and the rest from the
                            // source.
                            int ix = cms[t];
                            var src = ix >= 0 ? a.Src + ((long)iy * a.Iw + ix) * ic : a.PadVec;
                            Buffer.MemoryCopy(src, pp + t * ic, ic * 4L, ic * 4L);
                        }
                    }
                    ptrs[k * 6 + k6] = pp;
                }
            }
            // Output and addend pixels are oc floats apart, and this block starts at column blk *
            // Ob.
            var outp = orow + (long)ox * oc + blk * Ob;
            var addp = arow != null ? arow + (long)ox * oc + blk * Ob : null;
            // Here the tile kernel's taps are the kh kernel rows, and its ic is the kw * ic run
            // length.
            if (a.Avx) TileAvx(ptrs, rows, kh, taps, wb, bb, outp, addp, oc, lanes, a.Act);
            else TileVec(ptrs, rows, kh, taps, wb, bb, outp, addp, oc, lanes, a.Act);
        }
    }

    internal static unsafe void TileAvx(float** ptrs, int rows, int taps, int ic, float* wb, float* bb, float* outp, float* addp, int oc, int lanes, ActivationKind act)
    {
        // The kernel writes a 6×16 stack tile; Store16 then applies residual and activation and handles partial rows.
        var o = stackalloc float[6 * Ob];
        // All six rows are computed even when fewer are valid; only the first rows results are
        // written back.
        TileAvxK(ptrs, taps, ic, wb, bb, o, Ob);
        for (int r = 0; r < rows; r++)
        {
            Store16((float*)((byte*)outp + (long)r * oc * 4), addp != null ? (float*)((byte*)addp + (long)r * oc * 4) : null, Avx.LoadVector256(o), Avx.LoadVector256(o + 8), lanes, act);
            o += Ob;
        }
    }

    // One oc-block × one 6-row output tile over every tap × all ic channels: 12 accumulators, 2 weight vectors and 6 broadcasts.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TileAvxK(float** ptrs, int taps, int ic, float* wb, float* bb, float* dst, int ds)
    {
        // dst receives six rows of 16 lanes, ds floats apart.
        var r0 = Avx.LoadVector256(bb);
        // The accumulators start from the bias: r0 to r5 hold lanes 0 to 7 of rows 0 to 5, and r8
        // to r13 hold lanes 8 to 15.
        var r8 = Avx.LoadVector256(bb + 8);
        var r1 = r0;
        var r2 = r0;
        var r3 = r0;
        var r4 = r0;
        var r5 = r0;
        var r9 = r8;
        var r10 = r8;
        var r11 = r8;
        var r12 = r8;
        var r13 = r8;
        // Each tap brings six input pointers and a slab of ic weight vectors; products accumulate
        // in tap order, then channel order.
        for (int t = 0; t < taps; t++)
        {
            var pp = ptrs + t * 6;
            var p0 = (float*)*pp;
            var p1 = (float*)*(pp + 1);
            var p2 = (float*)*(pp + 2);
            var p3 = (float*)*(pp + 3);
            var p4 = (float*)*(pp + 4);
            var p5 = (float*)*(pp + 5);
            var wt = wb + (long)t * ic * Ob;
            for (int c = 0; c < ic; c++)
            {
                // Each channel needs two weight loads shared by all six rows and one broadcast
                // input per row, giving 12 fused multiply-adds.
                var v0 = Avx.LoadVector256(wt);
                var v1 = Avx.LoadVector256(wt + 8);
                var x0 = Avx.BroadcastScalarToVector256(p0 + c);
                var x1 = Avx.BroadcastScalarToVector256(p1 + c);
                r0 = Fma.MultiplyAdd(x0, v0, r0);
                r8 = Fma.MultiplyAdd(x0, v1, r8);
                r1 = Fma.MultiplyAdd(x1, v0, r1);
                r9 = Fma.MultiplyAdd(x1, v1, r9);
                var x2 = Avx.BroadcastScalarToVector256(p2 + c);
                var x3 = Avx.BroadcastScalarToVector256(p3 + c);
                r2 = Fma.MultiplyAdd(x2, v0, r2);
                r10 = Fma.MultiplyAdd(x2, v1, r10);
                r3 = Fma.MultiplyAdd(x3, v0, r3);
                r11 = Fma.MultiplyAdd(x3, v1, r11);
                var x4 = Avx.BroadcastScalarToVector256(p4 + c);
                var x5 = Avx.BroadcastScalarToVector256(p5 + c);
                r4 = Fma.MultiplyAdd(x4, v0, r4);
                r12 = Fma.MultiplyAdd(x4, v1, r12);
                r5 = Fma.MultiplyAdd(x5, v0, r5);
                r13 = Fma.MultiplyAdd(x5, v1, r13);
                wt += Ob;
            }
        }
        // Rows are stored ds floats apart; TileAvx passes Ob, so the six rows pack densely into
        // its stack tile.
        Avx.Store(dst, r0);
        Avx.Store(dst + 8, r8);
        dst += ds;
        Avx.Store(dst, r1);
        Avx.Store(dst + 8, r9);
        dst += ds;
        Avx.Store(dst, r2);
        Avx.Store(dst + 8, r10);
        dst += ds;
        Avx.Store(dst, r3);
        Avx.Store(dst + 8, r11);
        dst += ds;
        Avx.Store(dst, r4);
        Avx.Store(dst + 8, r12);
        dst += ds;
        Avx.Store(dst, r5);
        Avx.Store(dst + 8, r13);
    }

    // Residual add + activation for one 16-lane output row, masked for partial blocks:
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe void Store16(float* o, float* add, Vector256<float> a, Vector256<float> b, int lanes, ActivationKind act)
    {
        if (lanes == Ob)
        {
            if (add != null) { a = Avx.Add(a, Avx.LoadVector256(add)); b = Avx.Add(b, Avx.LoadVector256(add + 8)); }
            Avx.Store(o, Act8(a, act)); Avx.Store(o + 8, Act8(b, act));
            return;
        }
        // With 8 to 15 valid lanes, the first half is stored whole and the remaining lanes of the
        // second half go through the masked path. For example, lanes = 11 stores 8 lanes, then
        // masks 3 lanes of b.
        if (lanes >= 8)
        {
            if (add != null) a = Avx.Add(a, Avx.LoadVector256(add));
            Avx.Store(o, Act8(a, act));
            if (lanes == 8) return;
            o += 8;
            if (add != null) add += 8;
            lanes -= 8;
            a = b;
        }
        // The comparison yields all-ones for indices below lanes; lanes = 3 enables lanes 0 to 2.
        var mask = Vector256.LessThan(Vector256.Create(0, 1, 2, 3, 4, 5, 6, 7), Vector256.Create(lanes)); // sign bit selects the stored lanes:
        // MaskLoad keeps the addend read within the block's valid channels.
        if (add != null) a = Avx.Add(a, Avx.MaskLoad(add, mask.AsSingle()));
        Avx.MaskStore(o, mask.AsSingle(), Act8(a, act));
    }

    internal static unsafe void TileVec(float** ptrs, int rows, int taps, int ic, float* wb, float* bb, float* outp, float* addp, int oc, int lanes, ActivationKind act)
    {
        if (UseNeon) { TileNeon(ptrs, rows, taps, ic, wb, bb, outp, addp, oc, lanes, act); return; }
        // The 4- and 8-wide kernels are used only when Vector<float> is hardware accelerated and
        // its width divides Ob.
        int V = Vector<float>.Count;
        bool simd = Vector.IsHardwareAccelerated && Ob % V == 0;
        if (simd && V == 4) { TileVec4(ptrs, rows, taps, ic, wb, bb, outp, addp, oc, lanes, act); return; }
        if (simd && V == 8) { TileVec8(ptrs, rows, taps, ic, wb, bb, outp, addp, oc, lanes, act); return; }
        // Row-at-a-time fallback: it accumulates all Ob lanes, including padded lanes whose
        // weights are zero, in a stack buffer seeded with the bias.
        var o = stackalloc float[Ob];
        for (int r = 0; r < rows; r++)
        {
            for (int l = 0; l < Ob; l++)
                o[l] = bb[l];
            for (int t = 0; t < taps; t++)
            {
                var p = (float*)*(ptrs + t * 6 + r);
                var wt = wb + (long)t * ic * Ob;
                for (int c = 0; c < ic; c++)
                {
                    float x = p[c];
                    // simd is true here only for a vector width other than 4 or 8 that divides Ob;
                    // the inner loop then steps by that width.
                    if (simd)
                    {
                        var xv = new Vector<float>(x);
                        for (int l = 0; l < Ob; l += V)
                            Simd.VectorStore(o + l, Simd.VectorLoad(o + l) + Simd.VectorLoad(wt + l) * xv);
                    }
                    else
                        for (int l = 0; l < Ob; l++)
                            o[l] += x * wt[l];
                    wt += Ob;
                }
            }
            var outp2 = (float*)((byte*)outp + (long)r * oc * 4);
            var addp2 = addp != null ? (float*)((byte*)addp + (long)r * oc * 4) : null;
            // Only valid channels are written, each with the optional residual added before ActS.
            for (int l = 0; l < lanes; l++)
                outp2[l] = ActS(addp2 != null ? o[l] + addp2[l] : o[l], act);
        }
    }

    // Two output rows at a time with 4-wide vectors: 8 accumulators covering 2 rows × 16 lanes.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TileVec4(float** ptrs, int rows, int taps, int ic, float* wb, float* bb, float* outp, float* addp, int oc, int lanes, ActivationKind act)
    {
        var o = stackalloc float[2 * Ob];
        // Rows go in pairs. For an odd count, the last pair still reads slot r + 1, which both
        // callers fill with a duplicate of the last valid row, and its result is dropped.
        for (int r = 0; r < rows; r += 2)
        {
            // a0 to a3 cover row r's 16 lanes and b0 to b3 cover row r + 1's, all seeded from the
            // bias.
            var a0 = Simd.VectorLoad(bb);
            var a1 = Simd.VectorLoad(bb + 4);
            var a2 = Simd.VectorLoad(bb + 8);
            var a3 = Simd.VectorLoad(bb + 12);
            var b0 = a0;
            var b1 = a1;
            var b2 = a2;
            var b3 = a3;
            for (int t = 0; t < taps; t++)
            {
                var p0 = (float*)*(ptrs + t * 6 + r);
                var p1 = (float*)*(ptrs + t * 6 + r + 1);
                var wt = wb + (long)t * ic * Ob;
                for (int c = 0; c < ic; c++)
                {
                    var w0 = Simd.VectorLoad(wt);
                    var w1 = Simd.VectorLoad(wt + 4);
                    var w2 = Simd.VectorLoad(wt + 8);
                    var w3 = Simd.VectorLoad(wt + 12);
                    var x0 = new Vector<float>(p0[c]);
                    a0 += w0 * x0;
                    a1 += w1 * x0;
                    a2 += w2 * x0;
                    a3 += w3 * x0;
                    var x1 = new Vector<float>(p1[c]);
                    b0 += w0 * x1;
                    b1 += w1 * x1;
                    b2 += w2 * x1;
                    b3 += w3 * x1;
                    wt += Ob;
                }
            }
            // Both rows are spilled to the stack so the store loop can apply the addend,
            // activation and lane limit per element.
            Simd.VectorStore(o, a0);
            Simd.VectorStore(o + 4, a1);
            Simd.VectorStore(o + 8, a2);
            Simd.VectorStore(o + 12, a3);
            Simd.VectorStore(o + Ob, b0);
            Simd.VectorStore(o + Ob + 4, b1);
            Simd.VectorStore(o + Ob + 8, b2);
            Simd.VectorStore(o + Ob + 12, b3);
            for (int v = 0; v < 2 && r + v < rows; v++)
            {
                var outp2 = (float*)((byte*)outp + (long)(r + v) * oc * 4);
                var addp2 = addp != null ? (float*)((byte*)addp + (long)(r + v) * oc * 4) : null;
                var res = o + v * Ob;
                for (int l = 0; l < lanes; l++)
                    outp2[l] = ActS(addp2 != null ? res[l] + addp2[l] : res[l], act);
            }
        }
    }
}
