/*
 * Rotates a packed pixel buffer by 0, 90, 180 or 270 degrees and maps detection boxes and OCR
 * lines found on the rotated image back into source-image coordinates. RotatedSize gives the
 * output dimensions, Rotate fills a tightly packed destination, and the ToSource overloads apply
 * the inverse of Rotate's pixel mapping. Every public entry point except the line overload calls
 * CheckDegrees first, and that overload reaches it through the box overload.
 */
namespace Sdcb.SimdPaddleOCR;

public static class PaddleOcrDocumentRotation
{
    public static (int Width, int Height) RotatedSize(int width, int height, int degrees)
    {
        CheckDegrees(degrees);
        return degrees is 90 or 270 ? (height, width) : (width, height);
    }

    public static void Rotate(
        ReadOnlySpan<byte> source,
        int width,
        int height,
        int stride,
        ImagePixelFormat format,
        int degrees,
        Span<byte> destination)
    {
        CheckDegrees(degrees);
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1) throw new ArgumentOutOfRangeException(nameof(height));
        int bytesPerPixel = ImagePixels.BytesPerPixel(format);
        stride = ImagePixels.ResolveStride(width, stride, format);
        // The last row needs only its pixel bytes, not a full stride, so 4x3 RGB with stride 16
        // requires 2*16+12 = 44 bytes.
        long required = ((long)height - 1) * stride + (long)width * bytesPerPixel;
        if (required > source.Length) throw new ArgumentException("Source buffer is too small.", nameof(source));
        // Checked arithmetic makes an oversized image throw OverflowException instead of wrapping
        // to a small or negative length.
        int sourcePixelStride = checked(width * bytesPerPixel);
        // This is the whole packed output size, with rows and no padding: 4x3 RGB needs 12*3 = 36
        // bytes.
        int destinationStride = checked(sourcePixelStride * height);
        if (destination.Length < destinationStride) throw new ArgumentException("Destination buffer is too small.", nameof(destination));
        // At zero degrees each row is copied without its stride padding, so the output layout
        // matches the rotated cases.
        if (degrees == 0)
        {
            for (int y = 0; y < height; y++)
                source.Slice(y * stride, sourcePixelStride).CopyTo(destination.Slice(y * sourcePixelStride, sourcePixelStride));
            return;
        }

        // For 90 and 270 degrees the output is as wide as the source is tall.
        int rotatedWidth = degrees == 180 ? width : height;
        for (int y = 0; y < height; y++)
        {
            ReadOnlySpan<byte> row = source.Slice(y * stride, sourcePixelStride);
            for (int x = 0; x < width; x++)
            {
                // With width 4 and height 3 at 90 degrees, source pixel (0,0) lands at (0,3), the
                // bottom-left of a 3-wide, 4-tall output.
                var destinationPoint = degrees switch
                {
                    90 => (x: y, y: width - 1 - x),
                    180 => (x: width - 1 - x, y: height - 1 - y),
                    _ => (x: height - 1 - y, y: x),
                };
                row.Slice(x * bytesPerPixel, bytesPerPixel)
                    .CopyTo(destination.Slice((destinationPoint.y * rotatedWidth + destinationPoint.x) * bytesPerPixel, bytesPerPixel));
            }
        }
    }

    public static PaddleOcrDetectionBox ToSource(
        PaddleOcrDetectionBox box,
        int sourceWidth,
        int sourceHeight,
        int degrees)
    {
        CheckDegrees(degrees);
        (float x1, float y1) = Map(box.X1, box.Y1);
        (float x2, float y2) = Map(box.X2, box.Y2);
        (float x3, float y3) = Map(box.X3, box.Y3);
        (float x4, float y4) = Map(box.X4, box.Y4);
        return new PaddleOcrDetectionBox(x1, y1, x2, y2, x3, y3, x4, y4, box.Score);

        (float X, float Y) Map(float x, float y)
        {
            // Each case undoes the matching Rotate case; at 90 degrees, rotated point (0,3) on a
            // 4-wide source maps back to (0,0).
            return degrees switch
            {
                90 => (sourceWidth - 1 - y, x),
                180 => (sourceWidth - 1 - x, sourceHeight - 1 - y),
                270 => (y, sourceHeight - 1 - x),
                _ => (x, y),
            };
        }
    }

    public static PaddleOcrLine ToSource(PaddleOcrLine line, int sourceWidth, int sourceHeight, int degrees)
    {
        if (line is null) throw new ArgumentNullException(nameof(line));
        // Only the box is transformed; every other field is carried over unchanged.
        return new PaddleOcrLine
        {
            Box = ToSource(line.Box, sourceWidth, sourceHeight, degrees),
            Text = line.Text,
            RecognitionScore = line.RecognitionScore,
            ClassificationScore = line.ClassificationScore,
            ClassificationLabel = line.ClassificationLabel,
            AppliedRotationDegrees = line.AppliedRotationDegrees,
            EmittedCount = line.EmittedCount,
            CtcSpans = line.CtcSpans,
            RecognitionContentWidth = line.RecognitionContentWidth,
            RecognitionTensorWidth = line.RecognitionTensorWidth,
            RecognitionTimeSteps = line.RecognitionTimeSteps,
        };
    }

    private static void CheckDegrees(int degrees)
    {
        if (degrees is not (0 or 90 or 180 or 270)) throw new ArgumentOutOfRangeException(nameof(degrees));
    }
}
