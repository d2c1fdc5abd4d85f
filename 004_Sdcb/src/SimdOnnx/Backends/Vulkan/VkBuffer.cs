using System;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

// a GPU buffer: VkBuffer + its (host-visible) memory. exposes host mapping + flush/invalidate for the
// host-visible upload/readback path (non-coherent memory also needs flush/invalidate).
sealed class VkBuffer
{
    public IntPtr Dev, Buffer, Memory;
    public ulong Size;
    public ulong AllocSize;
    public uint Flags;
    public bool HostCoherent => (Flags & Vk.VK_MEMORY_PROPERTY_HOST_COHERENT_BIT) != 0;
    public unsafe void* Map()
    {
        void* pp;
        // maps the whole buffer, from offset 0 for Size bytes. Vulkan forbids mapping memory that
        // is already mapped, so each Map needs an Unmap before the next one.
        Vk.Check(Vk.vkMapMemory(Dev, Memory, 0, Size, 0, &pp), "vkMapMemory");
        return pp;
    }
    public void Unmap() => Vk.vkUnmapMemory(Dev, Memory);
    public unsafe void Flush(ulong offset, ulong size)
    {
        // coherent memory makes host writes visible to the device without a flush, so the call is
        // skipped.
        if (HostCoherent) return;
        var r = new Vk.VkMappedMemoryRange { SType = Vk.VK_STRUCTURE_TYPE_MAPPED_MEMORY_RANGE, Memory = Memory, Offset = offset, Size = size };
        Vk.vkFlushMappedMemoryRanges(Dev, 1, &r);
    }
    public unsafe void Invalidate(ulong offset, ulong size)
    {
        if (HostCoherent) return;   // coherent memory needs no invalidate
        var r = new Vk.VkMappedMemoryRange { SType = Vk.VK_STRUCTURE_TYPE_MAPPED_MEMORY_RANGE, Memory = Memory, Offset = offset, Size = size };
        Vk.vkInvalidateMappedMemoryRanges(Dev, 1, &r);
    }
    public unsafe void Free()
    {
        // each handle is zeroed after it is destroyed, so calling Free twice destroys nothing a
        // second time.
        if (Buffer != IntPtr.Zero) { Vk.vkDestroyBuffer(Dev, Buffer, null); Buffer = IntPtr.Zero; }
        if (Memory != IntPtr.Zero)
        {
            // report this buffer's recorded allocation size to the device's budget tracking, then clear it.
            ulong freed = AllocSize;
            Vk.vkFreeMemory(Dev, Memory, null); Memory = IntPtr.Zero;
            VkDevice.TrackFree((long)freed);
            AllocSize = 0;
        }
    }
}
