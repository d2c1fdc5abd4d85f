using System.Numerics;

namespace Sdcb.SimdPaddleOCR;

/// <summary>
/// A 4-point bounding box for a detected text region.
/// </summary>
/// <param name="X1">x of point #1</param>
/// <param name="Y1">y of point #1</param>
/// <param name="X2">x of point #2</param>
/// <param name="Y2">y of point #2</param>
/// <param name="X3">x of point #3</param>
/// <param name="Y3">y of point #3</param>
/// <param name="X4">x of point #4</param>
/// <param name="Y4">y of point #4</param>
/// <param name="Score">Probability value of score (in range between 0.0 and 1.0)</param>
public readonly record struct PaddleOcrDetectionBox(
    float X1, float Y1,
    float X2, float Y2,
    float X3, float Y3,
    float X4, float Y4,
    float Score)
{
    /// <summary>
    /// Indexes 0 to 3 return points #1 to #4. Any other index throws ArgumentOutOfRangeException.
    /// </summary>
    public Vector2 this[int index] => index switch
    {
        0 => new Vector2(X1, Y1),
        1 => new Vector2(X2, Y2),
        2 => new Vector2(X3, Y3),
        3 => new Vector2(X4, Y4),
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };
    /// <summary>
    /// Length of the edge from point #1 to #2, so a rotated box reports its own side, not its
    /// axis-aligned extent. Points (0,0) and (3,4) give 5.
    /// </summary>
    public float Width => Vector2.Distance(new Vector2(X1, Y1), new Vector2(X2, Y2));
    /// <summary>
    /// Length of the edge from point #1 to #4.
    /// </summary>
    public float Height => Vector2.Distance(new Vector2(X1, Y1), new Vector2(X4, Y4));
}

public sealed class PaddleOcrDetectionResult
{
    public required PaddleOcrDetectionBox[] Boxes { get; init; }
    public required int ResizedWidth { get; init; }
    public required int ResizedHeight { get; init; }
    public required float WidthRatio { get; init; }
    public required float HeightRatio { get; init; }
}
