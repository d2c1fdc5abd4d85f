namespace Sdcb.SimdOnnx.Engine;

internal sealed partial class ConstKind
{
    /// <summary>A layout repacked straight into the upload buffer by <paramref name="packInto"/>;
    /// <paramref name="elems"/> gives the packed element count when it differs from the source.</summary>
    internal ConstKind(string name, GpuPack.Packer packInto, Func<CValue, long>? elems)
        : this(name, false, null, elems) => PackInto = packInto;
}
