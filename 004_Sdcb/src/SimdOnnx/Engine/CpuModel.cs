/*
 * CpuModel wraps an ONNX model and its options. It compiles one ExecPlan per distinct input shape
 * on demand and keeps at most capacity of them, evicting the least recently used. Each plan is
 * built lazily, so compiling and packing happen outside the lock. WithOutput creates sibling
 * models that share the pack cache and Root, which lets their plans reuse the same packed weights.
 */
using Sdcb.SimdOnnx.Onnx;
using Sdcb.SimdOnnx.OpSet;
using System.Runtime.CompilerServices;

namespace Sdcb.SimdOnnx.Engine;

/// <summary>Immutable CPU graph plus options and specialized shape plans. Weight packs are shared by WithOutput siblings.</summary>
internal sealed class CpuModel
{
    private readonly CpuKernels.Cache _packs;
    private readonly int _capacity;
    /// <summary>
    /// The key is the input shape joined by commas. The value is the lazily compiled plan and the
    /// clock tick of its last use.
    /// </summary>
    private readonly Dictionary<string, (Lazy<ExecPlan> Plan, long Use)> _plans = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CpuModel> _variants = new(StringComparer.Ordinal);
    /// <summary>
    /// This counter is advanced only under the _plans lock and drives the LRU order.
    /// </summary>
    private long _clock;
    /// <param name="model">The model.</param><param name="options">The options.</param><param name="capacity">The capacity.</param>
    public CpuModel(OnnxModel model, CompileOptions? options = null, int capacity = 64) : this(model, options, capacity, null) { }
    /// <summary>
    /// Capacity is clamped to at least 1. Root starts as this, and WithOutput overrides it with an
    /// object initializer.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)] internal CpuModel(OnnxModel model, CompileOptions? options, int capacity, CpuKernels.Cache? packs)
    { Model = model ?? throw new ArgumentNullException(nameof(model)); Options = options ?? CompileOptions.Default; _capacity = Math.Max(1, capacity); _packs = packs ?? new CpuKernels.Cache(); Root = this; }
    /// <summary>The model.</summary>
    public OnnxModel Model { get; }
    /// <summary>The options.</summary>
    public CompileOptions Options { get; }
    /// <summary>The packs.</summary>
    internal CpuKernels.Cache Packs => _packs;
    /// <summary>
    /// Root identifies a WithOutput sibling group, and CpuSession checks it before binding a
    /// variant.
    /// </summary>
    internal CpuModel Root { get; private set; }
    /// <summary>Returns a cached variant that exposes the named tensor as its output while sharing packed weights.</summary>
    /// <param name="tensorName">The tensor name.</param>
    public CpuModel WithOutput(string tensorName)
    {
        if (string.IsNullOrEmpty(tensorName)) throw new ArgumentException("Tensor name is empty.", nameof(tensorName));
        // Each tensor name maps to one cached variant. The record `with` copies the options and
        // changes only OutputName.
        lock (_variants) { if (_variants.TryGetValue(tensorName, out var v)) return v; return _variants[tensorName] = new(Model, Options with { OutputName = tensorName }, _capacity, _packs) { Root = Root }; }
    }
    /// <summary>The output shape.</summary>
    /// <param name="inputShape">The input shape.</param>
    public int[] OutputShape(ReadOnlySpan<int> inputShape) { var p=Plan(inputShape); return (int[])p.Values[p.OutputValue].Shape.Clone(); }
    [MethodImpl(MethodImplOptions.AggressiveOptimization)] internal ExecPlan Plan(ReadOnlySpan<int> shape)
    {
        // For example, the shape [1,3,224,224] becomes the key "1,3,224,224".
        var k = string.Join(",", shape.ToArray());
        Lazy<ExecPlan> lazy;
        // A hit refreshes the use stamp. A miss inserts a lazy compile-and-pack, and if the count
        // then exceeds capacity, the entry with the smallest stamp other than the new key is
        // evicted.
        lock(_plans){ if (_plans.TryGetValue(k,out var h)){ _plans[k]=(h.Plan,++_clock); lazy=h.Plan; } else
        { var sh=shape.ToArray(); lazy=new Lazy<ExecPlan>(()=>{ var p=GraphCompiler.Compile(Model,sh,Options); CpuKernels.Pack(p,_packs); return p; },LazyThreadSafetyMode.ExecutionAndPublication); _plans[k]=(lazy,++_clock); if(_plans.Count>_capacity){var old=_plans.Where(kv=>kv.Key!=k).OrderBy(kv=>kv.Value.Use).First().Key; _plans.Remove(old);} } }
        // A Lazy in ExecutionAndPublication mode would keep rethrowing a cached exception. So a
        // failed entry is removed, but only if it is still this same lazy, and the next call
        // recompiles.
        try { return lazy.Value; } catch { lock(_plans) if(_plans.TryGetValue(k,out var b)&&ReferenceEquals(b.Plan,lazy)) _plans.Remove(k); throw; }
    }
}
