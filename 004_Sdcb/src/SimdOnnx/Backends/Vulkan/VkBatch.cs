using Sdcb.SimdOnnx.Engine;
using Sdcb.SimdOnnx.Onnx;

namespace Sdcb.SimdOnnx.Backends.Vulkan;

/// <summary>Batched submission of units, each with a static shape, grouped into waves.
/// Not thread-safe; use separate batch/session instances for concurrent submissions.</summary>
internal sealed class VkBatch : IDisposable
{
	private readonly VkUnitRunner _runner;

	internal VkBatch(VkBackend backend)
	{
		Backend = backend;
		_runner = new VkUnitRunner(backend.Dev);
	}

	public VkBackend Backend { get; }

	/// <summary>Units added since the last <see cref="Clear"/>.</summary>
	public int Count => _runner.Count;

	/// <summary>Waves since the last <see cref="Clear"/>, counting a wave with open units: the next submission's wave count.</summary>
	public int Waves => _runner.Waves + (OpenUnits ? 1 : 0);

	/// <summary>
	/// Units past the end of the last closed wave are open; for example, if the last closed wave
	/// ends at 5 and Count is 7, units 5 and 6 are open.
	/// </summary>
	private bool OpenUnits => _runner.Count > (_runner.Waves == 0 ? 0 : _runner.WaveEnd(_runner.Waves - 1));

	public void Clear() => _runner.Clear();

	/// <summary>Appends a unit of <paramref name="model"/> with input <paramref name="shape"/>; fill its input via <see cref="Input"/>.</summary>
	/// <returns>The new unit's index.</returns>
	public int Add(OnnxModel model, int[] shape, CompileOptions options)
	{
		var g = Backend.AcquireGraph(model, shape, options);
		// The graph is held only while the runner takes the unit.
		try { return _runner.Add(g); }
		finally { g.Release(); }
	}

	/// <summary>Closes the open wave: units added after this land in a new one.</summary>
	public void EndWave() => _runner.Cut();

	/// <summary>The wave unit <paramref name="unit"/> was packed into.</summary>
	public int WaveOf(int unit) => (uint)unit < (uint)_runner.Count ? OpenUnits && unit >= (_runner.Waves == 0 ? 0 : _runner.WaveEnd(_runner.Waves - 1)) ? _runner.Waves : _runner.WaveOf(unit) : throw new ArgumentOutOfRangeException(nameof(unit));

	/// <summary>Unit <paramref name="unit"/>'s input.</summary>
	public Span<float> Input(int unit) => _runner.Input(unit);

	public int[] OutputShape(int unit) => _runner.OutputShape(unit);

	/// <summary>Unit <paramref name="unit"/>'s output, after the wave it was submitted in has been awaited.</summary>
	public ReadOnlySpan<float> Output(int unit) => _runner.Output(unit);

	/// <summary>Submits the pending waves to the device.</summary>
	public void Submit() => _runner.Submit();

	public void Wait(int wave) => _runner.Wait(wave);

	public void WaitAll() => _runner.WaitAll();

	public void Dispose() => _runner.Dispose();
}
