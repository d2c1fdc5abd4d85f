using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>
/// Session-owned compute memory: one device arena plus two host-visible staging buffers (input
/// upload, output readback), grown — never shrunk — when a larger workspace arrives. Freshly
/// created buffers bump <see cref="Generation"/>; a session that sees it change rebinds.
/// </summary>
internal sealed class VkSessionBuffers : IDisposable
{
    private readonly VkDevice _dev;
    internal VkBuffer Arena = null!, StageIn = null!, StageOut = null!;
    /// <summary>The persistent host maps of the two staging buffers.</summary>
    internal unsafe float* InMap, OutMap;
    internal ulong ArenaBytes, InBytes, OutBytes;
    internal int Generation;

    internal VkSessionBuffers(VkDevice dev) => _dev = dev;

    internal unsafe void Ensure(ulong arena, ulong inBytes, ulong outBytes, int inFloats, int outFloats)
    {
        // Example: a 100 MB arena grows to 150 MB for a 120 MB request, or to 400 MB for a 400 MB
        // request. The old buffer is freed first, and its contents are not kept.
        if (arena > ArenaBytes)
        {
            Arena?.Free();
            ArenaBytes = Math.Max(arena, ArenaBytes + ArenaBytes / 2); // grow by at least 1.5×
            Arena = _dev.NewStorageBuffer(ArenaBytes, deviceLocal: true);
            Generation++;
        }
        if (inBytes > InBytes)
        {
            if (StageIn != null) { StageIn.Unmap(); StageIn.Free(); }
            InBytes = Math.Max(inBytes, InBytes + InBytes / 2);
            StageIn = _dev.NewStorageBuffer(InBytes, true,
                preferHost: Env.Flag("VK_STAGE_WC") == "0");
            // The previous map is invalid after Unmap, so callers must read InMap again.
            InMap = (float*)StageIn.Map();
            Generation++;
        }
        if (outBytes > OutBytes)
        {
            if (StageOut != null) { StageOut.Unmap(); StageOut.Free(); }
            OutBytes = Math.Max(outBytes, OutBytes + OutBytes / 2);
            StageOut = _dev.NewStorageBuffer(OutBytes, true, preferHost: true);
            OutMap = (float*)StageOut.Map();
            Generation++;
        }
    }
    public void Dispose()
    {
        Arena?.Free();
        if (StageIn != null) { StageIn.Unmap(); StageIn.Free(); }
        if (StageOut != null) { StageOut.Unmap(); StageOut.Free(); }
        Arena = StageIn = StageOut = null!;
    }
}
