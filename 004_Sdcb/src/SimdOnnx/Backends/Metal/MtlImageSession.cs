using Sdcb.SimdOnnx.Engine;
using Sdcb.SimdOnnx.Imaging;
using Sdcb.SimdOnnx.Onnx;

namespace Sdcb.SimdOnnx.Backends.Metal;

/// <summary>Image-to-image fast path for Apple GPUs (Metal): a compiled graph + BGR→NHWC conversion,
/// preprocessing and NHWC→BGR output conversion are recorded into ONE command buffer, so each call
/// makes a single commit + wait and touches no host memory beyond the raw image bytes. A graph for
/// the padded size is fetched again when the image size changes.</summary>
internal sealed class MtlImageSession : IDisposable
{
    const int Es = 2;
    readonly MetalBackend _be;
    readonly MtlDevice _dev;
    readonly OnnxModel _model;
    readonly ImageSessionOptions _opt;
    readonly CompileOptions _compile;
    MtlBuffer? _arena, _src, _dst; // persistent GPU buffers (grown as needed)
    readonly MtlBuffer _lut;       // per-channel normalization LUT (tiny constant buffer)
    MtlGraphModel? _g;
    int _h, _w, _ih, _iw, _pt, _pl;
    PixelFormat _fmt;
    bool _bound, _disposed;

    internal unsafe MtlImageSession(MetalBackend be, OnnxModel model, ImageSessionOptions options)
    {
        _be = be; _dev = be.Dev;
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _opt = options ?? new ImageSessionOptions();
        _opt.Pads(1, 1);
        // These settings override any caller options, because the conversion kernels write the
        // graph input and read its output directly at arena offsets, in NHWC.
        _compile = (_opt.Compile ?? MetalBackend.PipeOptions) with
        {
            Target = PlanTarget.Metal,
            Nhwc = true,
            PhysicalIo = true,
            LogicalOutput = false
        };
        var f = _opt.Normalization.Table;
        _lut = _dev.NewBuffer((nuint) (f.Length * 4));
        f.AsSpan().CopyTo(new Span<float>((void*) _lut.Contents, f.Length));
    }

    public OnnxModel Model => _model;

    /// <summary>Maximum bytes of arena this session will grow to hold.</summary>
    public ulong ArenaBudget => 3UL << 30;

    /// <summary>Device memory retained by the session's buffers (arena + frame buffers + LUT), for
    /// tests and tuning.</summary>
    public long DeviceBytes => (nint) (_arena?.Length ?? 0) + (nint) (_src?.Length ?? 0) +
        (nint) (_dst?.Length ?? 0) + (nint) _lut.Length;

    int Bpp => ImageTensor.BytesPerPixel(_fmt);

    /// <summary>
    /// Plan offsets are in storage units, and multiplying by Es (two bytes each) gives the byte
    /// offset into the arena. Valid only after Bind has set _g.
    /// </summary>
    ulong Off(int value) => (ulong) _g!.Plan.BufOffset[_g.Plan.Values[value].Buf] * Es;

    void Bind(int ih, int iw, PixelFormat fmt)
    {
        if (_bound && ih == _ih && iw == _iw && fmt == _fmt) return;
        // Cleared before any work so that a throw below leaves the session unbound and the next
        // call rebinds from scratch.
        _bound = false;
        var (pt, pl, h, w) = _opt.Pads(ih, iw);
        // A new graph is fetched only when the padded size changes; input sizes that pad to the
        // same h and w keep the current graph.
        if (_g is null || h != _h || w != _w)
        {
            var g = _be.GraphFor(_model, [1, 3, h, w], _compile);
            var p = g.Plan;
            var os = p.Values[p.OutputValue].Shape;
            // nhwc2img crops the output back from the padded h×w, so the output must have the
            // input's padded shape.
            if (p.Inputs.Length != 1 || os.Length != 4 || os[0] != 1 || os[1] != 3 ||
                os[2] != h || os[3] != w)
            {
                // Only the rejected graph is released; the previous one stays in _g.
                g.Release();
                throw new NotSupportedException(
                    $"An image session needs a single-input model with a [1, 3, {h}, {w}] " +
                    $"output; got [{string.Join(", ", os)}].");
            }
            // The previous graph is released only after the new one has passed the check.
            _g?.Release();
            _g = g; _h = h; _w = w;
        }
        _ih = ih; _iw = iw; _pt = pt; _pl = pl; _fmt = fmt;
        // Capacities get head-room (an eighth on the first arena, a quarter after, as far as the
        // budget allows) so that a slightly larger later frame does not reallocate. An arena larger
        // than the budget is replaced by one of the exact ask once that ask fits the budget.
        ulong ask = _g.ArenaBytes + 64;
        ulong budget = ArenaBudget;
        bool shrink = _arena is not null && _arena.Length > budget && ask <= budget;
        if (_arena is null || _arena.Length < ask || shrink)
        {
            ulong d = _arena is null ? 8UL : 4UL;
            // Example: a first ask of 800 MB gives 800 / 8 × 9 = 900 MB, and a later ask of 1000
            // MB gives 1250 MB. An ask above the budget is still allocated, at its exact size.
            ulong step = !shrink && ask / d * (d + 1) <= budget ? ask / d * (d + 1) : ask;
            _arena?.Dispose();
            _arena = null; // a throwing allocation must not leave a disposed buffer behind
            _arena = _dev.NewBuffer((nuint) step);
        }
        // pixel bytes, plus a little slack
        ulong img = (ulong) ih * (ulong) iw * (ulong) Bpp + 4;
        if (_src is null || _src.Length < img)
        {
            _src?.Dispose(); _src = null;
            // A quarter of head-room: a 1000×800 Bgr24 frame needs 2,400,004 bytes and gets
            // 3,000,005.
            _src = _dev.NewBuffer((nuint) (img + img / 4));
        }
        if (_dst is null || _dst.Length < img)
        {
            _dst?.Dispose(); _dst = null;
            _dst = _dev.NewBuffer((nuint) (img + img / 4));
        }
        _bound = true;
    }

    unsafe void Record(MtlEncoder enc)
    {
        var g = _g!;
        var p = g.Plan;
        uint H = (uint) _h, W = (uint) _w, bpp = (uint) Bpp, swap = _opt.Swap(_fmt);

        // 1. BGR(A) u8 → normalized NHWC planes (pad filled), arena offset of the graph input.
        enc.SetPipeline(_dev.Pipe("img2nhwc")!);
        enc.SetBuffer(_src!, 0, 0); enc.SetBuffer(_arena!, Off(p.InputValue), 1); enc.SetBuffer(_lut, 0, 2);
        // Nine 32-bit constants (36 bytes), bound at index 3 after the three buffers. cv[6] is the
        // row pitch of the tightly packed source.
        uint* cv = stackalloc uint[9];
        cv[0] = H; cv[1] = W; cv[2] = (uint) _ih; cv[3] = (uint) _iw;
        cv[4] = (uint) _pt; cv[5] = (uint) _pl; cv[6] = (uint) (_iw * (int) bpp); cv[7] = bpp; cv[8] = swap;
        enc.SetPc(cv, 36, 3);
        // Groups of 256 span the padded width, with one grid row per padded row; W = 1000 gives 4
        // groups per row.
        unchecked { enc.Dispatch(((uint) _w + 255) / 256u, (uint) _h, 1, 256, 1, 1); }

        // 2. The model.
        foreach (var d in g.Dispatches) MtlInferenceSession.RecordOne(enc, g, d, _arena!);

        // 3. NHWC → BGR(A) u8, the inverse of step 1.
        uint outVec = bpp == 4 ? (uint) (_ih * _iw) : (uint) (_ih * _iw * 3 + 3) / 4;
        enc.SetPipeline(_dev.Pipe("nhwc2img")!);
        enc.SetBuffer(_arena!, Off(p.OutputValue), 0); enc.SetBuffer(_dst!, 0, 1); enc.SetBuffer(_src!, 0, 2);
        uint* o = stackalloc uint[10];
        o[0] = H; o[1] = W; o[2] = (uint) _ih; o[3] = (uint) _iw;
        o[4] = (uint) _pt; o[5] = (uint) _pl; o[6] = outVec; o[7] = bpp; o[8] = swap; o[9] = 0;
        *(float*) (o + 9) = _opt.OutputScale;
        enc.SetPc(o, 40, 3);
        unchecked { enc.Dispatch((outVec + 255u) / 256u, 1, 1, 256, 1, 1); }
    }

    /// <summary>Runs the pipeline on src (height rows of width pixels, srcStride bytes between
    /// row starts, in format channel order) and writes the result rows, dstStride bytes apart,
    /// into dst. Blocks until the GPU has finished.</summary>
    public unsafe void Run(ReadOnlySpan<byte> src, int width, int height, int srcStride, Span<byte> dst,
        int dstStride, PixelFormat format = PixelFormat.Bgr24)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(MtlImageSession));
        int bpp = ImageTensor.BytesPerPixel(format);
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(width < 1 ? nameof(width) : nameof(height));
        if (srcStride < width * bpp) throw new ArgumentOutOfRangeException(nameof(srcStride));
        if (dstStride < width * bpp) throw new ArgumentOutOfRangeException(nameof(dstStride));
        // total span length: (height-1) rows of srcStride plus the last row.
        if (src.Length < (long) (height - 1) * srcStride + width * bpp)
            throw new ArgumentException($"src holds {src.Length} bytes, {height} rows of stride {srcStride} need more.", nameof(src));
        if (dst.Length < (long) (height - 1) * dstStride + width * bpp)
            throw new ArgumentException($"dst holds {dst.Length} bytes, {height} rows of stride {dstStride} need more.", nameof(dst));

        // Bind must run before the copy because it may replace _src and _dst with larger buffers.
        // Calls must not overlap, since frame state lives in fields and shared buffers.
        Bind(height, width, format);
        int npx = width * bpp;
        byte* sp = (byte*) _src!.Contents, dp = (byte*) _dst!.Contents;
        // The GPU buffer holds rows with no gap, so a strided source is packed row by row.
        if (srcStride == npx) src[..(height * npx)].CopyTo(new Span<byte>(sp, height * npx));
        else for (int y = 0; y < height; y++) src.Slice(y * srcStride, npx).CopyTo(new Span<byte>(sp + (long) y * npx, npx));

        using (var pool = AutoReleasePool.Create())
        {
            var enc = _dev.BeginCommands();
            Record(enc);
            enc.End();
            enc.CommitAndWait();
        }
        // Only width × bpp bytes of each destination row are written; bytes between rows are left
        // unchanged.
        if (dstStride == npx) new ReadOnlySpan<byte>(dp, height * npx).CopyTo(dst);
        else for (int y = 0; y < height; y++) new ReadOnlySpan<byte>(dp + (long) y * npx, npx).CopyTo(dst.Slice(y * dstStride));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _arena?.Dispose(); _src?.Dispose(); _dst?.Dispose(); _lut.Dispose();
        _arena = _src = _dst = null;
        _g?.Release(); _g = null;
    }
}
