/*
 * Runs one compiled execution plan on a Vulkan device. The constructor sizes the arena and the
 * input and output staging buffers from the plan's input region and output value. It either
 * allocates these buffers itself or borrows them from a shared set, then records a single command
 * buffer under the device lock: upload (or f32→f16 conversion), every graph dispatch separated by
 * compute barriers, then download (or f16→f32 conversion). Callers fill the GetInput spans over
 * mapped staging memory, call Submit then Wait (or Run), and read Output. The Debug members build
 * throwaway command buffers for range runs, timing and arena reads.
 */
using System.Runtime.InteropServices;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

// Runs a compiled plan on Vulkan: input/output are transferred through host-visible staging buffers; the
// pre-recorded command buffer runs the VkGraphModel dispatches against arena/consts/staging storage buffers.
internal sealed class VkInferenceSession : IDisposable
{
    private readonly VkDevice _dev;
    private readonly VkGraphModel _graph;
    private readonly ExecPlan _plan;
    internal readonly VkBuffer Arena;
    private readonly VkBuffer _stageIn, _stageOut;
    /// <summary>
    /// Raw pointers into the mapped staging memory; in the owned case Dispose unmaps them and nulls
    /// them, in the shared case the shared set owns the mapping.
    /// </summary>
    private unsafe float* _stageInMap, _stageOutMap;
    // shared buffers (null = the session owns its own) and their generation when this session was created
    private readonly VkSessionBuffers _shared;
    /// <summary>
    /// Compared against the shared set's current generation in Submit, so a regrown set is detected
    /// before the recorded buffer handles are reused.
    /// </summary>
    private readonly int _sharedGen;
    /// <summary>
    /// _cmd is the single pre-recorded command buffer, resubmitted unchanged on every Submit;
    /// _fence is signalled by that submit and waited on in Wait.
    /// </summary>
    private readonly nint _cmd, _fence;
    // pre-recorded descriptor sets for replay-by-resubmit (the fixed recording never changes; only the
    // staging bytes do), and stage<->arena transfer byte ranges
    private readonly nint[] _descSets;
    /// <summary>
    /// Byte offsets into the arena, already scaled by the element width _es.
    /// </summary>
    private readonly ulong _inOff, _outOff;
    private readonly int _inFloats, _outFloats;
    // per-input float offsets within the staging input, and element width in bytes (2 = fp16 storage)
    private readonly long[] _inSub;
    private readonly int _es;
    internal bool F16 => _es == 2;
    // per-step GPU timestamp (ms) of the most recent DebugProfile; null otherwise
    internal (string, double)[] PerDispatch;

    /// <summary>
    /// Acquire is paired with the Release in Dispose.
    /// </summary>
    internal unsafe VkInferenceSession(VkDevice dev, ExecPlan plan, VkGraphModel graph, VkSessionBuffers shared = null)
    {
        _dev = dev; _plan = plan; _graph = graph;
        _graph.Acquire();
        _es = graph.Es;
        (long inOffset, long inFloats, long[] subs) = plan.InputRegion();
        _inSub = subs;
        // checked casts throw OverflowException instead of silently truncating counts above
        // int.MaxValue.
        _inFloats = checked((int)inFloats);
        _outFloats = checked((int)plan.Values[plan.OutputValue].ElementCount);
        // Example: an input region starting at element 1000 on an fp16 device (_es = 2) yields a
        // byte offset of 2000.
        _inOff = (ulong)inOffset * (ulong)_es; // input region byte offset in the arena
        _outOff = (ulong)plan.BufOffset[plan.Values[plan.OutputValue].Buf] * (ulong)_es;
        if (shared != null)
        {
            // Shared buffers are asked for the same sizes an owned session would allocate,
            // including the extra 64 arena bytes.
            shared.Ensure(graph.ArenaBytes + 64, StageInBytes, StageOutBytes, _inFloats, _outFloats);
            _shared = shared;
            // Snapshot of the generation; any later regrowth makes IsStale true and makes Submit
            // throw.
            _sharedGen = shared.Generation;
            Arena = shared.Arena;
            _stageIn = shared.StageIn;
            _stageOut = shared.StageOut;
            _stageInMap = shared.InMap;
            _stageOutMap = shared.OutMap;
        }
        else
        {
            // Owned path: the stage-in buffer's last flag is set only when the VK_STAGE_WC flag
            // reads "0".
            Arena = dev.NewStorageBuffer(graph.ArenaBytes + 64, false, false);
            _stageIn = dev.NewStorageBuffer(StageInBytes, true, Env.Flag("VK_STAGE_WC") == "0");
            _stageOut = dev.NewStorageBuffer(StageOutBytes, true, true);
            // Mapped once for the session's lifetime, so GetInput and Output hand out spans
            // directly over device memory.
            _stageInMap = (float*)_stageIn.Map();
            _stageOutMap = (float*)_stageOut.Map();
        }
        _fence = dev.NewFence(false);
        lock (dev.Sync) // pool/fence/descriptor allocation must not race other submits
        {
            // pre-recorded descriptor sets (fixed set -> address bindings; only staging contents change
            // per run). Push-descriptor devices skip the pool/sets entirely.
            if (!dev.PushDescriptors)
            {
                // One set per dispatch, indexed in parallel with Dispatches so RecordCompute can
                // bind _descSets[d] for dispatch d.
                _descSets = new nint[_graph.Dispatches.Length];
                for (int d = 0; d < _graph.Dispatches.Length; d++)
                {
                    var dp = _graph.Dispatches[d];
                    nint set = dev.NewDescriptorSet(dp.Pipe.SetLayout);
                    for (uint b = 0; b < dp.Binds.Length; b++)
                    {
                        // Resolve picks the concrete buffer for the bind's slot; the offset and
                        // size bound are the bind's own values.
                        var (buf, off, size) = Resolve(dp.Binds[(int)b]);
                        dev.BindBuffer(set, b, buf, dp.Binds[(int)b].Offset, dp.Binds[(int)b].Size);
                    }
                    _descSets[d] = set;
                }
            }
            else _descSets = Array.Empty<nint>();
            // Recording happens after the descriptor sets exist, because the non-push path of
            // RecordCompute binds them.
            _cmd = dev.NewCommandBuffer();
            Record();
        }
    }

    // bind -> (buffer, byte offset, byte size)
    internal VkBuffer ResolveBuf(VkBind b) => Resolve(b).Item1;
    internal ulong ResolveOff(VkBind b) => b.Offset;
    /// <summary>
    /// Maps a bind's slot to the session's or graph's buffer; offset and size pass through
    /// unchanged, and any other slot falls back to the graph's Dummy buffer.
    /// </summary>
    internal (VkBuffer, ulong, ulong) Resolve(VkBind b) => b.Slot switch
    {
        VkSlot.Arena => (Arena, b.Offset, b.Size),
        VkSlot.Consts => (_graph.Consts, b.Offset, b.Size),
        VkSlot.StageIn => (_stageIn, b.Offset, b.Size),
        VkSlot.StageOut => (_stageOut, b.Offset, b.Size),
        VkSlot.Direct => (b.Buf, b.Offset, b.Size),
        _ => (_graph.Dummy, b.Offset, b.Size),
    };

    public int[] InputShape => _plan.Values[_plan.InputValue].Shape;
    public int[] OutputShape => _plan.Values[_plan.OutputValue].Shape;
    public Span<float> Input => GetInput(0);
    // Multi-input: index-addressed I/O via the plan's slot model — `GetInput(i)` /
    // `GetInputShape(i)` / `InputCount`. Input(/InputShape) remains the single-input alias.
    public int InputCount => _inSub.Length;
    /// <summary>
    /// Staging is always f32, so the sub-offset counts floats. Example: with _inSub = {0, 3},
    /// GetInput(1) starts 3 floats into staging and is as long as that input's ElementCount.
    /// </summary>
    public unsafe Span<float> GetInput(int index) => new Span<float>(_stageInMap + _inSub[index], checked((int)_plan.Values[_plan.Inputs[index]].ElementCount));
    public int[] GetInputShape(int index) => _plan.Values[_plan.Inputs[index]].Shape;
    public unsafe ReadOnlySpan<float> Output => new ReadOnlySpan<float>(_stageOutMap, _outFloats);
    /// <summary>
    /// Sessions with owned buffers are always current; only a shared set can go stale.
    /// </summary>
    internal bool BuffersCurrent => _shared == null || _shared.Generation == _sharedGen;
    public bool IsStale => !BuffersCurrent; // shared buffers were regrown after this session was created

    internal ulong InputOffset => _inOff;
    internal ulong OutputOffset => _outOff;
    /// <summary>
    /// Device-side sizes use the storage width, while staging sizes below always use 4 bytes.
    /// Example: 100 input floats on fp16 give InputBytes 200 and StageInBytes 400.
    /// </summary>
    internal ulong InputBytes => (ulong)_inFloats * (ulong)_es;
    internal ulong OutputBytes => (ulong)_outFloats * (ulong)_es;
    private ulong StageInBytes => (ulong)_inFloats * 4u;  // staging stays f32 on the host
    private ulong StageOutBytes => (ulong)_outFloats * 4u;

    internal int ElemBytes => _es;

    // ---- fp16 storage conversion at the host<->device staging boundary ----
    internal static unsafe void ToStorage(ReadOnlySpan<float> src, void* dst, bool f16)
    {
        if (!f16) { src.CopyTo(new Span<float>(dst, src.Length)); return; }
        var d = new Span<System.Half>(dst, src.Length);
        for (int i = 0; i < src.Length; i++) d[i] = (System.Half)src[i];
    }
    internal static unsafe void FromStorage(void* src, Span<float> dst, bool f16)
    {
        if (!f16) { new ReadOnlySpan<float>(src, dst.Length).CopyTo(dst); return; }
        var s = new ReadOnlySpan<System.Half>(src, dst.Length);
        for (int i = 0; i < dst.Length; i++) dst[i] = (float)s[i];
    }
    // download n storage-width elements from a device buffer into a host span (f32 conversion if fp16)
    internal unsafe void DownloadElems(VkBuffer buf, ulong off, Span<float> dst)
    {
        // Example: 10 destination floats on an fp16 device download 20 bytes into a managed
        // temporary, which is then widened to f32.
        ulong bytes = (ulong)dst.Length * (ulong)_es;
        fixed (byte* t = new byte[bytes])
        {
            _dev.Download(buf, t, bytes, off);
            FromStorage(t, dst, F16);
        }
    }

    // record ONE dispatch reading its storage buffers straight from their own memory (push descriptors -
    // no pool allocation, no per-bind vkUpdateDescriptorSets)
    internal static unsafe void RecordOne(VkDevice dev, nint cmd, VkPipeline pipe, (VkBuffer buf, ulong off, ulong size)[] binds, byte[] pc, uint gx, uint gy, uint gz = 1)
    {
        Vk.vkCmdBindPipeline(cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, pipe.Pipeline);
        Vk.VkWriteDescriptorSet* writes = stackalloc Vk.VkWriteDescriptorSet[8];
        Vk.VkDescriptorBufferInfo* infos = stackalloc Vk.VkDescriptorBufferInfo[8];
        for (uint b = 0; b < binds.Length; b++)
        {
            infos[b] = new Vk.VkDescriptorBufferInfo { Buffer = binds[b].buf.Buffer, Offset = binds[b].off, Range = binds[b].size };
            writes[b] = new Vk.VkWriteDescriptorSet { SType = Vk.VK_STRUCTURE_TYPE_WRITE_DESCRIPTOR_SET, DstBinding = b, DescriptorCount = 1, DescriptorType = Vk.VK_DESCRIPTOR_TYPE_STORAGE_BUFFER, PBufferInfo = infos + b };
        }
        dev.CmdPushDescriptors(cmd, pipe.Layout, writes, (uint)binds.Length);
        // Push constants always start at offset 0 and cover the whole pc array.
        if (pc.Length > 0) fixed (byte* p = pc) Vk.vkCmdPushConstants(cmd, pipe.Layout, Vk.VK_SHADER_STAGE_COMPUTE_BIT, 0, (uint)pc.Length, p);
        Vk.vkCmdDispatch(cmd, gx, gy, gz);
    }

    /// <summary>
    /// Encodes every graph dispatch in order. The same 8-entry stack arrays limit each dispatch to
    /// 8 binds.
    /// </summary>
    internal unsafe void RecordCompute(nint cmd)
    {
        Vk.VkWriteDescriptorSet* writes = stackalloc Vk.VkWriteDescriptorSet[8];
        Vk.VkDescriptorBufferInfo* infos = stackalloc Vk.VkDescriptorBufferInfo[8];
        bool first = true;
        for (int d = 0; d < _graph.Dispatches.Length; d++)
        { // every dispatch after the first is preceded by a compute barrier
            var dp = _graph.Dispatches[d];
            // The first dispatch gets no barrier here because Record already places a
            // transfer→compute or compute barrier after the upload.
            if (!first) _dev.CmdComputeBarrier(cmd); first = false;
            Vk.vkCmdBindPipeline(cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, dp.Pipe.Pipeline);
            if (_dev.PushDescriptors) // descriptors arrive inline with the command stream
            {
                for (uint b = 0; b < dp.Binds.Length; b++)
                {
                    var (buf, off, size) = Resolve(dp.Binds[(int)b]);
                    infos[b] = new Vk.VkDescriptorBufferInfo { Buffer = buf.Buffer, Offset = off, Range = size };
                    writes[b] = new Vk.VkWriteDescriptorSet { SType = Vk.VK_STRUCTURE_TYPE_WRITE_DESCRIPTOR_SET,
                        DstBinding = b, DescriptorCount = 1, DescriptorType = Vk.VK_DESCRIPTOR_TYPE_STORAGE_BUFFER,
                        PBufferInfo = infos + b };
                }
                _dev.CmdPushDescriptors(cmd, dp.Pipe.Layout, writes, (uint)dp.Binds.Length);
            }
            else { nint set = _descSets[d]; Vk.vkCmdBindDescriptorSets(cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, dp.Pipe.Layout, 0, 1, &set, 0, null); }
            if (dp.Pc.Length > 0) fixed (byte* p = dp.Pc) Vk.vkCmdPushConstants(cmd, dp.Pipe.Layout, Vk.VK_SHADER_STAGE_COMPUTE_BIT, 0, (uint)dp.Pc.Length, p);
            Vk.vkCmdDispatch(cmd, dp.Gx, dp.Gy, dp.Gz);
        }
    }

    /// <summary>
    /// The order is upload, barrier, dispatches, barrier, download. Without the first barrier the
    /// first shader could read the arena before the input lands; without the last, the output copy
    /// could read it before the final shader writes it.
    /// </summary>
    private unsafe void Record()
    {
        Vk.VkCommandBufferBeginInfo bi = new() { SType = Vk.VK_STRUCTURE_TYPE_COMMAND_BUFFER_BEGIN_INFO };
        Vk.Check(Vk.vkBeginCommandBuffer(_cmd, &bi), "vkBeginCommandBuffer");
        if (F16) // fp16-storage device: convert at the staging boundary (f32 staging <-> f16 arena)
        {
            // The conversion shader reads f32 staging from offset 0 and writes InputBytes at the
            // input region's arena offset.
            RecordCvt(_cmd, "f32to16", _stageIn, 0, StageInBytes, Arena, _inOff, InputBytes, (uint)_inFloats);
            _dev.CmdComputeBarrier(_cmd);
        }
        else
        {
            // Source offset defaults to 0, so staging input is copied byte for byte into the
            // arena's input region.
            Vk.VkBufferCopy cpIn = new() { Size = InputBytes, DstOffset = _inOff };
            Vk.vkCmdCopyBuffer(_cmd, _stageIn.Buffer, Arena.Buffer, 1, &cpIn);
            Vk.VkMemoryBarrier b1 = new() { SType = Vk.VK_STRUCTURE_TYPE_MEMORY_BARRIER, SrcAccessMask = Vk.VK_ACCESS_2_TRANSFER_WRITE_BIT, DstAccessMask = Vk.VK_ACCESS_2_SHADER_READ_BIT };
            Vk.vkCmdPipelineBarrier(_cmd, Vk.VK_PIPELINE_STAGE_2_TRANSFER_BIT, Vk.VK_PIPELINE_STAGE_2_COMPUTE_SHADER_BIT, 0, 1, &b1, 0, null, 0, null);
        }
        RecordCompute(_cmd);
        if (F16)
        {
            _dev.CmdComputeBarrier(_cmd);
            RecordCvt(_cmd, "f16to32", Arena, _outOff, OutputBytes, _stageOut, 0, StageOutBytes, (uint)_outFloats);
            // shader write -> host read
            Vk.VkMemoryBarrier b2 = new() { SType = Vk.VK_STRUCTURE_TYPE_MEMORY_BARRIER, SrcAccessMask = Vk.VK_ACCESS_2_SHADER_WRITE_BIT, DstAccessMask = Vk.VkAccessFlags.HostRead };
            Vk.vkCmdPipelineBarrier(_cmd, Vk.VK_PIPELINE_STAGE_2_COMPUTE_SHADER_BIT, Vk.VkPipelineStageFlags.Host, 0, 1, &b2, 0, null, 0, null);
        }
        else
        {
            // Compute writes must be visible to the transfer that reads the output region from the
            // arena.
            Vk.VkMemoryBarrier b2 = new() { SType = Vk.VK_STRUCTURE_TYPE_MEMORY_BARRIER, SrcAccessMask = Vk.VK_ACCESS_2_SHADER_WRITE_BIT, DstAccessMask = Vk.VK_ACCESS_2_TRANSFER_READ_BIT };
            Vk.vkCmdPipelineBarrier(_cmd, Vk.VK_PIPELINE_STAGE_2_COMPUTE_SHADER_BIT, Vk.VK_PIPELINE_STAGE_2_TRANSFER_BIT, 0, 1, &b2, 0, null, 0, null);
            Vk.VkBufferCopy cpOut = new() { Size = OutputBytes, SrcOffset = _outOff };
            Vk.vkCmdCopyBuffer(_cmd, Arena.Buffer, _stageOut.Buffer, 1, &cpOut);
        }
        Vk.Check(Vk.vkEndCommandBuffer(_cmd), "vkEndCommandBuffer");
    }

    // dispatch an elementwise f32<->f16 CAST shader over a storage buffer pair (arena <-> staging)
    private readonly List<nint> _cvtSets = new();
    private unsafe void RecordCvt(nint cmd, string shader, VkBuffer src, ulong srcOff, ulong srcBytes,
        VkBuffer dst, ulong dstOff, ulong dstBytes, uint n)
    {
        var pipe = _dev.GetPipeline(shader, 2, 4, 0, null);
        // One workgroup per 256 elements, with x capped at 65535 and the rest spread over y.
        // Example: n = 20,000,000 gives 78,125 groups, so gx = 65535 and gy = 2; n = 1000 gives gx
        // = 4 and gy = 1.
        uint total = (n + 255) / 256;
        uint gx = Math.Min(total, 65535u), gy = (total + gx - 1) / gx;
        Vk.vkCmdBindPipeline(cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, pipe.Pipeline);
        if (_dev.PushDescriptors)
        {
            // push-descriptor devices: no pool sets; source and destination each get their own range
            var infos = stackalloc Vk.VkDescriptorBufferInfo[2];
            var writes = stackalloc Vk.VkWriteDescriptorSet[2];
            // Math.Max keeps each range at least 4 bytes, so n = 0 still produces a non-empty
            // descriptor range.
            infos[0] = new Vk.VkDescriptorBufferInfo { Buffer = src.Buffer, Offset = srcOff, Range = Math.Max(srcBytes, 4) };
            infos[1] = new Vk.VkDescriptorBufferInfo { Buffer = dst.Buffer, Offset = dstOff, Range = Math.Max(dstBytes, 4) };
            for (uint b = 0; b < 2; b++)
                writes[b] = new Vk.VkWriteDescriptorSet { SType = Vk.VK_STRUCTURE_TYPE_WRITE_DESCRIPTOR_SET,
                    DstBinding = b, DescriptorCount = 1, DescriptorType = Vk.VK_DESCRIPTOR_TYPE_STORAGE_BUFFER,
                    PBufferInfo = infos + b };
            _dev.CmdPushDescriptors(cmd, pipe.Layout, writes, 2);
        }
        else
        {
            nint set = _dev.NewDescriptorSet(pipe.SetLayout);
            _dev.BindBuffer(set, 0, src, srcOff, Math.Max(srcBytes, 4));
            _dev.BindBuffer(set, 1, dst, dstOff, Math.Max(dstBytes, 4));
            _cvtSets.Add(set);
            Vk.vkCmdBindDescriptorSets(cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, pipe.Layout, 0, 1, &set, 0, null);
        }
        // The element count n is the only push constant, 4 bytes at offset 0.
        Vk.vkCmdPushConstants(cmd, pipe.Layout, Vk.VK_SHADER_STAGE_COMPUTE_BIT, 0, 4, &n);
        Vk.vkCmdDispatch(cmd, gx, gy, 1);
    }

    // Run one contiguous sub-range of the dispatch list as its own submitted command buffer (the submit ends
    // with the queue drained, so a failure surfaces at the offending range). Used only for backend triage.
    internal unsafe void DebugRunRange(int dStart, int dCount)
    {
        nint cmd = _dev.NewCommandBuffer(), fence = _dev.NewFence(false);
        Vk.VkCommandBufferBeginInfo bi = new() { SType = Vk.VK_STRUCTURE_TYPE_COMMAND_BUFFER_BEGIN_INFO };
        Vk.Check(Vk.vkBeginCommandBuffer(cmd, &bi), "vkBeginCommandBuffer");
        Vk.VkWriteDescriptorSet* writes = stackalloc Vk.VkWriteDescriptorSet[8];
        Vk.VkDescriptorBufferInfo* infos = stackalloc Vk.VkDescriptorBufferInfo[8];
        for (int d = dStart; d < dStart + dCount; d++)
        {
            var dp = _graph.Dispatches[d];
            if (d > dStart) _dev.CmdComputeBarrier(cmd);
            Vk.vkCmdBindPipeline(cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, dp.Pipe.Pipeline);
            for (uint b = 0; b < dp.Binds.Length; b++)
            {
                var (buf, off, size) = Resolve(dp.Binds[(int)b]);
                infos[b] = new Vk.VkDescriptorBufferInfo { Buffer = buf.Buffer, Offset = off, Range = size };
                writes[b] = new Vk.VkWriteDescriptorSet { SType = Vk.VK_STRUCTURE_TYPE_WRITE_DESCRIPTOR_SET, DstBinding = b, DescriptorCount = 1, DescriptorType = Vk.VK_DESCRIPTOR_TYPE_STORAGE_BUFFER, PBufferInfo = infos + b };
            }
            _dev.CmdPushDescriptors(cmd, dp.Pipe.Layout, writes, (uint)dp.Binds.Length);
            if (dp.Pc.Length > 0) fixed (byte* p = dp.Pc) Vk.vkCmdPushConstants(cmd, dp.Pipe.Layout, Vk.VK_SHADER_STAGE_COMPUTE_BIT, 0, (uint)dp.Pc.Length, p);
            Vk.vkCmdDispatch(cmd, dp.Gx, dp.Gy, dp.Gz);
        }
        Vk.Check(Vk.vkEndCommandBuffer(cmd), "vkEndCommandBuffer");
        _dev.Submit(cmd, fence);
        _dev.WaitFence(fence);
        _dev.DestroyFence(fence);
        _dev.FreeCommandBuffer(cmd);
    }

    // ---- per-step GPU timestamps: one query after each dispatch so every step is timed on its own;
    // aggregated by descriptive prefix.
    internal unsafe System.Collections.Generic.Dictionary<string, double> DebugProfile()
    {
        int n = _graph.Dispatches.Length;
        nint cmd = _dev.NewCommandBuffer(), fence = _dev.NewFence(false);
        // one untimed warm-up run, then keep the per-dispatch MIN over several timed replays
        var rec = new Action<VkDispatch>(dp =>
        {
            _dev.CmdComputeBarrier(cmd); // barrier before every profiled dispatch
            Vk.vkCmdBindPipeline(cmd, Vk.VK_PIPELINE_BIND_POINT_COMPUTE, dp.Pipe.Pipeline);
            var infos = stackalloc Vk.VkDescriptorBufferInfo[8];
            var writes = stackalloc Vk.VkWriteDescriptorSet[8];
            for (uint b = 0; b < dp.Binds.Length; b++)
            {
                var (buf, off, size) = Resolve(dp.Binds[(int)b]);
                infos[b] = new Vk.VkDescriptorBufferInfo { Buffer = buf.Buffer, Offset = off, Range = size };
                writes[b] = new Vk.VkWriteDescriptorSet { SType = Vk.VK_STRUCTURE_TYPE_WRITE_DESCRIPTOR_SET, DstBinding = b, DescriptorCount = 1, DescriptorType = Vk.VK_DESCRIPTOR_TYPE_STORAGE_BUFFER, PBufferInfo = infos + b };
            }
            _dev.CmdPushDescriptors(cmd, dp.Pipe.Layout, writes, (uint)dp.Binds.Length);
            if (dp.Pc.Length > 0) fixed (byte* p = dp.Pc) Vk.vkCmdPushConstants(cmd, dp.Pipe.Layout, Vk.VK_SHADER_STAGE_COMPUTE_BIT, 0, (uint)dp.Pc.Length, p);
            Vk.vkCmdDispatch(cmd, dp.Gx, dp.Gy, dp.Gz);
        });
        double[] min0 = new double[n]; Array.Fill(min0, double.MaxValue);
        Vk.VkCommandBufferBeginInfo bi0 = new() { SType = Vk.VK_STRUCTURE_TYPE_COMMAND_BUFFER_BEGIN_INFO };
        Vk.Check(Vk.vkBeginCommandBuffer(cmd, &bi0), "vkBeginCommandBuffer");
        // The warm-up submit reuses the same command buffer, which is reset before each timed rep.
        foreach (var dp in _graph.Dispatches) rec(dp); // warm-up (not timed)
        Vk.Check(Vk.vkEndCommandBuffer(cmd), "vkEndCommandBuffer");
        _dev.Submit(cmd, fence);
        _dev.WaitFence(fence);

        var qci = new Vk.VkQueryPoolCreateInfo { SType = Vk.VK_STRUCTURE_TYPE_QUERY_POOL_CREATE_INFO, QueryType = Vk.VK_QUERY_TYPE_TIMESTAMP, QueryCount = (uint)(n + 1) };
        Vk.Check(Vk.vkCreateQueryPool(_dev.Device, &qci, null, out var pool), "vkCreateQueryPool");
        var ts = new ulong[(n + 1)];
        const int reps = 5;
        for (int rep = 0; rep < reps; rep++)
        {
            Vk.vkResetCommandBuffer(cmd, 0);
            Vk.Check(Vk.vkBeginCommandBuffer(cmd, &bi0), "vkBeginCommandBuffer");
            // Queries are reset inside the command buffer before any timestamp is written in that
            // submission.
            Vk.vkCmdResetQueryPool(cmd, pool, 0, (uint)(n + 1));
            _dev.CmdComputeBarrier(cmd);
            Vk.vkCmdWriteTimestamp(cmd, 0x2000u, pool, 0); // 0x2000 = BOTTOM_OF_PIPE stage
            for (int d = 0; d < n; d++)
            {
                rec(_graph.Dispatches[d]);
                Vk.vkCmdWriteTimestamp(cmd, 0x2000u, pool, (uint)(d + 1));
            }
            Vk.Check(Vk.vkEndCommandBuffer(cmd), "vkEndCommandBuffer");
            _dev.Submit(cmd, fence);
            _dev.WaitFence(fence);
            fixed (ulong* p = ts)
                Vk.Check(Vk.vkGetQueryPoolResults(_dev.Device, pool, 0, (uint)(n + 1), (nuint)(ts.Length * 8), p, 8, Vk.VK_QUERY_RESULT_64_BIT | Vk.VK_QUERY_RESULT_WAIT_BIT), "vkGetQueryPoolResults");
            for (int d = 0; d < n; d++) // min over reps discards outliers
            {
                // Ticks times period (ns) times 1e-6 gives milliseconds. Example: a 1000-tick gap
                // at a 1 ns period is 0.001 ms.
                double dt = (ts[d + 1] - ts[d]) * _dev.TimestampPeriodNs * 1e-6;
                if (dt < min0[d]) min0[d] = dt;
            }
        }
        Vk.vkDestroyQueryPool(_dev.Device, pool, null);
        _dev.DestroyFence(fence);
        _dev.FreeCommandBuffer(cmd);
        var agg = new System.Collections.Generic.Dictionary<string, double>();
        PerDispatch = new (string, double)[n];
        for (int d = 0; d < n; d++)
        {
            // Unnamed dispatches get "d" plus their index.
            string name = _graph.Dispatches[d].Name ?? $"d{d}";
            PerDispatch[d] = (name, min0[d]);
            // The key is the name up to its first '('. "conv(3x3)" aggregates under "conv"; a name
            // starting with '(' or containing none keeps its full text.
            string key = name; int par = key.IndexOf('('); key = key.Substring(0, par > 0 ? par : key.Length);
            agg[key] = agg.TryGetValue(key, out var v) ? v + min0[d] : min0[d];
        }
        return agg;
    }

    internal ExecPlan DebugPlan => _plan; // plan metadata for triage tools (value ids, input provenance)

    /// <summary>
    /// dst must hold at least ArenaFloats values, or Slice throws.
    /// </summary>
    internal void DebugArena(Span<float> dst)  // download of the arena's first ArenaFloats values
        => DownloadElems(Arena, 0, dst.Slice(0, _plan.ArenaFloats));

    // (consts, arena) buffers for triage tools
    internal (VkBuffer Consts, VkBuffer Arena) DebugBuffers => (_graph.Consts, Arena);
    /// <summary>
    /// The value's byte offset is derived the same way as the output offset: buffer element offset
    /// times element width.
    /// </summary>
    internal void DebugDownload(int valueId, float[] dst) // host read of a plan value's arena region (f32)
        => DownloadElems(Arena, (ulong)_plan.BufOffset[_plan.Values[valueId].Buf] * (ulong)_es,
            dst.AsSpan(0, checked((int)_plan.Values[valueId].ElementCount)));
    // Upload staged input into the arena WITHOUT any dispatch — lets triage bisect kernel-vs-copy bugs.
    internal unsafe void DebugUploadInput()
    {
        var src = new Span<float>(_stageInMap, _inFloats);
        var tmp = src.ToArray();
        ToStorage(tmp, _stageInMap, F16); // staged values converted in place to the storage width
        // Only InputBytes are flushed, because that is the extent written by the in-place
        // conversion.
        _stageIn.Flush(0, InputBytes);
        nint cmd = _dev.NewCommandBuffer(), fence = _dev.NewFence(false);
        Vk.VkCommandBufferBeginInfo bi = new() { SType = Vk.VK_STRUCTURE_TYPE_COMMAND_BUFFER_BEGIN_INFO };
        Vk.Check(Vk.vkBeginCommandBuffer(cmd, &bi), "vkBeginCommandBuffer");
        Vk.VkBufferCopy c = new() { Size = InputBytes, DstOffset = _inOff };
        Vk.vkCmdCopyBuffer(cmd, _stageIn.Buffer, Arena.Buffer, 1, &c);
        Vk.Check(Vk.vkEndCommandBuffer(cmd), "vkEndCommandBuffer");
        _dev.Submit(cmd, fence);
        _dev.WaitFence(fence);
        _dev.DestroyFence(fence);
        _dev.FreeCommandBuffer(cmd);
        tmp.CopyTo(new Span<float>(_stageInMap, _inFloats));
    }

    /// <summary>
    /// Blocking convenience; Submit and Wait can also be split to overlap host work with the GPU.
    /// </summary>
    public void Run() { Submit(); Wait(); }
    public void Submit()
    {
        // Throws before anything is flushed or submitted, so a stale session never runs against
        // regrown buffers.
        if (_shared != null && _shared.Generation != _sharedGen)
            throw new InvalidOperationException("Shared Vulkan buffers were regrown; recreate the session.");
        // Host writes to the staging input are flushed before the recorded command buffer is
        // resubmitted.
        _stageIn.Flush(0, StageInBytes);
        _dev.Submit(_cmd, _fence);
    }

    public void Wait()
    {
        _dev.WaitFence(_fence);
        // Invalidated only after the fence wait, so Output reads the values the device just wrote.
        _stageOut.Invalidate(0, StageOutBytes);
    }

    /// <summary>
    /// Only owned buffers are unmapped and freed; a shared set is left intact for other sessions.
    /// The command buffer is freed under the same device lock used for allocation.
    /// </summary>
    public unsafe void Dispose()
    {
        _dev.DestroyFence(_fence);
        lock (_dev.Sync) _dev.FreeCommandBuffer(_cmd);
        if (_shared == null)
        {
            if (_stageInMap != null) { _stageIn.Unmap(); _stageInMap = null; }
            if (_stageOutMap != null) { _stageOut.Unmap(); _stageOutMap = null; }
            Arena.Free(); _stageIn.Free(); _stageOut.Free();
        }
        _graph.Release();
    }
}
