/*
 * Runs an image-to-image ONNX model on a Vulkan device over raw pixel buffers. Run checks sizes
 * and strides, then calls Bind, which acquires the compiled graph for the padded shape, sizes the
 * arena and the two mapped staging buffers, and has Record write one command buffer. Run then
 * copies pixels into the source map, submits, waits on the fence and copies pixels out of the
 * destination map. The recorded work is a pre dispatch (source staging plus the LUT into the
 * plan's input value), every plan dispatch with a barrier before each one, and a post dispatch
 * that writes scaled output pixels. All Run calls share one command buffer, one fence and the
 * bound state.
 */
using Sdcb.SimdOnnx.Engine;
using Sdcb.SimdOnnx.Imaging;
using Sdcb.SimdOnnx.Onnx;
using Sdcb.SimdOnnx.Runtime;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>Vulkan image-to-image session: one recorded command buffer per input shape runs
/// PRE (<c>img2nhwc</c>: staging pixels → normalized NHWC input in the arena), the compiled plan's
/// dispatches, and POST (<c>nhwc2img</c>: scaled NHWC output → pixels in the output staging buffer).
/// The recording is reused while the image size and pixel format stay the same.
/// </summary>
internal sealed class VkImageSession : IDisposable
{
    private readonly VkBackend _be;
    private readonly VkDevice _dev;
    private readonly OnnxModel _model;
    private readonly ImageSessionOptions _opt;
    private readonly CompileOptions _compile;
    /// <summary>
    /// Created once in the constructor. Record rewrites the command buffer, and each Submit in Run
    /// signals the fence.
    /// </summary>
    private readonly nint _cmdPool, _cmd, _fence;
    /// <summary>
    /// Used only when the device lacks push descriptors. Record destroys and recreates it each time
    /// it runs.
    /// </summary>
    private nint _descPool;
    private VkBuffer _arena = null!, _src = null!, _dst = null!;
    private VkBuffer _lut = null!; // the per-device normalization LUT (float[_opt.Normalization.Table]).
    private unsafe byte* _srcMap, _dstMap;
    private VkGraphModel? _g;
    /// <summary>
    /// _h/_w are the padded size the graph was compiled for, _ih/_iw the real image size, and
    /// _pt/_pl the top and left pad offsets returned by Pads.
    /// </summary>
    private int _h, _w, _ih, _iw, _pt, _pl;
    private PixelFormat _fmt;
    private bool _recorded, _disposed;
    private readonly bool _f16;
    private readonly VkPipeline _pre, _post;

    internal unsafe VkImageSession(VkBackend be, OnnxModel model, ImageSessionOptions? options)
    {
        _be = be;
        _dev = be.Dev;
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _opt = options ?? new ImageSessionOptions();
        _opt.Pads(1, 1);
        // The `with` copy forces a Vulkan target, NHWC layout, physical I/O and no logical output,
        // whatever the caller's Compile options say.
        _compile = (_opt.Compile ?? VkBackend.PipeOptions) with
        {
            Target = PlanTarget.Vulkan, Nhwc = true, PhysicalIo = true, LogicalOutput = false,
        };
        _f16 = be.F16;
        string kp = _f16 ? "_h" : "";
        // These counts match Record: three buffers are bound, with nine 4-byte push values for pre
        // and the same nine plus the float output scale for post.
        _pre = _dev.GetPipeline("img2nhwc" + kp, 3, 36);
        _post = _dev.GetPipeline("nhwc2img" + kp, 3, 40);
        var lut = _opt.Normalization.Table;
        _lut = _dev.NewStorageBuffer((ulong)lut.Length * 4, true);
        // The nested try blocks free whatever already exists. The LUT is freed on any failure, and
        // the command pool also when the command buffer or fence fails.
        try
        {
            fixed (float* p = lut) _dev.Upload(_lut, p, (ulong)lut.Length * 4);
            _cmdPool = _dev.NewCommandPool();
            try
            {
                _cmd = _dev.AllocateCommandBuffer(_cmdPool);
                _fence = _dev.NewFence(false);
            }
            catch
            {
                _dev.DestroyCommandPool(_cmdPool);
                throw;
            }
        }
        catch
        {
            _lut.Free();
            throw;
        }
    }

    public OnnxModel Model => _model;

    /// <summary>The arena byte budget: 3 GB, or a quarter of the device-local bytes on unified
    /// memory when that is smaller.</summary>
    internal static ulong BudgetFor(GpuDeviceInfo d)
        => !d.UnifiedMemory || d.DeviceLocalBytes == 0 ? 3UL << 30 : Math.Min(3UL << 30, d.DeviceLocalBytes / 4);
    public ulong ArenaBudget => BudgetFor(_be.Device);

    /// <summary>Total bytes this session holds on the device (arena + staging + LUT).</summary>
    public long DeviceBytes => (long)(_arena?.Size ?? 0) + (long)(_src?.Size ?? 0) + (long)(_dst?.Size ?? 0) + (long)_lut.Size;

    private int Es => _f16 ? 2 : 4;
    private int Bpp => ImageTensor.BytesPerPixel(_fmt);
    /// <summary>
    /// BufOffset is in elements, so it is scaled by Es. An offset of 1000 elements becomes 2000
    /// bytes in f16 and 4000 bytes in f32.
    /// </summary>
    private ulong Off(int value) => (ulong)_g!.Plan.BufOffset[_g.Plan.Values[value].Buf] * (ulong)Es;
    private ulong Bytes(int value) => (ulong)_g!.Plan.Values[value].ElementCount * (ulong)Es;

    // Re-acquires the plan when the padded shape changes, grows the arena and staging buffers as
    // needed and re-records the command buffer; a call with the same size and format is a no-op.
    private unsafe void Bind(int ih, int iw, PixelFormat fmt)
    {
        if (_recorded && ih == _ih && iw == _iw && fmt == _fmt) return;
        // Cleared first, so an exception below leaves the session unrecorded and the next Run
        // binds again.
        _recorded = false;
        // Images that map to the same padded size reuse the graph and only re-record with new pad
        // offsets and image size.
        var (pt, pl, cfH, cfW) = _opt.Pads(ih, iw);
        if (_g == null || cfH != _h || cfW != _w)
        {
            var g = _be.AcquireGraph(_model, [1, 3, cfH, cfW], _compile);
            var p = g.Plan;
            int[] oshape = p.Values[p.OutputValue].Shape;
            if (p.Inputs.Length != 1 || oshape.Length != 4 || oshape[0] != 1 || oshape[1] != 3 || oshape[2] != cfH || oshape[3] != cfW)
            {
                // The rejected graph is released before throwing, and the current _g stays bound.
                g.Release();
                throw new NotSupportedException(
                    $"An image session needs a single-input model with a [1, 3, {cfH}, {cfW}] output; got [{string.Join(", ", oshape)}].");
            }
            // The old graph is released only after the new one passes the check.
            _g?.Release();
            _g = g; _h = cfH; _w = cfW;
        }
        _ih = ih; _iw = iw; _pt = pt; _pl = pl; _fmt = fmt;
        ulong need = _g!.ArenaBytes + 64;
        ulong budget = ArenaBudget;
        // When an oversized arena exceeds the budget but the need fits within it, the arena is
        // reallocated down to exactly the need.
        bool clamp = _arena != null && _arena.Size > budget && need <= budget;
        if (_arena == null || _arena.Size < need || clamp)
        {
            // Headroom: an eighth on the first allocation, a quarter on growth, within the budget.
            ulong div = _arena == null ? 8UL : 4UL;
            // Example: a need of 800 MB gives 800/8*9 = 900 MB on the first allocation and 800/4*5
            // = 1000 MB on growth. If that exceeds the budget, exactly the need is allocated.
            ulong grown = need / div * (div + 1);
            ulong arenaBytes = !clamp && grown <= budget ? grown : need;
            _arena?.Free();
            // Nulled before the new allocation, so a failed allocation leaves no reference to a
            // freed buffer.
            _arena = null;
            _arena = _dev.NewStorageBuffer(arenaBytes, deviceLocal: false);
        }
        // The staging buffers hold tightly packed rows, not the caller's stride. For example,
        // 1920x1080 Bgr24 needs 6,220,800 + 4 bytes.
        ulong srcNeed = (ulong)ih * (ulong)iw * (ulong)Bpp + 4;
        Staging(ref _src, ref _srcMap, srcNeed, preferHost: false);
        Staging(ref _dst, ref _dstMap, srcNeed, preferHost: true); // same dims/bpp as the source rect
        Record();
        _recorded = true;
    }

    private unsafe void Staging(ref VkBuffer? buf, ref byte* map, ulong need, bool preferHost)
    {
        // Buffers only grow. A smaller need keeps the existing buffer and its map.
        if (buf != null && buf.Size < need)
        {
            if (map != null) buf.Unmap();
            map = null;
            buf.Free();
            buf = null;
        }
        // Over-size 25%.
        if (buf == null) buf = _dev.NewStorageBuffer(need + need / 4, true, preferHost);
        // Mapped once per buffer (growth remaps).
        if (map == null) map = (byte*)buf.Map();
    }

    private unsafe void Record()
    {
        var g = _g!;
        var p = g.Plan;
        // Descriptor sets are allocated per dispatch during recording, so the pool is sized for
        // the plan dispatches plus pre and post. Destroying the old pool drops the previous
        // recording's sets.
        if (!_dev.PushDescriptors)
        {
            if (_descPool != default) Vk.vkDestroyDescriptorPool(_dev.Device, _descPool, null);
            _descPool = default;
            _descPool = _dev.NewDescriptorPool((uint)(g.Dispatches.Length + 2));
        }
        // ih/iw here are the padded sizes, and ihh/iwh the real image size.
        uint ih = (uint)_h, iw = (uint)_w, ihh = (uint)_ih, iwh = (uint)_iw, pt = (uint)_pt, pl = (uint)_pl;
        uint bpp = (uint)Bpp;
        uint swap = _opt.Swap(_fmt);
        // The buffer is reset before begin because it is re-recorded whenever Bind changes shape
        // or format.
        Vk.Check(Vk.vkResetCommandBuffer(_cmd, 0), "vkResetCommandBuffer");
        var bi = new Vk.VkCommandBufferBeginInfo { SType = Vk.VK_STRUCTURE_TYPE_COMMAND_BUFFER_BEGIN_INFO };
        Vk.Check(Vk.vkBeginCommandBuffer(_cmd, &bi), "vkBeginCommandBuffer");
        var prePipe = _pre;
        var preBinds = new (VkBuffer, ulong, ulong)[] { (_src, 0, _src.Size), (_arena, Off(p.InputValue), Bytes(p.InputValue)), (_lut, 0, _lut.Size) };
        // One workgroup row per padded image row, with (padded width + 255) / 256 groups across. A
        // width of 1000 gives 4 groups.
        Dispatch(prePipe, preBinds, VkGraphModel.PcOf(ih, iw, ihh, iwh, pt, pl, iwh * bpp, bpp, swap), (iw + 255) / 256, ih, 1);
        // Reused across dispatches and reallocated only when a dispatch has more than eight
        // bindings. The span passes just that dispatch's count.
        var binds = new (VkBuffer, ulong, ulong)[8];
        for (int i = 0; i < g.Dispatches.Length; i++)
        {
            var d = g.Dispatches[i];
            // Whole-graph compute barrier between dispatches.
            _dev.CmdComputeBarrier(_cmd);
            if (binds.Length < d.Binds.Length) binds = new (VkBuffer, ulong, ulong)[d.Binds.Length];
            for (int j = 0; j < d.Binds.Length; j++)
            {
                var b = d.Binds[j];
                // Only the arena, constants, dummy and direct slots are resolved here. Any other
                // slot throws.
                VkBuffer buf = b.Slot switch { VkSlot.Arena => _arena, VkSlot.Consts => g.Consts, VkSlot.Dummy => g.Dummy, VkSlot.Direct => b.Buf!, _ => throw new InvalidOperationException($"physical-I/O graph dispatch binds {b.Slot}") };
                binds[j] = (buf, b.Offset, b.Size);
            }
            Dispatch(d.Pipe, binds.AsSpan(0, d.Binds.Length), d.Pc, d.Gx, d.Gy, d.Gz);
        }
        _dev.CmdComputeBarrier(_cmd); // arena → post's input binding
        // For 4-byte pixels N counts pixels. Otherwise it counts 4-byte words covering 3 bytes per
        // pixel, rounded up: 1000x1000 gives (3,000,000 + 3) / 4 = 750,000.
        uint N = bpp == 4 ? (uint)(_ih * _iw) : (uint)(_ih * _iw * 3 + 3) / 4; // post stages' self-bounds
        var postPipe = _post;
        // Post reads the plan's output value from the arena and writes into _dst, with _src bound
        // as the third buffer.
        var postBinds = new (VkBuffer, ulong, ulong)[] { (_arena, Off(p.OutputValue), Bytes(p.OutputValue)), (_dst, 0, _dst.Size), (_src, 0, _src.Size) };
        Dispatch(postPipe, postBinds, VkGraphModel.PcOfF([ih, iw, ihh, iwh, pt, pl, N, bpp, swap], [_opt.OutputScale]), (N + 255) / 256, 1, 1);
        Vk.Check(Vk.vkEndCommandBuffer(_cmd), "vkEndCommandBuffer");
    }

    private unsafe void Dispatch(VkPipeline pipe, ReadOnlySpan<(VkBuffer Buf, ulong Offset, ulong Size)> binds, byte[] pc, uint gx, uint gy, uint gz)
    {
        Vk.vkCmdBindPipeline(_cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, pipe.Pipeline);
        if (_dev.PushDescriptors)
        {
            // Both arrays live on the stack for this call only. Each write points at its own
            // buffer info.
            var writes = stackalloc Vk.VkWriteDescriptorSet[binds.Length];
            var infos = stackalloc Vk.VkDescriptorBufferInfo[binds.Length];
            for (int i = 0; i < binds.Length; i++)
            {
                infos[i] = new Vk.VkDescriptorBufferInfo { Buffer = binds[i].Buf.Buffer, Offset = binds[i].Offset, Range = binds[i].Size };
                writes[i] = new Vk.VkWriteDescriptorSet
                {
                    SType = Vk.VK_STRUCTURE_TYPE_WRITE_DESCRIPTOR_SET, DstBinding = (uint)i, DescriptorCount = 1,
                    DescriptorType = Vk.VK_DESCRIPTOR_TYPE_STORAGE_BUFFER, PBufferInfo = infos + i,
                };
            }
            _dev.CmdPushDescriptors(_cmd, pipe.Layout, writes, (uint)binds.Length);
        }
        else
        {
            var set = _dev.AllocateDescriptorSet(_descPool, pipe.SetLayout);
            for (int i = 0; i < binds.Length; i++) _dev.BindBuffer(set, (uint)i, binds[i].Buf, binds[i].Offset, binds[i].Size);
            Vk.vkCmdBindDescriptorSets(_cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, pipe.Layout, 0, 1, &set, 0, null);
        }
        // The push-constant call is skipped when there is nothing to push.
        if (pc.Length != 0) fixed (byte* p = pc) Vk.vkCmdPushConstants(_cmd, pipe.Layout, Vk.VK_SHADER_STAGE_COMPUTE_BIT, 0, (uint)pc.Length, p);
        Vk.vkCmdDispatch(_cmd, gx, gy, gz);
    }

    public unsafe void Run(ReadOnlySpan<byte> src, int width, int height, int srcStride, Span<byte> dst,
        int dstStride, PixelFormat format = PixelFormat.Bgr24)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(VkImageSession));
        int bpp = ImageTensor.BytesPerPixel(format);
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(width < 1 ? nameof(width) : nameof(height));
        if (srcStride < width * bpp) throw new ArgumentOutOfRangeException(nameof(srcStride));
        if (dstStride < width * bpp) throw new ArgumentOutOfRangeException(nameof(dstStride));
        // The last row needs only width*bpp bytes, not a full stride. Height 2, stride 100 and
        // width 10 Bgr24 need 130 bytes, computed as long to avoid overflow.
        if (src.Length < (long)(height - 1) * srcStride + width * bpp)
            throw new ArgumentException($"src holds {src.Length} bytes, {height} rows of stride {srcStride} need more.", nameof(src));
        if (dst.Length < (long)(height - 1) * dstStride + width * bpp)
            throw new ArgumentException($"dst holds {dst.Length} bytes, {height} rows of stride {dstStride} need more.", nameof(dst));
        // Bind runs first so the maps are large enough for this image before any copy.
        Bind(height, width, format);
        int rowBytes = width * bpp;
        ulong packed = (ulong)height * (ulong)rowBytes;
        // memcpy straight through the persistent maps.
        if (srcStride == rowBytes) src[..(int)packed].CopyTo(new Span<byte>(_srcMap, (int)packed));
        else for (int y = 0; y < height; y++) src.Slice(y * srcStride, rowBytes).CopyTo(new Span<byte>(_srcMap + ((long)y * rowBytes), rowBytes));
        // Flush before submit makes the host writes visible to the device. Invalidate after the
        // fence wait makes the device results visible before reading _dstMap.
        _src.Flush(0, packed);
        _dev.Submit(_cmd, _fence);
        // Run blocks until the recorded work finishes.
        _dev.WaitFence(_fence);
        _dst.Invalidate(0, packed);
        if (dstStride == rowBytes) new ReadOnlySpan<byte>(_dstMap, (int)packed).CopyTo(dst);
        else for (int y = 0; y < height; y++) new ReadOnlySpan<byte>(_dstMap + ((long)y * rowBytes), rowBytes).CopyTo(dst.Slice(y * dstStride));
    }

    public unsafe void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The command pool goes first, taking the recorded buffer with it, before the buffers that
        // recording refers to are freed.
        _dev.DestroyCommandPool(_cmdPool); // frees its command buffers
        if (_descPool != default) { Vk.vkDestroyDescriptorPool(_dev.Device, _descPool, null); _descPool = default; }
        _dev.DestroyFence(_fence);
        if (_src != null) { if (_srcMap != null) _src.Unmap(); _src.Free(); _src = null!; _srcMap = null; }
        if (_dst != null) { if (_dstMap != null) _dst.Unmap(); _dst.Free(); _dst = null!; _dstMap = null; }
        _arena?.Free(); _arena = null!;
        _lut.Free();
        // The graph is released last and nulled, so a disposed session holds no plan.
        _g?.Release();
        _g = null;
        _recorded = false;
    }
}
