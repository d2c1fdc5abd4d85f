/*
 * Describes one GPU's name, vendor id, feature flags, subgroup size range and device-local memory
 * size as one immutable value.
 */
namespace Sdcb.SimdOnnx.Backends
{
    /// <summary>
    /// As a positional record, its properties are init-only, and two instances are equal when every
    /// listed field matches.
    /// </summary>
    internal sealed record GpuDeviceInfo(
        string Name,
        uint VendorId,
        bool Fp16Storage,
        bool CooperativeMatrixFp16,
        int SubgroupSizeMin,
        int SubgroupSizeMax,
        bool UnifiedMemory,
        ulong DeviceLocalBytes
    );
}
