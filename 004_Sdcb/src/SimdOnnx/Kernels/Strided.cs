/*
 * Implements strided gather and elementwise binary ops on raw float pointers, where each operand
 * is described by one stride per axis and broadcast axes use stride 0. Both entry points first
 * Coalesce the shape and strides into fewer axes, split off the innermost axis, and walk the
 * remaining outer index space in chunks through ForChunks. Offset turns each flat outer index into
 * a source offset. Output is written contiguously in row-major order, and BroadcastStrides builds
 * the right-aligned stride arrays that Binary consumes.
 */
using System.Runtime.CompilerServices;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

// Strided copies and binary ops over per-axis strides; broadcast axes have stride 0.
internal static class Strided
{
    // dst[logical] = src[off + sum(idx*str)], contiguous write.
    public static unsafe void Gather(float* src, long off, long[] str, int[] shape, float* dst)
    {
        // Coalesce gets a single operand here, so strides[0] is the source's merged stride list.
        Coalesce(shape, [str], out var dims, out var strides);
        var s = strides[0];
        int rank = dims.Length;
        long n = 1;
        foreach (var d in dims)
            n *= d;
        // Any zero-length axis leaves nothing to copy.
        if (n == 0)
            return;

        // Small inner runs at a strided source: copying a few floats at a time is pure overhead;
        // tile over the next axis in blocks of 16 rows instead.
        int inner = dims[rank - 1];
        long istr = s[rank - 1];
        // Taken for inner runs of at most 8 floats that aren't contiguous in the source; e.g.
        // inner = 3 and rows = 40 give 3 tiles per outer index, each covering up to 16 rows.
        if (rank >= 2 && inner <= 8 && istr != 1)
        {
            int rows = dims[rank - 2];
            long rstr = s[rank - 2];
            long outer = n / ((long)inner * rows);
            var odims = Head(dims, 2);
            var ostr = Head(s, 2);
            const int tile = 16;
            int tiles = (rows + tile - 1) / tile;
            // Work item w selects outer block o = w / tiles and rows r0..r1 within it; the
            // destination is dense, so block o starts at o * rows * inner.
            ForChunks(outer * tiles, n, (w0, w1) =>
            {
                for (long w = w0; w < w1; w++)
                {
                    long o = w / tiles;
                    int r0 = (int)(w % tiles) * tile, r1 = Math.Min(rows, r0 + tile);
                    long b = off + Offset(o, odims, ostr);
                    float* outTile = dst + o * rows * inner;
                    // Reads each source column down the rows (stride rstr) and writes it into the
                    // dense tile at r * inner + j.
                    for (int j = 0; j < inner; j++)
                    {
                        float* srcCol = src + b + j * istr;
                        for (int r = r0; r < r1; r++)
                            outTile[(long)r * inner + j] = srcCol[r * rstr];
                    }
                }
            });
            return;
        }

        // Row path: each outer index copies one inner run, with MemoryCopy when the source is
        // contiguous and element by element otherwise.
        long outerRows = n / inner;
        var dims1 = Head(dims, 1);
        var str1 = Head(s, 1);
        ForChunks(outerRows, n, (r0, r1) =>
        {
            for (long r = r0; r < r1; r++)
            {
                float* srcRow = src + off + Offset(r, dims1, str1);
                float* dstRow = dst + r * inner;
                if (istr == 1)
                    Buffer.MemoryCopy(srcRow, dstRow, inner * 4L, inner * 4L);
                else
                    for (int i = 0; i < inner; i++)
                        dstRow[i] = srcRow[i * istr];
            }
        });
    }

    // Strided binary with numpy broadcasting (stride 0 on broadcast axes per operand); innermost axis
    // processed per row (contiguous runs vectorize, stride-0 runs splat a scalar).
    public static unsafe void Binary(float* a, long[] aStr, float* b, long[] bStr, int[] shape,
        float* d, EwOp op, bool relu)
    {
        // Both operands are coalesced together, so two axes merge only when they are contiguous
        // for both a and b.
        Coalesce(shape, [aStr, bStr], out var dims, out var strs);
        var sa = strs[0];
        var sb = strs[1];
        int rank = dims.Length;
        long n = 1;
        foreach (var x in dims)
            n *= x;
        if (n == 0)
            return;

        int inner = dims[rank - 1];
        long ia = sa[rank - 1], ib = sb[rank - 1];
        long outer = n / inner;
        var dims1 = Head(dims, 1);
        var sa1 = Head(sa, 1);
        var sb1 = Head(sb, 1);
        ForChunks(outer, n, (r0, r1) =>
        {
            for (long r = r0; r < r1; r++)
            {
                // per-row serial helpers
                float* pa = a + Offset(r, dims1, sa1);
                float* pb = b + Offset(r, dims1, sb1);
                float* pd = d + r * inner;
                // Rows of at least 16 elements where both runs are contiguous, or one is
                // contiguous and the other has stride 0, go to helper calls; all other rows fall
                // to the scalar loop.
                if (inner >= 16 && ia == 1 && ib == 1)
                    Ew.BinarySerial(pa, pb, pd, inner, op, relu);
                else if (inner >= 16 && ia == 1 && ib == 0)
                    Ew.ScalarSerial(pa, pb[0], pd, inner, op, false, relu);
                else if (inner >= 16 && ia == 0 && ib == 1)
                    Ew.ScalarSerial(pb, pa[0], pd, inner, op, true, relu);
                else
                    for (int i = 0; i < inner; i++)
                    {
                        float x = pa[i * ia], y = pb[i * ib];
                        // Any op other than Add, Sub or Mul is computed as division; relu clamps
                        // negative results to 0 after the op.
                        float v = op switch { EwOp.Add => x + y, EwOp.Sub => x - y, EwOp.Mul => x * y, _ => x / y };
                        pd[i] = relu && v < 0f ? 0f : v;
                    }
            }
        });
    }

    // Right-aligned broadcast input's element strides for a result of rank `rank` (stride 0 on
    // broadcast axes).
    public static long[] BroadcastStrides(int[] shape, int rank)
    {
        // Walks the shape right to left with a running product; e.g. shape [3,1] into rank 3 gives
        // strides [0,1,0], since the missing leading axis and the size-1 axis are broadcast.
        var str = new long[rank];
        long s = 1;
        for (int i = shape.Length - 1; i >= 0; i--)
        {
            str[i + rank - shape.Length] = shape[i] == 1 ? 0 : s;
            s *= shape[i];
        }
        return str;
    }

    // Drop size-1 axes and merge adjacent axes where every operand is stride-contiguous across them.
    static void Coalesce(int[] shape, long[][] strs, out int[] dims, out long[][] strides)
    {
        var d = new List<int>(shape.Length);
        var s = new List<long>[strs.Length];
        for (int i = 0; i < strs.Length; i++)
            s[i] = new List<long>(shape.Length);
        for (int i = 0; i < shape.Length; i++)
        {
            // Size-1 axes are dropped because their coordinate is always 0, so their stride never
            // adds to an offset.
            if (shape[i] == 1)
                continue;
            if (d.Count > 0)
            {
                bool mergeable = true;
                for (int j = 0; j < strs.Length && mergeable; j++)
                    mergeable = s[j][^1] == strs[j][i] * (long)shape[i];
                if (mergeable)
                {
                    d[^1] *= shape[i];
                    for (int j = 0; j < strs.Length; j++)
                        s[j][^1] = strs[j][i];
                    continue;
                }
            }

            d.Add(shape[i]);
            for (int j = 0; j < strs.Length; j++)
                s[j].Add(strs[j][i]);
        }

        // When every axis has size 1, or there are none, a single axis of length 1 and stride 0 is
        // kept so callers can still read dims[rank − 1].
        if (d.Count == 0)
        {
            d.Add(1);
            foreach (var l in s)
                l.Add(0);
        }

        dims = d.ToArray();
        strides = new long[strs.Length][];
        for (int j = 0; j < strs.Length; j++)
            strides[j] = s[j].ToArray();
    }

    /// <summary>
    /// Returns a copy of the array without its last k entries.
    /// </summary>
    static T[] Head<T>(T[] a, int k)
    {
        var r = new T[a.Length - k];
        Array.Copy(a, r, r.Length);
        return r;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static long Offset(long idx, int[] dims, long[] str)
    {
        long off = 0;
        // Splits a flat row-major index into per-axis coordinates from the last axis outward and
        // sums coordinate × stride; e.g. idx 5 with dims [2,3] and strides [10,1] gives (1,2) and
        // an offset of 12.
        for (int i = dims.Length - 1; i >= 0; i--)
        {
            long q = idx / dims[i];
            off += (idx - q * dims[i]) * str[i];
            idx = q;
        }

        return off;
    }

    // Parallel over static ranges when there are >= 64K elements of work, else serial.
    static void ForChunks(long n, long work, Action<long, long> body)
    {
        int threads = Par.Threads;
        // Runs serially when the total element work is under 65536, there is only one item, or
        // only one thread.
        if (work < 65536L || n < 2 || threads == 1)
        {
            body(0, n);
            return;
        }

        // Up to four shards per thread. Shard w gets [n * w / shards, n * (w + 1) / shards), so n
        // = 10 over 4 shards splits as 2, 3, 2, 3.
        int shards = (int)Math.Min(threads * 4L, n);
        Par.For(0, shards, w => body(n * w / shards, n * (w + 1) / shards));
    }
}
