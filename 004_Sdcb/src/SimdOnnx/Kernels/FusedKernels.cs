/*
 * Computes the decoder-head stages of an NHWC network: bilinear upsampling fused with a
 * skip-connection add and a 1x1 convolution to a few output channels, per-channel-group spatial
 * shifts in NHWC and NCHW, and a clamped elementwise divide. UpHead512 walks output rows in
 * parallel, first filling a per-row skip-conv buffer unless told not to. It then passes each row
 * to a NEON, wasm or scalar routine that interpolates, adds the skip row and dots the result with
 * weights packed by PackUpHead. UpHead writes the resized map into a pooled buffer first, then
 * applies the 1x1 conv per pixel. The shift kernels read group boundaries and offsets from ShiftP
 * and write zeros wherever the shifted source falls outside the map.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>
/// SIMD kernels for the fused upsample decoder head (bilinear upsample + 1x1 conv),
/// the channel shifts and the clamped safe divide, with x64, arm64 and wasm paths.
/// </summary>
internal static class FusedKernels
{
    /// <summary>
    /// Caps the NCHW AVX2 shift's Parallel.For at the thread count that Avx2Kernels uses.
    /// </summary>
    private static readonly ParallelOptions s_po = new ParallelOptions { MaxDegreeOfParallelism = Avx2Kernels.Threads };

    /// <summary>
    /// For output row y, krow points at row y of kpp (ow pixels by c channels) and holds the
    /// skip-conv output for that row. It is computed here unless skipConv is set; in that case kpp
    /// is read as already filled. y0, y1 and wy pick and weight the two source rows, and x0, x1 and
    /// wx the two source columns of each output pixel, so sp holds iw×c floats per row. wp is the
    /// 8-float-per-channel pack from PackUpHead and bp its padded bias. Only four outputs per pixel
    /// are computed, and at most min(oc, 4) are written.
    /// </summary>
    internal static unsafe void UpHead512(float* sp, int iw, int c,
        float* kpp, bool skipConv, Nhwc.DenseArgs ca,
        float* dp, int oh, int ow, int[] y0, int[] y1, int[] x0, int[] x1,
        float[] wy, float[] wx, bool relu, bool skipRelu, float* wp, float* bp, int oc, ActivationKind act)
    {
        // The AVX-512 row conv is chosen only when the channel count fills whole 16-lane vectors;
        // otherwise the AVX2 tile covers channels 0..c.
        bool v512 = c % 16 == 0;
        Nhwc.For(oh, (long)oh * ow * c * (oc + 4), y =>
        {
            float* krow = kpp + (long)y * ow * c;
            if (!skipConv)
            {
                if (v512)
                    Avx512Kernels.RowT(sp, iw, c, y0[y], y1[y], x0, x1, wy[y], wx, ca,
                        krow, ow, c);
                else
                    Avx2Kernels.ConvRowTile(sp, c, iw, y0[y], y1[y], wy[y],
                        x0, x1, wx, ca.Wp, ca.Bias, ca.PreRelu, ca.PreSkip, 0, ca.Act,
                        krow, ow, c, 0, c);
            }
            float* r0 = sp + (long)y0[y] * iw * c;
            float* r1 = sp + (long)y1[y] * iw * c;
            // x0, x1 and wx are pinned because the NEON and wasm row kernels take raw pointers.
            fixed (int* px0 = x0, px1 = x1)
            fixed (float* pwx = wx)
            {
                if (AdvSimd.IsSupported)
                    UpHeadRowNeon(r0, r1, px0, px1, pwx, wy[y], krow, c, ow, wp, bp,
                        dp + (long)y * ow * oc, oc, relu, skipRelu, act);
                else if (PackedSimd.IsSupported)
                    UpHeadRowPk(r0, r1, px0, px1, pwx, wy[y], krow, c, ow, wp, bp,
                        dp + (long)y * ow * oc, oc, relu, skipRelu, act);
                else
                {
                    // Scalar path in the row kernels' order: lerp along x, then along y,
                    // optional Relu, plus the conv row, accumulated onto the bias.
                    float* orow = dp + (long)y * ow * oc;
                    float wyy = wy[y];
                    for (int d = 0; d < ow; d++)
                    {
                        float* a0 = r0 + (long)x0[d] * c, a1 = r0 + (long)x1[d] * c;
                        float* b0 = r1 + (long)x0[d] * c, b1 = r1 + (long)x1[d] * c;
                        float* kr = krow + (long)d * c;
                        float wxd = wx[d];
                        // Four running sums, one per output channel, start from the padded bias;
                        // lanes 4..7 of each pack are never read on this path.
                        float s0 = bp[0], s1 = bp[1], s2 = bp[2], s3 = bp[3];
                        for (int n = 0; n < c; n++)
                        {
                            float ra = MathF.FusedMultiplyAdd(a1[n] - a0[n], wxd, a0[n]);
                            float rb = MathF.FusedMultiplyAdd(b1[n] - b0[n], wxd, b0[n]);
                            float v = MathF.FusedMultiplyAdd(rb - ra, wyy, ra);
                            if (relu) v = MathF.Max(v, 0f);
                            v += skipRelu ? MathF.Max(kr[n], 0f) : kr[n];
                            // Channel n's weight for output o sits at wp[n*8 + o], the layout
                            // PackUpHead builds.
                            float* wn = wp + (long)n * 8;
                            s0 = MathF.FusedMultiplyAdd(wn[0], v, s0);
                            s1 = MathF.FusedMultiplyAdd(wn[1], v, s1);
                            s2 = MathF.FusedMultiplyAdd(wn[2], v, s2);
                            s3 = MathF.FusedMultiplyAdd(wn[3], v, s3);
                        }
                        // Act4 applies the activation to all four sums at once, and only the first
                        // oc of them are stored.
                        var t = Nhwc.Act4(Vector128.Create(s0, s1, s2, s3), act);
                        float* dstRow = orow + (long)d * oc;
                        dstRow[0] = t.ToScalar();
                        if (oc > 1) dstRow[1] = t.GetElement(1);
                        if (oc > 2) dstRow[2] = t.GetElement(2);
                        if (oc > 3) dstRow[3] = t.GetElement(3);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Dots of up to four pixels against the head in one sweep: s is the first NHWC
    /// pixel, wp the oc-strided packs (32 B per channel), bp the 8-float bias.
    /// Four independent FMA chains, one per pixel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void UpHeadDot4(float* s, int c,
        float* wp, float* bp, float* acc, int n)
    {
        // For n <= 3 the unused pixels re-read the first one instead of reading past the end.
        float* a = s, b = n > 1 ? s + c : s, d = n > 2 ? s + 2 * c : s, e = n > 3 ? s + 3 * c : s;

        // All four accumulators start from the bias pack, so each result already includes the
        // bias; acc receives 32 floats, with pixel i's 8 outputs at acc + 8i.
        var v0 = Avx.LoadVector256(bp);
        var v1 = v0;
        var v2 = v0;
        var v3 = v0;
        float* w = wp;
        // Each step broadcasts channel k of one pixel and multiplies it by channel k's 8 output
        // weights, so lane o ends as bias[o] + Σk pixel[k]·w[k][o].
        for (int k = 0; k < c; k++, w += 8)
        {
            var vw = Avx.LoadVector256(w);
            v0 = Fma.MultiplyAdd(Avx.BroadcastScalarToVector256(a + k), vw, v0);
            v1 = Fma.MultiplyAdd(Avx.BroadcastScalarToVector256(b + k), vw, v1);
            v2 = Fma.MultiplyAdd(Avx.BroadcastScalarToVector256(d + k), vw, v2);
            v3 = Fma.MultiplyAdd(Avx.BroadcastScalarToVector256(e + k), vw, v3);
        }
        // Store accumulators (__m256, 4 pixels × 8-channel pack).
        Avx.Store(acc, v0);
        Avx.Store(acc + 8, v1);
        Avx.Store(acc + 16, v2);
        Avx.Store(acc + 24, v3);
    }

    /// <summary>
    /// Elementwise safe divide with clamp:
    /// dst[i] = clamp(a[i] / max(b[i], eps), lo, hi).
    /// </summary>
    public static unsafe void SafeDiv(
        ReadOnlySpan<float> a, ReadOnlySpan<float> b, Span<float> dst, float eps,
        float lo, float hi)
    {
        int n = dst.Length;
        // Only dst's length sets the element count; longer inputs are accepted and their tails are
        // ignored.
        if (a.Length < n || b.Length < n) throw new ArgumentException("SafeDiv: operand shorter than the output.");
        fixed (float* pa = &a.GetPinnableReference(), pb = &b.GetPinnableReference(), pd = &dst.GetPinnableReference())
        {
            // Fixed locals cannot be used inside a lambda, so the pinned pointers are copied into
            // ordinary locals before Par.For.
            float* ca = pa, cb = pb, cd = pd;
            // Tiles hold 65536 floats each: n = 150000 gives ceil(150000/65536) = 3 tiles
            // (0..65535, 65536..131071, 131072..149999), and n = 0 gives none.
            const int chunk = 65536;  // 256 KB tiles for the pool
            Par.For(0, (n + chunk - 1) / chunk, t =>
            {
                int i = t * chunk, hi2 = Math.Min(n, i + chunk);
                int vc = Vector<float>.Count;
                var ve = new Vector<float>(eps);
                Vector<float> vlo = new(lo), vhi = new(hi);
                for (; i + vc <= hi2; i += vc)
                {
                    // max(b, eps) turns zero or negative divisors into eps: a = 1, b = -2, eps =
                    // 1e-6 divides by 1e-6 and gives 1e6, which the upper clamp cuts to hi. The
                    // lower bound is applied before the upper, so hi wins when lo > hi.
                    var v = Vector.Max(Unsafe.ReadUnaligned<Vector<float>>(ca + i) / Vector.Max(Unsafe.ReadUnaligned<Vector<float>>(cb + i), ve), vlo);
                    Unsafe.WriteUnaligned(cd + i, Vector.Min(v, vhi));
                }
                // The tile's leftover elements, fewer than one vector, use the same formula in
                // scalar form.
                for (; i < hi2; i++)
                    cd[i] = MathF.Min(MathF.Max(ca[i] / MathF.Max(cb[i], eps), lo), hi);
            });
        }
    }

    /// <summary>
    /// Pack for the residual decoder head: w[oc][c] -> channel-major packs of 8 floats
    /// (oc zero-padded), bias padded to 8.
    /// </summary>
    public static UpHeadPlan PackUpHead(
        ReadOnlySpan<float> w, int oc, int c, ReadOnlySpan<float> bias)
    {
        // The pack and bias are fixed at 8 lanes, so more than 8 outputs cannot be stored.
        if (oc > 8) throw new NotSupportedException($"UpHead supports oc <= 8 (got {oc}).");
        var wPack = new float[c * 8];
        var bPack = new float[8];
        // Transposes w from output-major to channel-major. With oc = 2 and c = 3, w[1*3 + 0]
        // (output 1, channel 0) lands at wPack[0*8 + 1]; lanes oc..7 of every pack stay zero.
        for (int o = 0; o < oc; o++)
            for (int i = 0; i < c; i++)
                wPack[i * 8 + o] = w[o * c + i];
        // An empty bias leaves all eight bias lanes at zero; a bias longer than 8 makes CopyTo
        // throw.
        if (!bias.IsEmpty) bias.CopyTo(bPack);
        return new UpHeadPlan { W = wPack, Bias = bPack, Oc = oc, C = c };
    }

    /// <summary>
    /// Channel shift kernel for NHWC layout.
    /// Processes one row per loop iteration: gathers pixel-by-pixel from source
    /// with bounds checking, then bulk copy or fill.
    /// </summary>
    public static unsafe void ChannelShift(ReadOnlySpan<float> src, int h, int w, int c,
        Span<float> dst, ShiftP p)
    {
        // GroupEnds holds exclusive channel end indices and Offsets one shift per group, so group
        // gi covers channels from the previous end (0 for the first group) up to ends[gi]. Axis 2
        // shifts along H; any other value shifts along W.
        int[] ends = p.GroupEnds, offs = p.Offsets;
        bool alongH = p.Axis == 2;
        fixed (float* ps = &src.GetPinnableReference(), pd = &dst.GetPinnableReference())
        {
            // Fixed locals cannot be captured by the lambda, hence the plain pointer copies.
            float* sp = ps, dp = pd;
            Nhwc.For(h, (long)h * w * c, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    float* outPixel = dp + ((long)y * w + x) * c;
                    int cs = 0;
                    for (int gi = 0; gi < offs.Length; gi++)
                    {
                        int ce = ends[gi];
                        int srcY = alongH ? y + offs[gi] : y;
                        int srcX = alongH ? x : x + offs[gi];
                        // The uint casts fold the negative and too-large checks into one compare
                        // each. With c = 8, ends [2, 4] and offs [1, -1] along W, channels 0-1
                        // come from pixel x+1 and channels 2-3 from x-1; at x = w-1, channels 0-1
                        // become zero.
                        if ((uint)srcY < (uint)h && (uint)srcX < (uint)w)
                            Nhwc.Copy(sp + ((long)srcY * w + srcX) * c + cs,
                                      outPixel + cs, ce - cs);
                        else
                            Nhwc.Fill(outPixel + cs, ce - cs, 0f);
                        cs = ce;
                    }
                    // Channels after the last group end are copied from the same pixel unshifted
                    // (channels 4-7 in that example).
                    if (cs < c)
                        Nhwc.Copy(sp + ((long)y * w + x) * c + cs, outPixel + cs, c - cs);
                }
            });
        }
    }

    /// <summary>
    /// ChannelShift on an NCHW tensor with known dims. Channel-major layout maps
    /// to whole-row copies/fills.
    /// </summary>
    public static void ChannelShiftNchw(ReadOnlySpan<float> src, int[] inShape,
        Span<float> dst, int[] outShape, ShiftP p)
    {
        // Only dims 1-3 of inShape are read, and channel ch is the h×w plane starting at ch*h*w.
        int c = inShape[1], h = inShape[2], w = inShape[3];
        // Maps of 8192 elements or more take the parallel AVX2 path; smaller maps run the
        // single-threaded loop below.
        if (Avx2.IsSupported && Fma.IsSupported && c * h * w >= 8192)
        {
            ChannelShiftNchwAvx2(src, c, h, w, dst, p.Axis, p.Offsets, p.GroupEnds);
            return;
        }

        int len = h * w;
        int start = 0;
        for (int i = 0; i < p.Offsets.Length; i++)
        {
            int e = p.GroupEnds[i], off = p.Offsets[i];
            for (int ch = start; ch < e; ch++)
            {
                var s = src.Slice(ch * len, len);
                var d = dst.Slice(ch * len, len);
                // Along H whole rows move: output row y takes source row y+off, or becomes zero
                // when that row is outside the map.
                if (p.Axis == 2)
                {
                    for (int y = 0; y < h; y++)
                    {
                        int srcY = y + off;
                        if ((uint)srcY < (uint)h) s.Slice(srcY * w, w).CopyTo(d.Slice(y * w, w));
                        else d.Slice(y * w, w).Clear();
                    }
                }
                else if (Math.Abs(off) >= w)
                {
                    // A shift of at least the width leaves no source pixel in any row, so the
                    // whole plane is cleared.
                    d.Clear();
                }
                else if (off >= 0)
                {
                    // Positive shifts pull from the right: with w = 5 and off = 2, the row
                    // [s0..s4] becomes [s2, s3, s4, 0, 0].
                    for (int y = 0; y < h; y++)
                    {
                        var row = s.Slice(y * w, w);
                        var o = d.Slice(y * w, w);
                        row.Slice(off).CopyTo(o.Slice(0, w - off));
                        o.Slice(w - off).Clear();
                    }
                }
                else
                {
                    // Negative shifts pull from the left: off = -2 turns [s0..s4] into [0, 0, s0,
                    // s1, s2].
                    for (int y = 0; y < h; y++)
                    {
                        var row = s.Slice(y * w, w);
                        var o = d.Slice(y * w, w);
                        row.Slice(0, w + off).CopyTo(o.Slice(-off));
                        o.Slice(0, -off).Clear();
                    }
                }
            }
            start = e;
        }
        // Channels past the last group end are copied through unchanged.
        if (start < c)
            src.Slice(start * len, (c - start) * len).CopyTo(dst.Slice(start * len, (c - start) * len));
    }

    /// <summary>
    /// Runs one task per (channel, row) pair: task t covers channel t / h and row t % h, so each
    /// task writes its own w-float row of dst.
    /// </summary>
    private static unsafe void ChannelShiftNchwAvx2(
        ReadOnlySpan<float> src, int c, int h, int w,
        Span<float> dst, int axis, int[] offsets, int[] groupEnds)
    {
        fixed (float* ps = &src.GetPinnableReference(), pd = &dst.GetPinnableReference())
        fixed (int* po = offsets, pe = groupEnds)
        {
            float* sp = ps, dp = pd;
            int* offa = po, enda = pe;
            int groups = offsets.Length;
            Parallel.For(0, c * h, s_po, t =>
            {
                int ch = t / h, y = t % h;
                int off = 0;
                // A linear search finds the group that owns ch. Channels past the last group end
                // keep off = 0, so the code below copies their row unchanged, which does the job
                // of the scalar path's trailing copy.
                for (int gi = 0, gs = 0; gi < groups; gi++)
                {
                    int ge = enda[gi];
                    if (ch >= gs && ch < ge) { off = offa[gi]; break; }
                    gs = ge;
                }
                float* dRow = dp + ((long)ch * h + y) * w; float* sb = sp + ((long)ch * h + y) * w;
                if (axis == 2)
                {
                    int srcY = y + off;
                    if ((uint)srcY < (uint)h) Buffer.MemoryCopy(sp + ((long)ch * h + srcY) * w, dRow, w * 4L, w * 4L);
                    else { var z = Vector256<float>.Zero; int x = 0; for (; x + 8 <= w; x += 8) Avx.Store(dRow + x, z); for (; x < w; x++) dRow[x] = 0f; }
                    return;
                }
                if (Math.Abs(off) >= w)
                {
                    var z = Vector256<float>.Zero;
                    int x = 0;
                    for (; x + 8 <= w; x += 8) Avx.Store(dRow + x, z);
                    for (; x < w; x++) dRow[x] = 0f;
                    return;
                }
                if (off >= 0)
                {
                    // Source x+off lands at x and the last off floats are zeroed; byte counts are
                    // float counts times 4.
                    Buffer.MemoryCopy(sb + off, dRow, (w - off) * 4L, (w - off) * 4L);
                    for (int x = w - off; x < w; x++) dRow[x] = 0f;
                    return;
                }
                // For a negative shift, the first -off floats are zeroed, then w+off source floats
                // are copied starting at dRow - off.
                var zeros = Vector256<float>.Zero;
                int fi = 0;
                for (; fi + 8 <= -off; fi += 8) Avx.Store(dRow + fi, zeros);
                for (; fi < -off; fi++) dRow[fi] = 0f;
                Buffer.MemoryCopy(sb, dRow - off, (w + off) * 4L, (w + off) * 4L);
            });
        }
    }

    /// <summary>
    /// One NEON row of the residual decoder head: one output pixel per iteration,
    /// one bias-initialised 4-lane accumulator, 4-channel blocks as in UpHeadDot4.
    /// Order: lerp along x, lerp along y (+Relu), plus krow (+Relu), FMA into the
    /// accumulator, activation at store.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void UpHeadRowNeon(float* r0, float* r1, int* x0, int* x1,
        float* wx, float wy, float* krow, int c, int ow, float* wp, float* bp,
        float* orow, int oc, bool relu, bool skipRelu, ActivationKind act)
    {
        // vy broadcasts the row weight; the bias vector is loaded once and copied into each
        // pixel's accumulator.
        var vy = Vector128.Create(wy);
        var bacc0 = Nhwc.Ld4(bp);  // bias valid in the first oc lanes
        for (int d = 0; d < ow; d++)
        {
            float* a0 = r0 + (long)x0[d] * c, a1 = r0 + (long)x1[d] * c;
            float* b0 = r1 + (long)x0[d] * c, b1 = r1 + (long)x1[d] * c;
            float* kr = krow + (long)d * c;
            var vx = Vector128.Create(wx[d]);
            var t0 = bacc0;
            float* w = wp;
            // Each 4-channel block moves the weight pointer on by 32 floats, i.e. four 8-float
            // packs, and the loop reads channels in whole blocks of four.
            for (int n = 0; n < c; n += 4, w += 32)
            {
                var r00 = Nhwc.Ld4(a0 + n); var r10 = Nhwc.Ld4(b0 + n);
                var r01 = Nhwc.Fma4(r00, AdvSimd.Subtract(Nhwc.Ld4(a1 + n), r00), vx);
                var r11 = Nhwc.Fma4(r10, AdvSimd.Subtract(Nhwc.Ld4(b1 + n), r10), vx);
                var res = Nhwc.Fma4(r01, AdvSimd.Subtract(r11, r01), vy);
                if (relu) res = AdvSimd.Max(res, Vector128<float>.Zero);
                var kA = Nhwc.Ld4(kr + n);
                res = AdvSimd.Add(res, skipRelu ? AdvSimd.Max(kA, Vector128<float>.Zero) : kA);
                // Lane j of res is channel n+j's value; multiplying it by the first four floats of
                // that channel's pack adds its share to outputs 0..3.
                t0 = AdvSimd.Arm64.FusedMultiplyAddBySelectedScalar(t0, Nhwc.Ld4(w), res, 0);
                t0 = AdvSimd.Arm64.FusedMultiplyAddBySelectedScalar(t0, Nhwc.Ld4(w + 8), res, 1);
                t0 = AdvSimd.Arm64.FusedMultiplyAddBySelectedScalar(t0, Nhwc.Ld4(w + 16), res, 2);
                t0 = AdvSimd.Arm64.FusedMultiplyAddBySelectedScalar(t0, Nhwc.Ld4(w + 24), res, 3);
            }
            t0 = Nhwc.Act4(t0, act);
            float* dst = orow + (long)d * oc;
            *dst = t0.ToScalar();
            if (oc > 1) dst[1] = t0.GetElement(1);
            if (oc > 2) dst[2] = t0.GetElement(2);
            if (oc > 3) dst[3] = t0.GetElement(3);
        }
    }

    /// <summary>
    /// The same row on wasm packed SIMD: one bias-initialised accumulator vector per
    /// pixel, the same 4-channel blocking, then one vector activation and oc stores
    /// per pixel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void UpHeadRowPk(float* r0, float* r1, int* x0, int* x1,
        float* wx, float wy, float* krow, int c, int ow, float* wp, float* bp,
        float* orow, int oc, bool relu, bool skipRelu, ActivationKind act)
    {
        var vy = PackedSimd.Splat(wy);
        var bacc0 = Nhwc.LdP(bp);
        // A four-float scratch holds res for the splat loads and, at the end, the activated
        // accumulator for the final copy.
        float* tmp = stackalloc float[4];
        for (int d = 0; d < ow; d++)
        {
            float* a0 = r0 + (long)x0[d] * c, a1 = r0 + (long)x1[d] * c;
            float* b0 = r1 + (long)x0[d] * c, b1 = r1 + (long)x1[d] * c;
            float* kr = krow + (long)d * c;
            var vx = PackedSimd.Splat(wx[d]);
            var t0 = bacc0;
            float* w = wp;
            for (int n = 0; n < c; n += 4, w += 32)
            {
                var r00 = Nhwc.LdP(a0 + n); var r10 = Nhwc.LdP(b0 + n);
                var r01 = Nhwc.MadP(r00, PackedSimd.Subtract(Nhwc.LdP(a1 + n), r00), vx);
                var r11 = Nhwc.MadP(r10, PackedSimd.Subtract(Nhwc.LdP(b1 + n), r10), vx);
                var res = Nhwc.MadP(r01, PackedSimd.Subtract(r11, r01), vy);
                if (relu) res = PackedSimd.PseudoMax(Vector128<float>.Zero, res);
                var kA = Nhwc.LdP(kr + n);
                res = PackedSimd.Add(res, skipRelu ? PackedSimd.PseudoMax(Vector128<float>.Zero, kA) : kA);
                // one splat load per channel instead of a lane extract + scalar splat
                PackedSimd.Store(tmp, res);
                t0 = Nhwc.MadP(t0, PackedSimd.LoadScalarAndSplatVector128(tmp), Nhwc.LdP(w));
                t0 = Nhwc.MadP(t0, PackedSimd.LoadScalarAndSplatVector128(tmp + 1), Nhwc.LdP(w + 8));
                t0 = Nhwc.MadP(t0, PackedSimd.LoadScalarAndSplatVector128(tmp + 2), Nhwc.LdP(w + 16));
                t0 = Nhwc.MadP(t0, PackedSimd.LoadScalarAndSplatVector128(tmp + 3), Nhwc.LdP(w + 24));
            }
            PackedSimd.Store(tmp, Nhwc.ActP(t0, act));
            float* dst = orow + (long)d * oc;
            // Copies the first oc lanes of the activated accumulator.
            for (int o = 0; o < oc; o++) dst[o] = tmp[o];
        }
    }

    /// <summary>
    /// <c>act(W · (relu?(Resize(x)) + relu?(skip)) + bias)</c> over NHWC maps. When the node folded
    /// its skip conv (<see cref="UpHeadP.SkipConv"/>), <paramref name="skip"/> is that conv's input
    /// (<paramref name="sh"/>×<paramref name="sw"/>×<paramref name="sc"/>) and the conv runs first.
    /// </summary>
    public static unsafe void UpHead(ReadOnlySpan<float> x, int ih, int iw, int c, ReadOnlySpan<float> skip, Span<float> dst,
        int oh, int ow, float scaleH, float scaleW, UpHeadP p, UpHeadPlan kp, int sh, int sw, int sc)
    {
        float[]? conv = null;
        // Rented arrays can be longer than requested, so each is sliced to oh*ow*c before use;
        // both are returned in finally.
        var mid = System.Buffers.ArrayPool<float>.Shared.Rent(oh * ow * c);
        try
        {
            // With a folded skip conv, the conv runs first on the sh×sw×sc input, and its oh×ow×c
            // result replaces skip for the resize.
            if (p.SkipConv is { } sk)
            {
                conv = System.Buffers.ArrayPool<float>.Shared.Rent(oh * ow * c);
                Nhwc.Conv(skip, sh, sw, sc, conv.AsSpan(0, oh * ow * c), oh, ow, c, sk, (NhwcConvPlan)sk.KernelPlan!, default);
                skip = conv.AsSpan(0, oh * ow * c);
            }
            var m = mid.AsSpan(0, oh * ow * c);
            // ResizeBilinear writes the upsampled map with the optional Relu and adds skip (with
            // Relu when SkipRelu is set), so m already holds the values the 1x1 conv consumes.
            Nhwc.ResizeBilinear(x, ih, iw, c, m, oh, ow, scaleH, scaleW,
                p.ResizeRelu ? ActivationKind.Relu : ActivationKind.None, skip, p.SkipRelu);
            int oc = kp.Oc;
            fixed (float* mp0 = m, dp0 = dst, wp0 = kp.W, bp0 = kp.Bias)
            {
                // Pointers are copied out of the fixed locals so the row lambda can capture them.
                float* mp = mp0, dp = dp0, wp = wp0, bp = bp0;
                var act = p.Act;
                Nhwc.For(oh, (long)oh * ow * c * oc, y =>
                {
                    // For each pixel, acc starts from all eight padded bias lanes and each channel
                    // adds wp[n*8+o]·v[n] for the first oc outputs; only those oc are activated
                    // and stored.
                    float* acc = stackalloc float[8];
                    for (int d = 0; d < ow; d++)
                    {
                        float* v = mp + ((long)y * ow + d) * c;
                        for (int o = 0; o < 8; o++) acc[o] = bp[o];
                        for (int n = 0; n < c; n++)
                        {
                            float* wn = wp + (long)n * 8;
                            for (int o = 0; o < oc; o++) acc[o] = MathF.FusedMultiplyAdd(wn[o], v[n], acc[o]);
                        }
                        float* orow = dp + ((long)y * ow + d) * oc;
                        for (int o = 0; o < oc; o++) orow[o] = Nhwc.ActS(acc[o], act);
                    }
                });
            }
        }
        finally
        {
            System.Buffers.ArrayPool<float>.Shared.Return(mid);
            if (conv != null) System.Buffers.ArrayPool<float>.Shared.Return(conv);
        }
    }
}

/// <summary>
/// The packed head built by PackUpHead: W is c packs of 8 floats padded over outputs, Bias is 8
/// floats, Oc is the real output count the kernels use, and C is the channel count.
/// </summary>
internal sealed class UpHeadPlan
{
    public required float[] W;
    public required float[] Bias;
    public int Oc;
    public int C;
}
