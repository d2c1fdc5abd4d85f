namespace Sdcb.SimdOnnx.Engine;

/// <summary>
/// Thin wrapper over EngineProfile. Record adds host-side timings to the same operator table.
/// </summary>
internal static class EngineProfiler
{
    /// <summary>Off by default; GCDRNET_PROF=1 (or the PROF flag set to 1) switches it on.</summary>
    public static bool Enabled { get => EngineProfile.Enabled; set => EngineProfile.Enabled = value; }
    public static void Reset() => EngineProfile.Reset();
    public static void Record(string name, long stopwatchTicks) => EngineProfile.AddOp(name, stopwatchTicks);
    public static IReadOnlyDictionary<string, (double Ms, long Calls)> Operators() => EngineProfile.Operators();
    public static IReadOnlyDictionary<string, (double Ms, long Calls)> ConvClasses() => EngineProfile.ConvClasses();
}
