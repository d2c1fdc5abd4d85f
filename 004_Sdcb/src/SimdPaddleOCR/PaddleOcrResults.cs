namespace Sdcb.SimdPaddleOCR;

/// <summary>One recognized CTC token: its text and the time steps <c>[StartColumn, EndColumn)</c> it spans.</summary>
public readonly record struct PaddleOcrCtcSpan(string Text, float Score, int StartColumn, int EndColumn);

/// <summary>Text read from one crop, with the geometry that maps its CTC time steps back to the crop.</summary>
public readonly record struct PaddleOcrRecognitionResult(
    string Text, float Score, PaddleOcrCtcSpan[] CtcSpans, int TimeSteps, int ResizedWidth, int TensorWidth);

/// <summary>The estimated quadrilateral of one character of a line.</summary>
public readonly record struct PaddleOcrCharacterBox(string Text, float Score, PaddleOcrDetectionBox Box);

/// <summary>One detected and recognized text line.</summary>
public sealed class PaddleOcrLine
{
    public PaddleOcrDetectionBox Box { get; init; }
    public string Text { get; init; } = "";
    public float RecognitionScore { get; init; }
    public float ClassificationScore { get; init; }
    public int ClassificationLabel { get; init; }
    public int AppliedRotationDegrees { get; init; }
    public int EmittedCount { get; init; }
    public PaddleOcrCtcSpan[] CtcSpans { get; init; } = null!;
    public int RecognitionContentWidth { get; init; }
    public int RecognitionTensorWidth { get; init; }
    public int RecognitionTimeSteps { get; init; }
}
