/*
 * Classifies a whole image into one of four orientation classes using a model compiled for a fixed
 * 1×3×224×224 input. The constructor checks the options, compiles the model and probes a CPU
 * session to confirm there are four outputs, disposing what it built if any step fails. Classify
 * preprocesses the source into a rented session's input buffer, runs it and picks the highest
 * finite score. Sessions come from a concurrent bag capped at MaxPooledSessions and are pooled
 * again or disposed afterwards. Dispose drains the pool and releases the compiled model, and also
 * the model itself when it was loaded from a stream.
 */
using System.Collections.Concurrent;
using Sdcb.SimdPaddleOCR.OnnxSharp;

namespace Sdcb.SimdPaddleOCR;

public sealed class PaddleOcrDocumentOrientationClassifier : IDisposable
{
    /// <summary>
    /// This is the side of the square model input, used for the compile shape and for every
    /// reshape.
    /// </summary>
    private const int Size = 224;
    private readonly ConcurrentBag<IOcrSession> _sessions = new();
    private readonly CompiledModel _compiled;
    private readonly PaddleOcrDocumentOrientationOptions _options;
    /// <summary>
    /// This is true only when the model was loaded here from a stream, so a failing constructor and
    /// Dispose release it.
    /// </summary>
    private readonly bool _ownsModel;
    /// <summary>
    /// This counter follows the bag's size so that ReturnSession can enforce the cap without
    /// counting the bag.
    /// </summary>
    private int _pooledCount;
    private bool _disposed;

    public PaddleOcrDocumentOrientationClassifier(
        Model model, PaddleOcrDocumentOrientationOptions? options = null) : this(model, options, false) { }

    public PaddleOcrDocumentOrientationClassifier(
        Stream model, PaddleOcrDocumentOrientationOptions? options = null) :
        this(Model.Load(model ?? throw new ArgumentNullException(nameof(model))), options, true) { }

    private PaddleOcrDocumentOrientationClassifier(
        Model model, PaddleOcrDocumentOrientationOptions? options, bool ownsModel)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        _options = options ?? new();
        _ownsModel = ownsModel;
        try
        {
            // MaxPooledSessions may be 0, which disables pooling: every returned session is then
            // disposed.
            if (_options.IntraOpThreads is < 0 or > 16
                || _options.MaxPooledSessions < 0 || _options.MaxImagePixels < 1) throw new ArgumentOutOfRangeException(nameof(options));
            // A value of 0 means automatic, taking the lower of the processor count and 4. For
            // example, 8 cores give 4 threads and 2 cores give 2.
            int threads = _options.IntraOpThreads == 0
                ? Math.Min(Environment.ProcessorCount, 4) : _options.IntraOpThreads;
            _compiled = new(model, stackalloc[] { 1, 3, Size, Size }, threads);
            // The probe always uses the CPU backend, whatever Backend is set, and only its output
            // element count is checked.
            using var probe = OcrSessionFactory.Create(_compiled, OcrBackend.Cpu);
            probe.Reshape(stackalloc[] { 1, 3, Size, Size });
            if (probe.OutputShape.ElementCount != 4)
                throw new ArgumentException(
                    "Document orientation needs a model with four output classes (0, 90, 180, 270).", nameof(model));
        }
        catch
        {
            // _compiled is still null if compiling threw, hence the null-conditional call.
            _compiled?.Dispose();
            if (ownsModel) model.Dispose();
            throw;
        }
    }

    public PaddleOcrDocumentOrientationResult Classify(
        ReadOnlySpan<byte> source, int width, int height, int stride = 0,
        ImagePixelFormat format = ImagePixelFormat.Bgr24)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(PaddleOcrDocumentOrientationClassifier));
        stride = ImagePixels.ResolveStride(width, stride, format);
        // The product is computed as long so that a large width times height cannot overflow int
        // before the comparison.
        if ((long)width * height > _options.MaxImagePixels)
            throw new InvalidOperationException("Source image exceeds MaxImagePixels.");
        var session = RentSession();
        try
        {
            session.Reshape(stackalloc[] { 1, 3, Size, Size });
            bool profile = PipelineProfiler.Enabled;
            long t0 = profile ? PipelineProfiler.Now() : 0L;
            PPOCRPreprocess.DocumentOrientation(source, width, height, stride, session.InputData,
                session.InputIsNhwc, format);
            if (profile) PipelineProfiler.Add(21, t0);
            t0 = profile ? PipelineProfiler.Now() : 0L;
            var scores = session.RunInternal(session.InputData);
            if (profile) PipelineProfiler.Add(22, t0);
            if (scores.Length != 4) throw new InvalidDataException("Expected four document orientation scores.");
            int best = 0;
            for (int i = 0; i < 4; i++)
            {
                if (!MathCompat.IsFinite(scores[i]))
                    throw new InvalidDataException("Document orientation score is not finite.");
                // Strict greater-than keeps the lowest index on ties. If scores 1 and 3 are equal
                // and highest, the result is 1.
                if (scores[i] > scores[best]) best = i;
            }
            return new PaddleOcrDocumentOrientationResult((uint)best, scores[best]);
        }
        finally { ReturnSession(session); }
    }

    private IOcrSession RentSession()
    {
        if (_sessions.TryTake(out var session))
        {
            Interlocked.Decrement(ref _pooledCount);
            return session;
        }
        return OcrSessionFactory.Create(_compiled, _options.Backend);
    }

    private void ReturnSession(IOcrSession session)
    {
        // A session rented before Dispose and returned after it is disposed rather than put back
        // in the pool.
        if (_disposed)
        {
            session.Dispose();
            return;
        }
        // Incrementing first reserves a slot. With a cap of 2 and a count of 2, the count becomes
        // 3, so the count is decremented back and the session is disposed.
        if (Interlocked.Increment(ref _pooledCount) <= _options.MaxPooledSessions)
            _sessions.Add(session);
        else
        {
            Interlocked.Decrement(ref _pooledCount);
            session.Dispose();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before draining, so sessions returned concurrently are disposed instead
        // of being added to the bag.
        _disposed = true;
        while (_sessions.TryTake(out var session)) session.Dispose();
        _compiled.Dispose();
        if (_ownsModel) _compiled.Model.Dispose();
    }
}
