// Stand-in for the Vulkan interop layer (the Vulkan loader's functions, structs and constants) of the
// OCR engine's Vulkan backend (004_Sdcb/src/SimdOnnx/Backends/Vulkan). No GPU and no Vulkan driver are
// present on these machines: every function reports that the driver is missing, the way
// vkCreateInstance does without an installable client driver. Only the names the backend calls exist.
using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

internal enum VkResult
{
    ErrorDeviceLost = -4,
    ErrorIncompatibleDriver = -9,
}

internal static unsafe class Vk
{
    public static class VkStructureType
    {
        public const uint MemoryBarrier = 46, CommandBufferBeginInfo = 42, WriteDescriptorSet = 35;
    }
    public static class VkDescriptorType { public const uint StorageBuffer = 7; }
    public static class VkShaderStageFlags { public const uint Compute = 0x20; }
    public static class VkCommandBufferUsageFlags { public const uint OneTimeSubmit = 0x1; }
    public static class VkAccessFlags
    {
        public const uint ShaderRead = 0x20, ShaderWrite = 0x40, TransferRead = 0x800, TransferWrite = 0x1000, HostRead = 0x2000;
    }
    public static class VkPipelineStageFlags
    {
        public const uint ComputeShader = 0x800, Transfer = 0x1000, Host = 0x4000;
    }

    public const uint VK_STRUCTURE_TYPE_WRITE_DESCRIPTOR_SET = VkStructureType.WriteDescriptorSet;
    public const uint VK_STRUCTURE_TYPE_COMMAND_BUFFER_BEGIN_INFO = VkStructureType.CommandBufferBeginInfo;
    public const uint VK_STRUCTURE_TYPE_MEMORY_BARRIER = VkStructureType.MemoryBarrier;
    public const uint VK_STRUCTURE_TYPE_MAPPED_MEMORY_RANGE = 6;
    public const uint VK_STRUCTURE_TYPE_QUERY_POOL_CREATE_INFO = 11;
    public const uint VK_DESCRIPTOR_TYPE_STORAGE_BUFFER = VkDescriptorType.StorageBuffer;
    public const uint VK_SHADER_STAGE_COMPUTE_BIT = VkShaderStageFlags.Compute;
    public const uint VK_PIPELINE_BIND_POINT_COMPUTE = 1;
    public const uint VK_MEMORY_PROPERTY_HOST_COHERENT_BIT = 0x4;
    public const uint VK_ACCESS_2_SHADER_READ_BIT = VkAccessFlags.ShaderRead;
    public const uint VK_ACCESS_2_SHADER_WRITE_BIT = VkAccessFlags.ShaderWrite;
    public const uint VK_ACCESS_2_TRANSFER_READ_BIT = VkAccessFlags.TransferRead;
    public const uint VK_ACCESS_2_TRANSFER_WRITE_BIT = VkAccessFlags.TransferWrite;
    public const uint VK_PIPELINE_STAGE_2_COMPUTE_SHADER_BIT = VkPipelineStageFlags.ComputeShader;
    public const uint VK_PIPELINE_STAGE_2_TRANSFER_BIT = VkPipelineStageFlags.Transfer;
    public const uint VK_QUERY_TYPE_TIMESTAMP = 2;
    public const uint VK_QUERY_RESULT_64_BIT = 0x1, VK_QUERY_RESULT_WAIT_BIT = 0x2;

    /// <summary>
    /// These structs have fewer fields than the Vulkan ones. pNext is missing everywhere,
    /// VkWriteDescriptorSet also lacks dstArrayElement, pImageInfo and pTexelBufferView,
    /// VkCommandBufferBeginInfo lacks pInheritanceInfo, and VkQueryPoolCreateInfo lacks flags and
    /// pipelineStatistics. Their layouts therefore differ from the C structs.
    /// </summary>
    public struct VkMappedMemoryRange { public uint SType; public nint Memory; public ulong Offset, Size; }
    public struct VkDescriptorBufferInfo { public nint Buffer; public ulong Offset, Range; }
    public struct VkWriteDescriptorSet
    {
        public uint SType; public nint DstSet; public uint DstBinding, DescriptorCount, DescriptorType;
        public VkDescriptorBufferInfo* PBufferInfo;
    }
    public struct VkCommandBufferBeginInfo { public uint SType, Flags; }
    public struct VkBufferCopy { public ulong SrcOffset, DstOffset, Size; }
    public struct VkMemoryBarrier { public uint SType, SrcAccessMask, DstAccessMask; }
    public struct VkQueryPoolCreateInfo { public uint SType, QueryType, QueryCount; }

    /// <summary>Throws for a failed result: <see cref="VkDeviceLostException"/> for a lost device,
    /// otherwise e.g. "Vulkan vkCreateInstance failed: ErrorIncompatibleDriver".</summary>
    public static void Check(VkResult result, string what)
    {
        if (result < 0) throw Failure(result, what);
    }

    internal static Exception Failure(VkResult result, string what) => result == VkResult.ErrorDeviceLost
        ? new VkDeviceLostException(what)
        : new InvalidOperationException($"Vulkan {what} failed: {result}");

    // No driver: each entry point fails as the loader does when no device can be created.
    static Exception NoDriver([CallerMemberName] string what = "") => Failure(VkResult.ErrorIncompatibleDriver, what);

    /// <summary>
    /// Functions typed VkResult never return here: they throw the exception that Check raises for
    /// ErrorIncompatibleDriver, whereas the Vulkan functions return the negative code.
    /// </summary>
    public static VkResult vkMapMemory(nint device, nint memory, ulong offset, ulong size, uint flags, void** data) => throw NoDriver();
    public static void vkUnmapMemory(nint device, nint memory) => throw NoDriver();
    public static VkResult vkFlushMappedMemoryRanges(nint device, uint count, VkMappedMemoryRange* ranges) => throw NoDriver();
    public static VkResult vkInvalidateMappedMemoryRanges(nint device, uint count, VkMappedMemoryRange* ranges) => throw NoDriver();
    /// <summary>
    /// These calls throw too, unlike Vulkan, where the destroy and free functions return nothing
    /// and do nothing for a null handle, and the vkCmd recording calls also return nothing.
    /// </summary>
    public static void vkDestroyBuffer(nint device, nint buffer, void* allocator) => throw NoDriver();
    public static void vkFreeMemory(nint device, nint memory, void* allocator) => throw NoDriver();
    public static VkResult vkBeginCommandBuffer(nint cmd, VkCommandBufferBeginInfo* info) => throw NoDriver();
    public static VkResult vkEndCommandBuffer(nint cmd) => throw NoDriver();
    public static VkResult vkResetCommandBuffer(nint cmd, uint flags) => throw NoDriver();
    public static void vkCmdBindPipeline(nint cmd, uint bindPoint, nint pipeline) => throw NoDriver();
    public static void vkCmdBindDescriptorSets(nint cmd, uint bindPoint, nint layout, uint firstSet, uint setCount, nint* sets, uint dynamicCount, uint* dynamicOffsets) => throw NoDriver();
    public static void vkCmdPushConstants(nint cmd, nint layout, uint stages, uint offset, uint size, void* values) => throw NoDriver();
    public static void vkCmdDispatch(nint cmd, uint x, uint y, uint z) => throw NoDriver();
    public static void vkCmdCopyBuffer(nint cmd, nint src, nint dst, uint count, VkBufferCopy* regions) => throw NoDriver();
    public static void vkCmdPipelineBarrier(nint cmd, uint srcStages, uint dstStages, uint dependencyFlags, uint memoryCount, VkMemoryBarrier* memory, uint bufferCount, void* buffers, uint imageCount, void* images) => throw NoDriver();
    public static VkResult vkCreateQueryPool(nint device, VkQueryPoolCreateInfo* info, void* allocator, out nint pool) => throw NoDriver();
    public static void vkDestroyQueryPool(nint device, nint pool, void* allocator) => throw NoDriver();
    public static void vkCmdResetQueryPool(nint cmd, nint pool, uint first, uint count) => throw NoDriver();
    public static void vkCmdWriteTimestamp(nint cmd, uint stage, nint pool, uint query) => throw NoDriver();
    public static VkResult vkGetQueryPoolResults(nint device, nint pool, uint first, uint count, nuint dataSize, void* data, ulong stride, uint flags) => throw NoDriver();
    public static void vkDestroyDescriptorPool(nint device, nint pool, void* allocator) => throw NoDriver();
    public static VkResult vkResetDescriptorPool(nint device, nint pool, uint flags) => throw NoDriver();
    public static void vkUpdateDescriptorSets(nint device, uint writeCount, VkWriteDescriptorSet* writes, uint copyCount, void* copies) => throw NoDriver();
}
