namespace Sdcb.SimdPaddleOCR.OnnxSharp;

/// <summary>
/// The dimensions of a tensor, without its element values. Negative/symbolic dimensions are
/// allowed for declared graph inputs.
/// </summary>
public readonly record struct TensorShape(int[] Dimensions)
{
    public int[] Dimensions { get; init; } = Dimensions;

    public int Rank => Dimensions.Length;

    public long ElementCount
    {
        get
        {
            long count = 1;
            foreach (var dim in Dimensions)
            {
                // An empty shape counts 1 element and any zero dimension gives 0. Negative
                // dimensions give a negative count, and overflow throws OverflowException.
                count = checked(count * dim);
            }

            return count;
        }
    }

    public override string ToString() => "[" + string.Join(",", Dimensions) + "]";
}
