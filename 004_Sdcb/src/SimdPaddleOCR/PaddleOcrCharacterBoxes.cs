/*
 * Estimates a box for each character of a recognized text line. Three Estimate overloads lead into
 * one core overload, which passes the detection box, CTC spans, time-step count, content and
 * tensor widths and rotation to PPOCRCrop.EstimateCharacterBoxes.
 */
namespace Sdcb.SimdPaddleOCR;

public static class PaddleOcrCharacterBoxes
{
    public static PaddleOcrCharacterBox[] Estimate(PaddleOcrLine line)
    {
        if (line == null) throw new ArgumentNullException(nameof(line));
        // The property value is copied to a local because an explicit in argument must be a
        // variable, not a property.
        var box = line.Box;
        return Estimate(in box, line.CtcSpans, line.RecognitionTimeSteps,
            line.RecognitionContentWidth, line.RecognitionTensorWidth, line.AppliedRotationDegrees);
    }

    public static PaddleOcrCharacterBox[] Estimate(
        in PaddleOcrDetectionBox lineBox, in PaddleOcrRecognitionResult recognition, int appliedRotationDegrees = 0 ) =>
        Estimate(in lineBox, recognition.CtcSpans, recognition.TimeSteps,
            recognition.ResizedWidth, recognition.TensorWidth, appliedRotationDegrees );

    public static PaddleOcrCharacterBox[] Estimate(
        in PaddleOcrDetectionBox lineBox, PaddleOcrCtcSpan[] spans,
        int timeSteps, int contentWidth, int tensorWidth, int appliedRotationDegrees = 0 )
    {
        // A null span array means CTC alignment was not recorded, so no character positions can be
        // derived. The message names the option that records it.
        if (spans == null)
            throw new InvalidOperationException(
                "CTC alignment was not captured. Pass returnCtcAlignment: true to Run or Recognize.");
        return PPOCRCrop.EstimateCharacterBoxes( in lineBox, spans, timeSteps,
            contentWidth, tensorWidth, appliedRotationDegrees );
    }
}
