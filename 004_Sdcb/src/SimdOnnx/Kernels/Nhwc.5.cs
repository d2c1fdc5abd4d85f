/*
 * Computes NHWC convolution output on Arm64 NEON in register tiles of six output pixels by sixteen
 * output channels. DenseRowNeon walks one output row for one block of output channels, six columns
 * at a time. For each kernel row it resolves one pointer per pixel to KW*IC consecutive input
 * floats: straight into the source, at the padding vector, or into a gather buffer taken from
 * Pinned. TileNeonK then accumulates every kernel row into 24 vector registers and stores the tile
 * either straight into the output row or into a stack scratch tile that TileNeonStore finishes.
 * Two small Wasm load and multiply-add helpers sit alongside.
 */
using Sdcb.SimdOnnx.Engine;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;
using Arm64 = System.Runtime.Intrinsics.Arm.AdvSimd.Arm64;

namespace Sdcb.SimdOnnx.Kernels;

internal static partial class Nhwc
{
    /// <summary>
    /// Accumulates a 6 by 16 tile where row r is a pixel whose input for tap k starts at
    /// ptrs[k*6+r]+coff and runs ic floats, and column c is an output channel. Each tap's weights
    /// start wTap floats after the previous tap and hold one row of Ob floats per input channel, of
    /// which the first 16 are used. Accumulators start from the bias when bb is non-null, otherwise
    /// from what dst already holds, so a null bb adds onto an earlier partial sum. Rows are written
    /// ds floats apart, so dst needs room for 5*ds+16 floats.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe void TileNeonK(float** ptrs, int taps, int coff, int ic, long wTap, float* wb, float* bb, float* dst, int ds, bool relu = false)
    {
        // Accumulator aRC holds row R (0..5) and channels 4C..4C+3 (C = 0..3); all 24 stay live
        // across the whole tap loop.
        Vector128<float>
            a00, a01, a02, a03, a10, a11, a12, a13, a20, a21, a22, a23, a30, a31, a32, a33, a40, a41, a42, a43, a50, a51, a52, a53;
        // With a bias, the same 16 bias values seed all six rows.
        if (bb != null)
        {
            Vector128<float> bb0 = Ld4(bb);
            Vector128<float> bb1 = Ld4(bb + 4);
            Vector128<float> bb2 = Ld4(bb + 8);
            Vector128<float> bb3 = Ld4(bb + 12);
            a00 = bb0; a10 = bb0; a20 = bb0; a30 = bb0; a40 = bb0; a50 = bb0;
            a01 = bb1; a11 = bb1; a21 = bb1; a31 = bb1; a41 = bb1; a51 = bb1;
            a02 = bb2; a12 = bb2; a22 = bb2; a32 = bb2; a42 = bb2; a52 = bb2;
            a03 = bb3; a13 = bb3; a23 = bb3; a33 = bb3; a43 = bb3; a53 = bb3;
        }
        else
        {
            // Without a bias, the tile continues from dst, read with the same ds stride used for
            // the final store.
            float* d0 = dst;
            a00 = Ld4(d0); a01 = Ld4(d0 + 4); a02 = Ld4(d0 + 8); a03 = Ld4(d0 + 12);
            float* d1 = d0 + ds;
            a10 = Ld4(d1); a11 = Ld4(d1 + 4); a12 = Ld4(d1 + 8); a13 = Ld4(d1 + 12);
            float* d2 = d1 + ds;
            a20 = Ld4(d2); a21 = Ld4(d2 + 4); a22 = Ld4(d2 + 8); a23 = Ld4(d2 + 12);
            float* d3 = d2 + ds;
            a30 = Ld4(d3); a31 = Ld4(d3 + 4); a32 = Ld4(d3 + 8); a33 = Ld4(d3 + 12);
            float* d4 = d3 + ds;
            a40 = Ld4(d4); a41 = Ld4(d4 + 4); a42 = Ld4(d4 + 8); a43 = Ld4(d4 + 12);
            float* d5 = d4 + ds;
            a50 = Ld4(d5); a51 = Ld4(d5 + 4); a52 = Ld4(d5 + 8); a53 = Ld4(d5 + 12);
        }
        // o4 rounds ic down to a multiple of four: for ic = 11 the vector loop covers channels
        // 0..7 and the scalar loop covers 8..10.
        int o4 = ic & ~3;
        for (int k = 0; k < taps; k++)
        {
            // Pointers for one tap are stored consecutively, six per tap, in row order.
            float** P = ptrs + k * 6;
            float* p0 = *(P + 0) + coff;
            float* p1 = *(P + 1) + coff;
            float* p2 = *(P + 2) + coff;
            float* p3 = *(P + 3) + coff;
            float* p4 = *(P + 4) + coff;
            float* p5 = *(P + 5) + coff;
            float* wptr = wb + (long)k * wTap;
            int icc = 0;
            for (; icc < o4; icc += 4)
            {
                // Each x vector holds four consecutive input channels of one pixel; lane l pairs
                // with the weight row of channel icc+l.
                Vector128<float> x0 = Ld4(p0 + icc), x1 = Ld4(p1 + icc), x2 = Ld4(p2 + icc);
                Vector128<float> x3 = Ld4(p3 + icc), x4 = Ld4(p4 + icc), x5 = Ld4(p5 + icc);
                Vector128<float> ww;
                // For lane l the four vectors at wptr + (4l..4l+3)*4 are the 16 output-channel
                // weights of input channel icc+l, and each adds ww times x_r[l] into every row,
                // giving 16 weight loads and 96 fused multiply-adds per four input channels.
                ww = Ld4(wptr + 0 * 4); a00 = Arm64.FusedMultiplyAddBySelectedScalar(a00, ww, x0, 0); a10 = Arm64.FusedMultiplyAddBySelectedScalar(a10, ww, x1, 0); a20 = Arm64.FusedMultiplyAddBySelectedScalar(a20, ww, x2, 0); a30 = Arm64.FusedMultiplyAddBySelectedScalar(a30, ww, x3, 0); a40 = Arm64.FusedMultiplyAddBySelectedScalar(a40, ww, x4, 0); a50 = Arm64.FusedMultiplyAddBySelectedScalar(a50, ww, x5, 0);
                ww = Ld4(wptr + 1 * 4); a01 = Arm64.FusedMultiplyAddBySelectedScalar(a01, ww, x0, 0); a11 = Arm64.FusedMultiplyAddBySelectedScalar(a11, ww, x1, 0); a21 = Arm64.FusedMultiplyAddBySelectedScalar(a21, ww, x2, 0); a31 = Arm64.FusedMultiplyAddBySelectedScalar(a31, ww, x3, 0); a41 = Arm64.FusedMultiplyAddBySelectedScalar(a41, ww, x4, 0); a51 = Arm64.FusedMultiplyAddBySelectedScalar(a51, ww, x5, 0);
                ww = Ld4(wptr + 2 * 4); a02 = Arm64.FusedMultiplyAddBySelectedScalar(a02, ww, x0, 0); a12 = Arm64.FusedMultiplyAddBySelectedScalar(a12, ww, x1, 0); a22 = Arm64.FusedMultiplyAddBySelectedScalar(a22, ww, x2, 0); a32 = Arm64.FusedMultiplyAddBySelectedScalar(a32, ww, x3, 0); a42 = Arm64.FusedMultiplyAddBySelectedScalar(a42, ww, x4, 0); a52 = Arm64.FusedMultiplyAddBySelectedScalar(a52, ww, x5, 0);
                ww = Ld4(wptr + 3 * 4); a03 = Arm64.FusedMultiplyAddBySelectedScalar(a03, ww, x0, 0); a13 = Arm64.FusedMultiplyAddBySelectedScalar(a13, ww, x1, 0); a23 = Arm64.FusedMultiplyAddBySelectedScalar(a23, ww, x2, 0); a33 = Arm64.FusedMultiplyAddBySelectedScalar(a33, ww, x3, 0); a43 = Arm64.FusedMultiplyAddBySelectedScalar(a43, ww, x4, 0); a53 = Arm64.FusedMultiplyAddBySelectedScalar(a53, ww, x5, 0);
                ww = Ld4(wptr + 4 * 4); a00 = Arm64.FusedMultiplyAddBySelectedScalar(a00, ww, x0, 1); a10 = Arm64.FusedMultiplyAddBySelectedScalar(a10, ww, x1, 1); a20 = Arm64.FusedMultiplyAddBySelectedScalar(a20, ww, x2, 1); a30 = Arm64.FusedMultiplyAddBySelectedScalar(a30, ww, x3, 1); a40 = Arm64.FusedMultiplyAddBySelectedScalar(a40, ww, x4, 1); a50 = Arm64.FusedMultiplyAddBySelectedScalar(a50, ww, x5, 1);
                ww = Ld4(wptr + 5 * 4); a01 = Arm64.FusedMultiplyAddBySelectedScalar(a01, ww, x0, 1); a11 = Arm64.FusedMultiplyAddBySelectedScalar(a11, ww, x1, 1); a21 = Arm64.FusedMultiplyAddBySelectedScalar(a21, ww, x2, 1); a31 = Arm64.FusedMultiplyAddBySelectedScalar(a31, ww, x3, 1); a41 = Arm64.FusedMultiplyAddBySelectedScalar(a41, ww, x4, 1); a51 = Arm64.FusedMultiplyAddBySelectedScalar(a51, ww, x5, 1);
                ww = Ld4(wptr + 6 * 4); a02 = Arm64.FusedMultiplyAddBySelectedScalar(a02, ww, x0, 1); a12 = Arm64.FusedMultiplyAddBySelectedScalar(a12, ww, x1, 1); a22 = Arm64.FusedMultiplyAddBySelectedScalar(a22, ww, x2, 1); a32 = Arm64.FusedMultiplyAddBySelectedScalar(a32, ww, x3, 1); a42 = Arm64.FusedMultiplyAddBySelectedScalar(a42, ww, x4, 1); a52 = Arm64.FusedMultiplyAddBySelectedScalar(a52, ww, x5, 1);
                ww = Ld4(wptr + 7 * 4); a03 = Arm64.FusedMultiplyAddBySelectedScalar(a03, ww, x0, 1); a13 = Arm64.FusedMultiplyAddBySelectedScalar(a13, ww, x1, 1); a23 = Arm64.FusedMultiplyAddBySelectedScalar(a23, ww, x2, 1); a33 = Arm64.FusedMultiplyAddBySelectedScalar(a33, ww, x3, 1); a43 = Arm64.FusedMultiplyAddBySelectedScalar(a43, ww, x4, 1); a53 = Arm64.FusedMultiplyAddBySelectedScalar(a53, ww, x5, 1);
                ww = Ld4(wptr + 8 * 4); a00 = Arm64.FusedMultiplyAddBySelectedScalar(a00, ww, x0, 2); a10 = Arm64.FusedMultiplyAddBySelectedScalar(a10, ww, x1, 2); a20 = Arm64.FusedMultiplyAddBySelectedScalar(a20, ww, x2, 2); a30 = Arm64.FusedMultiplyAddBySelectedScalar(a30, ww, x3, 2); a40 = Arm64.FusedMultiplyAddBySelectedScalar(a40, ww, x4, 2); a50 = Arm64.FusedMultiplyAddBySelectedScalar(a50, ww, x5, 2);
                ww = Ld4(wptr + 9 * 4); a01 = Arm64.FusedMultiplyAddBySelectedScalar(a01, ww, x0, 2); a11 = Arm64.FusedMultiplyAddBySelectedScalar(a11, ww, x1, 2); a21 = Arm64.FusedMultiplyAddBySelectedScalar(a21, ww, x2, 2); a31 = Arm64.FusedMultiplyAddBySelectedScalar(a31, ww, x3, 2); a41 = Arm64.FusedMultiplyAddBySelectedScalar(a41, ww, x4, 2); a51 = Arm64.FusedMultiplyAddBySelectedScalar(a51, ww, x5, 2);
                ww = Ld4(wptr + 10 * 4); a02 = Arm64.FusedMultiplyAddBySelectedScalar(a02, ww, x0, 2); a12 = Arm64.FusedMultiplyAddBySelectedScalar(a12, ww, x1, 2); a22 = Arm64.FusedMultiplyAddBySelectedScalar(a22, ww, x2, 2); a32 = Arm64.FusedMultiplyAddBySelectedScalar(a32, ww, x3, 2); a42 = Arm64.FusedMultiplyAddBySelectedScalar(a42, ww, x4, 2); a52 = Arm64.FusedMultiplyAddBySelectedScalar(a52, ww, x5, 2);
                ww = Ld4(wptr + 11 * 4); a03 = Arm64.FusedMultiplyAddBySelectedScalar(a03, ww, x0, 2); a13 = Arm64.FusedMultiplyAddBySelectedScalar(a13, ww, x1, 2); a23 = Arm64.FusedMultiplyAddBySelectedScalar(a23, ww, x2, 2); a33 = Arm64.FusedMultiplyAddBySelectedScalar(a33, ww, x3, 2); a43 = Arm64.FusedMultiplyAddBySelectedScalar(a43, ww, x4, 2); a53 = Arm64.FusedMultiplyAddBySelectedScalar(a53, ww, x5, 2);
                ww = Ld4(wptr + 12 * 4); a00 = Arm64.FusedMultiplyAddBySelectedScalar(a00, ww, x0, 3); a10 = Arm64.FusedMultiplyAddBySelectedScalar(a10, ww, x1, 3); a20 = Arm64.FusedMultiplyAddBySelectedScalar(a20, ww, x2, 3); a30 = Arm64.FusedMultiplyAddBySelectedScalar(a30, ww, x3, 3); a40 = Arm64.FusedMultiplyAddBySelectedScalar(a40, ww, x4, 3); a50 = Arm64.FusedMultiplyAddBySelectedScalar(a50, ww, x5, 3);
                ww = Ld4(wptr + 13 * 4); a01 = Arm64.FusedMultiplyAddBySelectedScalar(a01, ww, x0, 3); a11 = Arm64.FusedMultiplyAddBySelectedScalar(a11, ww, x1, 3); a21 = Arm64.FusedMultiplyAddBySelectedScalar(a21, ww, x2, 3); a31 = Arm64.FusedMultiplyAddBySelectedScalar(a31, ww, x3, 3); a41 = Arm64.FusedMultiplyAddBySelectedScalar(a41, ww, x4, 3); a51 = Arm64.FusedMultiplyAddBySelectedScalar(a51, ww, x5, 3);
                ww = Ld4(wptr + 14 * 4); a02 = Arm64.FusedMultiplyAddBySelectedScalar(a02, ww, x0, 3); a12 = Arm64.FusedMultiplyAddBySelectedScalar(a12, ww, x1, 3); a22 = Arm64.FusedMultiplyAddBySelectedScalar(a22, ww, x2, 3); a32 = Arm64.FusedMultiplyAddBySelectedScalar(a32, ww, x3, 3); a42 = Arm64.FusedMultiplyAddBySelectedScalar(a42, ww, x4, 3); a52 = Arm64.FusedMultiplyAddBySelectedScalar(a52, ww, x5, 3);
                ww = Ld4(wptr + 15 * 4); a03 = Arm64.FusedMultiplyAddBySelectedScalar(a03, ww, x0, 3); a13 = Arm64.FusedMultiplyAddBySelectedScalar(a13, ww, x1, 3); a23 = Arm64.FusedMultiplyAddBySelectedScalar(a23, ww, x2, 3); a33 = Arm64.FusedMultiplyAddBySelectedScalar(a33, ww, x3, 3); a43 = Arm64.FusedMultiplyAddBySelectedScalar(a43, ww, x4, 3); a53 = Arm64.FusedMultiplyAddBySelectedScalar(a53, ww, x5, 3);
                // Moves past the four weight rows just consumed, each Ob floats long.
                wptr += 4 * Ob;
            }
            // Leftover channels go one at a time: the input value is broadcast to all four lanes
            // and combined with the channel's four weight vectors through Fma4.
            for (; icc < ic; icc++)
            {
                Vector128<float> w0 = Ld4(wptr), w1 = Ld4(wptr + 4), w2 = Ld4(wptr + 8), w3 = Ld4(wptr + 12);
                Vector128<float> x;
                x = AdvSimd.LoadAndReplicateToVector128(p0 + icc); a00 = Fma4(a00, w0, x); a01 = Fma4(a01, w1, x); a02 = Fma4(a02, w2, x); a03 = Fma4(a03, w3, x);
                x = AdvSimd.LoadAndReplicateToVector128(p1 + icc); a10 = Fma4(a10, w0, x); a11 = Fma4(a11, w1, x); a12 = Fma4(a12, w2, x); a13 = Fma4(a13, w3, x);
                x = AdvSimd.LoadAndReplicateToVector128(p2 + icc); a20 = Fma4(a20, w0, x); a21 = Fma4(a21, w1, x); a22 = Fma4(a22, w2, x); a23 = Fma4(a23, w3, x);
                x = AdvSimd.LoadAndReplicateToVector128(p3 + icc); a30 = Fma4(a30, w0, x); a31 = Fma4(a31, w1, x); a32 = Fma4(a32, w2, x); a33 = Fma4(a33, w3, x);
                x = AdvSimd.LoadAndReplicateToVector128(p4 + icc); a40 = Fma4(a40, w0, x); a41 = Fma4(a41, w1, x); a42 = Fma4(a42, w2, x); a43 = Fma4(a43, w3, x);
                x = AdvSimd.LoadAndReplicateToVector128(p5 + icc); a50 = Fma4(a50, w0, x); a51 = Fma4(a51, w1, x); a52 = Fma4(a52, w2, x); a53 = Fma4(a53, w3, x);
                wptr += Ob;
            }
        }

        // ReLU is applied only after every tap is summed, so it clamps final values, not partial
        // sums.
        if (relu)
        {
            Vector128<float> z = Vector128<float>.Zero;
            a00 = AdvSimd.Max(a00, z); a10 = AdvSimd.Max(a10, z); a20 = AdvSimd.Max(a20, z); a30 = AdvSimd.Max(a30, z); a40 = AdvSimd.Max(a40, z); a50 = AdvSimd.Max(a50, z);
            a01 = AdvSimd.Max(a01, z); a11 = AdvSimd.Max(a11, z); a21 = AdvSimd.Max(a21, z); a31 = AdvSimd.Max(a31, z); a41 = AdvSimd.Max(a41, z); a51 = AdvSimd.Max(a51, z);
            a02 = AdvSimd.Max(a02, z); a12 = AdvSimd.Max(a12, z); a22 = AdvSimd.Max(a22, z); a32 = AdvSimd.Max(a32, z); a42 = AdvSimd.Max(a42, z); a52 = AdvSimd.Max(a52, z);
            a03 = AdvSimd.Max(a03, z); a13 = AdvSimd.Max(a13, z); a23 = AdvSimd.Max(a23, z); a33 = AdvSimd.Max(a33, z); a43 = AdvSimd.Max(a43, z); a53 = AdvSimd.Max(a53, z);
        }

        // Rows go out in order 0..5, 16 floats each, with dst advanced by ds between them.
        StoreRow(dst, a00, a01, a02, a03); dst += ds; StoreRow(dst, a10, a11, a12, a13); dst += ds; StoreRow(dst, a20, a21, a22, a23);
        dst += ds; StoreRow(dst, a30, a31, a32, a33); dst += ds; StoreRow(dst, a40, a41, a42, a43); dst += ds; StoreRow(dst, a50, a51, a52, a53);
    }

    /// <summary>
    /// Writes 16 contiguous floats at d from the four vectors in order a, b, c, e.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe void StoreRow(float* d, Vector128<float> a, Vector128<float> b, Vector128<float> c, Vector128<float> e)
    { AdvSimd.Store(d, a); AdvSimd.Store(d + 4, b); AdvSimd.Store(d + 8, c); AdvSimd.Store(d + 12, e); }

    /// <summary>
    /// Reuses the array in slot when it already has at least n elements, otherwise replaces it with
    /// a new pinned, uninitialized array of exactly n. Because the array is pinned the GC does not
    /// move it, so the returned pointer stays usable while slot references that array. Contents are
    /// never cleared, so callers must write before they read.
    /// </summary>
    internal static unsafe T* Pinned<T>(ref T[]? slot, int n) where T : unmanaged
    {
        T[]? a = slot;
        if (a != null && a.Length >= n) return (T*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(a));
        slot = a = GC.AllocateUninitializedArray<T>(n, pinned: true);
        return (T*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(a));
    }

    /// <summary>
    /// Produces output row y for output-channel block blk: orow receives Ow pixels of OC channels
    /// each, and arow, when non-null, is handed to TileNeonStore at the same offsets. The block's
    /// weights hold, per kernel row, kcs = KW*IC rows of Ob floats, which is why one kernel row
    /// becomes one tap of TileNeonK with ic = kcs and wTap = kcs*Ob.
    /// </summary>
    internal static unsafe void DenseRowNeon(in DenseArgs a, int y, int blk, float* orow, float* arow)
    {
        const int MR = 6;
        int KH = a.Kh, KW = a.Kw, IC = a.Ic, Ow = a.Ow, OC = a.Oc, kcs = KW * IC;
        // Six pointers per kernel row, indexed kr*MR + r, matching the ptrs + k*6 layout TileNeonK
        // reads.
        float** ptrs = stackalloc float*[6 * KH];
        // Scratch tile of MR rows by Ob floats for tiles that cannot be written straight to orow.
        byte* tmp = stackalloc byte[MR * Ob * sizeof(float)];
        float* rp = (float*)tmp;
        // Weights: K-major per Oc block
        float* wb = (float*)a.W + (long)blk * KH * kcs * Ob;
        float* bb = (float*)a.Bias + (long)blk * Ob;
        // v counts the real channels in this block; on the last block it is below Ob when OC is
        // not a multiple of Ob.
        int v = Math.Min(Ob, OC - blk * Ob);
        // The direct path needs a full channel block, no arow input and an activation TileNeonK
        // can apply itself.
        bool directOk = v == Ob && arow == null && a.Act is ActivationKind.None or ActivationKind.Relu;
        // The gather buffer is fetched only once a window that cannot be read in place appears.
        float* runs = null;
        for (int ow0 = 0; ow0 < Ow; ow0 += MR)
        {
            // m counts the real pixels in this tile: with Ow = 10, tiles start at 0 and 6 with m =
            // 6 and m = 4.
            int m = Math.Min(MR, Ow - ow0);
            for (int kr = 0; kr < KH; kr++)
            {
                // Rm maps (y, kr) to a source row; a negative value selects the padding vector for
                // the whole window.
                int rs = a.Rm[y * KH + kr];
                for (int r = 0; r < MR; r++)
                {
                    // Rows past m repeat the last real pixel so all six pointers are readable;
                    // with m = 4, rows 4 and 5 both use ow0 + 3, and their results stay in rp
                    // because TileNeonStore is given m.
                    int ow = ow0 + Math.Min(r, m - 1);
                    // Cm lists the source column for each kw of this output column; a negative
                    // entry means padding.
                    int* cm = a.Cm + ow * KW;
                    int ixs = cm[0];
                    float* rf;
                    // A padded row makes TileNeonK read kcs floats from PadVec, so it must be at
                    // least that long. If the first column is in range and the last is KW-1
                    // further on, the window is read in place at NHWC offset (rs*Iw + ixs)*IC,
                    // where KW*IC floats lie contiguously.
                    if (rs < 0) rf = a.PadVec;
                    else if (ixs >= 0 && cm[KW - 1] == ixs + KW - 1)
                        rf = a.Src + ((long)rs * a.Iw + ixs) * IC;
                    else
                    {
                        // Otherwise the window is copied into slot (kr, r) of the runs buffer,
                        // which has MR*KH slots of kcs floats, so each pointer of this tile gets
                        // its own copy.
                        if (runs == null) runs = Pinned(ref t_runs, MR * KH * kcs);
                        rf = runs + (kr * MR + r) * kcs;
                        for (int kw = 0; kw < KW; kw++)
                        {
                            int ix = cm[kw];
                            // A column with a negative index copies IC floats of PadVec instead of
                            // source data.
                            float* s = ix >= 0 ? a.Src + ((long)rs * a.Iw + ix) * IC : a.PadVec;
                            Buffer.MemoryCopy(s, rf + kw * IC, IC * sizeof(float), IC * sizeof(float));
                        }
                    }
                    ptrs[kr * MR + r] = rf;
                }
            }
            // ih0 is the float offset of pixel ow0, channel blk*Ob within the NHWC output row.
            long ih0 = (long)ow0 * OC + blk * Ob;
            // Full tiles write straight into orow with row stride OC, with bias and ReLU applied
            // inside TileNeonK.
            if (directOk && m == MR)
                TileNeonK(ptrs, KH, 0, kcs, (long)kcs * Ob, wb, bb, orow + ih0, OC, a.Act == ActivationKind.Relu);
            else
            {
                // Other tiles are computed into rp with row stride Ob and no activation, then
                // TileNeonStore receives m, v, arow and a.Act to place them in orow.
                TileNeonK(ptrs, KH, 0, kcs, (long)kcs * Ob, wb, bb, rp, Ob);
                TileNeonStore(rp, m, orow + ih0, arow == null ? null : arow + ih0, OC, v, a.Act);
            }
        }
    }

    // Wasm `Vector128<float>` load/multiply-add.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static unsafe Vector128<float> LdP(float* p) => PackedSimd.LoadVector128(p);

    /// <summary>
    /// Computes acc + a*b as a separate multiply and add, so the product is rounded before the
    /// addition, unlike the fused NEON multiply-add.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> MadP(Vector128<float> acc, Vector128<float> a, Vector128<float> b) => PackedSimd.Add(acc, PackedSimd.Multiply(a, b));
}
