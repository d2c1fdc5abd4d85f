/*
 * NHWC float kernels for dense convolution, plain matrix multiply, bilinear resize and max
 * pooling, built around AVX-512 register tiles, plus helpers for source-index maps and
 * activations. Map turns output positions into source row/column indices, with -1 for zero
 * padding. Dense512Row and MaxPool512 read those maps to find input pixels. For a convolution,
 * Dense512 pins every buffer and packs them into DenseArgs, then spreads output rows over threads
 * through For and RowJob.Run. Each row goes to ConvRow, then Dense512Row, which gathers tap
 * pointers for ten output columns at a time. Tile512 accumulates from the bias into a 10×32
 * scratch block, and Epilogue512 adds the residual, applies the activation and writes the valid
 * columns and channels.
 */
using Sdcb.SimdOnnx.Engine;
using System;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.Threading.Tasks;

namespace Sdcb.SimdOnnx.Kernels;

internal static partial class Nhwc
{
    /// <summary>
    /// Avx512Tile is the number of output pixels in one tile and matches the ten pointer slots the
    /// tile kernels read per tap. Ob is the float width of one output-channel block, which is one
    /// 512-bit vector.
    /// </summary>
    internal const int Avx512Tile = 10, Ob = 16, Tile = 6;
    /// <summary>
    /// Because of ThreadStatic, each thread sees its own reference here, and it stays null until
    /// that thread assigns it.
    /// </summary>
    [ThreadStatic] private static float[]? t_padRow;
    [ThreadStatic] internal static float[]? t_band, t_runs;

    internal const int PkTile = 4, SseTile = 6;
    [ThreadStatic] internal static float[]? t_wino;
    internal const long NeonWinoUFloats = 131072L;
    [ThreadStatic] internal static float[]? t_wgV, t_wgM;

    internal static ParallelOptions PO => Par.Options;
    /// <summary>
    /// Requires both AVX2 and FMA, because Act8's HardSwish branch calls Fma directly.
    /// </summary>
    internal static bool UseAvx => Avx2.IsSupported && Fma.IsSupported;

    /// <summary>
    /// Runs body once for each index in [0, n). When the estimated work is below 32768, there is
    /// one item, or only one thread is configured, it runs on the calling thread. Otherwise it
    /// splits the range into min(threads, n) contiguous shards.
    /// </summary>
    internal static void For(int n, long work, Action<int> body)
    {
        int t = Par.Threads;
        if (work < 32768 || n == 1 || t == 1) { for (int i = 0; i < n; i++) body(i); return; }
        int shards = Math.Min(t, n);
        // Shard w covers [n·w/shards, n·(w+1)/shards), computed in long to avoid overflow. For
        // example, n=10 with 4 shards gives 0–2, 2–5, 5–7 and 7–10, so every index runs exactly
        // once.
        Par.For(0, shards, w => { for (int i = (int)((long)n * w / shards), e = (int)((long)n * (w + 1) / shards); i < e; i++) body(i); });
    }

    // ───── exact PyTorch 'reflect' semantics (no edge-replicate: symmetric at dim-1) ─────
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static int Reflect(int i, int dim)
    {
        // A dimension of length 0 or 1 has nowhere to mirror, so every index maps to 0.
        if (dim <= 1) return 0;
        while ((uint)i >= (uint)dim) i = i < 0 ? -i : 2 * dim - 2 - i;
        return i;
    }

    /// <summary>
    /// Returns an outLen×k table indexed [o·k+j] that holds the input index read by tap j of output
    /// o.
    /// </summary>
    internal static int[] Map(int outLen, int k, int stride, int pad, int inLen, PadMode mode)
    {
        int[] m = new int[outLen * k];
        FillMap(m, outLen, k, stride, pad, inLen, mode);
        return m;
    }
    private static void FillMap(int[] m, int outLen, int k, int stride, int pad, int inLen, PadMode mode)
    {
        for (int o = 0; o < outLen; o++)
            for (int j = 0; j < k; j++)
            {
                // For example, stride 1, pad 1, k=3 and inLen=5 give o=0 the taps -1,0,1. That
                // becomes -1,0,1 with zero padding and 1,0,1 with Reflect.
                int p = o * stride + j - pad;
                // The unsigned compare rejects both negative and too-large p in one test. Any
                // out-of-range index becomes -1 unless the mode is Reflect.
                m[o * k + j] = (uint)p < (uint)inLen ? p : (mode == PadMode.Reflect ? Reflect(p, inLen) : -1);
            }
    }

    // ───── scalar activation ─────
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static float ActS(float v, ActivationKind act) => act switch
    {
        ActivationKind.Swish => v / (1f + MathF.Exp(-v)),
        ActivationKind.HardSwish => v * MathF.Min(MathF.Max(v * (1f / 6f) + 0.5f, 0f), 1f),
        ActivationKind.Gelu => 0.5f * v * (1f + SimdMath.ErfScalar(v * 0.70710677f)),
        ActivationKind.Sigmoid => 1f / (1f + MathF.Exp(-v)),
        ActivationKind.Relu => MathF.Max(v, 0f),
        _ => v
    };
    // 8-lane vector activation
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector256<float> Act8(Vector256<float> v, ActivationKind act) => act switch
    {
        ActivationKind.Relu => Vector256.Max(v, Vector256<float>.Zero),
        ActivationKind.Sigmoid => SimdMath.SigmoidCore(v),
        ActivationKind.Gelu => SimdMath.GeluCore(v),
        ActivationKind.HardSwish => v * Vector256.Min(Vector256.Max(Fma.MultiplyAdd(v, Vector256.Create(1f / 6f), Vector256.Create(0.5f)), Vector256<float>.Zero), Vector256.Create(1f)),
        ActivationKind.Swish => v * SimdMath.SigmoidCore(v),
        _ => v
    };

    /// <summary>
    /// Carries the pinned pointers and shape for one Dense512 call, so its Run method can be passed
    /// to For as a single delegate.
    /// </summary>
    private sealed class RowJob
    {
        public unsafe Nhwc.DenseArgs args;
        public unsafe float* dp,ap;
        public int ow,oc,np; public bool hasAdd;
        /// <summary>
        /// Maps task index t to output row y = t/np. It then converts that row, offsetting the
        /// output and residual by y·ow·oc floats, and passes a null residual row when there is no
        /// residual.
        /// </summary>
        public unsafe void Run(int t){ int y=t/np; Nhwc.ConvRow(in args,y,dp+(long)y*ow*oc,ap!=null?ap+(long)y*ow*oc:null); }
    }
    // ───── AVX-512 dense conv: 10-row × 32-lane register blocking (20 acc + 2 B + bcast) ─────
    internal unsafe static void Dense512(System.ReadOnlySpan<float> src, int iw, int ic, System.Span<float> dst, int oh, int ow, int oc,
        int kh, int kw, int[] rm, int[] cm, float[] padVec, NhwcConvPlan kp, System.ReadOnlySpan<float> add, ActivationKind act)
    {
        // np is the number of 16-channel block pairs, rounded up. For example, nb=3 gives np=2.
        int kArea = kh * kw, nb = kp.Blocks, np = (nb + 1) / 2; bool hasAdd = !add.IsEmpty;
        Nhwc.RowJob job = new()
        {
            ow = ow,
            oc = oc,
            np = np,
            hasAdd = hasAdd
        };
        // Pinning an empty add span gives a null pointer, which RowJob.Run and Epilogue512 treat
        // as "no residual".
        fixed (float* spp = &src.GetPinnableReference(), dp = &dst.GetPinnableReference(), ap = &add.GetPinnableReference(),
               wp = kp.W, bias = kp.Bias, pv = padVec)
        fixed (int* prm = rm, pcm = cm)
        {
            job.args=new DenseArgs(spp,wp,bias,pv,prm,pcm,iw,ic,job.ow,job.oc,kh,kw,nb,act,true);
            job.dp = dp;
            job.ap = ap;
            // Schedules oh·np tasks. The work estimate divides the multiply-adds by 64 before
            // comparing against For's serial threshold.
            For(oh * job.np, (long)oh * job.ow * job.oc * kArea * ic / 64, job.Run);
        }
    }
    /// <summary>
    /// With AVX-512, blocks are taken in pairs because Dense512Row handles up to two 16-channel
    /// blocks at once. Otherwise each block goes to DenseRow.
    /// </summary>
    internal unsafe static void ConvRow(in Nhwc.DenseArgs a, int y, float* orow, float* arow)
    {
        if (UseAvx512)
        {
            for (int blk = 0; blk < a.Nb; blk += 2)
                Dense512Row(a, y, blk, orow, arow);
        }
        else
        {
            for (int blk = 0; blk < a.Nb; blk++)
                DenseRow(a, y, blk, orow, arow);
        }
    }

    /// <summary>
    /// Computes output row y for channel blocks blk and blk+1 (or only blk at the end), ten columns
    /// per tile.
    /// </summary>
    internal unsafe static void Dense512Row(in Nhwc.DenseArgs a, int y, int blk, float* orow, float* arow)
    {
        int kh = a.Kh, kw = a.Kw, kArea = kh * kw, ic = a.Ic, ow = a.Ow, oc = a.Oc;
        int nblk = Math.Min(2, a.Nb - blk);
        // Weights are laid out [block][tap][ic][16], so one block spans kArea·ic·16 floats. The
        // next block's slab is reached by adding this value.
        long wStep16 = (long)kArea * ic * Ob;
        // tap pointers: Avx512Tile output columns per kernel tap
        float** ptrs = stackalloc float*[Nhwc.Avx512Tile * kArea];
        // Scratch of ten rows × 32 floats. Tile512 writes it and Epilogue512 reads it with a row
        // stride of 32.
        float* part = stackalloc float[Nhwc.Avx512Tile * 2 * Ob];
        float* wb = a.W + blk * wStep16;
        float* bb = a.Bias + blk * Ob;
        // These are the valid channels in each block. For example, with oc=40 and blk=2, lanes0 =
        // min(16, 40-32) = 8, and lanes1 is 0 when there is no second block.
        int lanes0 = Math.Min(Ob, oc - blk * Ob), lanes1 = nblk == 2 ? Math.Min(Ob, oc - (blk + 1) * Ob) : 0;
        int* rm = a.Rm, cm = a.Cm;
        for (int x0 = 0; x0 < ow; x0 += Nhwc.Avx512Tile)
        {
            int tile = Math.Min(Nhwc.Avx512Tile, ow - x0);
            // A tile is contiguous when, for every column, the kw taps start in range and fall on
            // consecutive input columns. In NHWC those taps are then adjacent in memory. Any
            // out-of-range or wrapped tap selects the general branch below, which builds one
            // pointer per tap and sends padded taps to padVec.
            bool contig=kw>1; for(int r=0; r<tile && contig; r++){int* ccm=cm+(x0+r)*kw; contig=ccm[0]>=0; for(int j=1; j<kw; j++)contig&=ccm[j]==ccm[0]+j;}
            // In the contiguous case, each kernel row becomes a single tap of kw·ic channels.
            // Because the weights are tap-major, the same weight offsets still line up. A padded
            // row points at padVec, which is then read for kw·ic floats. Columns past the tile end
            // repeat the last valid column, so all ten slots stay readable.
            if(contig){for(int i=0; i<kh; i++){int rsrc=rm[y*kh+i]; for(int r=0; r<Nhwc.Avx512Tile; r++) ptrs[i*Nhwc.Avx512Tile+r]=rsrc>=0?a.Src+((long)rsrc*a.Iw+cm[(x0+System.Math.Min(r,tile-1))*kw])*ic:a.PadVec;} Tile512(ptrs, nblk, kh, kw * ic, wb, wStep16, bb, part);}
            else {for(int k=0; k<kArea; k++){int rsrc=rm[y*kh+k/kw]; for(int r=0; r<Nhwc.Avx512Tile; r++) {int csrc=cm[(x0+Math.Min(r,tile-1))*kw+k%kw]; ptrs[k*Nhwc.Avx512Tile+r]=rsrc>=0&&csrc>=0?a.Src+((long)rsrc*a.Iw+csrc)*ic:a.PadVec; }} Tile512(ptrs, nblk, kArea, ic, wb, wStep16, bb, part);}
            // The tile's first output pixel is x0 within the row, and this block pair's channels
            // start at blk·16.
            long outOff = (long)x0 * oc + blk * Ob;
            Epilogue512(part, tile, nblk, orow + outOff, arow != null ? arow + outOff : null, oc, lanes0, lanes1, a.Act);
        }
    }
    /// <summary>
    /// Multiplies the m×k row-major matrix a by the packed weights into the m×n matrix dst, with
    /// bias and activation, treating each row as a one-tap convolution.
    /// </summary>
    internal unsafe static void Gemm512(System.ReadOnlySpan<float> a, int m, int k, System.Span<float> dst, int n, NhwcConvPlan kp, ActivationKind act)
    {
        int nb = kp.Blocks, np = (nb + 1) / 2, tiles = (m + Nhwc.Avx512Tile - 1) / Nhwc.Avx512Tile;
        // Groups eight ten-row tiles per shard. For example, m=25 gives 3 tiles and 1 shard.
        int shards = (tiles + 8 - 1) / 8;
        long wStep16 = (long)k * Ob;
        float* ap, dp, wp, bp;
        fixed (float* pa = &a.GetPinnableReference(), pd = &dst.GetPinnableReference(), pw = kp.W, pb = kp.Bias)
        {
            ap = pa; dp = pd; wp = pw; bp = pb;
            For(shards * np, (long)m * n * k / 64, t =>
            {
                // Each task pairs one shard with one block pair: pi is the first block index of
                // the pair, and nblk drops to 1 for an odd final block.
                int sh = t / np, pi = t % np * 2, nblk = Math.Min(2, nb - pi);
                float** ptrs = stackalloc float*[Nhwc.Avx512Tile];
                float* part = stackalloc float[Nhwc.Avx512Tile * 2 * Ob];
                float* wb = wp + (long)pi * wStep16, bb = bp + pi * Ob;
                int lanes0 = Math.Min(Ob, n - pi * Ob), lanes1 = nblk == 2 ? Math.Min(Ob, n - (pi + 1) * Ob) : 0;
                // The last shard stops at the final tile rather than always covering eight.
                for (int ti = sh * 8, te = Math.Min(tiles, ti + 8); ti < te; ti++)
                {
                    int r0 = ti * Nhwc.Avx512Tile, mt = Math.Min(Nhwc.Avx512Tile, m - r0);
                    // Rows past m repeat the last valid row. For example, m=25 gives the last tile
                    // r0=20, mt=5, and slots 5–9 all point at row 24. Only mt rows are written
                    // back.
                    for (int r = 0; r < Nhwc.Avx512Tile; r++) ptrs[r] = ap + (long)(r0 + Math.Min(r, mt - 1)) * k;
                    // One tap with k channels, since each matrix row is already a full input
                    // vector.
                    Tile512(ptrs, nblk, 1, k, wb, wStep16, bb, part);
                    Epilogue512(part, mt, nblk, dp + (long)r0 * n + pi * Ob, null, n, lanes0, lanes1, act);
                }
            });
        }
    }

    /// <summary>
    /// Accumulators start from the bias. ptrs is laid out as [tap][Avx512Tile]. ds is the float stride
    /// between output rows in dst.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal unsafe static void Tile512x32(float** ptrs, int taps, int ic, float* wb, long wStep, float* bb, float* dst, int ds)
    {
        // rows x blocks(2): each block reads its own B slab (16 f32 per channel), 10x2=20 acc + 2 B + bcast
        Vector512<float> a0 = Avx512F.LoadVector512(bb), a1 = Avx512F.LoadVector512(bb + Ob);
        // Each of the twenty accumulators starts as the bias of its block, so no separate bias add
        // follows.
        Vector512<float> b0=a0,c0=a0,d0=a0,e0=a0,f0=a0,g0=a0,h0=a0,i0=a0,j0=a0;
        Vector512<float> b1=a1,c1=a1,d1=a1,e1=a1,f1=a1,g1=a1,h1=a1,i1=a1,j1=a1;
        // For each tap, each of the ten pixel pointers is broadcast one channel at a time and
        // multiplied into both weight slabs.
        for (int i = 0; i < taps; i++)
        {
            float** pp = ptrs + i * Avx512Tile;
            float* p0 = (float*)pp[0], p1 = (float*)pp[1], p2 = (float*)pp[2], p3 = (float*)pp[3], p4 = (float*)pp[4], p5 = (float*)pp[5], p6 = (float*)pp[6], p7 = (float*)pp[7], p8 = (float*)pp[8], p9 = (float*)pp[9];
            float* wkp = wb + (long)i * ic * Ob;
            float* wkp1 = wkp + wStep;                      // second 16-lane slab (+k·ic·Ob)
            for (int c = 0; c < ic; c++, wkp += Ob, wkp1 += Ob)
            {
                // Both slabs advance by 16 floats per input channel, following the [tap][ic][16]
                // weight layout.
                Vector512<float> w0 = Avx512F.LoadVector512(wkp), w1 = Avx512F.LoadVector512(wkp1);
                Vector512<float> x;
                x = Vector512.Create(p0[c]); a0 = Avx512F.FusedMultiplyAdd(x, w0, a0);a1=Avx512F.FusedMultiplyAdd(x,w1,a1);
                x = Vector512.Create(p1[c]); b0 = Avx512F.FusedMultiplyAdd(x, w0, b0);b1=Avx512F.FusedMultiplyAdd(x,w1,b1);
                x = Vector512.Create(p2[c]); c0 = Avx512F.FusedMultiplyAdd(x, w0, c0);c1=Avx512F.FusedMultiplyAdd(x,w1,c1);
                x = Vector512.Create(p3[c]); d0 = Avx512F.FusedMultiplyAdd(x, w0, d0);d1=Avx512F.FusedMultiplyAdd(x,w1,d1);
                x = Vector512.Create(p4[c]); e0 = Avx512F.FusedMultiplyAdd(x, w0, e0);e1=Avx512F.FusedMultiplyAdd(x,w1,e1);
                x = Vector512.Create(p5[c]); f0 = Avx512F.FusedMultiplyAdd(x, w0, f0);f1=Avx512F.FusedMultiplyAdd(x,w1,f1);
                x = Vector512.Create(p6[c]); g0 = Avx512F.FusedMultiplyAdd(x, w0, g0);g1=Avx512F.FusedMultiplyAdd(x,w1,g1);
                x = Vector512.Create(p7[c]); h0 = Avx512F.FusedMultiplyAdd(x, w0, h0);h1=Avx512F.FusedMultiplyAdd(x,w1,h1);
                x = Vector512.Create(p8[c]); i0 = Avx512F.FusedMultiplyAdd(x, w0, i0);i1=Avx512F.FusedMultiplyAdd(x,w1,i1);
                x = Vector512.Create(p9[c]); j0 = Avx512F.FusedMultiplyAdd(x, w0, j0);j1=Avx512F.FusedMultiplyAdd(x,w1,j1);
            }
        }
        // Row r lands at dst + r·ds, with the first block in floats 0–15 and the second in 16–31.
        Avx512F.Store(dst, a0); Avx512F.Store(dst + Ob, a1); dst += ds; Avx512F.Store(dst, b0); Avx512F.Store(dst + Ob, b1); dst += ds;
        Avx512F.Store(dst, c0); Avx512F.Store(dst + Ob, c1); dst += ds; Avx512F.Store(dst, d0); Avx512F.Store(dst + Ob, d1); dst += ds;
        Avx512F.Store(dst, e0); Avx512F.Store(dst + Ob, e1); dst += ds; Avx512F.Store(dst, f0); Avx512F.Store(dst + Ob, f1); dst += ds;
        Avx512F.Store(dst, g0); Avx512F.Store(dst + Ob, g1); dst += ds; Avx512F.Store(dst, h0); Avx512F.Store(dst + Ob, h1); dst += ds;
        Avx512F.Store(dst, i0); Avx512F.Store(dst + Ob, i1); dst += ds; Avx512F.Store(dst, j0); Avx512F.Store(dst + Ob, j1);
    }
    // single 16-lane block: 10 acc + 1 B + bcast
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal unsafe static void Tile512x16(float** ptrs, int taps, int ic, float* wb, float* bb, float* dst, int ds)
    {
        // Ten accumulators, one per tile row, all starting from this block's bias.
        Vector512<float> a = Avx512F.LoadVector512(bb), b=a, c=a, d=a, e=a, f=a, g=a, h=a, i=a, j=a;
        for (int k = 0; k < taps; k++)
        {
            float** pp = ptrs + k * Avx512Tile;
            float* p0 = (float*)pp[0], p1 = (float*)pp[1], p2 = (float*)pp[2], p3 = (float*)pp[3], p4 = (float*)pp[4], p5 = (float*)pp[5], p6 = (float*)pp[6], p7 = (float*)pp[7], p8 = (float*)pp[8], p9 = (float*)pp[9];
            float* wkp = wb + (long)k * ic * Ob;
            for (int ch = 0; ch < ic; ch++, wkp += Ob)
            {
                Vector512<float> w = Avx512F.LoadVector512(wkp);
                a = Avx512F.FusedMultiplyAdd(Vector512.Create(p0[ch]), w, a); b = Avx512F.FusedMultiplyAdd(Vector512.Create(p1[ch]), w, b);
                c = Avx512F.FusedMultiplyAdd(Vector512.Create(p2[ch]), w, c); d = Avx512F.FusedMultiplyAdd(Vector512.Create(p3[ch]), w, d);
                e = Avx512F.FusedMultiplyAdd(Vector512.Create(p4[ch]), w, e); f = Avx512F.FusedMultiplyAdd(Vector512.Create(p5[ch]), w, f);
                g = Avx512F.FusedMultiplyAdd(Vector512.Create(p6[ch]), w, g); h = Avx512F.FusedMultiplyAdd(Vector512.Create(p7[ch]), w, h);
                i = Avx512F.FusedMultiplyAdd(Vector512.Create(p8[ch]), w, i); j = Avx512F.FusedMultiplyAdd(Vector512.Create(p9[ch]), w, j);
            }
        }
        // Only the first 16 floats of each ds-wide row are written, and the second half of part is
        // left unchanged.
        Avx512F.Store(dst, a); dst += ds; Avx512F.Store(dst, b); dst += ds;
        Avx512F.Store(dst, c); dst += ds; Avx512F.Store(dst, d); dst += ds;
        Avx512F.Store(dst, e); dst += ds; Avx512F.Store(dst, f); dst += ds;
        Avx512F.Store(dst, g); dst += ds; Avx512F.Store(dst, h); dst += ds;
        Avx512F.Store(dst, i); dst += ds; Avx512F.Store(dst, j);
    }
    // dispatch: 2 oc blocks (32 lanes) per 10-row tile → 20 acc + 2 B + bcast = 23/32 zmm; 1 block = 16 lanes
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe static void Tile512(float** ptrs, int nblk, int taps, int ic, float* wb, long wStep, float* bb, float* part)
    { if (nblk == 2) Tile512x32(ptrs, taps, ic, wb, wStep, bb, part, Ob + Ob); else Tile512x16(ptrs, taps, ic, wb, bb, part, Ob + Ob); }

    // tile rows × 1–2 blocks of 16 lanes → output (+ residual, activation); full blocks with none/relu take the 512-bit path
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal unsafe static void Epilogue512(float* part, int rows, int nblk, float* outp, float* addp, int oc,
        int lanes0, int lanes1, ActivationKind act)
    {
        // The fast 512-bit path handles only no activation or ReLU. Every other activation goes
        // through Store16.
        bool rel = act is ActivationKind.None or ActivationKind.Relu;
        for (int r = 0; r < rows; r++)
        {
            float* orw = outp + (long)r * oc, adw = addp == null ? null : addp + (long)r * oc;
            for (int b = 0; b < nblk; b++)
            {
                int lanes = b == 0 ? lanes0 : lanes1;
                float* src = part + b * Ob, op = orw + b * Ob, ap = adw == null ? null : adw + b * Ob;
                // A full 16-lane block is stored directly. A partial block, with its lane count,
                // and any other activation go to Store16 as two 256-bit halves.
                if (lanes == Ob && rel)
                {
                    Vector512<float> v = Avx512F.LoadVector512(src);
                    if (ap != null) v = Avx512F.Add(v, Avx512F.LoadVector512(ap));
                    if (act == ActivationKind.Relu) v = Avx512F.Max(v, Vector512<float>.Zero);
                    Avx512F.Store(op, v);
                }
                else
                    Store16(op, ap, Avx.LoadVector256(src), Avx.LoadVector256(src + 8), lanes, act);
            }
            // Tile512 writes part with a row stride of 32 even for a single block, so it advances
            // by 32 here.
            part += Ob + Ob;
        }
    }

    // --------------------------------  resize (bilinear) + max pool  --------------------------------
    // one output pixel, all channels: horizontal lerp on both source rows, then vertical lerp
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe static void ResizePixel512(float* s0, float* s1, float* r0, float* r1, Vector512<float> vX, Vector512<float> vY,
        int c, bool relu, float* add, bool addRelu, float* o)
    {
        // Channels are handled in whole 16-float steps with no tail, so reads and writes run up to
        // c rounded up to 16.
        for(int cc=0;cc<c;cc+=Ob){
            Vector512<float> a0=Vector512.Load(s0+cc); Vector512<float> a1=Vector512.Load(r0+cc);
            // Lerp along x within the first source row, then within the second. For example, 2 and
            // 6 with vX=0.25 give 3.
            var v0=a0+(Vector512.Load(s1+cc)-a0)*vX;
            var v1=a1+(Vector512.Load(r1+cc)-a1)*vX;
            var v=v0+(v1-v0)*vY;
            // ReLU applies to the interpolated value before the residual is added. The residual
            // gets its own optional ReLU.
            if(relu) v=Vector512.Max(v,Vector512<float>.Zero);
            if(add!=null)
            {
                Vector512<float> b=Vector512.Load(add+cc);
                if(addRelu) b=Vector512.Max(b,Vector512<float>.Zero);
                v+=b;
            }
            Vector512.Store(v, o+cc);
        }
    }
    /// <summary>
    /// Max pooling over NHWC input. rm and cm come from Map, and output rows are spread across
    /// threads through For.
    /// </summary>
    internal unsafe static void MaxPool512(float* sp, int iw, int c, float* dp, int oh, int ow, int kh, int kw, int[] rm, int[] cm, bool relu)
    {
        // The pointer window is stack-allocated once per output row and reused for every column of
        // that row.
        For(oh, (long)oh * ow * c * kh * kw, y =>
        {
            float** win = stackalloc float*[kh * kw];
            for (int x = 0; x < ow; x++)
            {
                int t = 0;
                for (int i = 0; i < kh; i++)
                {
                    // Taps mapped to -1 are skipped rather than read as zero, so padding never
                    // lowers or raises the maximum.
                    int rsrc = rm[y * kh + i]; if (rsrc < 0) continue;
                    for (int j = 0; j < kw; j++)
                    {
                        int csrc = cm[x * kw + j]; if (csrc < 0) continue;
                        win[t++] = sp + ((long)rsrc * iw + csrc) * c;
                    }
                }
                float* ob = dp + ((long)y * ow + x) * c;
                // When every tap in the window is out of range, the pixel is filled with 0.
                if (t == 0) { Fill(ob, c, 0f); continue; }
                for (int cc = 0; cc < c; cc += Ob)
                {
                    Vector512<float> v = Vector512.Load((float*)win[0]+cc);
                    // The maximum is taken over the t in-range taps for 16 channels at a time,
                    // again without a channel tail.
                    for (int i=1; i<t; i++)v = Vector512.Max(v, Vector512.Load((float*)win[i]+cc));
                    if (relu)v=Vector512.Max(v,Vector512<float>.Zero);
                    Vector512.Store(v,ob+cc);
                }
            }
        });
    }
}
