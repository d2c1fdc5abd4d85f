/*
 * Computes float exp, logistic sigmoid, erf and the erf form of GELU over many SIMD lanes at once,
 * using polynomial approximations instead of per-element library calls. Every exp variant clamps
 * its input and splits it as x = n·ln2 + r. It evaluates a degree-7 polynomial for e^r and
 * multiplies that by 2^n, which is built directly in the float's exponent bits. Sigmoid, erf and
 * GELU are all layered on that exp. There are four parallel families: Vector<float>, whose span
 * loops finish leftover elements with scalar code; Vector256, which calls Avx and Avx2 intrinsics
 * directly and so needs that hardware; Vector128, which picks FMA and floor at run time; and the
 * Pk methods for wasm PackedSimd. No state is shared; each method depends only on its arguments.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.Wasm;
using System.Runtime.Intrinsics.X86;

namespace Sdcb.SimdOnnx.Kernels;

/// <summary>
/// Dynamic-width SIMD routines for the hot elementwise activations (Exp / Sigmoid / Erf / GELU).
/// The Vector&lt;float&gt; versions expose a span-level API processing Vector&lt;float&gt;.Count lanes per step plus a scalar tail.
/// The Core methods (Vector256 on x86, Vector128) and the Pk methods (wasm PackedSimd) work on fixed-width vectors.
/// </summary>
internal static class SimdMath
{
    #region Dynamic Vector<float> implementation

    // Fast Exp approximation using range reduction and a polynomial.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<float> Exp(Vector<float> x)
    {
        // Range reduction: exp(x) = 2^n * exp(r), r in [-0.5*ln2, 0.5*ln2]
        // Clamp x to avoid overflow/underflow
        x = Vector.Max(x, new Vector<float>(-87.3f));
        // The lower bound keeps n at -126 or above, so the biased exponent built below stays at
        // least 1 and 2^n remains a normal float. Every input below the bound maps to the value at
        // the bound.
        x = Vector.Min(x, new Vector<float>(88.7f));

        const float Log2E = 1.44269504f;
        // Adding 0.5 before flooring rounds x·log2(e) to the nearest integer, which keeps r within
        // about half of ln2 of zero. Example: x = 1 gives 1.4427 + 0.5 = 1.9427, so n becomes 1.
        Vector<float> n = x * new Vector<float>(Log2E) + new Vector<float>(0.5f);
        // Floor(n)
        Vector<float> fn = Vector.ConvertToSingle(Vector.ConvertToInt32(n));
        // ConvertToInt32 truncates toward zero, which matches floor only for non-negative values,
        // so lanes whose truncated value ended up above n are lowered by one. Example: x = -1
        // gives n = -0.9427; truncation gives 0, 0 > -0.9427, so fn becomes -1.
        Vector<int> gt = Vector.GreaterThan(fn, n);
        // A true comparison lane is all ones, so ANDing it with the bits of 1.0f gives exactly
        // 1.0f there and 0 in false lanes.
        fn = fn - Vector.BitwiseAnd(Vector<float>.One, Vector.AsVectorSingle(gt));

        // r = x - n*ln2  (Cody-Waite)
        Vector<float> r = x - fn * new Vector<float>(0.693359375f) - fn * new Vector<float>(-2.12194440e-4f);

        // Polynomial approximation of e^r on [-0.5*ln2, 0.5*ln2].
        Vector<float> p = new Vector<float>(0.00019875691f);
        // r above splits ln2 into 0.693359375 plus -2.12194440e-4, which sum to ln2. The first
        // part has few mantissa bits, so its product with these small n loses nothing, and the
        // second term restores the remaining precision. Horner steps now build 1 + r + r²·(0.5 +
        // r/6 + r²/24 + …), with coefficients close to the Taylor terms.
        p = p * r + new Vector<float>(0.0013981999f);
        p = p * r + new Vector<float>(0.008333452f);
        p = p * r + new Vector<float>(0.041665796f);
        p = p * r + new Vector<float>(0.16666666f);
        p = p * r + new Vector<float>(0.5f);
        // The last step multiplies by r² rather than r, then adds the linear and constant terms;
        // for x = 1 (r ≈ 0.3069) this gives about 1.3591.
        p = p * (r * r) + r + Vector<float>.One;

        // Construct 2^n by writing into the exponent bits of IEEE754 float.
        Vector<int> ni = Vector.ConvertToInt32(fn);
        // A single-precision float keeps an 8-bit exponent at bits 23–30 with bias 127, so n + 127
        // placed there over a zero mantissa is exactly 2^n; n = 1 yields 128 << 23, the bit
        // pattern of 2.0f.
        Vector<int> bias = ni + new Vector<int>(127);
        Vector<int> exponent = bias << 23;
        Vector<float> pow2n = Vector.AsVectorSingle(exponent);

        // Continuing the examples: 1.3591 × 2 ≈ 2.7183. For x = -1 (n = -1, r ≈ -0.3069) the same
        // path gives 0.7358 × 0.5 ≈ 0.3679.
        return p * pow2n;
    }

    /// <summary>Span version of the vector Exp. dst[i] = Exp(src[i]).</summary>
    public static void Exp(ReadOnlySpan<float> src, Span<float> dst)
    {
        // Only src.Length drives both loops, and dst is written at the same indices. With 10
        // elements and 8 lanes, one vector step covers 0–7 and the scalar loop handles 8 and 9.
        int count = src.Length;
        int i = 0;
        int vec = Vector<float>.Count;
        while (i + vec <= count)
        {
            Simd.VectorStore(dst, i, Exp(Simd.VectorLoad(src, i)));
            i += vec;
        }

        for (; i < count; i++)
        {
            // The tail uses MathF.Exp, not the polynomial, so tail elements can differ in the last
            // bits from vector lanes with the same input.
            dst[i] = MathF.Exp(src[i]);
        }
    }

    /// <summary>Vector sigmoid: 1 / (1 + exp(-x)).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<float> SigmoidV(Vector<float> x)
    {
        // Exp clamps its argument, so large inputs saturate cleanly: x = 100 makes -x hit the
        // lower bound, e is near 2^-126 and the result is 1.
        Vector<float> e = Exp(-x);
        return Vector<float>.One / (Vector<float>.One + e);
    }

    /// <summary>Span version of sigmoid.</summary>
    public static void Sigmoid(ReadOnlySpan<float> src, Span<float> dst)
    {
        // Same vector-then-tail split as the Exp span method.
        int count = src.Length;
        int i = 0;
        int vec = Vector<float>.Count;
        while (i + vec <= count)
        {
            Simd.VectorStore(dst, i, SigmoidV(Simd.VectorLoad(src, i)));
            i += vec;
        }

        for (; i < count; i++)
        {
            // The tail calls MathF.Exp, so its results may differ slightly from the vector lanes.
            dst[i] = 1.0f / (1.0f + MathF.Exp(-src[i]));
        }
    }

    /// <summary>Vector Erf via Abramowitz-Stegun 7.1.26 approximation using Exp.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<float> ErfV(Vector<float> x)
    {
        // Lanes below zero get -1 and all others, zero included, get +1. Erf is odd, so the
        // approximation runs on |x| and the sign is restored at the end.
        Vector<float> sign = Vector.ConditionalSelect(
            Vector.LessThan(x, Vector<float>.Zero),
            new Vector<float>(-1.0f),
            Vector<float>.One);
        Vector<float> ax = Vector.Abs(x);

        const float P = 0.3275911f;
        const float A1 = 1.061405429f;
        const float A2 = -1.453152027f;
        const float A3 = 1.421413741f;
        const float A4 = -0.284496736f;
        const float A5 = 0.254829592f;

        // t = 1/(1 + P|x|) lies in (0, 1]: it is 1 at x = 0 and shrinks toward 0 as |x| grows.
        Vector<float> t = Vector<float>.One / (Vector<float>.One + new Vector<float>(P) * ax);
        // Horner: y = ((((A1*t + A2)*t + A3)*t + A4)*t + A5)
        Vector<float> y = new Vector<float>(A1);
        // The result multiplies y by t once more, so A5 ends up on t and A1 on t⁵. At x = 0, t = 1
        // and the five constants sum to about 0.99999999.
        y = y * t + new Vector<float>(A2);
        y = y * t + new Vector<float>(A3);
        y = y * t + new Vector<float>(A4);
        y = y * t + new Vector<float>(A5);

        Vector<float> expTerm = Exp(-ax * ax);
        // Example: x = 0 gives 1 − 0.99999999 × 1 × 1 ≈ 0. For large |x| the exp term is tiny and
        // the result approaches the sign.
        Vector<float> result = (Vector<float>.One - y * t * expTerm) * sign;
        return result;
    }

    /// <summary>Span version of Erf.</summary>
    public static void Erf(ReadOnlySpan<float> src, Span<float> dst)
    {
        int count = src.Length;
        int i = 0;
        int vec = Vector<float>.Count;
        while (i + vec <= count)
        {
            Simd.VectorStore(dst, i, ErfV(Simd.VectorLoad(src, i)));
            i += vec;
        }

        for (; i < count; i++)
        {
            dst[i] = ErfScalar(src[i]);
        }
    }

    /// <summary>Vector GELU (erf form): 0.5x(1+erf(x/sqrt2)).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector<float> GeluV(Vector<float> x)
    {
        const float InvSqrt2 = 0.70710677f;
        // Scaling by 1/√2 before erf turns 0.5·x·(1 + erf) into x times the normal CDF. Example: x
        // = 1 gives erf(0.7071) ≈ 0.6827, so the result is 0.5 × 1 × 1.6827 ≈ 0.8413.
        Vector<float> s = ErfV(x * new Vector<float>(InvSqrt2));
        return new Vector<float>(0.5f) * x * (Vector<float>.One + s);
    }

    /// <summary>Span version of GELU (exact erf form).</summary>
    public static void Gelu(ReadOnlySpan<float> src, Span<float> dst)
    {
        int count = src.Length;
        int i = 0;
        int vec = Vector<float>.Count;
        const float InvSqrt2 = 0.70710677f;
        // The constants are built once outside the loop; the loop body computes the same thing as
        // GeluV.
        Vector<float> invSqrt2 = new(InvSqrt2);
        Vector<float> half = new(0.5f);
        while (i + vec <= count)
        {
            Vector<float> x = Simd.VectorLoad(src, i);
            Vector<float> s = ErfV(x * invSqrt2);
            Vector<float> y = half * x * (Vector<float>.One + s);
            Simd.VectorStore(dst, i, y);
            i += vec;
        }

        for (; i < count; i++)
        {
            // The tail uses ErfScalar, which has the same constants as ErfV.
            dst[i] = 0.5f * src[i] * (1f + ErfScalar(src[i] * InvSqrt2));
        }
    }
    #endregion

    #region x86 / Avx2 Vector256 implementation

    /// <summary>
    /// The algorithm matches the Vector&lt;float&gt; Exp, but it uses a hardware floor and fused
    /// multiply-adds, so results can differ in the last bits from that version.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector256<float> ExpCore(Vector256<float> x)
    {
        // Range reduction: exp(x) = 2^n * exp(r), r in [-0.5*ln2, 0.5*ln2]
        x = Vector256.Max(x, Vector256.Create(-87.3f));
        x = Vector256.Min(x, Vector256.Create(88.7f));

        const float Log2E = 1.44269504f;
        // Floor rounds toward negative infinity directly, so no truncation correction is needed
        // here.
        Vector256<float> n = Vector256.Floor(Vector256.FusedMultiplyAdd(x, Vector256.Create(Log2E), Vector256.Create(0.5f)));

        // r = x - n*ln2  (Cody-Waite)
        Vector256<float> r = Vector256.FusedMultiplyAdd(n, Vector256.Create(-0.693359375f), x);
        // The first FMA computes x − n·0.693359375 and this one adds back n·2.12194440e-4;
        // together they subtract n·ln2.
        r = Vector256.FusedMultiplyAdd(n, Vector256.Create(2.12194440e-4f), r);

        // Polynomial approximation of e^r.
        Vector256<float> p = Vector256.Create(0.00019875691f);
        p = Vector256.FusedMultiplyAdd(p, r, Vector256.Create(0.0013981999f));
        p = Vector256.FusedMultiplyAdd(p, r, Vector256.Create(0.008333452f));
        p = Vector256.FusedMultiplyAdd(p, r, Vector256.Create(0.041665796f));
        p = Vector256.FusedMultiplyAdd(p, r, Vector256.Create(0.16666666f));
        p = Vector256.FusedMultiplyAdd(p, r, Vector256.Create(0.5f));
        p = Vector256.FusedMultiplyAdd(p, Vector256.Multiply(r, r), r);
        p = Vector256.Add(p, Vector256<float>.One);

        // Construct 2^n by writing into the exponent bits of IEEE754 float.
        Vector256<int> ni = Avx.ConvertToVector256Int32(n);
        // n is already integral, so converting it to int is exact whatever rounding mode the
        // conversion uses.
        Vector256<int> bias = Avx2.Add(ni, Vector256.Create(127));
        Vector256<int> exponent = Avx2.ShiftLeftLogical(bias, 23);
        // AsSingle reinterprets the bits without converting, which makes the exponent field become
        // 2^n.
        Vector256<float> pow2n = exponent.AsSingle();

        return Vector256.Multiply(p, pow2n);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector256<float> SigmoidCore(Vector256<float> x)
    {
        // This mirrors SigmoidV, with the clamped ExpCore keeping large |x| finite.
        Vector256<float> negx = Vector256.Negate(x);
        Vector256<float> e = ExpCore(negx);
        Vector256<float> one = Vector256<float>.One;
        return Vector256.Divide(one, Vector256.Add(one, e));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector256<float> ErfCore(Vector256<float> x)
    {
        // sign = x<0 ? -1 : 1
        Vector256<float> negBit = Avx.And(x, Vector256.Create(-0.0f));
        // negBit keeps only the sign bit of x, and ORing it into 1.0f gives -1.0f for lanes with
        // the sign bit set and 1.0f otherwise. A -0.0 lane therefore gets -1, and its result is
        // still near zero.
        Vector256<float> sign = Avx.Or(negBit, Vector256<float>.One);
        // Avx.AndNot complements its first operand, so the mask goes first and the sign bit of x
        // is cleared.
        Vector256<float> ax = Avx.AndNot(Vector256.Create(-0.0f), x); // Abs

        const float P = 0.3275911f;
        const float A1 = 1.061405429f;
        const float A2 = -1.453152027f;
        const float A3 = 1.421413741f;
        const float A4 = -0.284496736f;
        const float A5 = 0.254829592f;

        Vector256<float> t = Vector256.Divide(
            Vector256<float>.One,
            Vector256.Add(Vector256<float>.One, Vector256.Multiply(Vector256.Create(P), ax)));
        // Polynomial in t uses FMA.
        Vector256<float> y = Vector256.Create(A1);
        y = Vector256.FusedMultiplyAdd(y, t, Vector256.Create(A2));
        y = Vector256.FusedMultiplyAdd(y, t, Vector256.Create(A3));
        y = Vector256.FusedMultiplyAdd(y, t, Vector256.Create(A4));
        y = Vector256.FusedMultiplyAdd(y, t, Vector256.Create(A5));

        // The exp argument is −x²; for large |x| it reaches ExpCore's lower clamp, so the
        // correction term fades to nearly nothing.
        Vector256<float> expTerm = ExpCore(Vector256.Negate(Vector256.Multiply(ax, ax)));
        Vector256<float> result = Vector256.Multiply(
            Vector256.Subtract(Vector256<float>.One, Vector256.Multiply(Vector256.Multiply(y, t), expTerm)),
            sign);
        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector256<float> GeluCore(Vector256<float> x)
    {
        const float InvSqrt2 = 0.70710677f;
        Vector256<float> invSqrt2 = Vector256.Create(InvSqrt2);
        // This is the same Φ-based GELU as GeluV, built on the Vector256 erf.
        Vector256<float> s = ErfCore(Vector256.Multiply(x, invSqrt2));
        return Vector256.Multiply(Vector256.Multiply(Vector256.Create(0.5f), x), Vector256.Add(Vector256<float>.One, s));
    }

    #endregion

    #region Vector128 / WASM PackedSimd implementation

    // Fused multiply-add where the hardware supports it, separate multiply and add otherwise.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Fma128(Vector128<float> a, Vector128<float> b, Vector128<float> c)
    {
        // Without Fma or AdvSimd, the fallback rounds the product and the sum separately, so
        // results can differ in the last bit between machines.
        if (!Fma.IsSupported && !AdvSimd.IsSupported)
        {
            return a * b + c;
        }

        return Vector128.FusedMultiplyAdd(a, b, c);
    }

    // Floor(x): hardware floor on SSE4.1/AdvSimd; otherwise truncate and correct lanes that were rounded up.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Floor128(Vector128<float> x)
    {
        if (Sse41.IsSupported || AdvSimd.IsSupported)
        {
            return Vector128.Floor(x);
        }

        Vector128<float> fn = Vector128.ConvertToSingle(Vector128.ConvertToInt32(x));
        // Truncation plus this correction reproduces floor; the comparison mask ANDed with 1.0f
        // subtracts exactly one in lanes that truncated upward, such as -0.94 → 0 → -1.
        return fn - (Vector128<float>.One & Vector128.GreaterThan(fn, x));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> ExpCore(Vector128<float> x)
    {
        // Range reduction: exp(x) = 2^n * exp(r), r in [-0.5*ln2, 0.5*ln2]
        x = Vector128.Max(x, Vector128.Create(-87.3f));
        x = Vector128.Min(x, Vector128.Create(88.7f));

        const float Log2E = 1.44269504f;
        // Floor128 here plays the role of the inline truncate-and-correct in the Vector<float>
        // Exp; n is round-to-nearest of x·log2(e).
        Vector128<float> n = Floor128(Fma128(x, Vector128.Create(Log2E), Vector128.Create(0.5f)));

        // r = x - n*ln2  (Cody-Waite)
        Vector128<float> r = Fma128(n, Vector128.Create(-0.693359375f), x);
        // The second FMA adds n·2.12194440e-4 back, so the two steps together subtract n·ln2.
        r = Fma128(n, Vector128.Create(2.12194440e-4f), r);

        // Polynomial approximation of e^r
        Vector128<float> p = Vector128.Create(0.00019875691f);
        p = Fma128(p, r, Vector128.Create(0.0013981999f));
        p = Fma128(p, r, Vector128.Create(0.008333452f));
        p = Fma128(p, r, Vector128.Create(0.041665796f));
        p = Fma128(p, r, Vector128.Create(0.16666666f));
        p = Fma128(p, r, Vector128.Create(0.5f));
        // Multiplying by r², adding r, then adding 1 completes the same degree-7 polynomial as the
        // other Exp versions.
        p = Fma128(p, r * r, r) + Vector128<float>.One;

        // Construct 2^n by writing into the exponent bits of IEEE754 float.
        Vector128<int> ni = Vector128.ConvertToInt32(n);
        Vector128<int> bias = ni + Vector128.Create(127);
        // Shifting n + 127 into bits 23–30 builds 2^n; the clamp keeps n + 127 at least 1.
        Vector128<int> exponent = Vector128.ShiftLeft(bias, 23);
        Vector128<float> pow2n = exponent.AsSingle();

        return p * pow2n;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> SigmoidCore(Vector128<float> x)
    {
        Vector128<float> negx = -x;
        Vector128<float> e = ExpCore(negx);
        Vector128<float> one = Vector128<float>.One;
        return one / (one + e);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> ErfCore(Vector128<float> x)
    {
        // sign = x<0 ? -1 : 1
        Vector128<float> negBit = x & Vector128.Create(-0.0f);
        Vector128<float> sign = negBit | Vector128<float>.One;
        // Vector128.AndNot(x, mask) computes x & ~mask, the reverse operand order of Avx.AndNot,
        // so x goes first here.
        Vector128<float> ax = Vector128.AndNot(x, Vector128.Create(-0.0f)); // Abs

        const float P = 0.3275911f;
        const float A1 = 1.061405429f;
        const float A2 = -1.453152027f;
        const float A3 = 1.421413741f;
        const float A4 = -0.284496736f;
        const float A5 = 0.254829592f;

        Vector128<float> t = Vector128<float>.One / (Vector128<float>.One + Vector128.Create(P) * ax);
        // Horner with FMA: y = ((((A1*t + A2)*t + A3)*t + A4)*t + A5).
        Vector128<float> y = Vector128.Create(A1);
        y = Fma128(y, t, Vector128.Create(A2));
        y = Fma128(y, t, Vector128.Create(A3));
        y = Fma128(y, t, Vector128.Create(A4));
        y = Fma128(y, t, Vector128.Create(A5));

        Vector128<float> expTerm = ExpCore(-(ax * ax));
        Vector128<float> result = (Vector128<float>.One - y * t * expTerm) * sign;
        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> GeluCore(Vector128<float> x)
    {
        const float InvSqrt2 = 0.70710677f;
        Vector128<float> invSqrt2 = Vector128.Create(InvSqrt2);
        Vector128<float> s = ErfCore(x * invSqrt2);
        return Vector128.Create(0.5f) * x * (Vector128<float>.One + s);
    }

    // PackedSimd multiply-add: separate multiply and add.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> MulAddPk(Vector128<float> a, Vector128<float> b, Vector128<float> c)
    {
        return PackedSimd.Add(PackedSimd.Multiply(a, b), c);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> ExpPk(Vector128<float> x)
    {
        // The constant is passed first and x second, giving the same clamp range as the other Exp
        // versions.
        x = PackedSimd.PseudoMax(Vector128.Create(-87.3f), x);
        x = PackedSimd.PseudoMin(Vector128.Create(88.7f), x);

        const float Log2E = 1.44269504f;
        // Floor via truncation and correction of lanes that were rounded up
        Vector128<float> fn = MulAddPk(x, Vector128.Create(Log2E), Vector128.Create(0.5f));
        // ConvertToInt32Saturate truncates toward zero; the clamp keeps these values far inside
        // int range, so saturation never comes into play here.
        Vector128<float> n = PackedSimd.ConvertToSingle(PackedSimd.ConvertToInt32Saturate(fn));
        // As in the Vector<float> Exp, lanes that truncated upward (negative inputs) are lowered
        // by one to give floor.
        n = PackedSimd.Subtract(n, PackedSimd.And(Vector128<float>.One, PackedSimd.CompareGreaterThan(n, fn)));

        // r = x - n*ln2  (uses n after floor correction)
        Vector128<float> r = PackedSimd.Subtract(
            PackedSimd.Subtract(x, PackedSimd.Multiply(n, Vector128.Create(0.693359375f))),
            PackedSimd.Multiply(n, Vector128.Create(-2.12194440e-4f)));

        // Polynomial approximation of e^r.
        Vector128<float> p = Vector128.Create(0.00019875691f);
        // r above uses the corrected n. Without the correction, negative inputs would leave r up
        // to ln2 outside the reduced range the polynomial is fitted for.
        p = MulAddPk(p, r, Vector128.Create(0.0013981999f));
        p = MulAddPk(p, r, Vector128.Create(0.008333452f));
        p = MulAddPk(p, r, Vector128.Create(0.041665796f));
        p = MulAddPk(p, r, Vector128.Create(0.16666666f));
        p = MulAddPk(p, r, Vector128.Create(0.5f));
        // Without FMA, each multiply and add rounds separately, so results can differ in the last
        // bits from ExpCore.
        p = PackedSimd.Add(PackedSimd.Add(PackedSimd.Multiply(p, PackedSimd.Multiply(r, r)), r), Vector128<float>.One);

        // Construct 2^n by writing into the exponent bits of IEEE754 float.
        Vector128<int> ni = PackedSimd.ConvertToInt32Saturate(n);
        // n is integral at this point, so converting it back to int is exact.
        Vector128<int> bias = PackedSimd.Add(ni, Vector128.Create(127));
        Vector128<int> exponent = PackedSimd.ShiftLeft(bias, 23);
        Vector128<float> pow2n = exponent.AsSingle();

        return PackedSimd.Multiply(p, pow2n);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> SigmoidPk(Vector128<float> x)
    {
        Vector128<float> negx = PackedSimd.Negate(x);
        Vector128<float> e = ExpPk(negx);
        Vector128<float> one = Vector128<float>.One;
        return PackedSimd.Divide(one, PackedSimd.Add(one, e));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> ErfPk(Vector128<float> x)
    {
        Vector128<float> one = Vector128<float>.One;
        Vector128<float> negOne = Vector128.Create(-1.0f);
        // The comparison mask picks -1 for negative lanes and +1 otherwise, including zero.
        Vector128<float> sign = Vector128.ConditionalSelect(
            PackedSimd.CompareLessThan(x, Vector128<float>.Zero),
            negOne,
            one);
        Vector128<float> ax = PackedSimd.Abs(x);

        const float P = 0.3275911f;
        const float A1 = 1.061405429f;
        const float A2 = -1.453152027f;
        const float A3 = 1.421413741f;
        const float A4 = -0.284496736f;
        const float A5 = 0.254829592f;

        // t = 1/(1 + P|x|) is 1 at x = 0 and falls toward 0 as |x| grows.
        Vector128<float> t = PackedSimd.Divide(one, PackedSimd.Add(one, PackedSimd.Multiply(Vector128.Create(P), ax)));
        // Horner: y = ((((a1*t + a2)*t + a3)*t + a4)*t + a5).
        Vector128<float> y = Vector128.Create(A1);
        y = MulAddPk(y, t, Vector128.Create(A2));
        y = MulAddPk(y, t, Vector128.Create(A3));
        y = MulAddPk(y, t, Vector128.Create(A4));
        y = MulAddPk(y, t, Vector128.Create(A5));

        // Negating |x| and then multiplying by |x| gives −x² for the exp argument.
        Vector128<float> expTerm = ExpPk(PackedSimd.Multiply(PackedSimd.Negate(ax), ax));
        Vector128<float> result = PackedSimd.Multiply(
            PackedSimd.Subtract(one, PackedSimd.Multiply(PackedSimd.Multiply(y, t), expTerm)),
            sign);
        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<float> GeluPk(Vector128<float> x)
    {
        const float InvSqrt2 = 0.70710677f;
        Vector128<float> invSqrt2 = Vector128.Create(InvSqrt2);
        // The final product is 0.5·x·(1 + erf(x/√2)), as in GeluV.
        Vector128<float> s = ErfPk(PackedSimd.Multiply(x, invSqrt2));
        return PackedSimd.Multiply(
            PackedSimd.Multiply(Vector128.Create(0.5f), x),
            PackedSimd.Add(Vector128<float>.One, s));
    }
    #endregion

    #region Scalar tail helpers

    // Abramowitz-Stegun 7.1.26 applied to scalar.
    // Using the same polynomial for both the SIMD main loop and the scalar tail keeps results consistent.
    internal static float ErfScalar(float x)
    {
        // Comparing with zero gives -0.0 a sign of +1, matching ErfV and ErfPk.
        float sign = x < 0 ? -1.0f : 1.0f;
        float ax = MathF.Abs(x);
        const float P = 0.3275911f;
        const float A1 = 1.061405429f;
        const float A2 = -1.453152027f;
        const float A3 = 1.421413741f;
        const float A4 = -0.284496736f;
        const float A5 = 0.254829592f;

        float t = 1.0f / (1.0f + P * ax);
        // Here the final multiply by t sits inside y, whereas the vector versions apply it in the
        // result expression; the polynomial is the same.
        float y = (((((A1 * t + A2) * t + A3) * t + A4) * t + A5) * t);
        // MathF.Exp replaces the polynomial exp, so tail values can differ slightly from vector
        // lanes for the same input.
        float expTerm = MathF.Exp(-ax * ax);
        return sign * (1.0f - y * expTerm);
    }

    #endregion
}
