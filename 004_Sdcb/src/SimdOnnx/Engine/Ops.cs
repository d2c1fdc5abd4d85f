/*
 * Reference CPU implementations of the inference operators over flat float buffers whose shapes
 * are given as int arrays. The heavier operators pin their spans and spread independent planes or
 * rows across Par.For. Each task writes only its own slice of the output, so no locking is needed.
 * Broadcasting, transposes and slices all become stride arrays that the Strided helpers walk, and
 * Strides supplies the row-major strides they start from. Activations either run in the same loop
 * or as a separate Act.Apply pass over the finished output.
 */
using System.Numerics;
using Sdcb.SimdOnnx.Kernels;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// Generic CPU operators of <see cref="InferenceSession"/>: the layout-agnostic path taken by
/// plans without NHWC kernels and by ops that have no channel-last kernel (MatMul, Softmax,
/// LayerNorm, Transpose, Slice, Concat ...). Shapes are the physical shapes of the buffers;
/// 4-D image ops read NCHW.
/// </summary>
internal static unsafe class Ops
{
    // ---- convolution and pooling (NCHW) ----

    /// <summary>Direct grouped conv; bias, then the residual <paramref name="add"/>, then the activation.</summary>
    public static void Conv(ReadOnlySpan<float> x, int[] xs, ReadOnlySpan<float> w, int[] ws, ReadOnlySpan<float> bias,
        Span<float> y, int[] ys, ConvP p, ReadOnlySpan<float> add)
    {
        // Only the unfused form is handled here.
        if (p.Pool != null) throw new NotSupportedException("A conv with a fused pool runs in NHWC plans only.");
        int n = xs[0], ic = xs[1], ih = xs[2], iw = xs[3], oc = ys[1], oh = ys[2], ow = ys[3];
        // With groups, output channel o reads input channels gi·icg to gi·icg+icg−1; for example
        // ic 8, oc 16 and g 4 give icg 2 and ocg 4, so o = 9 reads channels 4 and 5.
        int g = p.Group, icg = ic / g, ocg = oc / g, kh = ws[2], kw = ws[3];
        int sh = p.Strides[0], sw = p.Strides[1], dh = p.Dilations[0], dw = p.Dilations[1], pt = p.Pads[0], pl = p.Pads[1];
        bool reflect = p.PadMode == PadMode.Reflect;
        fixed (float* xp0 = x, wp0 = w, bp0 = bias, yp0 = y, ap0 = add)
        {
            // Empty spans become null pointers, so the bias and residual steps are skipped.
            float* xp = xp0, wp = wp0, bp = bias.IsEmpty ? null : bp0, yp = yp0, ap = add.IsEmpty ? null : ap0;
            float pad = p.PadValue;
            var act = p.Act;
            // One task per output plane, where t = b·oc + o, so tasks never write the same memory.
            Par.For(0, n * oc, t =>
            {
                int b = t / oc, o = t % oc, gi = o / ocg;
                float* yo = yp + (long)t * oh * ow;
                for (int i = 0; i < oh * ow; i++) yo[i] = bp != null ? bp[o] : 0f;
                for (int c = 0; c < icg; c++)
                {
                    float* xc = xp + ((long)b * ic + gi * icg + c) * ih * iw;
                    float* wc = wp + ((long)o * icg + c) * kh * kw;
                    for (int ky = 0; ky < kh; ky++)
                        for (int kx = 0; kx < kw; kx++)
                        {
                            float wv = wc[ky * kw + kx];
                            for (int oy = 0; oy < oh; oy++)
                            {
                                // Computed once per output row; a negative result marks constant
                                // padding.
                                int iy = Index(oy * sh - pt + ky * dh, ih, reflect);
                                float* yr = yo + (long)oy * ow;
                                for (int ox = 0; ox < ow; ox++)
                                {
                                    int ix = Index(ox * sw - pl + kx * dw, iw, reflect);
                                    // Padded taps add the weight times PadValue instead of being
                                    // skipped, so a non-zero PadValue changes the border outputs.
                                    yr[ox] += wv * (iy < 0 || ix < 0 ? pad : xc[(long)iy * iw + ix]);
                                }
                            }
                        }
                }
                // The residual is added after the bias and all taps but before the activation.
                if (ap != null) { float* ao = ap + (long)t * oh * ow; for (int i = 0; i < oh * ow; i++) yo[i] += ao[i]; }
                Act.Apply(yo, yo, (long)oh * ow, act);
            });
        }
    }

    /// <summary>Source index of a padded coordinate: reflected, or -1 in constant padding.</summary>
    private static int Index(int i, int n, bool reflect) => (uint)i < (uint)n ? i : reflect ? Nhwc.Reflect(i, n) : -1;

    public static void MaxPool(ReadOnlySpan<float> x, int[] xs, Span<float> y, int[] ys, PoolP p) => Pool(x, xs, y, ys, p, false);

    public static void AvgPool(ReadOnlySpan<float> x, int[] xs, Span<float> y, int[] ys, PoolP p) => Pool(x, xs, y, ys, p, true);

    /// <summary>Max pool ignores padding; average pool divides by the in-bounds taps, or by the
    /// whole window when <see cref="PoolP.CountIncludePad"/>.</summary>
    private static void Pool(ReadOnlySpan<float> x, int[] xs, Span<float> y, int[] ys, PoolP p, bool avg)
    {
        // Each of the n·c planes is pooled on its own.
        int planes = xs[0] * xs[1], ih = xs[2], iw = xs[3], oh = ys[2], ow = ys[3];
        int kh = p.Kernel[0], kw = p.Kernel[1], sh = p.Strides[0], sw = p.Strides[1], pt = p.Pads[0], pl = p.Pads[1];
        fixed (float* xp0 = x, yp0 = y)
        {
            float* xp = xp0, yp = yp0;
            Par.For(0, planes, t =>
            {
                float* xc = xp + (long)t * ih * iw, yc = yp + (long)t * oh * ow;
                for (int oy = 0; oy < oh; oy++)
                    for (int ox = 0; ox < ow; ox++)
                    {
                        float acc = avg ? 0f : float.NegativeInfinity;
                        int count = 0;
                        for (int ky = 0; ky < kh; ky++)
                        {
                            int iy = oy * sh - pt + ky;
                            // Out-of-range taps are skipped for both pool kinds, so the padding
                            // never enters a max or a sum.
                            if ((uint)iy >= (uint)ih) continue;
                            for (int kx = 0; kx < kw; kx++)
                            {
                                int ix = ox * sw - pl + kx;
                                if ((uint)ix >= (uint)iw) continue;
                                float v = xc[(long)iy * iw + ix];
                                acc = avg ? acc + v : MathF.Max(acc, v);
                                count++;
                            }
                        }
                        // A 3×3 window at a corner with padding 1 has 4 in-bounds taps, so the
                        // average divides by 4, or by 9 with CountIncludePad. A max window with no
                        // taps yields 0.
                        float r = avg ? acc / (p.CountIncludePad ? kh * kw : Math.Max(count, 1)) : count == 0 ? 0f : acc;
                        yc[oy * ow + ox] = p.FuseRelu ? MathF.Max(r, 0f) : r;
                    }
            });
        }
    }

    /// <summary>Mean of each [n, c] plane of an NCHW tensor.</summary>
    public static void GlobalAvgPool(ReadOnlySpan<float> x, int[] xs, Span<float> y)
    {
        int planes = xs[0] * xs[1];
        // The plane size comes from the buffer length; for example 96 floats over n·c = 6 planes
        // give hw = 16.
        int hw = (int)(x.Length / planes);
        for (int t = 0; t < planes; t++)
        {
            double s = 0;
            foreach (float v in x.Slice(t * hw, hw)) s += v;
            y[t] = (float)(s / hw);
        }
    }

    /// <summary>Bilinear resize of the two last axes (half-pixel centres, edges clamped).</summary>
    public static void ResizeBilinear(ReadOnlySpan<float> x, int[] xs, Span<float> y, int[] ys, float[] scales, ActivationKind act)
    {
        if (xs.Length != 4) throw new NotSupportedException("ResizeBilinear: rank-4 input only.");
        int planes = xs[0] * xs[1], ih = xs[2], iw = xs[3], oh = ys[2], ow = ys[3];
        // Source indices and weights depend only on the axis, so they are computed once and shared
        // by every plane.
        var y0 = new int[oh]; var y1 = new int[oh]; var x0 = new int[ow]; var x1 = new int[ow];
        var wy = new float[oh]; var wx = new float[ow];
        Nhwc.ResizeAxis(oh, ih, scales[2], y0, y1, wy);
        Nhwc.ResizeAxis(ow, iw, scales[3], x0, x1, wx);
        fixed (float* xp0 = x, yp0 = y)
        {
            float* xp = xp0, yp = yp0;
            Par.For(0, planes, t =>
            {
                float* xc = xp + (long)t * ih * iw, yc = yp + (long)t * oh * ow;
                for (int oy = 0; oy < oh; oy++)
                {
                    float* r0 = xc + (long)y0[oy] * iw, r1 = xc + (long)y1[oy] * iw;
                    for (int ox = 0; ox < ow; ox++)
                    {
                        // Interpolates horizontally in both source rows, then blends the two
                        // results vertically.
                        float a = r0[x0[ox]] + (r0[x1[ox]] - r0[x0[ox]]) * wx[ox];
                        float b = r1[x0[ox]] + (r1[x1[ox]] - r1[x0[ox]]) * wx[ox];
                        float v = a + (b - a) * wy[oy];
                        yc[oy * ow + ox] = act == ActivationKind.Relu ? MathF.Max(v, 0f) : v;
                    }
                }
            });
        }
    }

    // ---- elementwise ----

    /// <summary><c>act(a op b)</c> with numpy broadcasting of both operands to <paramref name="ys"/>.</summary>
    public static void Elementwise(ReadOnlySpan<float> a, int[] aShape, ReadOnlySpan<float> b, int[] bShape, Span<float> y, int[] ys,
        EwOp op, ActivationKind act)
    {
        fixed (float* ap = a, bp = b, yp = y)
        {
            // Both operands get strides for the output's rank; a Relu activation is applied inside
            // Binary.
            Strided.Binary(ap, Strided.BroadcastStrides(aShape, ys.Length), bp, Strided.BroadcastStrides(bShape, ys.Length), ys,
                yp, op, act == ActivationKind.Relu);
            // Any other activation runs as a second pass over the finished output.
            if (act is not (ActivationKind.None or ActivationKind.Relu)) Act.Apply(yp, yp, y.Length, act);
        }
    }

    public static void Activation(ReadOnlySpan<float> x, Span<float> y, ActivationKind act)
    {
        fixed (float* xp = x, yp = y) Act.Apply(xp, yp, x.Length, act);
    }

    public static void Relu(ReadOnlySpan<float> x, Span<float> y) => Activation(x, y, ActivationKind.Relu);

    public static void Sigmoid(ReadOnlySpan<float> x, Span<float> y) => Activation(x, y, ActivationKind.Sigmoid);

    public static void Gelu(ReadOnlySpan<float> x, Span<float> y) => Activation(x, y, ActivationKind.Gelu);

    public static void Erf(ReadOnlySpan<float> x, Span<float> y)
    {
        fixed (float* xp = x, yp = y) Act.ApplyErf(xp, yp, x.Length);
    }

    public static void Sqrt(ReadOnlySpan<float> x, Span<float> y)
    {
        int i = 0;
        // Whole vectors first, then a scalar loop for the remaining elements.
        if (Vector.IsHardwareAccelerated)
            for (; i + Vector<float>.Count <= x.Length; i += Vector<float>.Count)
                Vector.SquareRoot(new Vector<float>(x.Slice(i))).CopyTo(y.Slice(i));
        for (; i < x.Length; i++) y[i] = MathF.Sqrt(x[i]);
    }

    // ---- reductions over the last axis ----

    public static void Softmax(ReadOnlySpan<float> x, Span<float> y, int last)
    {
        int rows = x.Length / last;
        fixed (float* xp0 = x, yp0 = y)
        {
            float* xp = xp0, yp = yp0;
            Par.For(0, rows, r =>
            {
                var xr = new ReadOnlySpan<float>(xp + (long)r * last, last);
                var yr = new Span<float>(yp + (long)r * last, last);
                float max = float.NegativeInfinity;
                // Subtracting the row maximum keeps every exponent at or below 0, so a row {1000,
                // 1000} becomes {0, 0} and gives 0.5 each instead of overflowing.
                foreach (float v in xr) max = MathF.Max(max, v);
                for (int i = 0; i < last; i++) yr[i] = xr[i] - max;
                SimdMath.Exp(yr, yr);
                double sum = 0;
                foreach (float v in yr) sum += v;
                float inv = (float)(1.0 / sum);
                for (int i = 0; i < last; i++) yr[i] *= inv;
            });
        }
    }

    public static void ReduceMeanLast(ReadOnlySpan<float> x, Span<float> y, int last)
    {
        // Rows are reduced one after another into y[r].
        int rows = x.Length / last;
        for (int r = 0; r < rows; r++)
        {
            double s = 0;
            foreach (float v in x.Slice(r * last, last)) s += v;
            y[r] = (float)(s / last);
        }
    }

    public static void LayerNorm(ReadOnlySpan<float> x, int[] xs, ReadOnlySpan<float> scale, ReadOnlySpan<float> bias, Span<float> y, float eps)
    {
        int c = xs[^1], rows = x.Length / c;
        // The packed kernel is the WebAssembly one; other hosts normalize each row here.
        if (System.Runtime.Intrinsics.Wasm.PackedSimd.IsSupported) { PackedKernels.LayerNorm(x, rows, c, scale, bias, y, eps); return; }
        fixed (float* xp0 = x, yp0 = y, sp0 = scale, bp0 = bias)
        {
            float* xp = xp0, yp = yp0, sp = sp0, bp = bias.IsEmpty ? null : bp0;
            Par.For(0, rows, r =>
            {
                float* xr = xp + (long)r * c, yr = yp + (long)r * c;
                // Two passes: the mean first, then the variance from deviations around it, both
                // accumulated in double.
                double sum = 0, sq = 0;
                for (int i = 0; i < c; i++) sum += xr[i];
                double mean = sum / c;
                for (int i = 0; i < c; i++) { double d = xr[i] - mean; sq += d * d; }
                // For c = 2 and x {1, 3}, the mean is 2 and the variance is 1, so inv is
                // 1/√(1+eps).
                float inv = (float)(1.0 / Math.Sqrt(sq / c + eps)), m = (float)mean;
                // Scale is always read, while bias is optional.
                for (int i = 0; i < c; i++) yr[i] = (xr[i] - m) * inv * sp[i] + (bp != null ? bp[i] : 0f);
            });
        }
    }

    // ---- matrix products ----

    /// <summary>Batched <c>[.., M, K] · [.., K, N]</c> with the batch axes broadcast.</summary>
    public static void MatMul(ReadOnlySpan<float> a, int[] aShape, ReadOnlySpan<float> b, int[] bShape, Span<float> y, int[] ys)
    {
        int m = aShape[^2], k = aShape[^1], n = bShape[^1], rank = ys.Length;
        int[] batch = ys[..^2];
        // Stride units are whole matrices, because the offsets below are multiplied by m·k for A
        // and k·n for B.
        long[] aStr = Strided.BroadcastStrides(aShape[..^2], batch.Length), bStr = Strided.BroadcastStrides(bShape[..^2], batch.Length);
        int batches = 1;
        foreach (int d in batch) batches *= d;
        fixed (float* ap0 = a, bp0 = b, yp0 = y)
        {
            float* ap = ap0, bp = bp0, yp = yp0;
            Par.For(0, batches * m, t =>
            {
                int bi = t / m, row = t % m;
                long ao = 0, bo = 0;
                // Splits the batch index into per-axis indices, last axis fastest; for batch [2,
                // 3] and bi = 4 the indices are (1, 1).
                for (int d = batch.Length - 1, rest = bi; d >= 0; d--)
                {
                    int idx = rest % batch[d];
                    rest /= batch[d];
                    ao += idx * aStr[d];
                    bo += idx * bStr[d];
                }
                // The output is laid out densely as batch, then row, then n columns.
                Row(ap + (ao * m + row) * k, bp + bo * k * n, null, yp + ((long)bi * m + row) * n, k, n, false);
            });
        }
    }

    /// <summary><c>act(A · B + bias)</c>: A's leading axes fold into rows; B is [K, N], or [N, K] with TransB.</summary>
    public static void Gemm(ReadOnlySpan<float> a, int[] aShape, ReadOnlySpan<float> b, int[] bShape, ReadOnlySpan<float> bias,
        Span<float> y, int[] ys, GemmP p)
    {
        // All leading axes fold into rows; for example A of shape [2, 5, 8] gives k = 8 and 10
        // rows.
        int k = aShape[^1], n = ys[^1], rows = (int)(a.Length / k);
        fixed (float* ap0 = a, bp0 = b, cp0 = bias, yp0 = y)
        {
            float* ap = ap0, bp = bp0, cp = bias.IsEmpty ? null : cp0, yp = yp0;
            bool transB = p.TransB;
            var act = p.Act;
            Par.For(0, rows, r =>
            {
                float* yr = yp + (long)r * n;
                Row(ap + (long)r * k, bp, cp, yr, k, n, transB);
                Act.Apply(yr, yr, n, act);
            });
        }
    }

    /// <summary>One output row <c>y = x · B (+ c)</c>.</summary>
    private static void Row(float* x, float* bm, float* c, float* y, int k, int n, bool transB)
    {
        // With TransB, B row j holds output column j, so each output is a dot product of two
        // contiguous rows.
        if (transB)
        {
            for (int j = 0; j < n; j++)
            {
                var row = new ReadOnlySpan<float>(bm + (long)j * k, k);
                float s = Dot(new ReadOnlySpan<float>(x, k), row);
                y[j] = c != null ? s + c[j] : s;
            }
            return;
        }
        // Otherwise x[i] times B row i is added into y, which reads B row by row in order.
        var yr = new Span<float>(y, n);
        if (c != null) new ReadOnlySpan<float>(c, n).CopyTo(yr); else yr.Clear();
        int vl = Vector<float>.Count;
        for (int i = 0; i < k; i++)
        {
            float xi = x[i];
            float* br = bm + (long)i * n;
            int j = 0;
            var vx = new Vector<float>(xi);
            for (; j + vl <= n; j += vl) Kernels.Simd.VectorStore(y + j, Kernels.Simd.VectorLoad(y + j) + vx * Kernels.Simd.VectorLoad(br + j));
            for (; j < n; j++) y[j] += xi * br[j];
        }
    }

    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        int i = 0, vl = Vector<float>.Count;
        var acc = Vector<float>.Zero;
        // Vector products are accumulated, summed across lanes, and the tail is then added as
        // scalars.
        for (; i + vl <= a.Length; i += vl) acc += new Vector<float>(a.Slice(i)) * new Vector<float>(b.Slice(i));
        float s = Vector.Sum(acc);
        for (; i < a.Length; i++) s += a[i] * b[i];
        return s;
    }

    // ---- data movement ----

    /// <summary>Pads each axis by <c>Pads[i]</c> before and <c>Pads[i + rank]</c> after: constant value,
    /// mirror without the edge (reflect) or wrap-around (circular).</summary>
    public static void Pad(ReadOnlySpan<float> x, int[] xs, Span<float> y, int[] ys, PadP p)
    {
        int rank = ys.Length;
        long[] xStr = Strides(xs);
        var idx = new int[rank];
        for (long o = 0; o < y.Length; o++)
        {
            long src = 0;
            bool inside = true;
            for (int d = 0; d < rank; d++)
            {
                int i = idx[d] - p.Pads[d], n = xs[d];
                if ((uint)i >= (uint)n)
                {
                    if (p.Mode == PadMode.Constant) { inside = false; break; }
                    // Circular padding wraps the index; with n = 4, i = −1 becomes 3 and i = 5
                    // becomes 1.
                    i = p.Mode == PadMode.Reflect ? Nhwc.Reflect(i, n) : ((i % n) + n) % n;
                }
                src += i * xStr[d];
            }
            // In constant mode any out-of-range axis yields p.Value.
            y[(int)o] = inside ? x[(int)src] : p.Value;
            for (int d = rank - 1; d >= 0 && ++idx[d] == ys[d]; d--) idx[d] = 0;
        }
    }

    public static void Transpose(ReadOnlySpan<float> x, int[] xs, Span<float> y, int[] ys, int[] perm)
    {
        long[] xStr = Strides(xs);
        var str = new long[perm.Length];
        // Output axis i steps through input axis perm[i], so the gather writes y in order while
        // reading x in permuted order.
        for (int i = 0; i < perm.Length; i++) str[i] = xStr[perm[i]];
        fixed (float* xp = x, yp = y) Strided.Gather(xp, 0, str, ys, yp);
    }

    /// <summary>Normalized starts and steps on the (physical) <see cref="SliceP.Axes"/>.</summary>
    public static void Slice(ReadOnlySpan<float> x, int[] xs, Span<float> y, int[] ys, SliceP p)
    {
        long[] str = Strides(xs);
        long off = 0;
        for (int i = 0; i < p.Axes.Length; i++)
        {
            int a = p.Axes[i];
            // Each sliced axis starts at Starts[i] and its stride is scaled by the step, so a
            // negative step walks backward.
            off += p.Starts[i] * str[a];
            str[a] *= p.Steps[i];
        }
        // An empty result returns before anything is pinned or gathered.
        if (y.Length == 0) return;
        fixed (float* xp = x, yp = y) Strided.Gather(xp, off, str, ys, yp);
    }

    public static void Concat(FBuf[] ins, int[][] shapes, Span<float> y, int[] ys, int axis)
    {
        long outer = 1, inner = 1;
        for (int d = 0; d < axis; d++) outer *= ys[d];
        for (int d = axis + 1; d < ys.Length; d++) inner *= ys[d];
        // rowOut is the number of output elements per outer index, and at is where the current
        // input starts inside each such row.
        long rowOut = ys[axis] * inner, at = 0;
        for (int i = 0; i < ins.Length; i++)
        {
            // Joining [2, 3, 4] and [2, 5, 4] on axis 1 gives inner 4 and rowOut 32, with chunks
            // of 12 and 20; the second input lands at offset 12 of each row.
            int chunk = (int)(shapes[i][axis] * inner);
            var src = ins[i].Span;
            for (long o = 0; o < outer; o++)
                src.Slice((int)(o * chunk), chunk).CopyTo(y.Slice((int)(o * rowOut + at), chunk));
            at += chunk;
        }
    }

    private static long[] Strides(int[] shape)
    {
        var s = new long[shape.Length];
        long acc = 1;
        // Row-major strides; for example [2, 3, 4] gives [12, 4, 1].
        for (int i = shape.Length - 1; i >= 0; i--) { s[i] = acc; acc *= shape[i]; }
        return s;
    }
}
