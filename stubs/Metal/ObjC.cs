// Stand-in for the Objective-C runtime bridge (objc_msgSend, retain/release, selectors, autorelease
// pools) used by the OCR engine's Metal backend. There is no Objective-C runtime or Metal device on
// these machines: message sends report that no Metal device is present.
namespace Sdcb.SimdOnnx.Backends.Metal;

internal static class ObjC
{
    /// <summary>Selectors the backend sends; none is registered without the runtime.</summary>
    public static class S
    {
        public const nint Contents = 0, MaxTotalThreadsPerThreadgroup = 0, ThreadExecutionWidth = 0, WaitUntilCompleted = 0, Status = 0, Error = 0;
    }

    public static nint Send0(nint receiver, nint selector) => throw MtlDevice.NoDevice();
    public static long SendLong(nint receiver, nint selector) => throw MtlDevice.NoDevice();
    public static nuint SendNuint(nint receiver, nint selector) => throw MtlDevice.NoDevice();
    public static void Retain(nint obj) => throw MtlDevice.NoDevice();
    public static void Release(nint obj) => throw MtlDevice.NoDevice();
}

/// <summary>An NSAutoreleasePool scope.</summary>
internal sealed class AutoReleasePool : IDisposable
{
    private AutoReleasePool() { }
    public static AutoReleasePool Create() => throw MtlDevice.NoDevice();
    public void Dispose() { }
}
