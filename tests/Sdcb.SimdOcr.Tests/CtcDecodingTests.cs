/*
 * Exercises CTC greedy decoding from model output to text. The steps are per-step arg-max over
 * class probabilities, collapsing repeats and blanks into tokens with frame ranges, a fused
 * projection arg-max checked against the full softmax output, and the space-gap pass that inserts
 * spaces where the crop shows no ink. One test renders digits and runs the recognition model end
 * to end: pixels go through ImageTensor.FromPixels into an NCHW tensor, then CompiledModel,
 * CpuOcrSession, ArgMax per step, Collapse and a dictionary lookup. The other tests feed
 * hand-built indices, rows and weights to pin down tie-breaking, token ranges, probabilities and
 * argument checks.
 */
using Sdcb.SimdOnnx.Decoding;
using Sdcb.SimdOnnx.Imaging;
using Sdcb.SimdPaddleOCR;
using Sdcb.SimdPaddleOCR.OnnxSharp;

namespace Sdcb.SimdOcr.Tests;

public class CtcDecodingTests
{
    // 5x7 dot-matrix digits, rows top to bottom.
    private static readonly string[] Digits =
    [
        "01110,10001,10011,10101,11001,10001,01110", "00100,01100,00100,00100,00100,00100,01110",
        "01110,10001,00001,00010,00100,01000,11111", "11111,00010,00100,00010,00001,10001,01110",
        "00010,00110,01010,10010,11111,00010,00010", "11111,10000,11110,00001,00001,10001,01110",
        "00110,01000,10000,11110,10001,10001,01110", "11111,00001,00010,00100,01000,01000,01000",
        "01110,10001,10001,01110,10001,10001,01110", "01110,10001,10001,01111,00001,00010,01100",
    ];

    [Fact]
    public void GreedyDecodeReadsDigitsDrawnForTheRecognitionModel()
    {
        // Black digits, 4 px per dot, on a white 48-px-high Bgr24 line; normalized to [-1, 1].
        const string text = "93528";
        // Each digit takes 24 px: a 20-px glyph plus a 4-px gap. Margins add 8 px on each side,
        // and tw rounds the width up to a multiple of 8. For "93528", w = 5 × 24 + 16 = 136, and
        // tw = (136 + 7) / 8 × 8 = 136.
        int w = text.Length * 24 + 16, h = 48, tw = (w + 7) / 8 * 8;
        var bgr = Enumerable.Repeat((byte)255, w * h * 3).ToArray();
        for (int i = 0; i < text.Length; i++)
        {
            // text[i] - '0' selects the glyph, and each of its seven comma-separated rows holds
            // five dots.
            string[] rows = Digits[text[i] - '0'].Split(',');
            for (int y = 0; y < 28; y++)
                for (int x = 0; x < 20; x++)
                    if (rows[y / 4][x / 4] == '1') bgr.AsSpan(((10 + y) * w + 8 + i * 24 + x) * 3, 3).Clear();
        }
        // The tensor is tw wide, and tw is passed to FromPixels as the target width.
        int[] shape = [1, 3, h, tw];
        var input = new float[3 * h * tw];
        ImageTensor.FromPixels(bgr, w, h, w * 3, PixelFormat.Bgr24, input, TensorLayout.Nchw,
            PixelNormalization.MeanStd([0.5, 0.5, 0.5], [0.5, 0.5, 0.5]), tw, h);
        using var model = Model.Load(File.ReadAllBytes(Models.Path(Models.Rec)));
        using var compiled = new CompiledModel(model, shape, 2);
        using var session = new CpuOcrSession(compiled);
        float[] probs = session.RunInternal(input).ToArray();
        // Output is laid out as [batch, steps, classes], so step i's probabilities start at i ×
        // classes.
        int steps = session.OutputShape.Dimensions[1], classes = session.OutputShape.Dimensions[2];

        var indices = new int[steps];
        var scores = new float[steps];
        // ArgMax returns the winning class and writes that class's probability into scores[i].
        for (int i = 0; i < steps; i++) indices[i] = CtcGreedyDecoder.ArgMax(probs.AsSpan(i * classes, classes), out scores[i]);
        var tokens = new CtcToken[steps];
        // Collapse writes tokens into the array and returns how many it wrote.
        int n = CtcGreedyDecoder.Collapse(indices, scores, tokens);
        // Class 0 is the blank; class c is line c - 1 of the dictionary.
        string[] dictionary = File.ReadAllLines(Models.Path(Models.Dict));
        Assert.Equal(text, string.Concat(tokens[..n].Select(t => dictionary[t.Class - 1])));
        // Every decoded digit must also be confident, above 0.9.
        Assert.All(tokens[..n], t => Assert.True(t.Score > 0.9f));
    }

    [Fact]
    public void GreedyDecodeOfTheRecognitionModelReadsItsOwnArgMax()
    {
        // The head is resolved, the session stops before the projection, and the fused
        // projection + arg-max gives the same classes and probabilities as the full softmax output.
        byte[] bytes = File.ReadAllBytes(Models.Path(Models.Rec));
        int[] shape = [1, 3, 48, 160];
        // Seeded random input has no real text, so only class agreement and the absence of blank
        // tokens are checked.
        float[] input = Models.Input(shape, seed: 3);
        using var model = Model.Load(bytes);
        using var compiled = new CompiledModel(model, shape, 2);
        using var full = new CpuOcrSession(compiled);
        float[] probs = full.RunInternal(input).ToArray();
        int t = full.OutputShape.Dimensions[1], classes = full.OutputShape.Dimensions[2];

        using var ctc = new CpuOcrSession(compiled) { PlanForCtcProjection = true };
        ctc.Reshape(shape);
        // The operands carry the activations feeding the projection, their batch and row counts,
        // and the projection itself.
        Assert.True(ctc.TryRunUntilCtcProjection(input, out var operands));
        Assert.Equal(classes, operands.Columns);
        var indices = new int[operands.RowCount];
        var scores = new float[operands.RowCount];
        // Both paths share one compiled model, so their step counts agree. Row i of the fused
        // arg-max matches step i of the full output.
        Assert.True(operands.Projection.ArgMax(operands.Activations, operands.Batch, operands.Rows, indices, scores));

        for (int i = 0; i < t; i++)
        {
            var row = probs.AsSpan(i * classes, classes);
            int best = CtcGreedyDecoder.ArgMax(row, out float max);
            Assert.Equal(best, indices[i]);
            // Probabilities are compared to 4 decimal places, because the fused path computes them
            // separately from the full softmax.
            Assert.Equal(max, scores[i], 4);
        }
        var tokens = new CtcToken[t];
        int count = CtcGreedyDecoder.Collapse(indices, scores, tokens);
        // Collapse never emits the blank class 0 as a token.
        Assert.All(tokens[..count], k => Assert.NotEqual(0, k.Class));
    }

    [Fact]
    public void CollapseMergesRepeatsAndSplitsOnBlanks()
    {
        int[] indices = [0, 3, 3, 0, 3, 5, 5, 0];
        float[] scores = [0.9f, 0.8f, 0.7f, 0.9f, 0.6f, 0.5f, 0.4f, 0.9f];
        var tokens = new CtcToken[indices.Length];
        int n = CtcGreedyDecoder.Collapse(indices, scores, tokens);
        // Trace: step 0 is blank. Steps 1-2 hold class 3 and merge into token (3, 0.8, 1, 3),
        // which ends at the blank at step 3. Step 4 starts a new class-3 token because a blank
        // separated it, and the switch to class 5 at step 5 ends it with no blank. Steps 5-6 give
        // (5, 0.5, 5, 7).
        Assert.Equal([new CtcToken(3, 0.8f, 1, 3), new CtcToken(3, 0.6f, 4, 5), new CtcToken(5, 0.5f, 5, 7)], tokens[..n]);
        // A token still open at the end runs to the last frame.
        n = CtcGreedyDecoder.Collapse([0, 2, 2], [1f, 1f, 1f], tokens);
        Assert.Equal(new CtcToken(2, 1f, 1, 3), tokens[0]);
        Assert.Equal(1, n);
        // Index and score spans of different lengths are rejected.
        Assert.Throws<ArgumentException>(() => CtcGreedyDecoder.Collapse([1, 2], [1f], tokens));
        // Two non-blank classes need two tokens, and the output array holds only one, so the call
        // throws.
        Assert.Throws<ArgumentException>(() => CtcGreedyDecoder.Collapse([1, 2], [1f, 1f], new CtcToken[1]));
    }

    [Fact]
    public void ArgMaxTakesTheFirstMaximumAndRejectsNonFiniteRows()
    {
        var row = new float[40];
        // Entries 7 and 30 tie at 3, and the lower index 7 wins.
        row[7] = 3; row[30] = 3; row[2] = 1;
        Assert.Equal(7, CtcGreedyDecoder.ArgMax(row, out float max));
        Assert.Equal(3f, max);
        // MaxProbability is the softmax value of the maximum, 1 / Σ exp(v - max). Here that is 1 /
        // (2 + e^-2 + 37·e^-3) for two 3s, one 1 and 37 zeros.
        double expected = 1 / row.Sum(v => Math.Exp(v - 3));
        Assert.Equal(expected, CtcGreedyDecoder.MaxProbability(row, max), 5);
        row[25] = float.NaN;
        // One NaN anywhere in the row makes ArgMax throw InvalidDataException, and an empty row
        // throws ArgumentException.
        Assert.Throws<InvalidDataException>(() => CtcGreedyDecoder.ArgMax(row, out _));
        Assert.Throws<ArgumentException>(() => CtcGreedyDecoder.ArgMax([], out _));
    }

    [Theory]
    [InlineData(64, 1030)]   // packed 16-column panels plus a 6-column tail
    [InlineData(8, 20)]      // row-major weights
    public void ProjectionArgMaxMatchesTheDenseProduct(int inner, int columns)
    {
        var rng = new Random(inner);
        float[] Rand(int n) => Enumerable.Range(0, n).Select(_ => (float)(rng.NextDouble() * 2 - 1)).ToArray();
        float[] w = Rand(inner * columns), bias = Rand(columns), x = Rand(3 * inner);
        var projection = new CtcProjection(w, bias, inner, columns);
        // The projection is fused exactly when there are at least 1024 columns, so 1030 is fused
        // and 20 is not.
        Assert.Equal(columns >= 1024, projection.IsFused);
        var idx = new int[3];
        var prob = new float[3];
        // x is one batch of three rows with inner values each. The weights are row-major [inner,
        // columns].
        Assert.True(projection.ArgMax(x, 1, 3, idx, prob, threads: 2));
        for (int r = 0; r < 3; r++)
        {
            var logits = new double[columns];
            for (int c = 0; c < columns; c++)
            {
                logits[c] = bias[c];
                for (int k = 0; k < inner; k++) logits[c] += x[r * inner + k] * w[k * columns + c];
            }
            // IndexOf finds the first maximum, matching ArgMax's tie rule.
            int best = Array.IndexOf(logits, logits.Max());
            Assert.Equal(best, idx[r]);
            // The reported probability is the softmax of the winning logit, 1 / Σ exp(l - l_best).
            Assert.Equal(1 / logits.Sum(l => Math.Exp(l - logits[best])), prob[r], 4);
        }
        // Asking for two rows while x holds three rows of activations is rejected.
        Assert.Throws<ArgumentException>(() => projection.ArgMax(x, 1, 2, idx, prob));
    }

    [Fact]
    public void SpaceGapInsertsASpaceOnlyWhereTheCropHasABlankRun()
    {
        // A 40x10 white crop with ink in columns 0-9 and 30-39; spans start at steps 0 and 6 of 8
        // over a tensor as wide as the content.
        int w = 40, h = 10;
        var crop = Enumerable.Repeat((byte)255, w * h * 3).ToArray();
        for (int y = 0; y < h; y++)
            foreach (int x in Enumerable.Range(0, 10).Concat(Enumerable.Range(30, 10)))
                for (int c = 0; c < 3; c++) crop[(y * w + x) * 3 + c] = 0;
        PaddleOcrCtcSpan[] spans = [new("A", 1f, 0, 1), new("B", 1f, 6, 7)];
        // A factor of 0.5 asks for a gap of 5 px, half the 10-px height. The 20 blank columns
        // between ink at 0-9 and 30-39 exceed that, so a space goes in.
        Assert.Equal("A B", PPOCRSpaceGap.Apply("AB", spans, 8, 40, 40, crop, w, h, 0.5f));
        // The 20-column gap is narrower than 3 crop heights.
        Assert.Equal("AB", PPOCRSpaceGap.Apply("AB", spans, 8, 40, 40, crop, w, h, 3f));
        // Fullwidth punctuation takes no space, and unusable input leaves the text as it is.
        Assert.Equal("A，", PPOCRSpaceGap.Apply("A，", [spans[0], new("，", 1f, 6, 7)], 8, 40, 40, crop, w, h, 0.5f));
        // A 10-byte crop is far shorter than the 40 × 10 × 3 = 1200 bytes the sizes describe, so
        // the text comes back unchanged.
        Assert.Equal("AB", PPOCRSpaceGap.Apply("AB", spans, 8, 40, 40, crop.AsSpan(0, 10), w, h, 0.5f));
    }
}
