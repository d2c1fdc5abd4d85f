/*
 * Batches many small graphs on one Vulkan device. Callers Add graphs and may Cut them into waves,
 * then write inputs through Input, which fixes each unit's offsets and grows the shared arena and
 * staging buffers. Submit then records and submits one command buffer per wave. Wait and WaitAll
 * block on the wave fences in order and invalidate output staging before Output is read. The
 * required order is Add, Cut, Input, Submit, Wait, Output, with Clear before the next batch and
 * never while a run is in flight.
 */
using Sdcb.SimdOnnx.Engine;
using static Sdcb.SimdOnnx.Backends.Vulkan.Vk;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>Batched Vulkan runner: many small graphs in one command buffer per wave.</summary>
/// <remarks>
/// <para>
/// Holds its own arena, staging and descriptor pool; nothing is shared with
/// <see cref="VkRunner"/>.
/// </para>
/// <para>
/// One command buffer is recorded per wave and all are submitted before any is waited
/// on, so later waves run on the GPU while the host waits on earlier ones.
/// </para>
/// </remarks>
internal sealed class VkUnitRunner : IDisposable
{
    /// <summary>
    /// Per-graph byte offsets into the shared arena, input staging and output staging, plus the
    /// float counts of its input and output values.
    /// </summary>
    private sealed class Unit
    {
        public required VkGraphModel G;
        public ulong ArenaOff, InOff, OutOff;
        public int InFloats, OutFloats;
    }

    private readonly VkDevice _dev;
    private readonly nint _pool;
    /// <summary>
    /// Used only when the device lacks push descriptors; _descCap is the capacity it was created
    /// with.
    /// </summary>
    private nint _descPool;
    private uint _descCap;

    /// <summary>
    /// Created lazily by LayOut and replaced only when a layout needs more bytes than the matching
    /// size field records.
    /// </summary>
    private VkBuffer _arena = null!, _stIn = null!, _stOut = null!;
    private ulong _arenaBytes, _inBytes, _outBytes;
    /// <summary>
    /// Persistent host mappings of the two staging buffers, reassigned whenever LayOut reallocates
    /// them.
    /// </summary>
    private unsafe float* _inMap, _outMap;

    /// <summary>
    /// One command buffer and one fence per wave index, grown on demand and reused across runs.
    /// </summary>
    private readonly List<nint> _cmds = [], _fences = [];
    private readonly List<Unit> _units = [];
    /// <summary>
    /// Exclusive end unit index of each wave; wave w covers units from the previous entry (or 0) up
    /// to this one.
    /// </summary>
    private readonly List<int> _waveEnd = [];
    private bool _laidOut, _inFlight;
    /// <summary>
    /// Count of waves whose fences have already been waited on, in wave order.
    /// </summary>
    private int _waited;

    internal VkUnitRunner(VkDevice dev)
    {
        _dev = dev;
        _pool = dev.NewCommandPool();
    }

    internal int Count => _units.Count;
    internal int Waves => _waveEnd.Count;

    /// <summary>Forget every unit; buffers stay mapped for reuse.</summary>
    internal void Clear()
    {
        if (_inFlight)
            throw new InvalidOperationException("Previous run still in flight.");
        // Drops the hold each graph took in Add.
        foreach (var u in _units)
            u.G.Release();
        _units.Clear();
        _waveEnd.Clear();
        // Buffers are kept, so the next layout only reallocates if it needs more space.
        _laidOut = false;
    }

    /// <summary>Queues a graph; returns its unit index. Inputs are written after all Add calls.</summary>
    internal int Add(VkGraphModel graph)
    {
        // Units added after layout would have no offsets inside the already sized buffers.
        if (_laidOut)
            throw new InvalidOperationException("Add units before writing inputs.");
        graph.Acquire();
        ExecPlan p = graph.Plan;
        _units.Add(new Unit
        {
            G = graph,
            InFloats = checked((int)p.Values[p.InputValue].ElementCount),
            OutFloats = checked((int)p.Values[p.OutputValue].ElementCount),
        });
        return _units.Count - 1;
    }

    /// <summary>
    /// Cuts a wave at the next <see cref="Add"/>.
    /// </summary>
    internal void Cut()
    {
        // A wave is only closed if units were added since the last cut, so repeated cuts add no
        // empty waves. With 5 units and ends [3], Cut gives [3, 5]; a second Cut changes nothing.
        int before = _waveEnd.Count == 0 ? 0 : _waveEnd[^1];
        if (_units.Count > before)
            _waveEnd.Add(_units.Count);
    }

    internal int WaveEnd(int wave) => _waveEnd[wave];

    /// <summary>The wave containing <paramref name="unit"/> (valid once laid out).</summary>
    internal int WaveOf(int unit)
    {
        // Linear scan over wave ends: with ends [3, 5], unit 4 is in wave 1, and unit 5 throws.
        for (int w = 0; w < _waveEnd.Count; w++)
            if (unit < _waveEnd[w]) return w;
        throw new ArgumentOutOfRangeException(nameof(unit));
    }

    /// <summary>Host view of <paramref name="unit"/>'s staging slot; write its input here.</summary>
    internal unsafe Span<float> Input(int unit)
    {
        // The first Input call fixes the layout; any later Add throws until Clear.
        LayOut();
        Unit u = _units[unit];
        // Offsets are in bytes, so the pointer is stepped as bytes before the span of floats is
        // made.
        return new Span<float>((byte*)_inMap + u.InOff, u.InFloats);
    }

    /// <summary>
    /// Only meaningful after Wait has covered this unit's wave; there is no layout or wait check
    /// here.
    /// </summary>
    internal unsafe ReadOnlySpan<float> Output(int unit)
    {
        Unit u = _units[unit];
        return new ReadOnlySpan<float>((byte*)_outMap + u.OutOff, u.OutFloats);
    }

    internal int[] OutputShape(int unit)
    {
        ExecPlan p = _units[unit].G.Plan;
        return p.Values[p.OutputValue].Shape;
    }

    private unsafe void LayOut()
    {
        if (_laidOut) return;
        // Closes the final wave so trailing units belong to one.
        Cut();
        ulong a = 0, i = 0, o = 0;
        foreach (Unit u in _units)
        {
            u.ArenaOff = a;
            // Every slot is rounded up to 256 bytes, and arena slots get 64 extra bytes first. An
            // arena of 1000 bytes takes (1064 + 255) & ~255 = 1280; 100 input floats take 400
            // bytes, rounded to 512.
            a += (u.G.ArenaBytes + 64 + 255) & ~255UL;
            u.InOff = i;
            i += ((ulong)u.InFloats * 4 + 255) & ~255UL;
            u.OutOff = o;
            o += ((ulong)u.OutFloats * 4 + 255) & ~255UL;
        }

        if (a > _arenaBytes)
        {
            _arena?.Free();
            // Growth is to the larger of the need and 1.5 times the old size. Old contents are not
            // copied; this batch writes its inputs only after LayOut returns.
            _arenaBytes = Math.Max(a, _arenaBytes + _arenaBytes / 2);
            _arena = _dev.NewStorageBuffer(_arenaBytes, false, wc: false);
        }
        if (i > _inBytes)
        {
            if (_stIn is not null) { _stIn.Unmap(); _stIn.Free(); }
            _inBytes = Math.Max(i, _inBytes + _inBytes / 2);
            // Write-combining for input staging depends on the VK_STAGE_WC flag; output staging is
            // always created with it.
            _stIn = _dev.NewStorageBuffer(_inBytes, mapped: true, wc: Env.Flag("VK_STAGE_WC") == "0");
            _inMap = (float*)_stIn.Map();
        }
        if (o > _outBytes)
        {
            if (_stOut is not null) { _stOut.Unmap(); _stOut.Free(); }
            _outBytes = Math.Max(o, _outBytes + _outBytes / 2);
            _stOut = _dev.NewStorageBuffer(_outBytes, mapped: true, wc: true);
            _outMap = (float*)_stOut.Map();
        }
        _laidOut = true;
    }

    /// <summary>Records one wave per cut, submits all, and waits for none of them.</summary>
    internal void Submit()
    {
        LayOut();
        // For an empty batch nothing is recorded or submitted and _inFlight stays false, so Wait
        // returns at once.
        if (_units.Count == 0) return;
        while (_cmds.Count < _waveEnd.Count)
        {
            _cmds.Add(_dev.AllocateCommandBuffer(_pool));
            _fences.Add(_dev.NewFence(false));
        }
        // Pooled descriptor sets are reset once here, before recording every wave of this run.
        if (!_dev.PushDescriptors) ResetDescriptors();
        // Makes host writes to the whole input staging range visible to the device before any wave
        // reads it.
        _stIn.Flush(0, _inBytes);
        _waited = 0;
        int prev = 0;
        for (int w = 0; w < _waveEnd.Count; w++)
        {
            Record(_cmds[w], prev, _waveEnd[w]);
            prev = _waveEnd[w];
        }
        _inFlight = true;
        // Every wave is submitted before any wait, each signalling its own fence.
        for (int w = 0; w < _waveEnd.Count; w++)
            _dev.Submit(_cmds[w], _fences[w]);
    }

    /// <summary>Blocks until wave <paramref name="wave"/>'s output is visible to the host.</summary>
    internal void Wait(int wave)
    {
        // With no run in flight, output staging is not invalidated.
        if (!_inFlight) return;
        // Waits only on fences not yet waited. With 3 waves, Wait(1) waits on fences 0 and 1 and
        // leaves _waited at 2; a later Wait(2) waits only on fence 2.
        while (_waited <= wave && _waited < _waveEnd.Count)
        {
            _dev.WaitFence(_fences[_waited]);
            _waited++;
        }
        // Makes device writes to output staging visible to host reads through _outMap.
        _stOut.Invalidate(0, _outBytes);
        // Once the last fence is waited, the run is over and Clear or a new Submit is allowed.
        if (_waited >= _waveEnd.Count) _inFlight = false;
    }

    internal void WaitAll() => Wait(_waveEnd.Count - 1);

    private unsafe void ResetDescriptors()
    {
        uint need = 0;
        foreach (Unit u in _units)
            need += (uint)(u.G.Dispatches.Length + 2);
        // The pool is rebuilt only when the need exceeds its capacity, growing to the larger of
        // the need and 1.5 times the old capacity; otherwise a reset frees every set for reuse.
        if (need > _descCap || _descPool == 0)
        {
            if (_descPool != 0) vkDestroyDescriptorPool(_dev.Device, _descPool, null);
            _descCap = Math.Max(need, _descCap + _descCap / 2);
            _descPool = _dev.NewDescriptorPool(_descCap);
        }
        else
        {
            vkResetDescriptorPool(_dev.Device, _descPool, 0);
        }
    }

    /// <summary>
    /// Arena and staging slots add the unit's base offset to the bind offset; Consts and Direct use
    /// the offset as given; any other slot falls back to the graph's Dummy buffer.
    /// </summary>
    private (VkBuffer Buf, ulong Off, ulong Size) Resolve(Unit u, VkBind b) => b.Slot switch
    {
        VkSlot.Arena => (_arena, u.ArenaOff + b.Offset, b.Size),
        VkSlot.Consts => (u.G.Consts, b.Offset, b.Size),
        VkSlot.StageIn => (_stIn, u.InOff + b.Offset, b.Size),
        VkSlot.StageOut => (_stOut, u.OutOff + b.Offset, b.Size),
        VkSlot.Direct => (b.Buf!, b.Offset, b.Size),
        _ => (u.G.Dummy, b.Offset, b.Size),
    };

    /// <summary>
    /// Writes one storage-buffer descriptor per entry, with binding i taken from position i. With
    /// push descriptors they go straight into the command buffer; otherwise a set is allocated from
    /// _descPool, updated, and bound as set 0.
    /// </summary>
    private unsafe void Bind(nint cmd, VkPipeline pipe, ReadOnlySpan<(VkBuffer Buf, ulong Off, ulong Size)> binds)
    {
        var infos = stackalloc VkDescriptorBufferInfo[binds.Length];
        var writes = stackalloc VkWriteDescriptorSet[binds.Length];
        nint set = _dev.PushDescriptors ? 0 : _dev.AllocateDescriptorSet(_descPool, pipe.SetLayout);

        for (int i = 0; i < binds.Length; i++)
        {
            infos[i] = new VkDescriptorBufferInfo
            {
                Buffer = binds[i].Buf.Buffer,
                Offset = binds[i].Off,
                Range = Math.Max(binds[i].Size, 4)
            };
            writes[i] = new VkWriteDescriptorSet
            {
                SType = VkStructureType.WriteDescriptorSet,
                DstSet = set,
                DstBinding = (uint)i,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageBuffer,
                PBufferInfo = infos + i
            };
        }
        if (_dev.PushDescriptors)
        {
            _dev.CmdPushDescriptors(cmd, pipe.Layout, writes, (uint)binds.Length);
            return;
        }
        vkUpdateDescriptorSets(_dev.Device, (uint)binds.Length, writes, 0, null);
        vkCmdBindDescriptorSets(cmd, VK_PIPELINE_BIND_POINT_COMPUTE, pipe.Layout, 0, 1, &set, 0, null);
    }

    private unsafe void Record(nint cmd, int first, int end)
    {
        // Command buffers are reused run after run, so each one is reset before recording.
        vkResetCommandBuffer(cmd, 0);
        VkCommandBufferBeginInfo bi = new()
        {
            SType = VkStructureType.CommandBufferBeginInfo,
            Flags = VkCommandBufferUsageFlags.OneTimeSubmit
        };
        Check(vkBeginCommandBuffer(cmd, &bi), "vkBeginCommandBuffer");

        // Reused across units, so it only grows.
        (VkBuffer Buf, ulong Off, ulong Size)[] bindBuf = new (VkBuffer, ulong, ulong)[8];

        // Every input that is a straight f32->arena copy shares one barrier; only f16 models cast.
        bool xferPending = false;
        for (int u = first; u < end; u++)
        {
            Unit un = _units[u];
            ExecPlan p = un.G.Plan;
            // The input's arena byte address is the unit's arena base plus the plan's buffer
            // offset for the input value scaled by G.Es.
            ulong inArena = un.ArenaOff + (ulong)p.BufOffset[p.Values[p.InputValue].Buf] * (ulong)un.G.Es;
            // f16 graphs cast on the GPU, writing 2 bytes per float into the arena instead of
            // copying 4.
            if (un.G.F16)
                Convert(cmd, "f32to16", _stIn, un.InOff, (ulong)un.InFloats * 4, _arena, inArena,
                        (ulong)un.InFloats * 2, (uint)un.InFloats);
            else
            {
                VkBufferCopy c = new()
                {
                    SrcOffset = un.InOff, DstOffset = inArena, Size = (ulong)un.InFloats * 4
                };
                vkCmdCopyBuffer(cmd, _stIn.Buffer, _arena.Buffer, 1, &c);
                xferPending = true;
            }
        }

        // Cast/copy writes the arena; everything after reads it.
        Barrier(cmd, xferPending);

        // Rounds run interleaved across units, with one barrier per round.
        int rounds = 0;
        // The round count is the longest dispatch list in the wave. With 3 and 5 dispatches, there
        // are 5 rounds and the first unit is skipped in rounds 3 and 4.
        for (int u = first; u < end; u++)
            rounds = Math.Max(rounds, _units[u].G.Dispatches.Length);
        for (int r = 0; r < rounds; r++)
        {
            for (int u = first; u < end; u++)
            {
                Unit un = _units[u];
                if (r >= un.G.Dispatches.Length)
                    continue;
                VkDispatch d = un.G.Dispatches[r];
                // A dispatch with any zero group count is skipped, but the round's barrier is
                // still recorded.
                if (d.Gx == 0 || d.Gy == 0 || d.Gz == 0)
                    continue;
                vkCmdBindPipeline(cmd, VK_PIPELINE_BIND_POINT_COMPUTE, d.Pipe.Pipeline);
                // Grown only when a dispatch has more bindings than the array holds.
                if (bindBuf.Length < d.Binds.Length) bindBuf = new (VkBuffer, ulong, ulong)[d.Binds.Length];
                for (int i = 0; i < d.Binds.Length; i++)
                    bindBuf[i] = Resolve(un, d.Binds[i]);
                Bind(cmd, d.Pipe, bindBuf.AsSpan(0, d.Binds.Length));
                if (d.Pc.Length > 0)
                    fixed (byte* p = d.Pc)
                        vkCmdPushConstants(cmd, d.Pipe.Layout, VkShaderStageFlags.Compute, 0, (uint)d.Pc.Length, p);
                vkCmdDispatch(cmd, d.Gx, d.Gy, d.Gz);
            }
            // One barrier after every unit's dispatch r, so round r + 1 sees all writes from round
            // r.
            _dev.CmdComputeBarrier(cmd);
        }

        // Copies share one barrier rather than one per unit.
        bool copyPending = false;
        for (int u = first; u < end; u++)
        {
            Unit un = _units[u];
            ExecPlan p = un.G.Plan;
            ulong outArena = un.ArenaOff + (ulong)p.BufOffset[p.Values[p.OutputValue].Buf] * (ulong)un.G.Es;
            // f16 outputs are cast back by shader from the arena into output staging, after the
            // last round's barrier.
            if (un.G.F16)
                Convert(cmd, "f16to32", _arena, outArena, (ulong)un.OutFloats * 2, _stOut, un.OutOff,
                        (ulong)un.OutFloats * 4, (uint)un.OutFloats);
            else
            {
                // Only the first f32 copy records the compute-to-transfer barrier; later copies in
                // this wave rely on it.
                if (!copyPending)
                {
                    VkMemoryBarrier mb = new()
                    {
                        SType = VkStructureType.MemoryBarrier,
                        SrcAccessMask = VkAccessFlags.ShaderWrite,
                        DstAccessMask = VkAccessFlags.TransferRead
                    };
                    vkCmdPipelineBarrier(cmd, VkPipelineStageFlags.ComputeShader,
                        VkPipelineStageFlags.Transfer, 0, 1, &mb, 0, null, 0, null);
                }
                VkBufferCopy c = new()
                {
                    SrcOffset = outArena, DstOffset = un.OutOff, Size = (ulong)un.OutFloats * 4
                };
                vkCmdCopyBuffer(cmd, _arena.Buffer, _stOut.Buffer, 1, &c);
                copyPending = true;
            }
        }

        // Host reads after the fence; conservative so it stays correct either way.
        VkMemoryBarrier end2 = new()
        {
            SType = VkStructureType.MemoryBarrier,
            SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.TransferWrite,
            DstAccessMask = VkAccessFlags.HostRead
        };
        vkCmdPipelineBarrier(cmd, VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.Transfer,
            VkPipelineStageFlags.Host, 0, 1, &end2, 0, null, 0, null);

        Check(vkEndCommandBuffer(cmd), "vkEndCommandBuffer");
    }

    private void Barrier(nint cmd, bool afterCopy)
    {
        unsafe
        {
            // Without any transfer copy, only compute writes precede this point, so a compute
            // barrier is enough.
            if (!afterCopy)
            {
                _dev.CmdComputeBarrier(cmd);
                return;
            }
            VkMemoryBarrier mb = new()
            {
                SType = VkStructureType.MemoryBarrier,
                SrcAccessMask = VkAccessFlags.ShaderWrite | VkAccessFlags.TransferWrite,
                DstAccessMask = VkAccessFlags.ShaderRead
            };
            vkCmdPipelineBarrier(cmd, VkPipelineStageFlags.ComputeShader | VkPipelineStageFlags.Transfer,
                VkPipelineStageFlags.ComputeShader, 0, 1, &mb, 0, null, 0, null);
        }
    }

    private unsafe void Convert(nint cmd, string shader, VkBuffer src, ulong srcOff, ulong srcBytes,
        VkBuffer dst, ulong dstOff, ulong dstBytes, uint n)
    {
        // Both conversion directions use this one path: two buffer bindings and the element count
        // as the only push constant.
        VkPipeline pipe = _dev.GetPipeline(shader, 2, 4, 0, null);
        const uint total = 256;
        const uint gxMax = 65535;
        // Work is split into groups of 256 elements, with x capped at 65535 and the rest spread
        // along y. For n = 20,000,000 there are 78,125 groups, giving gx = 65535 and gy = 2; for n
        // = 1000 it is gx = 4 and gy = 1.
        uint groups = (n + total - 1) / total;
        uint gx = Math.Min(groups, gxMax);
        uint gy = gx == 0 ? 0 : (groups + gx - 1) / gx;
        vkCmdBindPipeline(cmd, VK_PIPELINE_BIND_POINT_COMPUTE, pipe.Pipeline);
        Bind(cmd, pipe, [(src, srcOff, srcBytes), (dst, dstOff, dstBytes)]);
        vkCmdPushConstants(cmd, pipe.Layout, VkShaderStageFlags.Compute, 0, 4, &n);
        // For n = 0 the pipeline and descriptors are still set, but nothing is dispatched.
        if (gx > 0) vkCmdDispatch(cmd, gx, gy, 1);
    }

    public unsafe void Dispose()
    {
        if (_inFlight)
        {
            // Waits before freeing so in-flight waves stop using the buffers; any error from the
            // wait is ignored.
            try { WaitAll(); } catch { /* best effort */ }
        }
        // Cleared so that Clear below does not throw even if the wait failed.
        _inFlight = false;
        Clear();
        foreach (nint f in _fences)
            _dev.DestroyFence(f);
        // Destroying the pool also frees the command buffers allocated from it.
        _dev.DestroyCommandPool(_pool);
        if (_descPool != 0)
            vkDestroyDescriptorPool(_dev.Device, _descPool, null);
        _arena?.Free();
        if (_stIn is not null)
        {
            _stIn.Unmap();
            _stIn.Free();
        }
        if (_stOut is not null)
        {
            _stOut.Unmap();
            _stOut.Free();
        }
    }
}
