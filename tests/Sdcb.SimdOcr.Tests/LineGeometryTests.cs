/*
 * Checks that per-character boxes are laid along a detection box from CTC spans and recognition
 * widths, and that right-angle document rotation moves pixels and boxes consistently. The
 * character tests map time-step spans to content columns and then to a share of the line box,
 * including a crop turned 180 degrees. The rotation tests compare Rotate against ToSource pixel by
 * pixel, then probe the degree and buffer checks, padded strides and line remapping.
 */
using Sdcb.SimdOnnx.Imaging;
using Sdcb.SimdPaddleOCR;

namespace Sdcb.SimdOcr.Tests;

public class LineGeometryTests
{
    /// <summary>
    /// A horizontal line box 100 wide and 20 tall, with corners clockwise from the top left at
    /// (10,20), (110,20), (110,40) and (10,40). The tests below share it as input.
    /// </summary>
    private static readonly PaddleOcrDetectionBox Line = new(10, 20, 110, 20, 110, 40, 10, 40, 0.9f);

    [Fact]
    public void CharacterBoxesFollowTheSpansAlongTheLine()
    {
        // 10 time steps over a 200-column tensor whose content is 100 columns wide: a step is 20
        // content columns, a fifth of the line.
        PaddleOcrCtcSpan[] spans = [new("a", 0.9f, 0, 1), new("b", 0.8f, 2, 4)];
        var line = new PaddleOcrLine
        {
            Box = Line, Text = "ab", CtcSpans = spans, RecognitionTimeSteps = 10,
            RecognitionContentWidth = 100, RecognitionTensorWidth = 200,
        };
        var boxes = PaddleOcrCharacterBoxes.Estimate(line);
        // Span a covers steps 0 up to 1, so x runs from 10 + 0·20 to 10 + 1·20, which is 10 to 30,
        // at the full line height.
        Assert.Equal(new PaddleOcrCharacterBox("a", 0.9f, new(10, 20, 30, 20, 30, 40, 10, 40, 0.9f)), boxes[0]);
        // Span b, steps 2 up to 4, maps to 10 + 40 through 10 + 80. The box score is the span's
        // 0.8, not the line's 0.9.
        Assert.Equal(new PaddleOcrCharacterBox("b", 0.8f, new(50, 20, 90, 20, 90, 40, 50, 40, 0.8f)), boxes[1]);
    }

    [Fact]
    public void CharacterBoxesOfATurnedCropRunBackwardsAndNeedSpans()
    {
        var result = new PaddleOcrRecognitionResult("a", 0.9f, [new("a", 0.9f, 0, 1)], 10, 100, 200);
        // With the crop turned 180 degrees, step 0 starts at the right end of the line, so span a
        // covers x from 110 back to 90 and the corners start from the bottom right.
        var box = PaddleOcrCharacterBoxes.Estimate(Line, result, appliedRotationDegrees: 180).Single().Box;
        Assert.Equal(new PaddleOcrDetectionBox(110, 40, 90, 40, 90, 20, 110, 20, 0.9f), box);
        // A null recognition result gives InvalidOperationException, while a null line gives
        // ArgumentNullException.
        Assert.Throws<InvalidOperationException>(() => PaddleOcrCharacterBoxes.Estimate(Line, null!, 10, 100, 200));
        Assert.Throws<ArgumentNullException>(() => PaddleOcrCharacterBoxes.Estimate(null!));
    }

    [Theory]
    [InlineData(90)]
    [InlineData(180)]
    [InlineData(270)]
    public void RotateMovesEachPixelWhereToSourceMapsItBack(int degrees)
    {
        // 3x2 Bgr24 image whose pixel (x, y) holds the value 10y + x in all channels.
        int w = 3, h = 2;
        var src = new byte[w * h * 3];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) src.AsSpan((y * w + x) * 3, 3).Fill((byte)(10 * y + x));
        // dst is sized from RotatedSize rather than from w and h, since a quarter turn swaps them
        // (10x20 becomes 20x10 at 270).
        var (rw, rh) = PaddleOcrDocumentRotation.RotatedSize(w, h, degrees);
        var dst = new byte[rw * rh * 3];
        PaddleOcrDocumentRotation.Rotate(src, w, h, 0, PixelFormat.Bgr24, degrees, dst);
        for (int y = 0; y < rh; y++)
            for (int x = 0; x < rw; x++)
            {
                // A degenerate box with all four corners on (x, y) maps one destination pixel back
                // through ToSource, and its first corner names the source pixel expected at dst.
                var p = PaddleOcrDocumentRotation.ToSource(new PaddleOcrDetectionBox(x, y, x, y, x, y, x, y, 1), w, h, degrees);
                // Only the first channel is checked, since all three hold the same value.
                Assert.Equal((byte)(10 * p.Y1 + p.X1), dst[(y * rw + x) * 3]);
            }
    }

    [Fact]
    public void RotationChecksDegreesAndBuffers()
    {
        Assert.Equal((20, 10), PaddleOcrDocumentRotation.RotatedSize(10, 20, 270));
        Assert.Throws<ArgumentOutOfRangeException>(() => PaddleOcrDocumentRotation.RotatedSize(10, 20, 45));
        // A 2x2 Bgr24 image needs 12 source bytes, so the 10-byte source is rejected even though
        // the 12-byte destination fits.
        Assert.Throws<ArgumentException>(() => PaddleOcrDocumentRotation.Rotate(new byte[10], 2, 2, 0, PixelFormat.Bgr24, 90, new byte[12]));
        // A 2x2 Bgra32 image needs 16 bytes on each side, so here the 15-byte destination is the
        // one that is too short.
        Assert.Throws<ArgumentException>(() => PaddleOcrDocumentRotation.Rotate(new byte[16], 2, 2, 0, PixelFormat.Bgra32, 90, new byte[15]));
        // A stride with row padding is read row by row, and degrees 0 copies tightly.
        var dst = new byte[6];
        // One pixel wide, two rows, stride 4: each row holds three Rgb24 bytes plus one padding
        // byte (the 9), which the copy skips. The last row needs only 3 bytes, so 7 source bytes
        // are enough.
        PaddleOcrDocumentRotation.Rotate([1, 2, 3, 9, 4, 5, 6], 1, 2, 4, PixelFormat.Rgb24, 0, dst);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, dst);
        var line = new PaddleOcrLine { Box = Line, Text = "t", AppliedRotationDegrees = 180 };
        // A 180-degree turn of a 200x100 image sends x to 199 - x and y to 99 - y, so (10,20) goes
        // to (189,79) with the corner order kept. Text and the other line fields carry over.
        var mapped = PaddleOcrDocumentRotation.ToSource(line, 200, 100, 180);
        Assert.Equal(new PaddleOcrDetectionBox(189, 79, 89, 79, 89, 59, 189, 59, 0.9f), mapped.Box);
        Assert.Equal("t", mapped.Text);
    }
}
