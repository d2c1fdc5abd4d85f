/*
 * Switches the engine profiler on or off and copies its per-operator and per-convolution-class
 * totals, in milliseconds and call counts, into new dictionaries owned by the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Sdcb.SimdOnnx.Engine;

namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>
/// Native operator profiling.
/// </summary>
internal static class EngineStats
{
    internal static void EnableProfiling(bool enabled) => EngineProfiler.Enabled = enabled;

    internal static Dictionary<string, (double Ms, long Calls)> Operators() =>
        EngineProfiler.Operators().ToDictionary(kv => kv.Key, kv => kv.Value);

    internal static Dictionary<string, (double Ms, long Calls)> ConvClasses() =>
        EngineProfiler.ConvClasses().ToDictionary(kv => kv.Key, kv => kv.Value);
}
