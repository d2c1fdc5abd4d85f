/*
 * Chooses instruction-set paths from hardware support and environment variables, bundles the raw
 * pointers and sizes that the NHWC convolution kernels take, and runs a Winograd F(4x4,3x3)
 * convolution along with an NHWC average pool. WinogradGrouped works through the output tiles in
 * chunks of up to tg. For each chunk it runs three parallel passes in a fixed order: it gathers
 * and input-transforms tiles into V, multiplies V against the pre-transformed weights U into M,
 * and inverse-transforms M into the destination. Each pass reads what the one before it wrote, so
 * they cannot overlap. The V and M scratch buffers are reused by every chunk.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

// NHWC Winograd F(4x4,3x3) via Y = Ap^T[(G Gp^T) ⊙ (Bp^T d B)]Ap with 6x6 tiles/4x4 outputs.
// V/M scratch lives in .NET GC memory (pinned per call).
internal static partial class Nhwc
{
    /// <summary>
    /// AVX-512 is used only when the CPU supports it and neither environment variable is set to
    /// "0"; any other value, or no value, leaves it on.
    /// </summary>
    internal static bool UseAvx512 = Avx512F.IsSupported
        && Environment.GetEnvironmentVariable("GCDRNET_AVX512") != "0"
        && Environment.GetEnvironmentVariable("DOTNET_EnableAVX512F") != "0";
    internal static bool UseNeon = AdvSimd.Arm64.IsSupported;
    internal static bool UsePacked = PackedSimd.IsSupported;
    /// <summary>
    /// Winograd stays enabled unless the variable is exactly "0".
    /// </summary>
    internal static readonly bool s_winograd = Environment.GetEnvironmentVariable("GCDRNET_WINOGRAD") != "0";

    // Kernel transform matrix G for F(4x4,3x3).
    internal static readonly double[,] s_g =
    {
        { 0.25, 0, 0 },
        { -1.0 / 6, -1.0 / 6, -1.0 / 6 },
        { -1.0 / 6, 1.0 / 6, -1.0 / 6 },
        { 1.0 / 24, 1.0 / 12, 1.0 / 6 },
        { 1.0 / 24, -1.0 / 12, 1.0 / 6 },
        { 0, 0, 1 },
    };

    /// <summary>
    /// Carries the pointers and sizes for one dense convolution. It holds raw pointers only, so the
    /// caller keeps the memory they point into alive and fixed while any copy is in use.
    /// </summary>
    internal readonly unsafe struct DenseArgs
    {
        public readonly float* Src;
        public readonly float* W;
        public readonly float* Bias;
        public readonly float* PadVec;
        /// <summary>
        /// Rm and Cm map each output row or column and kernel tap to a source index; going by
        /// AvgPool's use of such maps, a negative entry marks a tap that falls in the padding.
        /// </summary>
        public readonly int* Rm;
        public readonly int* Cm;
        public readonly int Iw;
        public readonly int Ic;
        public readonly int Ow;
        public readonly int Oc;
        public readonly int Kh;
        public readonly int Kw;
        public readonly int Nb;
        public readonly ActivationKind Act;
        public readonly bool Avx;
        /// <summary>The packed weights, as the fused row kernels name them.</summary>
        public float* Wp => W;
        /// <summary>For a conv over a resized input: ReLU the resized value first.</summary>
        public bool PreRelu { get; init; }
        /// <summary>For a conv over a resized input: add the skip row, held in the destination row, first.</summary>
        public bool PreSkip { get; init; }

        public DenseArgs(float* src, float* w, float* bias, float* padVec, int* rm, int* cm, int iw, int ic, int ow, int oc,
            int kh, int kw, int nb, ActivationKind act, bool avx)
        {
            Src = src;
            W = w;
            Bias = bias;
            PadVec = padVec;
            Rm = rm;
            Cm = cm;
            Iw = iw;
            Ic = ic;
            Ow = ow;
            Oc = oc;
            Kh = kh;
            Kw = kw;
            Nb = nb;
            Act = act;
            Avx = avx;
        }

        /// <summary>
        /// Builds a new value through the constructor, so PreRelu and PreSkip on the copy are false
        /// whatever they were on this one.
        /// </summary>
        public DenseArgs WithSrc(float* s) => new(s, W, Bias, PadVec, Rm, Cm, Iw, Ic, Ow, Oc, Kh, Kw, Nb, Act, Avx);
    }

    /// <summary>
    /// Immutable bundle of pointers, sizes and flags for a row kernel. As with DenseArgs, it owns
    /// none of the memory it points to.
    /// </summary>
    internal readonly unsafe struct DwArgs
    {
        public readonly float* Sp;
        public readonly float* Dp;
        public readonly float* Ap;
        public readonly float* Wp;
        public readonly float* Bp;
        public readonly float* Pv;
        public readonly float* PadRow;
        public readonly int* Rm;
        public readonly int* Cm;
        public readonly int Iw;
        public readonly int C;
        public readonly int Oh;
        public readonly int Ow;
        public readonly int Kh;
        public readonly int Kw;
        public readonly int Sw;
        public readonly long InImg;
        public readonly long OutImg;
        public readonly bool ClipRows;
        public readonly ActivationKind Act;

        public DwArgs(float* sp, float* dp, float* ap, float* wp, float* bp, float* pv, float* padRow, int* rm, int* cm,
            int iw, int c, int oh, int ow, int kh, int kw, int sw, long inImg, long outImg, bool clipRows, ActivationKind act)
        {
            Sp = sp;
            Dp = dp;
            Ap = ap;
            Wp = wp;
            Bp = bp;
            Pv = pv;
            PadRow = padRow;
            Rm = rm;
            Cm = cm;
            Iw = iw;
            C = c;
            Oh = oh;
            Ow = ow;
            Kh = kh;
            Kw = kw;
            Sw = sw;
            InImg = inImg;
            OutImg = outImg;
            ClipRows = clipRows;
            Act = act;
        }
    }

    internal readonly unsafe struct WinoArgs
    {
        public readonly float* Src;
        public readonly float* U;
        public readonly float* Bias;
        public readonly float* PadVec;
        public readonly int Ih;
        public readonly int Iw;
        public readonly int Ic;
        public readonly int Oh;
        public readonly int Ow;
        public readonly int Oc;
        public readonly int Tw;
        public readonly int T;
        public readonly int Nb;
        public readonly int PadT;
        public readonly int PadL;
        public readonly bool Reflect;
        public readonly bool Avx;
        public readonly bool Avx512;
        public readonly bool Pk;
        public readonly bool Sse;
        public readonly ActivationKind Act;

        public WinoArgs(float* src, float* u, float* bias, float* padVec, int ih, int iw, int ic, int oh, int ow, int oc,
            int nb, ConvP p)
        {
            Src = src;
            U = u;
            Bias = bias;
            PadVec = padVec;
            Ih = ih;
            Iw = iw;
            Ic = ic;
            Oh = oh;
            Ow = ow;
            Oc = oc;
            Nb = nb;
            // Tiles across one output row, rounded up: for example ow = 10 gives (10 + 3) / 4 = 3
            // tiles.
            Tw = (ow + 3) / 4;
            Avx512 = UseAvx512;
            Avx = UseAvx;
            Pk = UsePacked;
            Sse = UseSse;
            // Tiles per chunk: a multiple of the kernel's row block, sized to the per-ISA scratch budget.
            int rows = Avx512 ? Avx512Tile : Pk ? 4 : 6;
            int budget = Avx512 ? 16384 : UseNeon ? 4096 : Sse ? 32768 : 65536;
            // Rounds the per-tile budget down to a multiple of rows, then keeps it between rows
            // and the largest multiple of rows not above 60. Example: on the NEON branch with rows
            // 6 and ic = 32, 4096 / 1152 = 3, which rounds down to 0 and is clamped up to 6. On
            // the SSE branch with ic = 32, 32768 / 1152 = 28, which rounds to 24.
            T = Math.Clamp(budget / (36 * ic) / rows * rows, rows, 60 / rows * rows);
            PadT = p.Pads[0];
            PadL = p.Pads[1];
            Reflect = p.PadMode == PadMode.Reflect;
            Act = p.Act;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void InputTransform512(float** d, int ic, float* v, long vStride)
    {
        // The constants 4, 5 and 2 are the nonzero magnitudes of the B^T rows applied below.
        Vector512<float> bc = Vector512.Create(4f), cc = Vector512.Create(5f), ec = Vector512.Create(2f);
        // Holds the 6x6 result of the first pass (B^T d) for one 16-channel slice.
        Vector512<float>* t = stackalloc Vector512<float>[36];
        // Steps 16 channels at a time with no scalar tail, so ic must be a multiple of 16 here.
        for (int ci = 0; ci < ic; ci += 16)
        {
            for (int c = 0; c < 6; c++)
            {
                // d holds 36 row pointers in row-major 6x6 tile order, and d[r * 6 + c] is tile
                // row r, column c; this loads column c.
                Vector512<float> d0 = Vector512.Load((float*)d[c] + ci), d1 = Vector512.Load((float*)d[6 + c] + ci), d2 = Vector512.Load((float*)d[12 + c] + ci);
                Vector512<float> d3 = Vector512.Load((float*)d[18 + c] + ci), d4 = Vector512.Load((float*)d[24 + c] + ci), d5 = Vector512.Load((float*)d[30 + c] + ci);
                t[c] = bc * d0 - cc * d2 + d4;
                t[6 + c] = d3 + d4 - bc * (d1 + d2);
                t[12 + c] = d4 - d3 + bc * (d1 - d2);
                t[18 + c] = d4 - d2 + ec * (d3 - d1);
                t[24 + c] = d4 - d2 - ec * (d3 - d1);
                t[30 + c] = bc * d1 - cc * d3 + d5;
            }

            for (int r = 0; r < 6; r++)
            {
                Vector512<float> t0 = t[r * 6], t1 = t[r * 6 + 1], t2 = t[r * 6 + 2], t3 = t[r * 6 + 3], t4 = t[r * 6 + 4], t5 = t[r * 6 + 5];
                // Output element (r, k) goes to row r * 6 + k, with rows vStride floats apart, so
                // the caller picks the layout through vStride.
                float* vr = v + ci + r * 6 * vStride;
                Vector512.Store(bc * t0 - cc * t2 + t4, vr);
                Vector512.Store(t3 + t4 - bc * (t1 + t2), vr + vStride);
                Vector512.Store(t4 - t3 + bc * (t1 - t2), vr + 2 * vStride);
                Vector512.Store(t4 - t2 + ec * (t3 - t1), vr + 3 * vStride);
                Vector512.Store(t4 - t2 - ec * (t3 - t1), vr + 4 * vStride);
                Vector512.Store(bc * t1 - cc * t3 + t5, vr + 5 * vStride);

            }
        }
    }

    // Inverse transform of one 6x6 M tile (36 rows, mStride apart) into a 4x4 patch of Ob-wide outputs.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void OutputTransform512(float* m, long mStride, float* tmp)
    {
        // 4x6 intermediate for A^T m. The second pass reduces it to 4x4.
        Vector512<float>* t = stackalloc Vector512<float>[24];
        Vector512<float> ec = Vector512.Create(2f), fc = Vector512.Create(4f), hc = Vector512.Create(8f);
        for (int c = 0; c < 6; c++)
        {
            Vector512<float> m0 = Vector512.Load(m + c * mStride), m1 = Vector512.Load(m + (6 + c) * mStride), m2 = Vector512.Load(m + (12 + c) * mStride);
            Vector512<float> m3 = Vector512.Load(m + (18 + c) * mStride), m4 = Vector512.Load(m + (24 + c) * mStride), m5 = Vector512.Load(m + (30 + c) * mStride);
            // The shared sums and differences let the four A^T rows reuse two adds and two
            // subtracts per column.
            Vector512<float> p1 = m1 + m2, p2 = m1 - m2, p3 = m3 + m4, p4 = m3 - m4;
            t[c] = m0 + p1 + p3;
            t[6 + c] = p2 + ec * p4;
            t[12 + c] = p1 + fc * p3;
            t[18 + c] = p2 + hc * p4 + m5;
        }

        for (int r = 0; r < 4; r++)
        {
            Vector512<float> v0 = t[r * 6], v1 = t[r * 6 + 1], v2 = t[r * 6 + 2], v3 = t[r * 6 + 3], v4 = t[r * 6 + 4], v5 = t[r * 6 + 5];
            Vector512<float> p1 = v1 + v2, p2 = v1 - v2, p3 = v3 + v4, p4 = v3 - v4;
            // Output (r, k) is one 16-float vector stored at tmp + (r * 4 + k) * Ob, so tmp needs
            // room for 16 such rows.
            float* o = tmp + r * 4 * Ob;
            Vector512.Store(v0 + p1 + p3, o);
            Vector512.Store(p2 + ec * p4, o + Ob);
            Vector512.Store(p1 + fc * p3, o + 2 * Ob);
            Vector512.Store(p2 + hc * p4 + v5, o + 3 * Ob);
        }
    }

    internal static unsafe void WinogradGrouped(in WinoArgs a, float* dp, float* ap)
    {
        int ic = a.Ic, nb = a.Nb, tw = a.Tw, oh = a.Oh, ow = a.Ow, oc = a.Oc;
        // Counts whole 4x4 tiles over the output, rounding up in both directions.
        int nTiles = ((oh + 3) / 4) * tw;
        // The chunk size is a multiple of 6, at least 6 and at most nTiles rounded up to 6.
        // Example: ic = 64 with 100 tiles gives 524288 / 2304 = 227, which rounds to 222, and the
        // cap of 102 wins.
        int tg = Math.Clamp(524288 / (36 * ic) / 6 * 6, 6, (nTiles + 6 - 1) / 6 * 6);
        float* V = Pinned(ref t_wgV, 36 * tg * ic);
        float* M = Pinned(ref t_wgM, 36 * nb * tg * Ob);
        WinoArgs w = a;
        int g0 = 0;
        // Each chunk reuses V and M, so a chunk finishes all three passes before the next one
        // starts.
        while (g0 < nTiles)
        {
            int tn = Math.Min(tg, nTiles - g0);
            // Each task transforms up to 8 consecutive tiles.
            Par.For(0, (tn + 7) / 8, k =>
            {
                float** ptrs = stackalloc float*[36];
                int t0 = k * 8, t1 = Math.Min(tn, t0 + 8);
                for (int t = t0; t < t1; t++)
                {
                    int gTile = g0 + t, ty = gTile / tw, tx = gTile % tw;
                    // Top-left source pixel of the 6x6 input window, shifted back by the padding.
                    // It may be negative.
                    int iy0 = ty * 4 - w.PadT, ix0 = tx * 4 - w.PadL;
                    for (int r = 0; r < 6; r++)
                    {
                        int yy = SrcIdx(iy0 + r, w.Ih, w.Reflect);
                        for (int c = 0; c < 6; c++)
                        {
                            int xx = SrcIdx(ix0 + c, w.Iw, w.Reflect);
                            // Any tap that SrcIdx rejects (negative index) reads PadVec instead of
                            // the source, so a border tile needs no special handling.
                            ptrs[r * 6 + c] = yy < 0 || xx < 0 ? w.PadVec : w.Src + ((long)yy * w.Iw + xx) * ic;
                        }
                    }
                    // Writes the tile's 36 transformed rows at V + (xi * tg + t) * ic. V is
                    // therefore laid out as [position][tile][channel].
                    InputTransform(ptrs, ic, V + (long)t * ic, (long)tg * ic);
                }
            });
            // Tile-major: every (xi,ob) task multiplies all its tiles against one resident U block,
            // so U is streamed once per task.
            Par.For(0, 36 * nb, j =>
            {
                // Task j picks one of the 36 transform positions and one output-channel block.
                int xi = j / nb, ob = j % nb;
                float** rt = stackalloc float*[6];
                // Zero bias: the dot products are stored raw.
                float* zb = stackalloc float[Ob];
                new Span<float>(zb, Ob).Clear();
                // U and M are laid out as [position][block], matching the indexing into V.
                float* u = w.U + ((long)xi * nb + ob) * ic * Ob;
                float* vPack = V + (long)xi * tg * ic;
                float* mb = M + ((long)xi * nb + ob) * tg * Ob;
                for (int t = 0; t < tn; t += 6)
                {
                    int ts = Math.Min(6, tn - t);
                    for (int rr = 0; rr < 6; rr++)
                        rt[rr] = vPack + (long)(t + Math.Min(rr, ts - 1)) * ic;
                    TileNeonK(rt, 1, ic, u, zb, mb + (long)t * Ob, Ob);
                }
            });
            // Tasks cover Ob tiles each, rounded up. The last task passes the smaller remainder
            // count as Math.Min(Ob, tn - t0).
            int nOb = (tn + Ob - 1) / Ob;
            Par.For(0, nOb * nb, j =>
            {
                int ob = j % nb, t0 = j / nb * Ob;
                float* tmp = stackalloc float[256];
                // Starts at position 0 of output block ob for tile t0, and moves to the other
                // positions through the stride argument. Bias and activation are applied in this
                // pass because the products above were stored raw.
                WinoOutput(M + ((long)ob * tg + t0) * Ob, (long)nb * tg * 16, Ob, Math.Min(Ob, tn - t0),
                    g0 + t0, tw, oh, ow, oc, ob * Ob, w.Bias + ob * Ob, dp, ap, 0, w.Act, tmp, false, false);
            });
            g0 += tg;
        }
    }
    // AvgPool over NHWC. Each task owns one output row: sum the window into dst, then scale.
    public static unsafe void AvgPool(ReadOnlySpan<float> src, int ih, int iw, int c, Span<float> dst,
        int oh, int ow, PoolP p)
    {
        int kh = p.Kernel[0], kw = p.Kernel[1];
        // A negative entry marks a tap outside the input. With PadMode.Constant no reflection is
        // applied.
        int[] rm = Map(oh, kh, p.Strides[0], p.Pads[0], ih, PadMode.Constant), cm = Map(ow, kw, p.Strides[1], p.Pads[1], iw, PadMode.Constant);
        bool v = V128, incl = p.CountIncludePad;
        fixed (float* sb = &src.GetPinnableReference(), db = &dst.GetPinnableReference())
        {
            float* sp0 = sb, dp = db;
            // One task per output row. The second argument is the total work, summed over every
            // window tap.
            For(oh, (long)oh * ow * c * kh * kw, y =>
            {
                for (int x = 0; x < ow; x++)
                {
                    float* d = (float*)dp + ((long)y * ow + x) * c;
                    // Each output pixel is used as its own accumulator, so it must be cleared
                    // first.
                    Fill(d, c, 0f);
                    int ok = 0;
                    for (int i = 0; i < kh; i++)
                    {
                        int sy = rm[y * kh + i];
                        if (sy < 0)
                            continue;
                        for (int k2 = 0; k2 < kw; k2++)
                        {
                            int sx = cm[x * kw + k2];
                            if (sx < 0)
                                continue;
                            float* s = (float*)sp0 + ((long)sy * iw + sx) * c;
                            int ci = 0;
                            if (v)
                                for (; ci + 4 <= c; ci += 4)
                                    Vector128.Store(Vector128.Load(d + ci) + Vector128.Load(s + ci), d + ci);
                            for (; ci < c; ci++)
                                d[ci] += s[ci];
                            // Counts only the taps that fell inside the input.
                            ok++;
                        }
                    }

                    // Example: a 3x3 window at a corner with padding 1 has 4 taps inside; with
                    // CountIncludePad it divides by 9, without it by 4. Math.Max keeps a window
                    // lying fully in padding from dividing by zero, and that sum is 0.
                    float inv = 1f / (incl ? kh * kw : Math.Max(ok, 1));
                    int c0 = 0;
                    if (v)
                    {
                        Vector128<float> iv = Vector128.Create(inv);
                        for (; c0 + 4 <= c; c0 += 4)
                            Vector128.Store(Vector128.Load(d + c0) * iv, d + c0);
                    }

                    for (; c0 < c; c0++)
                        d[c0] *= inv;
                }
            });
        }
    }
}
