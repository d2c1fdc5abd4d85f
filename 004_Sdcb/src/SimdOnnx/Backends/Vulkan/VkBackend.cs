using Sdcb.SimdOnnx.Engine;
using Sdcb.SimdOnnx.Imaging;
using Sdcb.SimdOnnx.Onnx;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>The Vulkan GPU backend: one device and per-shape compiled graphs, cached and built lazily.
/// <see cref="Default"/> caches the shared instance; a lost device makes it be recreated on next use.</summary>
internal sealed class VkBackend : IDisposable
{
	private static readonly object s_gate = new();
	private static VkBackend? s_default;
	private static ExceptionDispatchInfo? s_createError;
	internal readonly VkDevice Dev;

	/// <summary>The process-wide instance, created on first use and reused until the device is lost, in which case a fresh one is created;
	/// throws when no usable Vulkan device is found, and keeps rethrowing that first failure.</summary>
	public static VkBackend Default
	{
		get
		{
			// The lock-free fast path returns a live instance; Volatile.Read ensures the instance
			// was fully constructed before it is seen.
			VkBackend? b = Volatile.Read(in s_default);
			if (b != null && !b.Dev.Lost)
			{
				return b;
			}

			lock (s_gate)
			{
				// After the very first creation fails, every later call rethrows that same
				// exception with its original stack, and never retries.
				s_createError?.Throw();
				if (s_default == null || s_default.Dev.Lost)
				{
					// A failure while replacing a lost instance is not cached, so the next call
					// retries and the lost instance stays in place meanwhile.
					try
					{
						s_default = new VkBackend();
					}
					catch (Exception ex) when (s_default == null)
					{
						s_createError = ExceptionDispatchInfo.Capture(ex);
						throw;
					}
				}
				return s_default;
			}
		}
	}

	/// <summary>The option set a <see cref="VkGraphModel"/> is planned with by default, targeting Vulkan.</summary>
	public static CompileOptions PlanOptions => new(true, false, true, PlanTarget.Vulkan, null, null, false, true, false, null, null);

	/// <summary>The option set the image pipeline uses: <see cref="PlanOptions"/> with the pipeline flag set.</summary>
	public static CompileOptions PipeOptions => new(true, true, true, PlanTarget.Vulkan, null, null, false, true, false, null, null);

	/// <summary>
	/// Half precision needs device support for 16-bit storage buffers, and it can be turned off by
	/// setting VK_F16 to "0".
	/// </summary>
	internal bool F16 => Dev.StorageBuffer16 && Env.Flag("VK_F16") != "0";

	// per-(model, input shape, compile options) compiled graph; the least recently used entries are evicted once Count exceeds MaxGraphs.
	private readonly ConcurrentDictionary<(OnnxModel Model, string Shape, CompileOptions Options), VkGraphModel> _graphs = new();
	private readonly ConcurrentDictionary<(OnnxModel Model, string Shape, CompileOptions Options), Lazy<VkGraphModel>> _building = new();
	/// <summary>
	/// Incremented on every hit or build, so a larger LastUse means more recently used.
	/// </summary>
	private long _clock; // monotonic LRU stamp for VkGraphModel.LastUse
	internal VkBackend()
	{
		Dev = VkDevice.Create(0);
		Device = new GpuDeviceInfo(Dev.DeviceName, Dev.VendorId, Dev.StorageBuffer16 && Env.Flag("VK_F16") != "0", Dev.CoopMat16,
			(int)Dev.SubgroupMin, (int)Dev.SubgroupMax, Dev.UnifiedMemory, Dev.DeviceLocalHeap);
	}

	public GpuDeviceInfo Device { get; }
	public bool IsLost => Dev.Lost;

	public static bool TryGetDefault([NotNullWhen(true)] out VkBackend? backend)
	{
		try
		{
			// Browser and WASI have no Vulkan loader.
			backend = OperatingSystem.IsBrowser() || OperatingSystem.IsWasi() ? null : Default;
		}
		// Any failure to create the device means no Vulkan; device loss and out-of-memory propagate.
		catch (Exception ex) when (ex is not VkDeviceLostException and not OutOfMemoryException) { backend = null; }
		return backend != null;
	}

	/// <summary>Builds (or fetches from the cache) the <see cref="VkGraphModel"/> for the input <paramref name="shape"/> and
	/// creates a session over it.</summary>
	public VkInferenceSession NewSession(OnnxModel m, int[] shape) => NewSession(m, shape, ext: null);

	internal VkInferenceSession NewSession(OnnxModel m, int[] shape, EngineExtensions? ext)
	{
		// Acquiring keeps the graph from being released by eviction while the session is
		// constructed; the reference is dropped afterwards even if construction throws.
		var g = AcquireGraph(m, shape, physIo: false, ext: ext);
		try
		{
			return new VkInferenceSession(Dev, g.Plan, g, null);
		}
		finally
		{
			g.Release();
		}
	}

	internal VkGraphModel GraphFor(OnnxModel m, int[] shape, bool physIo = false, EngineExtensions? ext = null)
		=> GraphFor(m, shape, (physIo ? PipeOptions : PlanOptions) with { Extensions = ext });

	internal VkGraphModel GraphFor(OnnxModel m, int[] shape, CompileOptions opt)
	{
		// Target and Nhwc are forced before keying, so options that differ only in these share one
		// cache entry.
		opt = opt with { Target = PlanTarget.Vulkan, Nhwc = true };
		// The shape becomes part of the key as text; for example, [1,3,224,224] becomes
		// "1x3x224x224".
		var key = (m, string.Join("x", shape), opt);
		if (_graphs.TryGetValue(key, out var g))
		{
			g.LastUse = Interlocked.Increment(ref _clock);
			return g;
		}

		// First caller per key builds (races joined through a per-key Lazy, no lock held during GPU compile);
		// later callers block on that entry.
		var slot = _building.GetOrAdd(key, k => new Lazy<VkGraphModel>(() => Build(k.Model, shape, k.Options)));
		// The exact key and slot pair lets TryRemove drop only this slot, and never a newer one
		// that another caller added after a failure.
		var first = new KeyValuePair<(OnnxModel Model, string Shape, CompileOptions Options), Lazy<VkGraphModel>>(key, slot);
		try { g = slot.Value; }
		catch
		{
			// TryRemove only the exact failed slot, so a later call retries the build.
			_building.TryRemove(first);
			throw;
		}
		g.LastUse = Interlocked.Increment(ref _clock);
		// The graph enters the cache before its building slot is removed; in the reverse order, a
		// concurrent caller could miss both and build it again.
		bool added = _graphs.TryAdd(key, g);
		_building.TryRemove(first);
		if (!added)
		{
			// Another caller cached a graph for this key first; ours is disposed unless it is that
			// same instance.
			var cached = _graphs[key]; // the other winner
			if (!ReferenceEquals(cached, g))
			{
				g.Dispose();
			}
			return cached;
		}
		// Evict the least recently used entries once the cache exceeds MaxGraphs.
		while (_graphs.Count > MaxGraphs)
		{
			// The entry just added is excluded so it cannot evict itself; the victim is the entry
			// with the smallest LastUse.
			var victim = _graphs.Where(kv => !kv.Key.Equals(key)).OrderBy(kv => kv.Value.LastUse).Select(kv => kv.Key).FirstOrDefault();
			// A default key means only the new entry remains, so there is nothing to evict.
			if (victim.Equals(default))
			{
				break;
			}
			if (_graphs.TryRemove(victim, out var evicted))
			{
				// Released rather than disposed, pairing with TryAcquire in AcquireGraph.
				evicted.Release();
			}
		}
		return g;
	}

	internal static class Stats // Env: SIMDONNX_STATS=1 prints a summary at exit, "2" also logs each graph build to stderr.
	{
		private static long s_graphs, s_compileTicks, s_emitTicks;
		private static readonly bool s_print = Env.Flag("SIMDONNX_STATS") is "1" or "2";
		internal static readonly bool Verbose = Env.Flag("SIMDONNX_STATS") is "2"; // also log each graph build to stderr
		static Stats()
		{
			if (s_print)
			{
				AppDomain.CurrentDomain.ProcessExit += (_, _) =>
					Console.Error.WriteLine($"[simdonnx] vulkan graphs built: {s_graphs}, plan compile {Ms(s_compileTicks):F0} ms, graph emit {Ms(s_emitTicks):F0} ms");
			}
		}

		private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

		/// <summary>
		/// Each counter is updated atomically, because builds run on caller threads and on prefetch
		/// threads.
		/// </summary>
		internal static void Record(long compile, long emit) { Interlocked.Increment(ref s_graphs); Interlocked.Add(ref s_compileTicks, compile); Interlocked.Add(ref s_emitTicks, emit); }
	}

	// cap on the number of cached graphs; beyond it the least recently used are evicted.
	private const int MaxGraphs = 256;
	private static readonly BlockingCollection<Action> s_prefetch = StartPrefetchers();

	/// <summary>Queues a background build of the graph for <paramref name="shape"/>, unless it is already cached or being built.</summary>
	public void Prefetch(OnnxModel m, int[] shape, CompileOptions opt)
	{
		opt = opt with { Target = PlanTarget.Vulkan, Nhwc = true };
		var key = (m, string.Join("x", shape), opt);
		// This check only avoids needless queueing; a racing duplicate is still deduplicated by
		// GraphFor.
		if (_graphs.ContainsKey(key) || _building.ContainsKey(key))
		{
			return;
		}
		s_prefetch.Add(() =>
		{
			// Failures are dropped here; the failed slot is removed, so a later GraphFor call for
			// the same key builds again and surfaces the error.
			try { GraphFor(m, shape, opt); }
			catch { }
		});
	}

	private static BlockingCollection<Action> StartPrefetchers() // background workers draining the prefetch queue
	{
		var q = new BlockingCollection<Action>();
		// One worker per eight processors, clamped to between 1 and 4; for example, 4 cores give 1
		// worker, 16 give 2, and 64 give 4.
		int workers = Math.Max(1, Math.Min(4, Environment.ProcessorCount / 8));
		for (int i = 0; i < workers; i++)
		{
			// Background threads don't keep the process alive, and the lower priority leaves room
			// for inference work.
			new Thread(() => { foreach (var a in q.GetConsumingEnumerable()) a(); }) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "SimdOnnx graph prefetch" }.Start();
		}
		return q;
	}

	private VkGraphModel Build(OnnxModel m, int[] shape, CompileOptions opt)
	{
		long t0 = Stopwatch.GetTimestamp();
		var plan = GraphCompiler.Compile(m, shape, opt);
		long t1 = Stopwatch.GetTimestamp();
		var g = new VkGraphModel(Dev, plan, F16, m);
		long t2 = Stopwatch.GetTimestamp();
		Stats.Record(t1 - t0, t2 - t1);
		if (Stats.Verbose)
		{
			TextWriter err = Console.Error;
			// The model is identified by its reference hash, not its contents.
			err.WriteLine($"[simdonnx] graph {RuntimeHelpers.GetHashCode(m):x8} {string.Join("x", shape)} out={opt.OutputName ?? "-"} {(t1 - t0) * 1000.0 / Stopwatch.Frequency:F2} ms");
		}
		return g;
	}

	internal VkGraphModel AcquireGraph(OnnxModel m, int[] shape, bool physIo, EngineExtensions? ext = null)
		=> AcquireGraph(m, shape, (physIo ? PipeOptions : PlanOptions) with { Extensions = ext });

	internal VkGraphModel AcquireGraph(OnnxModel m, int[] shape, CompileOptions opt)
	{
		// GraphFor can lose a race with an eviction right after returning, so re-resolve until the gate is taken.
		VkGraphModel g;
		do
		{
			// The loop retries when the graph was evicted between the lookup and the acquire.
			g = GraphFor(m, shape, opt);
		}
		while (!g.TryAcquire());
		return g;
	}

	/// <summary>
	/// Builds (or fetches from the cache) the <see cref="VkGraphModel"/> for the model, <paramref name="shape"/>
	/// and <paramref name="options"/>, then creates a <see cref="VkInferenceSession"/> over it.
	/// </summary>
	/// <remarks>The cache key is exact <c>(Model, Shape, CompileOptions)</c> equality.</remarks>
	public VkInferenceSession NewSession(OnnxModel m, int[] shape, CompileOptions options)
		=> NewSession(m, shape, options, shared: null);

	/// <summary>The device this backend runs on.</summary>
	public string DeviceName => Dev.DeviceName;

	/// <inheritdoc cref="NewSession(OnnxModel,int[],CompileOptions)"/>
	/// <param name="pool">A <see cref="VkBufferPool"/> from this instance whose device-memory set the session uses instead of owning one.</param>
	public VkInferenceSession NewSession(OnnxModel m, int[] shape, CompileOptions options, VkBufferPool pool)
	{
		if (pool is null)
			throw new ArgumentNullException(nameof(pool));
		// The pool's buffers are bound to its own backend's device, so a pool from another backend
		// is rejected.
		if (!ReferenceEquals(pool.Backend, this))
			throw new ArgumentException("The pool belongs to another backend.", nameof(pool));
		return NewSession(m, shape, options, pool.Buffers);
	}

	/// <summary>Creates a reusable device-memory set bound to this backend's device, for pooled reuse across sessions (see
	/// <see cref="NewSession(OnnxModel, int[], CompileOptions, VkBufferPool)"/>). The pool must be disposed to free the underlying buffers.</summary>
	public VkBufferPool CreateBufferPool() => new(this);

	/// <summary>Creates an image session for <paramref name="model"/> on this backend.</summary>
	public VkImageSession CreateImageSession(OnnxModel model, ImageSessionOptions? options = null) => new(this, model, options);

	/// <summary>Creates a batch that packs units into submission waves on this backend.</summary>
	public VkBatch CreateBatch() => new(this);

	/// <summary>The output shape of the graph compiled for <paramref name="shape"/> and <paramref name="options"/>.</summary>
	public int[] OutputShape(OnnxModel m, int[] shape, CompileOptions options)
	{
		var plan = GraphFor(m, shape, options).Plan;
		// A clone is returned so callers cannot mutate the cached plan's shape.
		return (int[])plan.Values[plan.OutputValue].Shape.Clone();
	}

	internal VkInferenceSession NewSession(OnnxModel m, int[] shape, CompileOptions opt, VkSessionBuffers? shared)
	{
		var g = AcquireGraph(m, shape, opt);
		try
		{
			return new VkInferenceSession(Dev, g.Plan, g, shared);
		}
		finally
		{
			g.Release();
		}
	}

	public void Dispose() => Dev.Dispose();
}
