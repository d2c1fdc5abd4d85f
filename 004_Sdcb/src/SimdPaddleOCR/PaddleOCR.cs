using System.Collections.Concurrent;

namespace Sdcb.SimdPaddleOCR;

/// <summary>
/// Options for PaddleOcr text detector.
/// </summary>
public sealed class PaddleOcrDetectorOptions
{
    /// <summary>
    /// Limit the maximum size of input side length.
    /// </summary>
    public int LimitSideLength { get; init; } = 960;

    /// <summary>
    /// The minimum size of the input side.
    /// </summary>
    public int MinSideLength { get; init; }

    /// <summary>
    /// The maximum number of predicted candidate areas is determined. In the web version, the calculation time will increase significantly after this value.
    /// </summary>
    /// <remarks>
    /// Higher values will include more text regions but may significantly impact performance, especially in web version.
    /// </remarks>
    public int MaxCandidates { get; init; } = 3000;

    /// <summary>
    /// Binarization threshold.
    /// </summary>
    /// <remarks>
    /// Pixels with probability values greater than this threshold are considered text pixels.
    /// </remarks>
    public float BitmapThreshold { get; init; } = 0.2f;

    /// <summary>
    /// Specify whether to enable dilation. The default is false;
    /// </summary>
    public bool UseDilation { get; init; }

    /// <summary>
    /// If the obtained confidence coefficient is smaller then <see cref="BoxThreshold"/>, then the predicted area will be discarded.
    /// </summary>
    public float BoxThreshold
    {
        get => _boxThreshold;
        // Assigning also records that a value was given, even one equal to the default.
        init { _boxThreshold = value; _boxThresholdSet = true; }
    }
    private float _boxThreshold = 0.45f;
    private bool _boxThresholdSet;
    /// <summary>
    /// Lets internal code tell a caller's value from the 0.45 default.
    /// </summary>
    internal bool HasExplicitBoxThreshold => _boxThresholdSet;

    /// <summary>
    /// Controls how much text regions are expanded when postprocessing.
    /// </summary>
    public float UnclipRatio
    {
        get => _unclipRatio;
        // Same pattern as BoxThreshold: any assignment marks the value explicit.
        init { _unclipRatio = value; _unclipRatioSet = true; }
    }
    private float _unclipRatio = 1.6f;
    private bool _unclipRatioSet;
    /// <summary>
    /// True only when the init accessor ran, so an explicit 1.6 still counts as explicit.
    /// </summary>
    internal bool HasExplicitUnclipRatio => _unclipRatioSet;

    /// <summary>
    /// The backend to use for session.
    /// </summary>
    public OcrBackend Backend { get; init; }

    /// <summary>
    /// Maximum number of cached ONNX InferenceSession instances (keyed by backend/threads)
    /// to avoid repeated allocations. Set to 0 to disable caching. Default: 10.
    /// </summary>
    public int MaxSessionCacheEntries { get; init; } = 10;

    /// <summary>
    /// Maximum number of pooled InferenceSessions PER model when not using cache (or as cache supplement).
    /// Allows reuse across repeated detect/recognize operations. Default: <see cref="Environment.ProcessorCount"/>.
    /// </summary>
    public int MaxPooledSessions { get; init; } = Environment.ProcessorCount;

    /// <summary>
    /// Limit the maximum image width * height.
    /// Default: 40MP (40,000,000 pixels).
    /// </summary>
    public long MaxImagePixels { get; init; } = 40_000_000;
}

/// <summary>
/// Options for the text direction classifier. MaxPooledSessions defaults to the processor count.
/// </summary>
public sealed class PaddleOcrClassifierOptions
{
    /// <summary>
    /// When not set, holds the default OcrBackend value.
    /// </summary>
    public OcrBackend Backend { get; init; }

    /// <summary>
    /// Limit the maximum image width * height.
    /// Default: 40MP (40,000,000 pixels).
    /// </summary>
    public long MaxImagePixels { get; init; } = 40_000_000;

    public int MaxPooledSessions { get; init; } = Environment.ProcessorCount;
}

/// <summary>
/// Options for the document orientation model. Limits match the classifier's defaults.
/// </summary>
public sealed class PaddleOcrDocumentOrientationOptions
{
    public OcrBackend Backend { get; init; }

    /// <summary>
    /// Caps width * height at 40,000,000 pixels unless set.
    /// </summary>
    public long MaxImagePixels { get; init; } = 40_000_000;

    public int MaxPooledSessions { get; init; } = Environment.ProcessorCount;

    /// <summary>
    /// Stays 0 when not set.
    /// </summary>
    public int IntraOpThreads { get; init; }
}

/// <summary>
/// The predicted document orientation label for the full image.
/// </summary>
/// <param name="Label">The zero based orientation label from the document orientation model.</param>
/// <param name="Score">The confidence score for the predicted orientation label.</param>
public readonly record struct PaddleOcrDocumentOrientationResult(uint Label, float Score)
{
    /// <summary>
    /// Gets the predicted orientation in degrees clockwise, where label 0 is 0, 1 is 90, 2 is 180, and 3 is 270.
    /// </summary>
    public int OrientationDegrees => checked((int)Label * 90);
}

/// <summary>
/// Options for PaddleOcr text recognizer.
/// </summary>
public sealed class PaddleOcrRecognizerOptions
{
    /// <summary>
    /// When not set, holds the default OcrBackend value, as in the other option classes.
    /// </summary>
    public OcrBackend Backend { get; init; }

    /// <summary>
    /// Number of concurrent recognizer sessions pooled and used for batched crop recognition.
    /// Increase for higher throughput on favorable machines.
    /// WebAssembly automatically reduces the effective value to avoid multithreaded wasm fallback.
    /// Default: <see cref="Environment.ProcessorCount"/>.
    /// </summary>
    public int MaxPooledSessions { get; init; } = Environment.ProcessorCount;

    /// <summary>
    /// The number of pixels in the input image of the recognition model has nothing to do with the actual image zoom.
    /// </summary>
    public int TargetWidth { get; init; } = 320;

    /// <summary>
    /// Adaptive image dynamic scaling. Makes short text recognition more accurate.
    /// </summary>
    public bool AdaptiveWidth { get; init; } = true;

    /// <summary>
    /// Limit the maximum image width * height.
    /// Default: 40MP (40,000,000 pixels).
    /// </summary>
    public long MaxImagePixels { get; init; } = 40_000_000; // 40MP
}

/// <summary>
/// Top-level pipeline settings. Each instance builds its own Detector, Classifier and Recognizer
/// objects, so two options objects never share them. Settings without an initializer, such as
/// LineWorkerCount and SpaceGapRatio, start at 0.
/// </summary>
public sealed class PaddleOcrOptions
{
    /// <summary>
    /// 0.0 to 1.0, score probability to determine whether to correct the direction. Not sensitive for trading time.
    /// </summary>
    public float ClassifierThreshold { get; init; }

    /// <summary>
    /// Whether to detect text direction, such as up, down, left, right;
    /// Turning this off will speed up processing time, but the text will not be rotated correctly.
    /// </summary>
    public bool UseDirectionClassification { get; init; } = true;

    /// <summary>
    /// Options for text detection.
    /// </summary>
    public PaddleOcrDetectorOptions Detector { get; init; } = new();

    /// <summary>
    /// Options for classification.
    /// </summary>
    public PaddleOcrClassifierOptions Classifier { get; init; } = new();

    /// <summary>
    /// Options for recognizer.
    /// </summary>
    public PaddleOcrRecognizerOptions Recognizer { get; init; } = new();

    /// <summary>
    /// Number of parallel text lines processed concurrently in the pipeline.
    /// Allows GPU recognize of text line N while CPU classifies/crops line N+1.
    /// Set to 1 to disable parallelism.
    /// </summary>
    public int LineWorkerCount { get; init; }

    /// <summary>
    /// Limit the maximum pixels per text-line crop passed to classifier/recognizer.
    /// Default: 16MP (16,000,000 pixels).
    /// </summary>
    public long MaxCropPixels { get; init; } = 16_000_000;

    /// <summary>
    /// Number of threads for the document FCE detection ONNX session
    /// ProcessorCount is the default (recommended for large dense models).
    /// 0 = auto-detect
    /// 1 = single-threaded
    /// </summary>
    public int DetIntraOpThreads { get; init; }

    /// <summary>
    /// Workers that rasterize, rotate, and resize recognition tensors ahead of ONNX inference.
    /// Defaults to <see cref="LineWorkerCount"/>; sync wasm also requires COOP/COEP headers for extra workers.
    /// </summary>
    public int PreprocessWorkerCount { get; init; }

    /// <summary>
    /// Number of text lines recognized in parallel within one batched GPU-CTC chunk.
    /// Benchmarking shows this rarely changes end-to-end timing. 0 = auto-detect.
    /// </summary>
    public int GpuCtcIntraOpThreads { get; init; }

    /// <summary>
    /// Starts at 1, so serial recognition calls apply until RecBatchLines is set.
    /// </summary>
    private int _recBatchLines = 1;
    /// <summary>
    /// Number of text lines sent through one GPU-CTC recognition graph per call.
    /// 1 = serial recognition calls. Larger chunks reduce graph dispatch at the cost of higher latency and remainder chunks.
    /// </summary>
    public int RecBatchLines
    {
        get => _recBatchLines;
        // Records the assignment so an explicit 1 can be told from the default.
        init { _recBatchLines = value; _recBatchLinesSet = true; }
    }
    private bool _recBatchLinesSet;
    /// <summary>
    /// False unless RecBatchLines was assigned in an initializer.
    /// </summary>
    internal bool HasExplicitRecBatchLines => _recBatchLinesSet;

    /// <summary>
    /// Ratio of a text-line height at which an ink-free seam between two recognized
    /// words is taken as a real word space in the output. Values around 0.45 detect
    /// ordinary justified gaps and force-split touching words. Set to 0 to disable.
    /// </summary>
    public float SpaceGapRatio { get; init; }
}
