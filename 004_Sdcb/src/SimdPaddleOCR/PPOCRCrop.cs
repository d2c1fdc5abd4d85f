namespace Sdcb.SimdPaddleOCR;

/// <summary>Geometry between a text line's box and the crop its recognizer read.</summary>
internal static class PPOCRCrop
{
    /// <summary>
    /// One box per CTC span: the span's time steps map to a fraction of the content width
    /// (<c>step · tensorWidth / timeSteps / contentWidth</c>), which is laid along the line box's
    /// reading edges (#1→#2 on top, #4→#3 at the bottom). A crop read after a 180° turn runs the
    /// other way; one turned by 90° or 270° reads along the #1→#4 edges.
    /// </summary>
    public static PaddleOcrCharacterBox[] EstimateCharacterBoxes(in PaddleOcrDetectionBox lineBox, PaddleOcrCtcSpan[] spans,
        int timeSteps, int contentWidth, int tensorWidth, int appliedRotationDegrees)
    {
        if (appliedRotationDegrees is not (0 or 90 or 180 or 270)) throw new ArgumentOutOfRangeException(nameof(appliedRotationDegrees));
        if (spans.Length == 0 || timeSteps <= 0 || contentWidth <= 0 || tensorWidth <= 0) return [];
        double scale = tensorWidth / (double)timeSteps / contentWidth;
        var b = lineBox;
        // Start and end of the two edges text runs along, in reading order.
        var (s0, e0, s1, e1) = appliedRotationDegrees switch
        {
            0 => (b[0], b[1], b[3], b[2]),
            180 => (b[2], b[3], b[1], b[0]),
            90 => (b[0], b[3], b[1], b[2]),
            _ => (b[2], b[1], b[3], b[0]),
        };
        var result = new PaddleOcrCharacterBox[spans.Length];
        for (int i = 0; i < spans.Length; i++)
        {
            float f0 = Fraction(spans[i].StartColumn), f1 = Fraction(Math.Max(spans[i].EndColumn, spans[i].StartColumn + 1));
            var p1 = System.Numerics.Vector2.Lerp(s0, e0, f0);
            var p2 = System.Numerics.Vector2.Lerp(s0, e0, f1);
            var p3 = System.Numerics.Vector2.Lerp(s1, e1, f1);
            var p4 = System.Numerics.Vector2.Lerp(s1, e1, f0);
            result[i] = new PaddleOcrCharacterBox(spans[i].Text, spans[i].Score,
                new PaddleOcrDetectionBox(p1.X, p1.Y, p2.X, p2.Y, p3.X, p3.Y, p4.X, p4.Y, spans[i].Score));
        }
        return result;

        float Fraction(int step) => (float)Math.Clamp(step * scale, 0.0, 1.0);
    }
}
