using System.Buffers;
using System.Numerics;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

// Drivers of the NHWC convolution paths: depthwise, Winograd F(4x4,3x3), the SSE 1x1 strip and the
// conv with a fused 2x2 max pool. The per-row and per-tile kernels they call live in Nhwc.2-8.
internal static partial class Nhwc
{
    /// <summary>Depthwise conv: one work item per (image, output row), each run by <see cref="DwRow"/>.</summary>
    internal static unsafe void Depthwise(ReadOnlySpan<float> src, int ih, int iw, int c, Span<float> dst, int oh, int ow,
        int kh, int kw, int sw, int[] rm, int[] cm, float[] padVec, float padValue, NhwcConvPlan kp,
        ReadOnlySpan<float> add, ActivationKind act, int batch)
    {
        // Pad rows are read like source rows, so the pad row spans a whole source row.
        var padRow = PadRented(iw * c + Ob, padValue);
        try
        {
            fixed (float* sp = src, dp = dst, ap = add, wp = kp.W, bp = kp.Bias, pv = padVec, pr = padRow)
            fixed (int* rmp = rm, cmp = cm)
            {
                // Kernel rows lying wholly in zero padding add nothing and may be skipped.
                var args = new DwArgs(sp, dp, add.IsEmpty ? null : ap, wp, bp, pv, pr, rmp, cmp, iw, c, oh, ow, kh, kw, sw,
                    (long)ih * iw * c, (long)oh * ow * c, padValue == 0f, act);
                For(batch * oh, (long)batch * oh * ow * c * kh * kw, t => DwRow(in args, t));
            }
        }
        finally { ArrayPool<float>.Shared.Return(padRow); }
    }

    /// <summary>3x3 stride-1 conv through Winograd F(4x4,3x3): per 4x4 output tile, transform the
    /// 6x6 input patch (<see cref="InputTransform"/>), multiply each of its 36 planes by the packed
    /// <c>U</c> panels and scatter the inverse transform with bias, residual and activation.</summary>
    internal static unsafe void WinogradConv(ReadOnlySpan<float> src, int ih, int iw, int ic, Span<float> dst, int oh, int ow, int oc,
        ConvP p, NhwcConvPlan kp, ReadOnlySpan<float> add)
    {
        int nb = (oc + Ob - 1) / Ob, tw = (ow + 3) / 4, nTiles = (oh + 3) / 4 * tw;
        var padVec = PadRented(ic, p.PadValue);
        bool reflect = p.PadMode == PadMode.Reflect, avx = UseAvx, avx512 = UseAvx512;
        int padT = p.Pads[0], padL = p.Pads[1];
        try
        {
            fixed (float* sp0 = src, dp0 = dst, ap0 = add, u0 = kp.WinoU, b0 = kp.Bias, pv0 = padVec)
            {
                float* sp = sp0, dp = dp0, ap = add.IsEmpty ? null : ap0, u = u0, bias = b0, pv = pv0;
                For(nTiles, (long)nTiles * 36 * ic * nb * Ob, tile =>
                {
                    float** ptrs = stackalloc float*[36];
                    float* tmp = stackalloc float[16 * Ob];
                    float* v = Pinned(ref t_wgV, 36 * ic);
                    float* m = Pinned(ref t_wgM, 36 * nb * Ob);
                    int ty = tile / tw, tx = tile % tw;
                    for (int r = 0; r < 6; r++)
                    {
                        int yy = SrcIdx(ty * 4 - padT + r, ih, reflect);
                        for (int q = 0; q < 6; q++)
                        {
                            int xx = SrcIdx(tx * 4 - padL + q, iw, reflect);
                            ptrs[r * 6 + q] = yy < 0 || xx < 0 ? pv : sp + ((long)yy * iw + xx) * ic;
                        }
                    }
                    InputTransform(ptrs, ic, v, ic);
                    // M[xi][ob][lane] = Σci V[xi][ci] · U[xi][ob][ci][lane]
                    int vl = Vector<float>.Count;
                    for (int xi = 0; xi < 36; xi++)
                        for (int ob = 0; ob < nb; ob++)
                        {
                            float* ub = u + ((long)xi * nb + ob) * ic * Ob, vr = v + xi * ic, mo = m + (xi * nb + ob) * Ob;
                            for (int l = 0; l < Ob; l += vl)
                            {
                                var acc = Vector<float>.Zero;
                                for (int ci = 0; ci < ic; ci++) acc += new Vector<float>(vr[ci]) * Simd.VectorLoad(ub + ci * Ob + l);
                                Simd.VectorStore(mo + l, acc);
                            }
                        }
                    for (int ob = 0; ob < nb; ob++)
                        WinoOutput(m + ob * Ob, nb * Ob, 0, 1, tile, tw, oh, ow, oc, ob * Ob, bias + ob * Ob, dp, ap, 0, p.Act, tmp, avx, avx512);
                });
            }
        }
        finally { ArrayPool<float>.Shared.Return(padVec); }
    }

    /// <summary>1x1 stride-1 conv on SSE hosts: <paramref name="rows"/> pixels of <paramref name="ic"/>
    /// channels through <see cref="Pointwise6x16StripSse"/>, six pixels per strip step.</summary>
    internal static unsafe void Conv1x1Sse(ReadOnlySpan<float> src, int rows, int ic, Span<float> dst, int oc, NhwcConvPlan kp,
        ReadOnlySpan<float> add, ActivationKind act)
    {
        int nb = kp.Blocks, strips = (rows + 5) / 6;
        fixed (float* sp0 = src, dp0 = dst, ap0 = add, wp0 = kp.W, bp0 = kp.Bias)
        {
            float* sp = sp0, dp = dp0, ap = add.IsEmpty ? null : ap0, wp = wp0, bp = bp0;
            For(strips * nb, (long)rows * ic * oc, t =>
            {
                int s = t / nb, blk = t % nb, r = s * 6, n = Math.Min(6, rows - r);
                int lanes = Math.Min(Ob, oc - blk * Ob);
                float* part = stackalloc float[6 * Ob];
                float* wb = wp + (long)blk * ic * Ob, bb = bp + blk * Ob;
                long o = (long)r * oc + blk * Ob;
                if (n == 6)
                {
                    Pointwise6x16StripSse(sp + (long)r * ic, 6, ic, wb, bb, dp + o, ap == null ? null : ap + o, oc, lanes, act, part);
                    return;
                }
                // A short last strip runs on six copies of its rows (the last one repeated) and
                // stores only its own rows.
                float[] tin = ArrayPool<float>.Shared.Rent(6 * ic), tout = ArrayPool<float>.Shared.Rent(6 * Ob);
                try
                {
                    fixed (float* ti = tin, to = tout)
                    {
                        for (int i = 0; i < 6; i++) Copy(sp + (long)(r + Math.Min(i, n - 1)) * ic, ti + i * ic, ic);
                        Pointwise6x16StripSse(ti, 6, ic, wb, bb, to, null, Ob, Ob, ActivationKind.None, part);
                        StoreSse(to, n, dp + o, ap == null ? null : ap + o, oc, lanes, act);
                    }
                }
                finally
                {
                    ArrayPool<float>.Shared.Return(tin);
                    ArrayPool<float>.Shared.Return(tout);
                }
            });
        }
    }

    /// <summary>Conv followed by its fused 2x2 stride-2 max pool (<see cref="ConvP.Pool"/>);
    /// <paramref name="oh"/> and <paramref name="ow"/> are the pooled output's.</summary>
    public static void ConvPool(ReadOnlySpan<float> src, int ih, int iw, int ic, Span<float> dst, int oh, int ow, int oc, ConvP p, NhwcConvPlan kp)
    {
        int ch = oh * 2, cw = ow * 2;
        var conv = ArrayPool<float>.Shared.Rent(ch * cw * oc);
        try
        {
            Span<float> c = conv.AsSpan(0, ch * cw * oc);
            Conv(src, ih, iw, ic, c, ch, cw, oc, p, kp, default);
            MaxPool(c, ch, cw, oc, dst, oh, ow, p.Pool!);
        }
        finally { ArrayPool<float>.Shared.Return(conv); }
    }
}
