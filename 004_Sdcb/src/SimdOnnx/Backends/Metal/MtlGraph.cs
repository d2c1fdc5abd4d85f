/*
 * Describes one recorded GPU dispatch: a pipeline, its buffer bindings, a Pc byte array and a grid
 * size whose y and z default to 1; a bind targets either a slot or a direct buffer.
 */
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdOnnx.Backends.Metal;

internal readonly struct MtlBind
{
    public readonly MtlSlot Slot;
    internal readonly MtlBuffer Buf;    // only for Slot == Direct
    public readonly ulong Offset, Size;
    public MtlBind(MtlSlot s, ulong off, ulong size) { Buf = null; Slot = s; Offset = off; Size = size; }
    internal MtlBind(MtlBuffer b, ulong off, ulong size)
    { Slot = MtlSlot.Direct; Buf = b; Offset = off; Size = size; }
}

internal sealed class MtlDispatch
{
    public required MtlPipeline Pipe;
    public required MtlBind[] Binds;
    public required byte[] Pc;
    public uint Gx, Gy = 1, Gz = 1;
    public string Name = "";
}
