/*
 * Inserts spaces into recognized text where the line crop shows a wide enough ink-free vertical
 * seam between two neighbouring decoded spans. Apply maps each span's start to a crop column, gets
 * from EmptyColumns which columns stay close to the image's median brightness, and measures the
 * longest empty run between consecutive span starts. The span texts must join up to exactly the
 * input text, or the input comes back unchanged.
 */
using System.Text;

namespace Sdcb.SimdPaddleOCR;

internal static class PPOCRSpaceGap
{
    /// <summary>
    /// Per-channel tolerance; it is tripled later because brightness is the sum of B, G and R.
    /// </summary>
    private const int EmptyInk = 30;

    public static string Apply(string text, PaddleOcrCtcSpan[] spans, int timeSteps,
        int contentWidth, int tensorWidth, ReadOnlySpan<byte> bgrCrop, int cropWidth, int cropHeight, float ratio)
    {
        if (spans.Length < 2 || timeSteps <= 0 || contentWidth <= 0 || tensorWidth <= 0 ||
            cropWidth <= 0 || cropHeight <= 0 || bgrCrop.Length < cropWidth * cropHeight * 3)
        {
            return text;
        }

        bool[] empty = PooledArrays.Rent<bool>(cropWidth);
        try
        {
            EmptyColumns(bgrCrop, cropWidth, cropHeight, empty);
            // Turns a time step into a fraction of the content width. For example, tensorWidth
            // 320, timeSteps 80 and contentWidth 200 give 0.02, so step 10 maps to 0.2, which is
            // column 100 of a 500-wide crop.
            double scale = tensorWidth / (double)timeSteps / contentWidth;
            int Col(int q) => (int)(Math.Min(1.0, Math.Max(0.0, spans[q].StartColumn * scale)) * cropWidth);
            float need = ratio * cropHeight;

            StringBuilder? sb = null;
            int copy = 0, offset = spans[0].Text.Length;
            for (int i = 1; i < spans.Length; i++)
            {
                string left = spans[i - 1].Text, right = spans[i].Text;
                // Pairs next to an existing space or full-width punctuation are skipped, so no
                // space is added beside them.
                if (!IsSpace(left) && !IsSpace(right) && !IsCjkPunct(left) && !IsCjkPunct(right))
                {
                    int a = Col(i - 1), b = Col(i);
                    if (b > a)
                    {
                        int run = 0, widest = 0;
                        for (int x = a; x < b; x++)
                        {
                            if (empty[x]) widest = Math.Max(widest, ++run);
                            else run = 0;
                        }
                        // A seam counts as a space when it is at least need columns wide. For
                        // example, height 40 and ratio 0.45 give need 18.
                        if (!(widest < need))
                        {
                            sb ??= new StringBuilder(text.Length + 8);
                            // copy marks how much of text has been emitted; offset is where the
                            // previous span ends.
                            sb.Append(text, copy, offset - copy).Append(' ');
                            copy = offset;
                        }
                    }
                }
                offset += spans[i].Text.Length;
            }
            // Returns the input unchanged when no gap was found or the span lengths do not add up
            // to the text length.
            if (sb is null || offset != text.Length) return text;
            return sb.Append(text, copy, text.Length - copy).ToString();
        }
        finally
        {
            PooledArrays.Return(empty);
        }
    }

    private static void EmptyColumns(ReadOnlySpan<byte> bgr, int width, int height, bool[] empty)
    {
        // A B+G+R sum ranges from 0 to 765, which needs 766 bins.
        Span<int> hist = stackalloc int[256 * 3 - 2];
        hist.Clear();
        var min = PooledArrays.Rent<int>(width);
        var max = PooledArrays.Rent<int>(width);
        try
        {
            min.AsSpan(0, width).Fill(int.MaxValue);
            max.AsSpan(0, width).Clear();
            int stride = width * 3;
            for (int y = 0; y < height; y++)
            {
                var row = bgr.Slice(y * stride, stride);
                for (int x = 0, o = 0; x < width; x++, o += 3)
                {
                    int s = row[o] + row[o + 1] + row[o + 2];
                    hist[s]++;
                    if (s < min[x]) min[x] = s;
                    if (s > max[x]) max[x] = s;
                }
            }
            // The first sum whose running count reaches half the pixels is the median brightness
            // used as the background level.
            long target = ((long)width * height + 1) / 2;
            long run = 0;
            int level = 128 * 3;
            for (int s = 0; s < hist.Length; s++)
            {
                run += hist[s];
                if (run >= target)
                {
                    level = s;
                    break;
                }
            }
            for (int x = 0; x < width; x++)
            {
                // A column is empty only if its darkest and brightest pixels both lie within 90 of
                // that level.
                empty[x] = max[x] - level <= EmptyInk * 3 && level - min[x] <= EmptyInk * 3;
            }
        }
        finally
        {
            PooledArrays.Return(min);
            PooledArrays.Return(max);
        }
    }

    /// <summary>
    /// True for non-empty strings made only of whitespace.
    /// </summary>
    private static bool IsSpace(string s) => s.Length > 0 && s.Trim().Length == 0;

    private static bool IsCjkPunct(string s) => s.Length > 0 && s[0] switch
    {
        >= '\uFF01' and <= '\uFF0F' => true,
        >= '\uFF1A' and <= '\uFF20' => true,
        >= '\uFF3B' and <= '\uFF40' => true,
        >= '\uFF5B' and <= '\uFF65' => true,
        >= '\u3000' and <= '\u303F' => true,
        '\u00B7' or '\u2014' => true,
        '\u2018' or '\u2019' or '\u201C' or '\u201D' or '\u2026' => true,
        _ => false,
    };
}
