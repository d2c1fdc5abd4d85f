using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>one GPU constant layout: a unique id, a name, fp32 when the constant must stay fp32
/// under f16 upload, and optionally a repacker plus an element-count formula for the packed size.
/// Pack is the float[] escape hatch: its result is computed on the CPU and then copied.</summary>
internal sealed partial class ConstKind(
    string name,
    bool fp32,
    Func<CValue, float[]>? pack = null,
    Func<CValue, long>? elems = null)
{
    private static int s_next;
    // direct-to-upload packer: writes straight into the upload buffer.
    internal GpuPack.Packer? PackInto { get; }
    /// <summary>
    /// Ids come from a process-wide counter, made thread-safe by Interlocked. They depend on
    /// initialization order, so they must not be stored across runs.
    /// </summary>
    public int Id { get; } = Interlocked.Increment(ref s_next);
    public string Name { get; } = name;
    public bool Fp32 { get; } = fp32;
    public Func<CValue, float[]>? Pack { get; } = pack;
    public Func<CValue, long>? Elems { get; } = elems;

    // raw layouts; F32 keeps a constant fp32 when the other constants are uploaded as f16.
    public static readonly ConstKind Raw = new("raw", false);
    public static readonly ConstKind F32 = new("f32", true);
    public static readonly ConstKind ConvW = new("convw", GpuPack.Conv, null);
    public static readonly ConstKind DwW = new("dww", GpuPack.Dw, null);
    // transposed conv weights, one 8-padded row of ntaps × co per input channel.
    public static readonly ConstKind ConvWT = new("convwt", GpuPack.ConvT, GpuPack.ConvTElems);
    public static readonly ConstKind GemmNK = new("gemmnk", GpuPack.GemmNK, null);
    public static readonly ConstKind ConvTW = new("convtw", GpuPack.ConvTranspose, null);
    public static readonly ConstKind CmW = new("cmw", GpuPack.Cm, GpuPack.CmElems);
    public static readonly ConstKind GemmCmW = new("gemmcmw", GpuPack.GemmCm, GpuPack.GemmCmElems);
    public override string ToString() => Name;
}

internal static class GpuPack
{
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Conv(CValue w, Span<float> dst)
    {
        // Output layout is tap-major, then input channel, with output channel innermost. For co=2,
        // ci=3, 3x3, element (oc=1, c=2, k=4) lands at (4*3+2)*2+1 = 29.
        int co = w.Shape[0], ci = w.Shape[1], ntaps = w.Shape[2] * w.Shape[3];
        var f = w.Floats;
        for (int oc = 0; oc < co; oc++)
            for (int c = 0; c < ci; c++)
                for (int k = 0; k < ntaps; k++)
                    dst[(k * ci + c) * co + oc] = f[(oc * ci + c) * ntaps + k];
    }

    /// <summary>
    /// Input channels times the row length rounded up to 8. For ci=4, co=3, 3x3 this is 27 → 32, so
    /// 128 floats.
    /// </summary>
    public static long ConvTElems(CValue w) => (long)w.Shape[0] * ((w.Shape[1] * w.Shape[2] * w.Shape[3] + 7) & ~7);

    /// <summary>transposed conv weights W[ci,co,kh,kw]: one row of ntaps × co per input channel,
    /// padded to a multiple of 8, dst[c*rowPad + t*co + oc].</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void ConvT(CValue w, Span<float> dst)
    {
        int ci = w.Shape[0], co = w.Shape[1], ntaps = w.Shape[2] * w.Shape[3];
        // Row pitch. The padding tail is never written and relies on the destination being zeroed.
        int tp = (ntaps * co + 7) & ~7;
        var f = w.Floats;
        for (int c = 0; c < ci; c++)
            for (int oc = 0; oc < co; oc++)
                for (int t = 0; t < ntaps; t++)
                    dst[c * tp + t * co + oc] = f[(c * co + oc) * ntaps + t];
    }

    /// <summary>
    /// + binds tighter than &amp;, so this is (k+15)&amp;~15. Pad16(33) = 48 and Pad128(130) = 256.
    /// </summary>
    internal static int Pad16(int k) => k + 15 & ~15;
    internal static int Pad128(int n) => n + 127 & ~127;

    /// <summary>
    /// Output channels are padded to 128 rows and K to 16. For co=40, ci=3, 3x3 this gives 128 *
    /// Pad16(27) = 128 * 32 = 4096.
    /// </summary>
    public static long CmElems(CValue w) => (long)Pad128(w.Shape[0]) * Pad16(w.Shape[1] * w.Shape[2] * w.Shape[3]);

    /// <summary>coop-matrix conv weights W[co,ci,kh,kw]: one row per output channel,
    /// cmW[oc*cmK + t*ci + c] with cmK = ntaps*ci padded to 16; padding stays zero.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Cm(CValue w, Span<float> dst)
    {
        int co = w.Shape[0], ci = w.Shape[1], ntaps = w.Shape[2] * w.Shape[3];
        // Rows from co up to Pad128(co) are never written and must stay zero.
        int cm_k = Pad16(ntaps * ci);
        var f = w.Floats;
        for (int oc = 0; oc < co; oc++)
            for (int c = 0; c < ci; c++)
                for (int t = 0; t < ntaps; t++)
                    dst[oc * cm_k + t * ci + c] = f[(oc * ci + c) * ntaps + t];
    }

    public static long GemmCmElems(CValue b) => (long)Pad128(b.Shape[1]) * Pad16(b.Shape[0]);

    /// <summary>coop-matrix B operand: b[R,C] -> cm[c*Pad16(R) + r], rows padded to 16 and columns
    /// to 128 (GemmCmElems); padding stays zero.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void GemmCm(CValue b, Span<float> dst)
    {
        // R is Shape[0] and C is Shape[1]. For R=20 the column pitch is 32; columns from C up to
        // Pad128(C) stay zero.
        int n = b.Shape[0], k = b.Shape[1], cm_k = Pad16(n);
        var f = b.Floats;
        for (int i = 0; i < n; i++)
            for (int l = 0; l < k; l++)
                dst[l * cm_k + i] = f[i * k + l];
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void Dw(CValue w, Span<float> dst)
    {
        // Shape[1] does not enter the index; only co*ntaps floats are read.
        int co = w.Shape[0], ntaps = w.Shape[2] * w.Shape[3];
        var f = w.Floats;
        for (int oc = 0; oc < co; oc++)
            for (int t = 0; t < ntaps; t++)
                dst[t * co + oc] = f[oc * ntaps + t];
    }

    /// <summary>fully-connected B: W[N,K] -> nkW[k*N + n] (K outermost).</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void GemmNK(CValue b, Span<float> dst)
    {
        // Plain transpose with no padding, so the packed size equals the source length.
        int n = b.Shape[0], k = b.Shape[1];
        var f = b.Floats;
        for (int i = 0; i < n; i++)
            for (int l = 0; l < k; l++)
                dst[l * n + i] = f[i * k + l];
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static void ConvTranspose(CValue w, Span<float> dst)
    {
        // Same destination order as Conv, but read from [ci, co, kh, kw]. No padding is added.
        int ci = w.Shape[0], co = w.Shape[1], ntaps = w.Shape[2] * w.Shape[3];
        var f = w.Floats;
        for (int c = 0; c < ci; c++)
            for (int oc = 0; oc < co; oc++)
                for (int t = 0; t < ntaps; t++)
                    dst[(t * ci + c) * co + oc] = f[(c * co + oc) * ntaps + t];
    }

    internal delegate void Packer(CValue w, Span<float> dst);

    /// <summary>Pack every requested constant into 64-byte-aligned slots of one zero-filled host
    /// buffer, as f16 unless f16 is off or the kind is Fp32. Kinds with a float[] Pack are
    /// repacked on the CPU and copied.</summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public static (ulong[] Offsets, HostBytes Data) Build(
        ExecPlan plan,
        IReadOnlyList<(int Value, ConstKind Kind)> need,
        bool f16)
    {
        ulong off = 0;
        var offsets = new ulong[need.Count];
        var packedLen = new long[need.Count];
        for (int i = 0; i < need.Count; i++)
        {
            var (v, kind) = need[i];
            var src = plan.Values[v];
            // A kind that has only a float[] Pack gets -1, because its size is known only after
            // repacking. Otherwise the size is Elems, or the source length when Elems is absent.
            packedLen[i] = kind.PackInto is null && kind.Pack is not null ? -1 : kind.Elems?.Invoke(src) ?? src.Floats.Length;
            if (packedLen[i] < 0) continue; // float[] repack allocated later
            // Every slot starts on a 64-byte boundary.
            off = off + 63 & ~63ul;
            offsets[i] = off;
            // Two bytes per element only when f16 is on and the kind is not Fp32.
            off += (ulong)packedLen[i] * (f16 && !kind.Fp32 ? 2ul : 4ul);
        }
        // Float[] repacks run after all sized slots are placed, so their slots follow every
        // fixed-size slot.
        var f32Packs = new float[need.Count][];
        for (int i = 0; i < need.Count; i++)
        {
            if (packedLen[i] >= 0) continue; // non-PackInto kind: float[] repack
            var (v, kind) = need[i];
            f32Packs[i] = kind.Pack!(plan.Values[v]);
            packedLen[i] = f32Packs[i].Length;
            off = off + 63 & ~63ul;
            offsets[i] = off;
            off += (ulong)packedLen[i] * (f16 && !kind.Fp32 ? 2ul : 4ul);
        }

        // The total is rounded up to 64 bytes, with a floor of 64, so an empty need list still
        // allocates.
        var data = new HostBytes(Math.Max(off + 63 & ~63ul, 64));
        unsafe
        {
            float* scratch = null;
            long scratchFloats = 0;
            try
            {
                for (int i = 0; i < need.Count; i++)
                {
                    var (v, kind) = need[i];
                    var src = plan.Values[v];
                    long n = packedLen[i];
                    bool half = f16 && !kind.Fp32;
                    ReadOnlySpan<float> packed;
                    if (f32Packs[i] is { } p)
                        packed = p;
                    else if (kind.PackInto is { } pack)
                    {
                        // The fp32 direct path packs into the zero-filled buffer, so any padding
                        // it skips stays zero.
                        if (!half)
                        {
                            // Throws OverflowException past int.MaxValue floats.
                            pack(src, new Span<float>((void*)((nuint)(nint)data.Ptr + offsets[i]), checked((int)n)));
                            continue;
                        }
                        // The scratch buffer only grows, and it is reused across constants.
                        if (scratchFloats < n)
                        {
                            NativeMemory.Free(scratch);
                            scratch = (float*)NativeMemory.Alloc((nuint)((long)n * 4));
                            scratchFloats = n;
                        }
                        var s = new Span<float>(scratch, checked((int)n));
                        // Scratch may hold an earlier constant's data, so it is cleared to keep
                        // padding zero.
                        s.Clear();
                        pack(src, s);
                        packed = s;
                    }
                    else packed = src.Floats;
                    if (half)
                    {
                        var d = new Span<Half>((void*)((nuint)(nint)data.Ptr + offsets[i]), packed.Length);
                        // Converting to Half rounds each value; values beyond the Half range
                        // become infinity.
                        for (int j = 0; j < packed.Length; j++) d[j] = (Half)packed[j];
                    }
                    else packed.CopyTo(new Span<float>((void*)((nuint)(nint)data.Ptr + offsets[i]), packed.Length));
                }
            }
            catch { data.Dispose(); throw; }
            finally { NativeMemory.Free(scratch); }
        }
        return (offsets, data);
    }
}

internal sealed unsafe class HostBytes : IDisposable
{
    public HostBytes(ulong length)
    {
        Length = length;
        // Zero fill is what keeps unwritten padding and alignment gaps at zero.
        Ptr = (byte*)NativeMemory.AllocZeroed((nuint)length);
    }
    public byte* Ptr { get; private set; }
    public ulong Length { get; }
    public void Dispose()
    {
        NativeMemory.Free(Ptr);
        // Cleared so a second Dispose frees null, which does nothing.
        Ptr = null;
    }
}
