/*
 * EngineProfile accumulates per-operator timing totals in process-wide concurrent dictionaries.
 * Each value is a two-slot array of ticks and call count, updated with Interlocked. Add files a
 * node's time under its operator name and, for convolutions, also under a shape class. Snapshots
 * convert the ticks to milliseconds.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Engine;

internal static class EngineProfile
{
    /// <summary>
    /// Profiling is on when either setting equals "1". The field is volatile so that toggles made
    /// through EngineProfiler are seen by every thread.
    /// </summary>
    internal static volatile bool Enabled = Environment.GetEnvironmentVariable("GCDRNET_PROF") == "1" || Env.Flag("PROF") == "1";
    private static readonly ConcurrentDictionary<string, long[]> s_ops = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, long[]> s_conv = new(StringComparer.Ordinal);
    internal static void Reset() { s_ops.Clear(); s_conv.Clear(); }
    internal static void Add(ExecNode n, long ticks)
    {
        Bump(s_ops, n.Ext?.Name ?? n.Op.ToString(), ticks);      // extension operators report their own name; built-in nodes use ExecOp names
        if (n.P is ConvP c)
            Bump(s_conv, ConvClass(c), ticks);
    }
    // Named host operators feed the same accumulator.
    internal static void AddOp(string name, long ticks) => Bump(s_ops, name, ticks);
    private static void Bump(ConcurrentDictionary<string, long[]> d, string key, long ticks) { var s = d.GetOrAdd(key, _ => new long[2]); Interlocked.Add(ref s[0], ticks); Interlocked.Increment(ref s[1]); }
    /// <summary>
    /// Stride 2 with a 3x3 kernel and group 1 gives "Stride2Conv3x3", and a 1x1 kernel with group 1
    /// gives "Conv1x1". Any group above 1 is classed as "Depthwise".
    /// </summary>
    internal static string ConvClass(ConvP c) => $"{(c.Strides[0] > 1 ? $"Stride{c.Strides[0]}" : "")}{(c.Group > 1 ? "Depthwise" : (c.Kernel is [1, 1] ? "Conv1x1" : "Conv"))}{(c.Kernel is [1, 1] && c.Group == 1 ? "" : $"{c.Kernel[0]}x{c.Kernel[1]}")}";
    internal static Dictionary<string, (double Ms, long Calls)> Operators() => Snap(s_ops);
    internal static Dictionary<string, (double Ms, long Calls)> ConvClasses() => Snap(s_conv);
    /// <summary>
    /// Milliseconds are ticks*1000/Stopwatch.Frequency. Each entry is read separately, so the
    /// snapshot is not atomic across keys.
    /// </summary>
    private static Dictionary<string, (double, long)> Snap(ConcurrentDictionary<string, long[]> d) => d.ToDictionary(kv => kv.Key, kv => (Interlocked.Read(ref kv.Value[0]) * 1000.0 / Stopwatch.Frequency, Interlocked.Read(ref kv.Value[1])), StringComparer.Ordinal);
}
