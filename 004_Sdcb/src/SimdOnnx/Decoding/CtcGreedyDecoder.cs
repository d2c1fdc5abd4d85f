using Sdcb.SimdOnnx.Decoding.Kernels;

namespace Sdcb.SimdOnnx.Decoding;

/// <summary>
/// Collapses the per-frame arg-max of a CTC head into its token sequence. Consecutive repeats merge
/// into one token and blanks separate them, writing into a caller-owned buffer so the decode path
/// allocates nothing per inference.
/// </summary>
internal static class CtcGreedyDecoder
{
    /// <param name="indices">Arg-max character index of every frame.</param>
    /// <param name="scores">Matching probabilities; must hold one entry per frame.</param>
    /// <param name="tokens">Destination, sized to one entry per frame.</param>
    /// <param name="blank">Index the head reserves for padding.</param>
    /// <returns>The number of tokens written.</returns>
    public static int Collapse(
        ReadOnlySpan<int> indices,
        ReadOnlySpan<float> scores,
        Span<CtcToken> tokens,
        int blank = 0)
    {
        // Each frame pairs one index with one score, so the two spans must have the same length.
        if (scores.Length != indices.Length)
        {
            throw new ArgumentException("scores and indices differ in length.", nameof(scores));
        }

        // A frame opens at most one token, so one slot per frame is always enough.
        if (tokens.Length < indices.Length)
        {
            throw new ArgumentException("tokens must hold one entry per frame.", nameof(tokens));
        }

        // Starting from blank means a non-blank first frame opens a token, and a character after a
        // blank counts as new even when it repeats the one before the blank.
        int previous = blank;
        int written = 0;
        int open = -1;
        int frames = indices.Length;

        for (int frame = 0; frame < frames; frame++)
        {
            int index = indices[frame];
            // Example with blank 0: indices 0,3,3,0,3,5 give three tokens: 3 over frames 1 to 3, 3
            // over frames 4 to 5, then 5 from frame 5. The blank splits the repeated 3. A token
            // keeps only its first frame's score.
            if (index != blank && index != previous)
            {
                if (open >= 0)
                {
                    CtcToken closed = tokens[open];
                    closed.End = frame;
                    tokens[open] = closed;
                }

                tokens[written] = new CtcToken(index, scores[frame], frame, frames);
                open = written++;
            }
            else if (open >= 0 && index != previous)
            {
                CtcToken closed = tokens[open];
                closed.End = frame;
                tokens[open] = closed;
                open = -1;
            }

            previous = index;
        }

        return written;
    }

    /// <summary>Vectorized arg-max over one frame's logits, reported with their maximum.</summary>
    public static int ArgMax(ReadOnlySpan<float> row, out float max)
    {
        // Find seeds its scan from row[0], so an empty row has to be rejected here first.
        if (row.IsEmpty)
        {
            throw new ArgumentException("empty row", nameof(row));
        }

        return Kernels.ArgMax.Find(row, out max);
    }

    /// <summary>Peak softmax probability of one frame of logits.</summary>
    public static float MaxProbability(ReadOnlySpan<float> logits, float max) =>
        SimdKernels.SoftmaxMaximumProbability(logits, max);
}
