/*
 * Applies elementwise float activations from a source buffer to a destination buffer of n
 * elements, which may be the same buffer. Each public entry point picks a struct implementing
 * IAct, carrying any parameters, and hands it to Split. Split either runs the whole range on the
 * calling thread or cuts it into 16-element-aligned chunks for Par.For. Each chunk goes through
 * Run, which uses the widest accelerated vector type and finishes the leftover elements with the
 * scalar S method. Because the op is a generic struct argument, each activation gets its own
 * specialized loop.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using Sdcb.SimdOnnx.Engine;
using Wasm = System.Runtime.Intrinsics.Wasm;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>Elementwise activations.</summary>
internal static class Act
{
    /// <summary>
    /// Inputs smaller than this run on one thread.
    /// </summary>
    private const long ParallelMin = 32768;

    public static unsafe void Apply(float* s, float* d, long n, ActivationKind act)
    {
        switch (act)
        {
            case ActivationKind.Relu: Split<Relu>(s, d, n); break;
            case ActivationKind.Sigmoid: Split<Sigmoid>(s, d, n); break;
            case ActivationKind.Gelu: Split<Gelu>(s, d, n); break;
            case ActivationKind.HardSwish: Split<HardSwish>(s, d, n); break;
            case ActivationKind.Swish: Split<Swish>(s, d, n); break;
            default:
                // Unlisted kinds act as identity: n*4 bytes (four bytes per float) are copied, and
                // nothing is done when source and destination are the same buffer.
                if ((nint)s != (nint)d) System.Buffer.MemoryCopy(s, d, n * 4, n * 4);
                break;
        }
    }

    /// <summary>Elementwise erf.</summary>
    public static unsafe void ApplyErf(float* s, float* d, long n) => Split<Erf>(s, d, n);

    private static unsafe void Split<T>(float* s, float* d, long n, T op = default) where T : struct, IAct
    {
        // At least 16384 elements go to each worker, capped by Par.Threads. For example, n=100000
        // gives 100000/16384=6, so six workers when Par.Threads is 8 or more. An input of n=20000
        // stays single-threaded.
        int tc = n < ParallelMin ? 1 : (int)System.Math.Min(Par.Threads, System.Math.Max(1L, n / 16384));
        if (tc == 1)
        {
            Run(s, d, n, op);
            return;
        }

        nint sp = (nint)s, dp = (nint)d;
        // The chunk size is ceil(n/tc) rounded up to a multiple of 16. With n=100000 and tc=6,
        // this gives 16667, then (16667+15)&~15 = 16672.
        long step = ((n + tc - 1) / tc + 15) & ~15L; // 16-elem (64B = cache line) aligned per worker
        Par.For(0, tc, t =>
        {
            // Because the step is rounded up, trailing workers can get fewer elements or none. In
            // the example above, worker 5 starts at 83360 and takes 16640 elements. The cnt>0
            // check skips workers whose offset is already past n.
            long o = t * step, cnt = System.Math.Min(n - o, step);
            if (cnt > 0) Run((float*)sp + o, (float*)dp + o, cnt, op);
        });
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Run<T>(float* s, float* d, long n, T op) where T : struct, IAct
    {
        // Only one vector width is used per call. Whichever loop runs leaves i at the first
        // element not yet processed, and the scalar loop finishes from there.
        long i = 0;
        if (Vector256.IsHardwareAccelerated) // AVX2: 8 lanes
        {
            for (; i + 8 <= n; i += 8) Vector256.Store(op.V(Vector256.Load(s + i)), d + i);
        }
        else if (Vector128.IsHardwareAccelerated) // WASM SIMD128 / ARM NEON: 4 lanes
        {
            for (; i + 4 <= n; i += 4) Vector128.Store(op.V(Vector128.Load(s + i)), d + i);
        }
        else if (System.Numerics.Vector.IsHardwareAccelerated) // via Vector<float>
        {
            int c = System.Numerics.Vector<float>.Count;
            for (; i + c <= n; i += c) Unsafe.WriteUnaligned(d + i, op.V(Unsafe.ReadUnaligned<System.Numerics.Vector<float>>(s + i)));
        }
        // The scalar loop covers the remainder, and the whole input when n is smaller than a
        // vector. When n is 0, nothing is written.
        for (; i < n; i++) d[i] = op.S(s[i]);
    }

    public static unsafe void ApplyLeakyRelu(float* s, float* d, long n, float alpha) => Split<Leaky>(s, d, n, new Leaky(alpha));

    public static unsafe void ApplyTanh(float* s, float* d, long n, float inScale = 1f, float outScale = 1f) => Split<Tanh>(s, d, n, new Tanh(inScale, outScale));

    public static unsafe void ApplyClip(float* s, float* d, long n, float min, float max) => Split<Clip>(s, d, n, new Clip(min, max));

    private struct Relu : IAct
    {
        public Vector<float> V(Vector<float> x) => Vector.Max(x, Vector<float>.Zero);
        public Vector256<float> V(Vector256<float> x) => Vector256.Max(x, Vector256<float>.Zero);
        public Vector128<float> V(Vector128<float> x) => Vector128.Max(x, Vector128<float>.Zero);
        public float S(float x) => System.MathF.Max(x, 0);
    }

    private struct Sigmoid : IAct
    {
        public Vector<float> V(Vector<float> x) => SimdMath.SigmoidV(x);
        public Vector256<float> V(Vector256<float> x) => SimdMath.SigmoidCore(x);
        /// <summary>
        /// On WebAssembly PackedSimd the Pk variant is used; other 128-bit hardware shares
        /// SigmoidCore with the 256-bit path.
        /// </summary>
        public Vector128<float> V(Vector128<float> x) => Wasm.PackedSimd.IsSupported ? SimdMath.SigmoidPk(x) : SimdMath.SigmoidCore(x);
        public float S(float x) => 1f / (1f + System.MathF.Exp(-x));
    }

    private struct Gelu : IAct
    {
        public Vector<float> V(Vector<float> x) => SimdMath.GeluV(x);
        public Vector256<float> V(Vector256<float> x) => SimdMath.GeluCore(x);
        public Vector128<float> V(Vector128<float> x) => Wasm.PackedSimd.IsSupported ? SimdMath.GeluPk(x) : SimdMath.GeluCore(x);
        /// <summary>
        /// This is the erf form 0.5·x·(1+erf(x/√2)); 0.70710677 is 1/√2.
        /// </summary>
        public float S(float x) => 0.5f * x * (1f + SimdMath.ErfScalar(x * 0.70710677f));
    }

    private struct Erf : IAct
    {
        public Vector<float> V(Vector<float> x) => SimdMath.ErfV(x);
        public Vector256<float> V(Vector256<float> x) => SimdMath.ErfCore(x);
        public Vector128<float> V(Vector128<float> x) => Wasm.PackedSimd.IsSupported ? SimdMath.ErfPk(x) : SimdMath.ErfCore(x);
        public float S(float x) => SimdMath.ErfScalar(x);
    }

    private struct HardSwish : IAct
    {
        /// <summary>
        /// Computes x·clamp(x/6+0.5, 0, 1). For example, x=3 gives 3, x=−3 gives 0, and x=0 gives
        /// 0.
        /// </summary>
        public Vector<float> V(Vector<float> x) => x * Vector.Min(Vector.Max(x * new Vector<float>(1f / 6f) + new Vector<float>(0.5f), Vector<float>.Zero), Vector<float>.One);

        public Vector256<float> V(Vector256<float> x) => x * Vector256.Min(Vector256.Max(x * Vector256.Create(1f / 6f) + Vector256.Create(0.5f), Vector256<float>.Zero), Vector256<float>.One);

        public Vector128<float> V(Vector128<float> x) => x * Vector128.Min(Vector128.Max(x * Vector128.Create(1f / 6f) + Vector128.Create(0.5f), Vector128<float>.Zero), Vector128<float>.One);

        public float S(float x) => x * System.Math.Clamp(x * (1f / 6f) + 0.5f, 0, 1);
    }

    private struct Swish : IAct
    {
        public Vector<float> V(Vector<float> x) => x * SimdMath.SigmoidV(x);
        public Vector256<float> V(Vector256<float> x) => x * SimdMath.SigmoidCore(x);
        public Vector128<float> V(Vector128<float> x) => x * (Wasm.PackedSimd.IsSupported ? SimdMath.SigmoidPk(x) : SimdMath.SigmoidCore(x));
        /// <summary>
        /// Equal to x·sigmoid(x), which is what the vector paths compute.
        /// </summary>
        public float S(float x) => x / (1f + System.MathF.Exp(-x));
    }

    private readonly struct Leaky(float alpha) : IAct
    {
        private readonly float _a = alpha;
        /// <summary>
        /// For alpha ≤ 1, max(x, αx) picks x when x&gt;0 and αx when x&lt;0; for alpha &gt; 1, min
        /// does. For example, alpha=0.1 and x=−2 give max(−2, −0.2) = −0.2. With alpha=2 and x=−1,
        /// min(−1, −2) gives −2.
        /// </summary>
        private readonly bool _max = alpha <= 1f;

        public Vector<float> V(Vector<float> x) => _max ? Vector.Max(x, x * new Vector<float>(_a)) : Vector.Min(x, x * new Vector<float>(_a));
        public Vector256<float> V(Vector256<float> x) => _max ? Vector256.Max(x, x * Vector256.Create(_a)) : Vector256.Min(x, x * Vector256.Create(_a));
        public Vector128<float> V(Vector128<float> x) => _max ? Vector128.Max(x, x * Vector128.Create(_a)) : Vector128.Min(x, x * Vector128.Create(_a));
        public float S(float x) => x < 0 ? x * _a : x;
    }

    private readonly struct Tanh : IAct
    {
        private readonly float _i2, _o;
        /// <summary>
        /// Stores 2·inScale so the vector paths can use tanh(y) = 2·sigmoid(2y) − 1. Thus
        /// outScale·tanh(inScale·x) = 2·o·sigmoid(_i2·x) − o. The scalar path multiplies by 0.5 to
        /// get back inScale·x.
        /// </summary>
        public Tanh(float inScale, float outScale) { _i2 = 2 * inScale; _o = outScale; }

        public Vector<float> V(Vector<float> x) => SimdMath.SigmoidV(x * new Vector<float>(_i2)) * new Vector<float>(2 * _o) - new Vector<float>(_o);
        public Vector256<float> V(Vector256<float> x) => SimdMath.SigmoidCore(x * Vector256.Create(_i2)) * Vector256.Create(2 * _o) - Vector256.Create(_o);
        public Vector128<float> V(Vector128<float> x) { var t = x * Vector128.Create(_i2); var s = Wasm.PackedSimd.IsSupported ? SimdMath.SigmoidPk(t) : SimdMath.SigmoidCore(t); return s * Vector128.Create(2 * _o) - Vector128.Create(_o); }
        public float S(float x) => _o * System.MathF.Tanh(x * _i2 * 0.5f);
    }

    private readonly struct Clip(float min, float max) : IAct
    {
        private readonly float _lo = min, _hi = max;

        /// <summary>
        /// Max is applied before min, so when min exceeds max every element becomes max.
        /// </summary>
        public Vector<float> V(Vector<float> x) => Vector.Min(Vector.Max(x, new Vector<float>(_lo)), new Vector<float>(_hi));
        public Vector256<float> V(Vector256<float> x) => Vector256.Min(Vector256.Max(x, Vector256.Create(_lo)), Vector256.Create(_hi));
        public Vector128<float> V(Vector128<float> x) => Vector128.Min(Vector128.Max(x, Vector128.Create(_lo)), Vector128.Create(_hi));
        public float S(float x) => System.MathF.Min(System.MathF.Max(x, _lo), _hi);
    }

    /// <summary>
    /// Each activation supplies one V overload per vector width plus the scalar S. Run mixes them
    /// within one buffer, so all four must compute the same function.
    /// </summary>
    internal interface IAct
    {
        Vector256<float> V(Vector256<float> x);
        Vector128<float> V(Vector128<float> x);
        Vector<float> V(Vector<float> x);
        float S(float x);
    }
}
