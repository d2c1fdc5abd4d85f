/*
 * SSE kernels for NHWC convolution layers: a 1×1 strip kernel, a row driver for general kernels, a
 * GEMM entry that reuses the 1×1 path, and depthwise runs. The dense kernels accumulate a tile of
 * up to six output pixels by one block of output channels, starting from the bias. Results either
 * go straight to the output (pointwise with no residual and None or ReLU) or first land in a
 * scratch tile whose rows are Ob floats apart, which StoreSse then reads. StoreSse adds the
 * optional residual, which shares the output's row stride, before the activation, and writes only
 * the rows and lanes it is given. DenseRowSse must fill its pointer table before its tile kernel
 * runs, and DwRunSse moves the caller's row-pointer table and restores it before returning.
 */
#pragma warning disable CA1416

using Sdcb.SimdOnnx.Engine;
using Sdcb.SimdOnnx.Onnx;
using Sdcb.SimdOnnx.Simd;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
namespace Sdcb.SimdOnnx.Kernels;
internal static partial class Nhwc
{
    // Epilogue for a tile of rows × 16 partial sums: optional residual add, then activation,
    // stored into the NHWC output with a row stride of oc.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void StoreSse(float* part, int rows, float* outp, float* addp, int oc, int lanes, ActivationKind act)
    {
        // A full block takes the unrolled path, which reads and writes exactly four vectors per
        // row at offsets 0, 4, 8 and 12. The activation is tested once here rather than per row,
        // so each loop only checks addp.
        if (lanes == Ob)
        {
            if (act == ActivationKind.None)
            {
                for (int r = 0; r < rows; r++)
                {
                    // Output rows are oc floats apart, measured in bytes and widened to long so
                    // r·oc·4 cannot overflow int. For example, r = 5 and oc = 64 give 1280 bytes,
                    // or 320 floats.
                    float* o = (float*)((byte*)outp + (long)r * oc * 4);
                    var v0 = LdSse(part); var v1 = LdSse(part + 4); var v2 = LdSse(part + 8); var v3 = LdSse(part + 12);
                    // The residual is read with the output's row stride oc, not the packed stride
                    // of part, and it is added before any activation.
                    if (addp != null) { float* a = (float*)((byte*)addp + (long)r * oc * 4); v0 = Sse.Add(v0, LdSse(a)); v1 = Sse.Add(v1, LdSse(a + 4)); v2 = Sse.Add(v2, LdSse(a + 8)); v3 = Sse.Add(v3, LdSse(a + 12)); }
                    Sse.Store(o, v0); Sse.Store(o + 4, v1); Sse.Store(o + 8, v2); Sse.Store(o + 12, v3);
                    // part is packed: each row of partial sums is Ob floats after the previous
                    // one, whatever oc is.
                    part += Ob;
                }
                return;
            }
            if (act == ActivationKind.Relu)
            {
                var vz = Vector128<float>.Zero;
                for (int r = 0; r < rows; r++)
                {
                    float* o = (float*)((byte*)outp + (long)r * oc * 4);
                    var v0 = LdSse(part); var v1 = LdSse(part + 4); var v2 = LdSse(part + 8); var v3 = LdSse(part + 12);
                    if (addp != null) { float* a = (float*)((byte*)addp + (long)r * oc * 4); v0 = Sse.Add(v0, LdSse(a)); v1 = Sse.Add(v1, LdSse(a + 4)); v2 = Sse.Add(v2, LdSse(a + 8)); v3 = Sse.Add(v3, LdSse(a + 12)); }
                    Sse.Store(o, Sse.Max(v0, vz)); Sse.Store(o + 4, Sse.Max(v1, vz)); Sse.Store(o + 8, Sse.Max(v2, vz)); Sse.Store(o + 12, Sse.Max(v3, vz));
                    part += Ob;
                }
                return;
            }
            if (act == ActivationKind.HardSwish)
            {
                // HardSwish = x·clamp(x/6 + 0.5, 0, 1), clamped with max/min.
                var va = Vector128.Create(1f / 6f);
                // The constants are built once outside the row loop. Trace: x = 3 gives 3/6 + 0.5
                // = 1, so 3; x = −3 gives 0, so 0; x = 1.5 gives 0.75, so 1.125.
                var vb = Vector128.Create(0.5f);
                var vz = Vector128<float>.Zero;
                var vo = Vector128.Create(1f);
                for (int r = 0; r < rows; r++)
                {
                    float* o = (float*)((byte*)outp + (long)r * oc * 4);
                    var v0 = LdSse(part); var v1 = LdSse(part + 4); var v2 = LdSse(part + 8); var v3 = LdSse(part + 12);
                    if (addp != null) { float* a = (float*)((byte*)addp + (long)r * oc * 4); v0 = Sse.Add(v0, LdSse(a)); v1 = Sse.Add(v1, LdSse(a + 4)); v2 = Sse.Add(v2, LdSse(a + 8)); v3 = Sse.Add(v3, LdSse(a + 12)); }
                    Sse.Store(o, Sse.Multiply(v0, Sse.Min(Sse.Max(Sse.Add(Sse.Multiply(v0, va), vb), vz), vo)));
                    Sse.Store(o + 4, Sse.Multiply(v1, Sse.Min(Sse.Max(Sse.Add(Sse.Multiply(v1, va), vb), vz), vo)));
                    Sse.Store(o + 8, Sse.Multiply(v2, Sse.Min(Sse.Max(Sse.Add(Sse.Multiply(v2, va), vb), vz), vo)));
                    Sse.Store(o + 12, Sse.Multiply(v3, Sse.Min(Sse.Max(Sse.Add(Sse.Multiply(v3, va), vb), vz), vo)));
                    part += Ob;
                }
                return;
            }
            // Any other activation on a full block is applied through ActSlowSse, one vector at a
            // time.
            for (int r = 0; r < rows; r++)
            {
                float* o = (float*)((byte*)outp + (long)r * oc * 4);
                var v0 = LdSse(part); var v1 = LdSse(part + 4); var v2 = LdSse(part + 8); var v3 = LdSse(part + 12);
                if (addp != null) { float* a = (float*)((byte*)addp + (long)r * oc * 4); v0 = Sse.Add(v0, LdSse(a)); v1 = Sse.Add(v1, LdSse(a + 4)); v2 = Sse.Add(v2, LdSse(a + 8)); v3 = Sse.Add(v3, LdSse(a + 12)); }
                Sse.Store(o, ActSlowSse(v0, act)); Sse.Store(o + 4, ActSlowSse(v1, act)); Sse.Store(o + 8, ActSlowSse(v2, act)); Sse.Store(o + 12, ActSlowSse(v3, act));
                part += Ob;
            }
            return;
        }
        // Partial block (lanes below Ob, as for the last channel block): only lanes floats per row
        // are written, so output channels past the block's end are never touched.
        for (int r = 0; r < rows; r++)
        {
            float* o = (float*)((byte*)outp + (long)r * oc * 4);
            float* a = addp == null ? null : (float*)((byte*)addp + (long)r * oc * 4);
            int l = 0;
            // Partial block: 4-lane vector steps, then scalar for the remaining lanes.
            for (; l + 4 <= lanes; l += 4)
            {
                var v = LdSse(part + l);
                if (a != null) v = Sse.Add(v, LdSse(a + l));
                Sse.Store(o + l, ActSse(v, act));
            }
            for (int l2 = l; l2 < lanes; l2++)
                o[l2] = ActS(a != null ? part[l2] + a[l2] : part[l2], act);
            // part still advances by a full Ob, because the tile rows are stored at full width
            // even when fewer lanes are valid.
            part += Ob;
        }
    }

    /// <summary>
    /// Computes 1×1 convolution for fullRows input rows, taken six at a time: each group reads six
    /// rows of ic channels and produces six output rows for one block of output channels. Weights
    /// are ic rows of Ob floats, and part is a scratch tile of six rows that StoreSse reads.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Pointwise6x16StripSse(float* sp, int fullRows, int ic,
        float* wb, float* bb, float* outp, float* addp, int oc, int lanes, ActivationKind act, float* part)
    {
        // The direct-store shortcuts need a full block, no residual and either no activation or
        // ReLU. In all other cases the sums go through part.
        bool fastNone = lanes == Ob && addp == null && act == ActivationKind.None;
        bool fastRelu = lanes == Ob && addp == null && act == ActivationKind.Relu;
        for (int r = 0; r < fullRows; r += 6)
        {
            // Six consecutive input rows of this strip.
            float* a0 = sp + (long)r * ic, a1 = a0 + ic, a2 = a1 + ic, a3 = a2 + ic, a4 = a3 + ic, a5 = a4 + ic;
            // o is output row r of this block, counted in floats here, whereas the residual offset
            // below is counted in bytes.
            float* o = outp + (long)r * oc;
            // 16 output channels in two 8-wide halves; each half keeps 6 rows × 2 Vector128 accumulators.
            for (int ch = 0; ch < Ob; ch += 8)
            {
                // Accumulators start at the bias.
                var s0 = LdSse(bb + ch + 0); var s1 = LdSse(bb + ch + 4);
                // Twelve accumulators: rows 0–5 map to s, t, u, y, w, z, each with a low and high
                // four-channel half, and all start from the same bias.
                var t0 = s0; var t1 = s1; var u0 = s0; var u1 = s1;
                var y0 = s0; var y1 = s1; var w0 = s0; var w1 = s1;
                var z0 = s0; var z1 = s1;
                // Each input channel's weights take Ob floats, so the ×2 step moves wv by 2·Ob and
                // the remainder step by Ob.
                float* wv = wb + ch;
                int c = 0;
                // K unrolled ×2; one multiply-add per lane per input channel, in channel order.
                for (; c + 2 <= ic; c += 2, wv += Ob * 2)
                {
                    var W0 = LdSse(wv + 0);
                    var W1 = LdSse(wv + 4);
                    var A = Vector128.Create(a0[c]); s0 = MadSse(s0, A, W0); s1 = MadSse(s1, A, W1);
                    A = Vector128.Create(a1[c]); t0 = MadSse(t0, A, W0); t1 = MadSse(t1, A, W1);
                    A = Vector128.Create(a2[c]); u0 = MadSse(u0, A, W0); u1 = MadSse(u1, A, W1);
                    A = Vector128.Create(a3[c]); y0 = MadSse(y0, A, W0); y1 = MadSse(y1, A, W1);
                    A = Vector128.Create(a4[c]); w0 = MadSse(w0, A, W0); w1 = MadSse(w1, A, W1);
                    A = Vector128.Create(a5[c]); z0 = MadSse(z0, A, W0); z1 = MadSse(z1, A, W1);
                    W0 = LdSse(wv + Ob + 0);
                    W1 = LdSse(wv + Ob + 4);
                    A = Vector128.Create(a0[c + 1]); s0 = MadSse(s0, A, W0); s1 = MadSse(s1, A, W1);
                    A = Vector128.Create(a1[c + 1]); t0 = MadSse(t0, A, W0); t1 = MadSse(t1, A, W1);
                    A = Vector128.Create(a2[c + 1]); u0 = MadSse(u0, A, W0); u1 = MadSse(u1, A, W1);
                    A = Vector128.Create(a3[c + 1]); y0 = MadSse(y0, A, W0); y1 = MadSse(y1, A, W1);
                    A = Vector128.Create(a4[c + 1]); w0 = MadSse(w0, A, W0); w1 = MadSse(w1, A, W1);
                    A = Vector128.Create(a5[c + 1]); z0 = MadSse(z0, A, W0); z1 = MadSse(z1, A, W1);
                }
                // Handles an odd ic; with ic = 5, the unrolled loop covers channels 0–3 and this
                // loop covers channel 4.
                for (; c < ic; c++, wv += Ob)
                {
                    var W0 = LdSse(wv + 0);
                    var W1 = LdSse(wv + 4);
                    var A = Vector128.Create(a0[c]); s0 = MadSse(s0, A, W0); s1 = MadSse(s1, A, W1);
                    A = Vector128.Create(a1[c]); t0 = MadSse(t0, A, W0); t1 = MadSse(t1, A, W1);
                    A = Vector128.Create(a2[c]); u0 = MadSse(u0, A, W0); u1 = MadSse(u1, A, W1);
                    A = Vector128.Create(a3[c]); y0 = MadSse(y0, A, W0); y1 = MadSse(y1, A, W1);
                    A = Vector128.Create(a4[c]); w0 = MadSse(w0, A, W0); w1 = MadSse(w1, A, W1);
                    A = Vector128.Create(a5[c]); z0 = MadSse(z0, A, W0); z1 = MadSse(z1, A, W1);
                }
                // None/Relu without a residual store straight from the accumulators into the output;
                // every other case goes through part and the separate StoreSse pass.
                if (fastNone)
                {
                    // Output row k of the group starts at rp + k·oc.
                    float* rp = o + ch;
                    Sse.Store(rp + 0, s0); Sse.Store(rp + 4, s1);
                    Sse.Store(rp + oc + 0, t0); Sse.Store(rp + oc + 4, t1);
                    Sse.Store(rp + 2 * oc + 0, u0); Sse.Store(rp + 2 * oc + 4, u1);
                    Sse.Store(rp + 3 * oc + 0, y0); Sse.Store(rp + 3 * oc + 4, y1);
                    Sse.Store(rp + 4 * oc + 0, w0); Sse.Store(rp + 4 * oc + 4, w1);
                    Sse.Store(rp + 5 * oc + 0, z0); Sse.Store(rp + 5 * oc + 4, z1);
                }
                else if (fastRelu)
                {
                    var vz = Vector128<float>.Zero;
                    float* rp = o + ch;
                    Sse.Store(rp + 0, Sse.Max(s0, vz)); Sse.Store(rp + 4, Sse.Max(s1, vz));
                    Sse.Store(rp + oc + 0, Sse.Max(t0, vz)); Sse.Store(rp + oc + 4, Sse.Max(t1, vz));
                    Sse.Store(rp + 2 * oc + 0, Sse.Max(u0, vz)); Sse.Store(rp + 2 * oc + 4, Sse.Max(u1, vz));
                    Sse.Store(rp + 3 * oc + 0, Sse.Max(y0, vz)); Sse.Store(rp + 3 * oc + 4, Sse.Max(y1, vz));
                    Sse.Store(rp + 4 * oc + 0, Sse.Max(w0, vz)); Sse.Store(rp + 4 * oc + 4, Sse.Max(w1, vz));
                    Sse.Store(rp + 5 * oc + 0, Sse.Max(z0, vz)); Sse.Store(rp + 5 * oc + 4, Sse.Max(z1, vz));
                }
                else
                {
                    // Here part rows are 16 floats apart, and StoreSse steps through them by Ob,
                    // so the two strides must agree.
                    float* pp = part + ch;
                    Sse.Store(pp + 0, s0); Sse.Store(pp + 4, s1);
                    Sse.Store(pp + 16 + 0, t0); Sse.Store(pp + 16 + 4, t1);
                    Sse.Store(pp + 32 + 0, u0); Sse.Store(pp + 32 + 4, u1);
                    Sse.Store(pp + 48 + 0, y0); Sse.Store(pp + 48 + 4, y1);
                    Sse.Store(pp + 64 + 0, w0); Sse.Store(pp + 64 + 4, w1);
                    Sse.Store(pp + 80 + 0, z0); Sse.Store(pp + 80 + 4, z1);
                }
            }
            // Other activations and residual adds take the separate pass.
            if (!fastNone && !fastRelu)
                StoreSse(part, 6, o, addp == null ? null : (float*)((byte*)addp + (long)r * oc * 4), oc, lanes, act);
        }
    }

    /// <summary>
    /// Computes output row y for channel block blk. Rm gives the input row for each (output row,
    /// kernel row) pair and Cm gives the input column for each (output column, kernel column) pair,
    /// with negatives meaning padding. Output columns are processed in groups of six: a pointer
    /// table is built, a tile kernel is run, and StoreSse stores the results.
    /// </summary>
    internal static unsafe void DenseRowSse(in DenseArgs a, int y, int blk, float* orow, float* arow)
    {
        int Kh = a.Kh, Kw = a.Kw, Ic = a.Ic, Ow = a.Ow, Oc = a.Oc;
        // taps is the number of floats one kernel row covers for one output column; in NHWC,
        // adjacent columns make this a single run.
        int taps = Kw * Ic;
        // ptr[p*6 + j] = taps of kernel row p for output column n0 + j; padded rows point at PadVec.
        float** ptr = stackalloc float*[6 * Kh];
        // Scratch tile of six output columns × Ob channels, refilled for each group.
        float* tile = stackalloc float[6 * Ob];
        // Gathered-tap scratch for columns whose taps are not one contiguous run: per-thread buffer, taken on first need.
        float* strips = (float*)0;
        // Each block's weights take Kh·taps·Ob floats, and the offset is computed in bytes with
        // long arithmetic.
        float* W = (float*)((byte*)a.W + (long)blk * Kh * taps * Ob * 4);
        float* bb = a.Bias + (nint)blk * Ob;
        // Lanes valid in this block: a full Ob, except for the last block, which gets Oc − blk·Ob,
        // for example 8 when only 8 channels remain.
        int bw = Math.Min(Ob, Oc - blk * Ob);
        for (int n0 = 0; n0 < Ow; n0 += 6)
        {
            // With Ow = 13, the groups start at 0, 6 and 12, and the last group has T = 1.
            int T = Math.Min(6, Ow - n0);
            for (int p = 0; p < Kh; p++)
            {
                int iy = a.Rm[y * Kh + p];
                for (int j = 0; j < 6; j++)
                {
                    // Slots past the last valid column repeat column T − 1, so the tile kernel
                    // always gets six readable pointers. Their results fall in tile rows that
                    // StoreSse does not store.
                    int tj = Math.Min(j, T - 1);
                    int* r = a.Cm + (long)(n0 + tj) * Kw;
                    int ix0 = r[0];
                    float* tap;
                    // A padded kernel row points its whole run of taps floats at PadVec, so PadVec
                    // must hold at least taps floats.
                    if (iy < 0)
                        tap = a.PadVec; // padded kernel row
                    else if (ix0 >= 0 && r[Kw - 1] == ix0 + Kw - 1)
                        tap = a.Src + ((long)iy * a.Iw + ix0) * Ic; // contiguous in-bounds run
                    else
                    {
                        // One slot per table entry (6·Kh of them), so gathered runs in the same
                        // group never overwrite one another.
                        if (strips == (float*)0) strips = Pinned(ref t_runs, 6 * Kh * taps);
                        tap = strips + (p * 6 + j) * taps;
                        for (int tw = 0; tw < Kw; tw++)
                        {
                            int ix = r[tw];
                            // A padded column copies Ic floats from PadVec in place of input
                            // pixels.
                            float* s = (ix < 0 ? a.PadVec : a.Src + ((long)iy * a.Iw + ix) * Ic);
                            Buffer.MemoryCopy(s, tap + tw * Ic, Ic * 4L, Ic * 4L);
                        }
                    }
                    ptr[p * 6 + j] = tap;
                }
            }
            // orow holds one NHWC output row; this is column n0 at the first channel of the block.
            long o = (long)n0 * Oc + (long)blk * Ob;
            // With one or two valid columns, TileSseTail12 receives T; otherwise TileSseK runs on
            // the full six-entry table. Both use a weight stride of taps·Ob per kernel row.
            if (T <= 2) TileSseTail12(ptr, 6, T, Kh, taps, (long)taps * Ob, W, bb, tile, Ob);
            else TileSseK(ptr, 6, Kh, taps, (long)taps * Ob, W, bb, tile, Ob);
            float* t = tile;
            int rtiles = T;
            float* op = orow + o;
            float* ap = arow == null ? null : arow + o;
            // Stores T rows and bw lanes with a row stride of Oc, adding the residual row at the
            // same offset.
            StoreSse(t, rtiles, op, ap, Oc, bw, a.Act);
        }
    }

    internal static void GemmSse(ReadOnlySpan<float> a, int m, int k, Span<float> dst, int n,
        NhwcConvPlan kp, ActivationKind act)
    {
        // Treats the m×k input as m pixels of k channels and runs it through the 1×1 convolution
        // path.
        Conv1x1Sse(a, m, k, dst, n, kp, default, act);
    }

    // Residual add and activation for four channels, then store.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void DwStore4Sse(float* o, float* ad, int off, Vector128<float> acc, ActivationKind act)
    {
        // The residual is added before the activation, as in StoreSse.
        if (ad != null) acc = Sse.Add(acc, LdSse(ad + off));
        Sse.Store(o + off, ActSse(acc, act));
    }

    /// <summary>
    /// Depthwise convolution over a run of four outputs. rows[p] points at the input pixel that
    /// kernel row p reads for the first output, ps is the float step between neighbouring outputs'
    /// inputs, weights are laid out kh × kw × c, and outputs are c floats apart. For example, with
    /// c = 40, channels 0–31 go through two 16-wide blocks and channels 32–39 through two 4-wide
    /// groups. If c is not a multiple of 4, the last c mod 4 channels are not written here.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void DwRunSse(float** rows, int kh, int kw, int c, int ps,
        float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        int ch = 0;
        for (; ch + Ob <= c; ch += Ob) // 16 channels at a time, two output pairs
        {
            DwRun2x16Sse(rows, kh, kw, c, ps, ch, w, b, o, ad, act);
            // Second output pair: advance the row pointers by two output steps, then restore them.
            for (int p = 0; p < kh; p++) { float** rp = rows + p; *rp = (float*)*rp + 2 * ps; }
            // Outputs 2 and 3, and their residuals, start 2·c floats after output 0.
            DwRun2x16Sse(rows, kh, kw, c, ps, ch, w, b, o + 2 * c, ad == null ? null : ad + 2 * c, act);
            for (int p = 0; p < kh; p++) { float** rp = rows + p; *rp = (float*)*rp - 2 * ps; }
        }
        // Each 4-channel group also writes four outputs, so both loops cover the same four output
        // pixels.
        for (; ch + 4 <= c; ch += 4) DwRun4x4Sse(rows, kh, kw, c, ps, ch, w, b, o, ad, act);
    }

    // Two neighbouring outputs (ps apart in the input) × 16 channels, accumulators starting at the bias.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void DwRun2x16Sse(float** rows, int kh, int kw, int c, int ps, int ch,
        float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        var v0 = LdSse(b + ch); var v1 = LdSse(b + ch + 4); var v2 = LdSse(b + ch + 8); var v3 = LdSse(b + ch + 12);
        var u0 = v0; var u1 = v1; var u2 = v2; var u3 = v3;
        // The kw == 3 path is the general loop unrolled over three kernel columns, with the same
        // arithmetic in the same order.
        if (kw == 3)
        {
            for (int p = 0; p < kh; p++)
            {
                // x1 is the second output's input, ps floats on. Stepping one kernel column moves
                // one NHWC pixel, which is c floats.
                float* x0 = rows[p] + ch, x1 = x0 + ps;
                // Weight row p starts at p·kw·c, with kw equal to 3 here.
                float* wt = w + (long)p * 3 * c + ch;
                var wv = LdSse(wt); v0 = MadSse(v0, LdSse(x0), wv); u0 = MadSse(u0, LdSse(x1), wv);
                wv = LdSse(wt + 4); v1 = MadSse(v1, LdSse(x0 + 4), wv); u1 = MadSse(u1, LdSse(x1 + 4), wv);
                wv = LdSse(wt + 8); v2 = MadSse(v2, LdSse(x0 + 8), wv); u2 = MadSse(u2, LdSse(x1 + 8), wv);
                wv = LdSse(wt + 12); v3 = MadSse(v3, LdSse(x0 + 12), wv); u3 = MadSse(u3, LdSse(x1 + 12), wv);
                x0 += c; x1 += c; wt += c;
                wv = LdSse(wt); v0 = MadSse(v0, LdSse(x0), wv); u0 = MadSse(u0, LdSse(x1), wv);
                wv = LdSse(wt + 4); v1 = MadSse(v1, LdSse(x0 + 4), wv); u1 = MadSse(u1, LdSse(x1 + 4), wv);
                wv = LdSse(wt + 8); v2 = MadSse(v2, LdSse(x0 + 8), wv); u2 = MadSse(u2, LdSse(x1 + 8), wv);
                wv = LdSse(wt + 12); v3 = MadSse(v3, LdSse(x0 + 12), wv); u3 = MadSse(u3, LdSse(x1 + 12), wv);
                x0 += c; x1 += c; wt += c;
                wv = LdSse(wt); v0 = MadSse(v0, LdSse(x0), wv); u0 = MadSse(u0, LdSse(x1), wv);
                wv = LdSse(wt + 4); v1 = MadSse(v1, LdSse(x0 + 4), wv); u1 = MadSse(u1, LdSse(x1 + 4), wv);
                wv = LdSse(wt + 8); v2 = MadSse(v2, LdSse(x0 + 8), wv); u2 = MadSse(u2, LdSse(x1 + 8), wv);
                wv = LdSse(wt + 12); v3 = MadSse(v3, LdSse(x0 + 12), wv); u3 = MadSse(u3, LdSse(x1 + 12), wv);
            }
        }
        else
        {
            for (int p = 0; p < kh; p++)
            {
                float* x0 = rows[p] + ch, x1 = x0 + ps;
                float* wt = w + (long)p * kw * c + ch;
                for (int tw = 0; tw < kw; tw++, x0 += c, x1 += c, wt += c)
                {
                    var wv = LdSse(wt); v0 = MadSse(v0, LdSse(x0), wv); u0 = MadSse(u0, LdSse(x1), wv);
                    wv = LdSse(wt + 4); v1 = MadSse(v1, LdSse(x0 + 4), wv); u1 = MadSse(u1, LdSse(x1 + 4), wv);
                    wv = LdSse(wt + 8); v2 = MadSse(v2, LdSse(x0 + 8), wv); u2 = MadSse(u2, LdSse(x1 + 8), wv);
                    wv = LdSse(wt + 12); v3 = MadSse(v3, LdSse(x0 + 12), wv); u3 = MadSse(u3, LdSse(x1 + 12), wv);
                }
            }
        }
        DwStore4Sse(o, ad, ch, v0, act);
        DwStore4Sse(o, ad, ch + 4, v1, act);
        DwStore4Sse(o, ad, ch + 8, v2, act);
        DwStore4Sse(o, ad, ch + 12, v3, act);
        // The second output and its residual row are c floats after the first.
        o += c;
        if (ad != null) ad += c;
        DwStore4Sse(o, ad, ch, u0, act);
        DwStore4Sse(o, ad, ch + 4, u1, act);
        DwStore4Sse(o, ad, ch + 8, u2, act);
        DwStore4Sse(o, ad, ch + 12, u3, act);
    }

    // Four neighbouring outputs (ps apart in the input) × 4 channels.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void DwRun4x4Sse(float** rows, int kh, int kw, int c, int ps, int ch,
        float* w, float* b, float* o, float* ad, ActivationKind act)
    {
        // All four outputs start from the same bias vector.
        var v0 = LdSse(b + ch); var v1 = v0; var v2 = v0; var v3 = v0;
        for (int p = 0; p < kh; p++)
        {
            float* x = rows[p] + ch;
            float* wt = w + (long)p * kw * c + ch;
            for (int tw = 0; tw < kw; tw++, x += c, wt += c)
            {
                var wv = LdSse(wt);
                v0 = MadSse(v0, LdSse(x), wv);
                // Output k reads its input at x + k·ps and shares the weight vector wv.
                v1 = MadSse(v1, LdSse(x + ps), wv);
                v2 = MadSse(v2, LdSse(x + 2 * ps), wv);
                v3 = MadSse(v3, LdSse(x + 3 * ps), wv);
            }
        }
        // Output k is stored at k·c + ch, and its residual is read at the same offset.
        DwStore4Sse(o, ad, ch, v0, act);
        DwStore4Sse(o, ad, c + ch, v1, act);
        DwStore4Sse(o, ad, 2 * c + ch, v2, act);
        DwStore4Sse(o, ad, 3 * c + ch, v3, act);
    }
}
