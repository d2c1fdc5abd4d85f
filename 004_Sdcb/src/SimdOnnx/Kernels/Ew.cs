/*
 * Performs float add, subtract, multiply and divide elementwise, with an optional ReLU, over two
 * equal-length arrays, an array and a scalar, or a row-major matrix and one per-column vector.
 * Each public entry switches on EwOp to pick a generic op struct. The matching Split method
 * chooses a chunk count and either calls a single-threaded kernel directly or hands row- or
 * element-ranges to Par.For. Each kernel uses the widest accelerated vector type (256-bit, then
 * 128-bit, then Vector<float>) and finishes leftover elements with scalar code.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>elementwise 四则运算 kernel（多线程 + SIMD）。分支只在三个粒度上：
///   ① workSize 决定要不要并行；
///   ② scalar vs tensor 走不同 kernel（负载形状不同）；
///   ③ elementwise vs per-channel（full+[C] 形状）独立 kernel。
/// Binary/Scalar/Channel 三个外层入口**每次调用都实时选 kernel**，
/// 只用静态泛型 op struct 把 op 从一层又一层调用里 devirt 掉。</summary>
internal static class Ew
{
    /// <summary>
    /// 65536 elements; below this Chunks returns 1 and the work stays on the calling thread.
    /// </summary>
    const long ParallelMin = 1 << 16;          // 这阈值以下单线程

    /// <summary>
    /// An op gives the same arithmetic for all three vector widths and for scalars. Ops are structs
    /// used through default(T), so each generic instantiation binds its op statically.
    /// </summary>
    internal interface IOp
    {
        Vector256<float> V(Vector256<float> a, Vector256<float> b);
        Vector128<float> V(Vector128<float> a, Vector128<float> b);
        Vector<float> V(Vector<float> a, Vector<float> b);
        float S(float a, float b);
    }

    private struct Add : IOp
    {
        public Vector256<float> V(Vector256<float> a, Vector256<float> b) => a + b;
        public Vector128<float> V(Vector128<float> a, Vector128<float> b) => a + b;
        public Vector<float> V(Vector<float> a, Vector<float> b) => a + b;
        public float S(float a, float b) => a + b;
    }

    private struct Sub : IOp
    {
        public Vector256<float> V(Vector256<float> a, Vector256<float> b) => a - b;
        public Vector128<float> V(Vector128<float> a, Vector128<float> b) => a - b;
        public Vector<float> V(Vector<float> a, Vector<float> b) => a - b;
        public float S(float a, float b) => a - b;
    }

    private struct Mul : IOp
    {
        public Vector256<float> V(Vector256<float> a, Vector256<float> b) => a * b;
        public Vector128<float> V(Vector128<float> a, Vector128<float> b) => a * b;
        public Vector<float> V(Vector<float> a, Vector<float> b) => a * b;
        public float S(float a, float b) => a * b;
    }

    private struct Div : IOp
    {
        public Vector256<float> V(Vector256<float> a, Vector256<float> b) => a / b;
        public Vector128<float> V(Vector128<float> a, Vector128<float> b) => a / b;
        public Vector<float> V(Vector<float> a, Vector<float> b) => a / b;
        public float S(float a, float b) => a / b;
    }

    /// <summary>反向变体（rev=true）：结果 = scalar op x，只有 Sub/Div 需要（Add/Mul 对称）。</summary>
    private struct RSub : IOp
    {
        public Vector256<float> V(Vector256<float> a, Vector256<float> b) => b - a;
        public Vector128<float> V(Vector128<float> a, Vector128<float> b) => b - a;
        public Vector<float> V(Vector<float> a, Vector<float> b) => b - a;
        public float S(float a, float b) => b - a;
    }

    /// <summary>
    /// Argument a is the array or full-matrix element and b is the scalar or vector entry, so RDiv
    /// yields scalar / element and RSub yields scalar - element.
    /// </summary>
    private struct RDiv : IOp
    {
        public Vector256<float> V(Vector256<float> a, Vector256<float> b) => b / a;
        public Vector128<float> V(Vector128<float> a, Vector128<float> b) => b / a;
        public Vector<float> V(Vector<float> a, Vector<float> b) => b / a;
        public float S(float a, float b) => b / a;
    }
    /// <summary>
    /// These are read on every kernel call. The if/else chains below test them widest first, so
    /// only one vector path runs per call.
    /// </summary>
    static bool V256 => Vector256.IsHardwareAccelerated;
    static bool V128 => Vector128.IsHardwareAccelerated;
    static bool VT => Vector.IsHardwareAccelerated;

    /// <summary>内层 kernel（单线程）。</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void Run<T>(float* a, float* b, float* d, long n, bool relu) where T : struct, IOp
    {
        // Vector loads and stores are unaligned. When relu is set, Max with zero clamps after the
        // op. Example n=21 on 256-bit hardware: the vector loop covers 16 elements and the scalar
        // loop at the end covers the last 5.
        long i = 0;
        if (V256) { var z = Vector256<float>.Zero; for (; i + 8 <= n; i += 8) { var v = default(T).V(Vector256.Load(a + i), Vector256.Load(b + i)); Vector256.Store(relu ? Vector256.Max(v, z) : v, d + i); } }
        else if (V128) { var z = Vector128<float>.Zero; for (; i + 4 <= n; i += 4) { var v = default(T).V(Vector128.Load(a + i), Vector128.Load(b + i)); Vector128.Store(relu ? Vector128.Max(v, z) : v, d + i); } }
        else if (VT) { int w = Vector<float>.Count; for (; i + w <= n; i += w) { var v = default(T).V(Unsafe.ReadUnaligned<Vector<float>>(a + i), Unsafe.ReadUnaligned<Vector<float>>(b + i)); Unsafe.WriteUnaligned(d + i, relu ? Vector.Max(v, default(Vector<float>)) : v); } }
        for (; i < n; i++) { var v = default(T).S(a[i], b[i]); d[i] = relu ? MathF.Max(v, 0f) : v; }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void RunS<T>(float* a, float s, float* d, long n, bool relu) where T : struct, IOp
    {
        long i = 0;
        // The scalar is broadcast once before the loop and reused for every lane block.
        if (V256) { var z = Vector256<float>.Zero; var vs = Vector256.Create(s); for (; i + 8 <= n; i += 8) { var v = default(T).V(Vector256.Load(a + i), vs); Vector256.Store(relu ? Vector256.Max(v, z) : v, d + i); } }
        else if (V128) { var z = Vector128<float>.Zero; var vs = Vector128.Create(s); for (; i + 4 <= n; i += 4) { var v = default(T).V(Vector128.Load(a + i), vs); Vector128.Store(relu ? Vector128.Max(v, z) : v, d + i); } }
        else if (VT) { int w = Vector<float>.Count; var vs = new Vector<float>(s); for (; i + w <= n; i += w) { var v = default(T).V(Unsafe.ReadUnaligned<Vector<float>>(a + i), vs); Unsafe.WriteUnaligned(d + i, relu ? Vector.Max(v, default(Vector<float>)) : v); } }
        for (; i < n; i++) { var v = default(T).S(a[i], s); d[i] = relu ? MathF.Max(v, 0f) : v; }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    static unsafe void RunC<T>(float* full, float* vec, float* d, long rows, int c, bool relu) where T : struct, IOp
    {
        for (long r = 0; r < rows; r++)
        {
            // Rows are contiguous with stride c, and j restarts at 0 each row against the same
            // vec, so vec must hold c floats. Example c=10 on 256-bit: 8 lanes per row go through
            // the vector path and 2 through scalar.
            var fa = full + r * c; var fd = d + r * c; int j = 0;
            if (V256) { var z = Vector256<float>.Zero; for (; j + 8 <= c; j += 8) { var v = default(T).V(Vector256.Load(fa + j), Vector256.Load(vec + j)); Vector256.Store(relu ? Vector256.Max(v, z) : v, fd + j); } }
            else if (V128) { var z = Vector128<float>.Zero; for (; j + 4 <= c; j += 4) { var v = default(T).V(Vector128.Load(fa + j), Vector128.Load(vec + j)); Vector128.Store(relu ? Vector128.Max(v, z) : v, fd + j); } }
            else if (VT) { int w = Vector<float>.Count; for (; j + w <= c; j += w) { var v = default(T).V(Unsafe.ReadUnaligned<Vector<float>>(fa + j), Unsafe.ReadUnaligned<Vector<float>>(vec + j)); Unsafe.WriteUnaligned(fd + j, relu ? Vector.Max(v, default(Vector<float>)) : v); } }
            for (; j < c; j++) { var v = default(T).S(fa[j], vec[j]); fd[j] = relu ? MathF.Max(v, 0f) : v; }
        }
    }

    /// <summary>
    /// Gives at least 1 chunk and at most Par.Threads, aiming for about 32768 elements per chunk.
    /// Example work=200000 with 16 threads: 200000/32768=6 chunks; work=65536 gives 2.
    /// </summary>
    static int Chunks(long work) => work >= ParallelMin ? (int)Math.Min(Par.Threads, Math.Max(1L, work / (1 << 15))) : 1;

    /// <summary>serial 入口（不并行）。</summary>
    public static unsafe void BinarySerial(float* a, float* b, float* d, long n, EwOp op, bool relu)
    {
        // Any op value other than Add, Sub or Mul falls to division.
        switch (op) { case EwOp.Add: Run<Add>(a, b, d, n, relu); return; case EwOp.Sub: Run<Sub>(a, b, d, n, relu); return; case EwOp.Mul: Run<Mul>(a, b, d, n, relu); return; default: Run<Div>(a, b, d, n, relu); return; }
    }

    public static unsafe void ScalarSerial(float* a, float s, float* d, long n, EwOp op, bool rev, bool relu)
    {
        // Add and Mul ignore rev because they are symmetric. A non-reversed Div breaks out of the
        // switch and runs the Div call below.
        switch (op) { case EwOp.Add: RunS<Add>(a, s, d, n, relu); return; case EwOp.Mul: RunS<Mul>(a, s, d, n, relu); return; case EwOp.Sub: if (rev) RunS<RSub>(a, s, d, n, relu); else RunS<Sub>(a, s, d, n, relu); return; case EwOp.Div: if (rev) { RunS<RDiv>(a, s, d, n, relu); return; } break; }
        RunS<Div>(a, s, d, n, relu);
    }

    public static unsafe void Binary(float* a, float* b, float* d, long n, EwOp op, bool relu)
    {
        switch (op) { case EwOp.Add: Split<Add>(a, b, d, n, relu); return; case EwOp.Sub: Split<Sub>(a, b, d, n, relu); return; case EwOp.Mul: Split<Mul>(a, b, d, n, relu); return; default: Split<Div>(a, b, d, n, relu); return; }
    }

    static unsafe void Split<T>(float* a, float* b, float* d, long n, bool relu) where T : struct, IOp
    {
        int chunks = Chunks(n);
        if (chunks == 1) { Run<T>(a, b, d, n, relu); return; }
        // The pointers go into the lambda as nint and are cast back to float* inside it.
        nint pa = (nint)a, pb = (nint)b, pd = (nint)d;
        // Step is ceil(n/chunks) rounded up to a multiple of 16 floats. Example n=100000,
        // chunks=3: ceil gives 33334, rounded to 33344, so chunks start at 0, 33344 and 66688, and
        // the last holds 33312.
        long step = ((n + chunks - 1) / chunks + 15) & ~15L;
        Par.For(0, chunks, t =>
        {
            // Because step is rounded up, trailing chunks can start at or past n. Their len is
            // zero or negative and they are skipped.
            long beg = t * step, len = Math.Min(n - beg, step);
            if (len > 0) Run<T>((float*)pa + beg, (float*)pb + beg, (float*)pd + beg, len, relu);
        });
    }

    /// <summary>
    /// Same dispatch as ScalarSerial, but routes through SplitS so large inputs may run in
    /// parallel.
    /// </summary>
    public static unsafe void Scalar(float* a, float s, float* d, long n, EwOp op, bool rev, bool relu)
    {
        switch (op) { case EwOp.Add: SplitS<Add>(a, s, d, n, relu); return; case EwOp.Mul: SplitS<Mul>(a, s, d, n, relu); return; case EwOp.Sub: if (rev) SplitS<RSub>(a, s, d, n, relu); else SplitS<Sub>(a, s, d, n, relu); return; case EwOp.Div: if (rev) { SplitS<RDiv>(a, s, d, n, relu); return; } break; }
        SplitS<Div>(a, s, d, n, relu);
    }

    static unsafe void SplitS<T>(float* a, float s, float* d, long n, bool relu) where T : struct, IOp
    {
        int chunks = Chunks(n);
        if (chunks == 1) { RunS<T>(a, s, d, n, relu); return; }
        nint pa = (nint)a, pd = (nint)d;
        // Uses the same 16-float-aligned chunking as Split. The scalar s is captured by value for
        // every chunk.
        long step = ((n + chunks - 1) / chunks + 15) & ~15L;
        Par.For(0, chunks, t =>
        {
            long beg = t * step, len = Math.Min(n - beg, step);
            if (len > 0) RunS<T>((float*)pa + beg, s, (float*)pd + beg, len, relu);
        });
    }

    /// <summary>
    /// full has rows×c floats in row-major order and vec has c floats applied to every row. rev
    /// makes the result vec op full for Sub and Div.
    /// </summary>
    public static unsafe void Channel(float* full, float* vec, float* d, long rows, int c, EwOp op, bool rev, bool relu)
    {
        switch (op) { case EwOp.Add: SplitC<Add>(full, vec, d, rows, c, relu); return; case EwOp.Mul: SplitC<Mul>(full, vec, d, rows, c, relu); return; case EwOp.Sub: if (rev) SplitC<RSub>(full, vec, d, rows, c, relu); else SplitC<Sub>(full, vec, d, rows, c, relu); return; case EwOp.Div: if (rev) { SplitC<RDiv>(full, vec, d, rows, c, relu); return; } break; }
        SplitC<Div>(full, vec, d, rows, c, relu);
    }

    static unsafe void SplitC<T>(float* full, float* vec, float* d, long rows, int c, bool relu) where T : struct, IOp
    {
        // The chunk count is based on total elements, but work is split into whole rows with no 16
        // rounding. Example rows=10, chunks=4: step=3, so chunks start at rows 0, 3, 6 and 9, and
        // the last holds 1 row.
        int chunks = Chunks(rows * c);
        if (chunks == 1) { RunC<T>(full, vec, d, rows, c, relu); return; }
        nint pf = (nint)full, pv = (nint)vec, pd = (nint)d;
        long step = (rows + chunks - 1) / chunks;
        Par.For(0, chunks, t =>
        {
            long beg = t * step, len = Math.Min(rows - beg, step);
            // Each chunk offsets full and d by beg*c, but receives vec unshifted because every row
            // uses the same c entries.
            if (len > 0) RunC<T>((float*)pf + beg * c, (float*)pv, (float*)pd + beg * c, len, c, relu);
        });
    }
}
