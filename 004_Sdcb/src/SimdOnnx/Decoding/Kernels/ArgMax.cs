/*
 * Finds the index of the largest value in one frame of float logits and reports that value,
 * rejecting any row that contains NaN or infinity. The vector paths make two passes over the row:
 * the first validates every element and reduces to the maximum, and the second scans from the
 * front for the first element equal to that maximum, so ties resolve to the lowest index. The
 * widest instruction set is chosen at runtime: AVX-512, then AVX2, then the portable Vector<T>,
 * then a scalar loop that does both jobs in one pass. Element 0 seeds the maximum in every path,
 * so vector loads start at index 1.
 */
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Sdcb.SimdOnnx.Decoding.Kernels;

internal static class ArgMax
{
    /// <summary>
    /// Largest value and its first occurrence. A NaN or infinity anywhere in the row is rejected
    /// as invalid recognizer output.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    internal static unsafe int Find(ReadOnlySpan<float> row, out float bestValue)
    {
        // Reading row[0] needs a non-empty row; the decoder's ArgMax wrapper rejects empty rows
        // before calling here. Element 0 is validated now because the vector loops below begin at
        // index 1 and never look at it again.
        bestValue = row[0];
        if (!float.IsFinite(bestValue))
        {
            throw new InvalidDataException("Recognizer output is invalid.");
        }

        // This path needs at least one full register of 16 floats; shorter rows fall through to
        // the narrower paths.
        if (Avx512F.IsSupported && row.Length >= Vector512<float>.Count)
        {
            fixed (float* baseP = &row.GetPinnableReference())
            {
                Vector512<float> maximum = Vector512.Create(bestValue);
                // Clearing the sign bit with this mask gives the absolute value, so one
                // greater-than compare against float.MaxValue catches both positive and negative
                // infinity.
                Vector512<float> absMask = Vector512.AsSingle(Vector512.Create(int.MaxValue));
                Vector512<float> finite = Vector512.Create(float.MaxValue);
                const int Lane = 64 / sizeof(float);
                int index = 1;
                // A chunk starts only while Lane elements remain, which keeps every load in
                // bounds; e.g. a 40-float row loads chunks at 1 and 17, and the tail loop covers
                // indices 33 to 39.
                for (; index <= row.Length - Lane; index += Lane)
                {
                    Vector512<float> values = Avx512F.LoadVector512(baseP + index);
                    // A lane is invalid when it is unordered with itself, which only NaN is, or
                    // when its magnitude exceeds float.MaxValue, which only infinity does.
                    Vector512<float> invalid = Avx512F.Or(
                        Avx512F.Compare(values, values, FloatComparisonMode.UnorderedNonSignaling).AsInt32(),
                        Avx512F.Compare(Vector512.AsSingle(Avx512F.And(values.AsInt32(), absMask.AsInt32())), finite, FloatComparisonMode.OrderedGreaterThanNonSignaling).AsInt32())
                        .AsSingle();
                    if (Avx512F.MoveMask(invalid) != 0)
                    {
                        throw new InvalidDataException("Recognizer output is invalid.");
                    }

                    maximum = Avx512F.Max(maximum, values);
                }

                // Horizontal reduction of the 16 lane maxima into one scalar.
                float scalarMaximum = Vector512.GetElement(maximum, 0);
                for (int lane = 1; lane < Lane; lane++)
                {
                    scalarMaximum = MathF.Max(scalarMaximum, Vector512.GetElement(maximum, lane));
                }

                // Elements past the last full chunk are validated and folded into the maximum one
                // by one.
                for (; index < row.Length; index++)
                {
                    float value = row[index];
                    if (!float.IsFinite(value))
                    {
                        throw new InvalidDataException("Recognizer output is invalid.");
                    }

                    if (value > scalarMaximum)
                    {
                        scalarMaximum = value;
                    }
                }

                // Because the accumulator started as row[0], a result no greater than it means
                // row[0] holds the peak, and returning 0 keeps the first occurrence on ties; e.g.
                // for [5, 2, 5] the answer is 0.
                if (scalarMaximum <= bestValue)
                {
                    return 0;
                }

                // Second pass: the first chunk with an equal lane is located, and the
                // trailing-zero count of its mask picks the lowest matching lane, so among
                // repeated maxima the earliest index wins.
                Vector512<float> target = Vector512.Create(scalarMaximum);
                index = 1;
                for (; index <= row.Length - Lane; index += Lane)
                {
                    int match = Avx512F.MoveMask(Avx512F.Compare(Avx512F.LoadVector512(baseP + index), target, FloatComparisonMode.OrderedEqualNonSignaling));
                    if (match != 0)
                    {
                        // E.g. a match mask of 0b0100 in the chunk starting at 17 gives 17 + 2 =
                        // 19.
                        int first = index + BitOperations.TrailingZeroCount((uint)match);
                        bestValue = row[first];
                        return first;
                    }
                }

                for (; index < row.Length; index++)
                {
                    if (row[index] == scalarMaximum)
                    {
                        bestValue = row[index];
                        return index;
                    }
                }
            }

            // Reached only if neither the chunk search nor the tail finds an element equal to the
            // maximum.
            throw new InvalidDataException("Recognizer output is invalid.");
        }

        // Same two-pass scheme with 8-float registers, for AVX2 hardware or rows too short for the
        // 512-bit path.
        if (Avx2.IsSupported && row.Length >= Vector256<float>.Count)
        {
            fixed (float* baseP = &row.GetPinnableReference())
            {
                Vector256<float> maximum = Vector256.Create(bestValue);
                Vector256<float> absMask = Vector256.AsSingle(Vector256.Create(int.MaxValue));
                Vector256<float> finite = Vector256.Create(float.MaxValue);
                const int Lane = 32 / sizeof(float);
                int index = 1;
                for (; index <= row.Length - Lane; index += Lane)
                {
                    Vector256<float> values = Avx.LoadVector256(baseP + index);
                    // The NaN test here uses the dedicated unordered compare and the sign bit is
                    // masked directly on floats, but the rule matches the 512-bit path.
                    Vector256<float> invalid = Avx.Or(
                        Avx.CompareUnordered(values, values),
                        Avx.Compare(Avx.And(values, absMask), finite, FloatComparisonMode.OrderedGreaterThanNonSignaling));
                    if (Avx.MoveMask(invalid) != 0)
                    {
                        throw new InvalidDataException("Recognizer output is invalid.");
                    }

                    maximum = Avx.Max(maximum, values);
                }

                float scalarMaximum = Vector256.GetElement(maximum, 0);
                for (int lane = 1; lane < Lane; lane++)
                {
                    scalarMaximum = MathF.Max(scalarMaximum, Vector256.GetElement(maximum, lane));
                }

                for (; index < row.Length; index++)
                {
                    float value = row[index];
                    if (!float.IsFinite(value))
                    {
                        throw new InvalidDataException("Recognizer output is invalid.");
                    }

                    if (value > scalarMaximum)
                    {
                        scalarMaximum = value;
                    }
                }

                // Ties with row[0] return 0, as in the 512-bit path.
                if (scalarMaximum <= bestValue)
                {
                    return 0;
                }

                Vector256<float> target = Vector256.Create(scalarMaximum);
                index = 1;
                for (; index <= row.Length - Lane; index += Lane)
                {
                    int match = Avx.MoveMask(Avx.Compare(Avx.LoadVector256(baseP + index), target, FloatComparisonMode.OrderedEqualNonSignaling));
                    if (match != 0)
                    {
                        int first = index + BitOperations.TrailingZeroCount((uint)match);
                        bestValue = row[first];
                        return first;
                    }
                }

                for (; index < row.Length; index++)
                {
                    if (row[index] == scalarMaximum)
                    {
                        bestValue = row[index];
                        return index;
                    }
                }
            }

            throw new InvalidDataException("Recognizer output is invalid.");
        }

        // Portable path whose lane count follows the hardware's Vector<float> width.
        if (Vector.IsHardwareAccelerated && row.Length >= Vector<float>.Count)
        {
            int lanes = Vector<float>.Count;
            fixed (float* baseP = &row.GetPinnableReference())
            {
                Vector<float> maximum = new(bestValue);
                // Invalid lanes are OR-accumulated over all chunks and tested once after the loop
                // instead of per chunk; an invalid row is still rejected before any index is
                // returned.
                Vector<int> invalidLanes = Vector<int>.Zero;
                int index = 1;
                for (; index <= row.Length - lanes; index += lanes)
                {
                    Vector<float> values = SimdOps.VectorLoad(baseP + index);
                    invalidLanes |= SimdOps.VectorNonFiniteMask(values);
                    maximum = Vector.Max(maximum, values);
                }

                if (SimdOps.VectorAnyNonZero(invalidLanes))
                {
                    throw new InvalidDataException("Recognizer output is invalid.");
                }

                float scalarMaximum = maximum[0];
                for (int lane = 1; lane < lanes; lane++)
                {
                    scalarMaximum = MathF.Max(scalarMaximum, maximum.GetElement(lane));
                }

                for (; index < row.Length; index++)
                {
                    float value = row[index];
                    if (!float.IsFinite(value))
                    {
                        throw new InvalidDataException("Recognizer output is invalid.");
                    }

                    if (value > scalarMaximum)
                    {
                        scalarMaximum = value;
                    }
                }

                if (scalarMaximum <= bestValue)
                {
                    return 0;
                }

                Vector<float> target = new(scalarMaximum);
                index = 1;
                for (; index <= row.Length - lanes; index += lanes)
                {
                    Vector<int> match = Vector.AsVectorInt32(Vector.Equals(SimdOps.VectorLoad(baseP + index), target));
                    if (SimdOps.VectorAnyNonZero(match))
                    {
                        // With no move-mask available, lanes are scanned in order to find the
                        // lowest matching one.
                        for (int lane = 0; lane < lanes; lane++)
                        {
                            if (match.GetElement(lane) != 0)
                            {
                                int first = index + lane;
                                bestValue = row[first];
                                return first;
                            }
                        }
                    }
                }

                for (; index < row.Length; index++)
                {
                    if (row[index] == scalarMaximum)
                    {
                        bestValue = row[index];
                        return index;
                    }
                }
            }

            throw new InvalidDataException("Recognizer output is invalid.");
        }

        // The scalar path validates and tracks the maximum in one pass; the strict greater-than
        // keeps the earliest index on ties, e.g. [1, 4, 4] returns 1.
        int best = 0;
        for (int i = 1; i < row.Length; i++)
        {
            float value = row[i];
            if (!float.IsFinite(value))
            {
                throw new InvalidDataException("Recognizer output is invalid.");
            }

            if (value > bestValue)
            {
                bestValue = value;
                best = i;
            }
        }

        return best;
    }

}
