using System.Text;
using Sdcb.SimdOnnx.Decoding;
using Sdcb.SimdOnnx.Imaging;
using Sdcb.SimdPaddleOCR.OnnxSharp;

namespace Sdcb.SimdPaddleOCR;

/// <summary>
/// Reads one line of text: the image is scaled to the model's 48-pixel height, normalized to
/// [-1, 1] in BGR order, run on the session OcrSessionFactory picks for the options' Backend and
/// CTC-decoded with the model's dictionary. Calls are serialized on one session.
/// </summary>
public sealed class PaddleOcrRecognizer : IDisposable
{
    private const int Height = 48;
    private static readonly PixelNormalization s_normalization =
        PixelNormalization.MeanStd([0.5, 0.5, 0.5], [0.5, 0.5, 0.5]);
    private readonly CompiledModel _compiled;
    private readonly IOcrSession _session;
    private readonly string[] _labels;
    private readonly PaddleOcrRecognizerOptions _options;
    private readonly bool _ownsModel;
    private readonly Lock _gate = new();
    private bool _disposed;

    /// <param name="labels">The dictionary, one entry per class after the blank; the space class
    /// the model adds after the dictionary is appended here.</param>
    public PaddleOcrRecognizer(Model model, IReadOnlyList<string> labels, PaddleOcrRecognizerOptions? options = null)
        : this(model, labels, options, false) { }

    public PaddleOcrRecognizer(Stream model, IReadOnlyList<string> labels, PaddleOcrRecognizerOptions? options = null)
        : this(Model.Load(model ?? throw new ArgumentNullException(nameof(model))), labels, options, true) { }

    private PaddleOcrRecognizer(Model model, IReadOnlyList<string> labels, PaddleOcrRecognizerOptions? options, bool ownsModel)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        _ownsModel = ownsModel;
        try
        {
            if (labels == null) throw new ArgumentNullException(nameof(labels));
            _options = options ?? new();
            if (_options.TargetWidth < 8 || _options.MaxImagePixels < 1) throw new ArgumentOutOfRangeException(nameof(options));
            // Class 0 is the CTC blank and the last class a space, as the model was trained.
            _labels = ["", .. labels, " "];
            _compiled = new(model, stackalloc[] { 1, 3, Height, _options.TargetWidth }, Math.Min(Environment.ProcessorCount, 4));
            _session = OcrSessionFactory.Create(_compiled, _options.Backend);
        }
        catch
        {
            _compiled?.Dispose();
            if (ownsModel) model.Dispose();
            throw;
        }
    }

    /// <param name="spaceGapRatio">When above 0 and the source is tightly packed Bgr24, inserts
    /// the spaces <see cref="PPOCRSpaceGap"/> finds between spans.</param>
    public PaddleOcrRecognitionResult Recognize(
        ReadOnlySpan<byte> source, int width, int height, int stride = 0,
        ImagePixelFormat format = ImagePixelFormat.Bgr24, float spaceGapRatio = 0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1) throw new ArgumentOutOfRangeException(nameof(height));
        if ((long)width * height > _options.MaxImagePixels)
            throw new InvalidOperationException("Source image exceeds MaxImagePixels.");
        if (stride == 0) stride = width * ImageTensor.BytesPerPixel(format);

        // The width keeps the aspect ratio at the model's height, e.g. 100x40 becomes 120x48.
        // Adaptive width runs the tensor that wide (rounded up to the model's 8-pixel step);
        // otherwise the tensor is TargetWidth wide and a wider line is squeezed into it.
        int resized = (int)Math.Max(1, Math.Ceiling(Height * (double)width / height));
        int tensorWidth = _options.AdaptiveWidth ? (resized + 7) / 8 * 8 : _options.TargetWidth;
        resized = Math.Min(resized, tensorWidth);

        lock (_gate)
        {
            _session.PlanForCtcProjection = true;
            _session.Reshape(stackalloc[] { 1, 3, Height, tensorWidth });
            Span<float> input = _session.InputData;
            // Columns past the resized width stay 0, mid-gray after normalization.
            input.Clear();
            ImageTensor.ResizeLinear(source, width, height, stride, format, resized, Height, input,
                _session.InputIsNhwc ? TensorLayout.Nhwc : TensorLayout.Nchw, s_normalization, tensorWidth);

            int steps;
            int[] indices;
            float[] scores;
            if (_session.TryRunUntilCtcProjection(input, out var operands))
            {
                steps = operands.RowCount;
                indices = new int[steps];
                scores = new float[steps];
                if (!operands.Projection.ArgMax(operands.Activations, operands.Batch, operands.Rows,
                        indices, scores, _session.IntraOpThreads))
                    steps = FullArgMax(input, out indices, out scores);
            }
            else
            {
                steps = FullArgMax(input, out indices, out scores);
            }

            var tokens = new CtcToken[steps];
            int count = CtcGreedyDecoder.Collapse(indices, scores, tokens);
            var spans = new PaddleOcrCtcSpan[count];
            var text = new StringBuilder(count);
            float sum = 0;
            for (int i = 0; i < count; i++)
            {
                CtcToken token = tokens[i];
                if (token.Class >= _labels.Length)
                    throw new InvalidDataException("Recognizer output has more classes than the dictionary.");
                string label = _labels[token.Class];
                text.Append(label);
                sum += token.Score;
                spans[i] = new PaddleOcrCtcSpan(label, token.Score, token.Start, token.End);
            }

            string result = text.ToString();
            if (spaceGapRatio > 0 && format == ImagePixelFormat.Bgr24 && stride == width * 3)
                result = PPOCRSpaceGap.Apply(result, spans, steps, resized, tensorWidth, source, width, height, spaceGapRatio);
            // The score is the mean probability of the kept characters.
            return new PaddleOcrRecognitionResult(result, count == 0 ? 0 : sum / count, spans, steps, resized, tensorWidth);
        }
    }

    /// <summary>
    /// Runs the whole graph, whose [1, T, C] output already holds probabilities, and takes each
    /// step's best class.
    /// </summary>
    private int FullArgMax(Span<float> input, out int[] indices, out float[] scores)
    {
        ReadOnlySpan<float> output = _session.RunInternal(input);
        int[] dims = _session.OutputShape.Dimensions;
        int steps = dims[^2], classes = dims[^1];
        indices = new int[steps];
        scores = new float[steps];
        for (int t = 0; t < steps; t++)
            indices[t] = CtcGreedyDecoder.ArgMax(output.Slice(t * classes, classes), out scores[t]);
        return steps;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _session.Dispose();
        _compiled.Dispose();
        if (_ownsModel) _compiled.Model.Dispose();
    }
}
