// Stand-in for the Vulkan device layer (VkDevice: instance, physical device and queue, feature flags,
// buffers, pipelines, descriptors, command submission) and VkSlot of the OCR engine's Vulkan backend.
// No GPU is present on these machines: Create reports that no Vulkan driver is installed, so
// VkBackend.TryGetDefault answers false and the OCR session factory runs on the CPU. The shader set
// (SPIR-V, loaded by VkShaders) is not part of the stand-in: no pipeline is ever built.
using System.Reflection;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>Where a dispatch binding points: the session arena, the const pages, the dummy buffer,
/// the input/output staging buffers, or a buffer held directly by the bind.</summary>
internal enum VkSlot { Arena, Consts, Dummy, StageIn, StageOut, Direct }

internal sealed unsafe class VkDevice : IDisposable
{
    private VkDevice() { }

    /// <summary>Opens physical device <paramref name="index"/>; throws as vkCreateInstance fails
    /// without a driver ("Vulkan vkCreateInstance failed: ErrorIncompatibleDriver").</summary>
    public static VkDevice Create(int index) => throw Vk.Failure(VkResult.ErrorIncompatibleDriver, "vkCreateInstance");

    /// <summary>Budget tracking of freed device memory; nothing is ever allocated here.</summary>
    public static void TrackFree(long bytes) { }

    static Exception NoDevice() => Vk.Failure(VkResult.ErrorIncompatibleDriver, "vkCreateInstance");

    public string DeviceName => throw NoDevice();
    public uint VendorId => throw NoDevice();
    public bool Lost => throw NoDevice();
    public nint Device => throw NoDevice();
    public object Sync => throw NoDevice();
    public bool StorageBuffer16 => throw NoDevice();
    public bool CoopMat16 => throw NoDevice();
    public bool CoopLite => throw NoDevice();
    public bool CoopM8 => throw NoDevice();
    public bool ConvDot => throw NoDevice();
    public bool ConvPoolK3 => throw NoDevice();
    public bool NcDirect => throw NoDevice();
    public bool Vec4Eltwise => throw NoDevice();
    public bool PushDescriptors => throw NoDevice();
    public bool CoherentDeviceLocal => throw NoDevice();
    public bool UnifiedMemory => throw NoDevice();
    public uint SubgroupMin => throw NoDevice();
    public uint SubgroupMax => throw NoDevice();
    public ulong DeviceLocalHeap => throw NoDevice();
    public ulong MaxStorageRange => throw NoDevice();
    public double TimestampPeriodNs => throw NoDevice();

    public VkBuffer NewStorageBuffer(ulong bytes, bool mapped = false, bool wc = false, bool deviceLocal = true, bool preferHost = false) => throw NoDevice();
    public void Upload(VkBuffer dst, void* src, ulong bytes) => throw NoDevice();
    public void Download(VkBuffer src, void* dst, ulong bytes, ulong offset) => throw NoDevice();
    public VkPipeline GetPipeline(string shader, int bindings, int pushBytes, int subgroup = 0, Assembly? owner = null) => throw NoDevice();
    public VkPipeline GetCoopPipeline(string shader, int bindings, int pushBytes) => throw NoDevice();
    public nint NewCommandPool() => throw NoDevice();
    public void DestroyCommandPool(nint pool) => throw NoDevice();
    public nint AllocateCommandBuffer(nint pool) => throw NoDevice();
    public nint NewCommandBuffer() => throw NoDevice();
    public void FreeCommandBuffer(nint cmd) => throw NoDevice();
    public nint NewFence(bool signaled) => throw NoDevice();
    public void WaitFence(nint fence) => throw NoDevice();
    public void DestroyFence(nint fence) => throw NoDevice();
    public void Submit(nint cmd, nint fence) => throw NoDevice();
    public nint NewDescriptorPool(uint sets) => throw NoDevice();
    public nint AllocateDescriptorSet(nint pool, nint setLayout) => throw NoDevice();
    public nint NewDescriptorSet(nint setLayout) => throw NoDevice();
    public void BindBuffer(nint set, uint binding, VkBuffer buffer, ulong offset, ulong size) => throw NoDevice();
    public void CmdPushDescriptors(nint cmd, nint layout, Vk.VkWriteDescriptorSet* writes, uint count) => throw NoDevice();
    public void CmdComputeBarrier(nint cmd) => throw NoDevice();

    public void Dispose() { }
}
