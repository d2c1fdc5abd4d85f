/*
 * Wrappers that own Objective-C handles for a Metal buffer, library and compute pipeline, each
 * handing its handle to ObjC.Release on Dispose. The pipeline wrapper also reads its thread limits
 * once at construction.
 */
namespace Sdcb.SimdOnnx.Backends.Metal;

internal sealed class MtlBuffer : IDisposable
{
    public nint H;
    public readonly nuint Length;
    public MtlBuffer(nint h, nuint length) { H = h; Length = length; }
    /// <summary>
    /// A message is sent on every read; the result is not cached.
    /// </summary>
    public nint Contents => ObjC.Send0(H, ObjC.S.Contents);
    /// <summary>
    /// Zeroing H after release leaves later reads of H or Contents with a null handle instead of
    /// the released one.
    /// </summary>
    public void Dispose() { ObjC.Release(H); H = 0; }
}

internal sealed class MtlLibrary : IDisposable
{
    public readonly nint H;
    public MtlLibrary(nint h) => H = h;
    public void Dispose() => ObjC.Release(H);
}

internal sealed class MtlPipeline : IDisposable
{
    public readonly nint Pso;
    public readonly string Name;
    public readonly nuint MaxTotalThreadsPerThreadgroup;
    public readonly nuint ThreadExecutionWidth;
    public MtlPipeline(nint pso, string name)
    {
        Pso = pso; Name = name;
        MaxTotalThreadsPerThreadgroup = ObjC.SendNuint(pso, ObjC.S.MaxTotalThreadsPerThreadgroup);
        ThreadExecutionWidth = ObjC.SendNuint(pso, ObjC.S.ThreadExecutionWidth);
    }
    public void Dispose() => ObjC.Release(Pso);
}
