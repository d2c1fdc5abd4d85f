/*
 * Describes one dispatch as a pipeline, the buffer ranges it binds and raw byte data; each binding
 * either names a slot or holds a VkBuffer directly.
 */
using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

readonly struct VkBind
{
    public readonly VkSlot Slot;
    internal readonly VkBuffer Buf;
    public readonly ulong Offset;
    public readonly ulong Size;

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    public VkBind(VkSlot s, ulong off, ulong size) { Buf = null!; Slot = s; Offset = off; Size = size; }

    // direct ctor: binds a VkBuffer directly.
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal VkBind(VkBuffer b, ulong off, ulong size) { Slot = VkSlot.Direct; Buf = b; Offset = off; Size = size; }
}

sealed class VkDispatch
{
    public required VkPipeline Pipe;
    public required VkBind[] Binds;
    public required byte[] Pc;
    public uint Gx, Gy = 1, Gz = 1;
    public string Name = "";
}
