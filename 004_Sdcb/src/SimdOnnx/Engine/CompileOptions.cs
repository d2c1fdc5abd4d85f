using System.Collections.Concurrent;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>env knobs read once.</summary>
internal static class Env
{
    /// <summary>
    /// Each name is read from the environment once per process, null results included, so later
    /// environment changes are ignored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> s_flags = new();
    /// <summary>SIMDONNX_&lt;name&gt; or the GCDRNET_&lt;name&gt; prefix.</summary>
    public static string? Flag(string name) => s_flags.GetOrAdd(name,
        n => Environment.GetEnvironmentVariable("SIMDONNX_" + n) ?? Environment.GetEnvironmentVariable("GCDRNET_" + n));
}

/// <summary>runtime-tunable knobs, threaded explicitly instead of read from the
/// environment inside kernel dispatchers. Env flags can only assign DEFAULT values.</summary>
internal sealed record CompileOptions(
    bool Nhwc,
    bool PhysicalIo = false,
    bool MemFuse = true,
    PlanTarget Target = PlanTarget.Cpu,
    EngineExtensions? Extensions = null,
    string? OutputName = null,
    bool LogicalOutput = false,
    bool Fuse = true,
    bool StagedCoopConv = false,
    bool? Vec4Eltwise = null,
    IReadOnlyList<int[]>? InputShapes = null)
{
    /// <summary>release every standalone input's allocation once its last reading node completes;
    /// false keeps inputs alive for the whole run.</summary>
    public bool ReleaseInputs { get; init; }
    /// <summary>cross-stage fusion toggles (default on); each gates one fusion.</summary>
    public bool FuseUpHead { get; init; } = true;
    public bool FuseChannelShift { get; init; } = true;
    public bool FuseSafeDiv { get; init; } = true;

    /// <summary>
    /// On unless the flag is exactly "0", so an unset flag means NHWC.
    /// </summary>
    public static bool DefaultNhwc { get; } = Env.Flag("NHWC") != "0";
    /// <summary>
    /// Memory fusions stay on unless the flag is exactly "1".
    /// </summary>
    public static bool MemFusions { get; } = Env.Flag("NOFUSE_MEM") != "1";
    public bool Gpu => Target != PlanTarget.Cpu;
    /// <summary>
    /// Builds a new instance on each access.
    /// </summary>
    public static CompileOptions Default => new(DefaultNhwc);
}
