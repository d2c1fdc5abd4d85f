using Sdcb.SimdOnnx.Onnx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sdcb.SimdOnnx.Onnx;

/// <summary>
/// A named ONNX tensor: its shape plus its data. Float values are read through AsFloats(),
/// integer values through AsInt64s().
/// </summary>
internal sealed class OnnxTensorData
{
    /// <summary>
    /// Values follow the ONNX TensorProto data type numbering.
    /// </summary>
    public const int TypeFloat = 1;
    public const int TypeUInt8 = 2;
    public const int TypeInt8 = 3;
    public const int TypeUInt16 = 4;
    public const int TypeInt16 = 5;
    public const int TypeInt32 = 6;
    public const int TypeInt64 = 7;
    public const int TypeString = 8;
    public const int TypeBool = 9;
    public const int TypeFloat16 = 10;
    public const int TypeDouble = 11;
    public const int TypeUInt32 = 12;
    public const int TypeUInt64 = 13;

    public string Name = "";
    public int DataType;
    public List<long> Dims { get; } = new();
    public List<float> FloatData { get; } = new();
    public List<int> Int32Data { get; } = new();
    public List<long> Int64Data { get; } = new();
    public List<byte[]> StringData { get; } = new();
    public List<double> DoubleData { get; } = new();
    public List<ulong> UInt64Data { get; } = new();
    public byte[] RawData;

    /// <summary>
    /// The checked cast throws OverflowException for any dimension beyond the int range.
    /// </summary>
    public int[] DimsArray() => Dims.Select(d => checked((int)d)).ToArray();
    /// <summary>
    /// An empty Dims gives 1, which is a scalar. Any zero dimension gives 0. For example, dims
    /// [2,3,4] give 24.
    /// </summary>
    public long ElementCount()
    {
        long n = 1;
        foreach (var d in Dims) n *= d;
        return n;
    }

    /// <summary>
    /// Decode the tensor as floats. Raw bytes are only converted here, and the result is
    /// cached. A failed decode caches nothing.
    /// </summary>
    private float[] _floats;
    public float[] AsFloats()
    {
        lock (this)
        {
            var f = _floats;
            if (f is not null) return f;
            // If DecodeFloats throws, _floats stays null and RawData is kept, so a later call
            // retries the decode.
            _floats = DecodeFloats();
            // FLOAT decodes by copying the raw bytes into _floats, so the bytes are no
            // longer needed. Without this, raw and floats stay resident together for
            // every float tensor.
            if (DataType == TypeFloat) RawData = null;
            return _floats;
        }
    }

    /// <summary>
    /// Install the float view without copying: the referent must be fully materialized
    /// and never written afterwards. Used on shape-only clones, which drop RawData.
    /// </summary>
    internal void SetFloats(float[] floats)
    {
        lock (this)
        {
            _floats = floats;
            RawData = null;
        }
    }

    private float[] DecodeFloats()
    {
        // n is only used to let an empty tensor with no data return an empty array.
        int n = checked((int)ElementCount());
        if (RawData is { } raw)
        {
            switch (DataType)
            {
                case TypeFloat:
                    // BlockCopy of the little-endian raw bytes into a new array.
                    var f = new float[raw.Length / 4];
                    Buffer.BlockCopy(raw, 0, f, 0, raw.Length);
                    return f;
                case TypeDouble:
                    var d = new double[raw.Length / 8];
                    Buffer.BlockCopy(raw, 0, d, 0, raw.Length);
                    return d.Select(v => (float)v).ToArray();
                case TypeInt32:
                    var i32 = new int[raw.Length / 4];
                    Buffer.BlockCopy(raw, 0, i32, 0, raw.Length);
                    return i32.Select(x => (float)x).ToArray();
                case TypeInt64:
                    var i64 = new long[raw.Length / 8];
                    Buffer.BlockCopy(raw, 0, i64, 0, raw.Length);
                    return i64.Select(x => (float)x).ToArray();
            }

            // Other raw types, such as Float16 or UInt8, are not convertible here.
            throw new NotSupportedException($"Tensor '{Name}': raw dtype {DataType} cannot be read as float.");
        }

        // The typed lists are tried in this order, and the first non-empty one wins.
        if (FloatData.Count > 0) return FloatData.ToArray();
        if (Int32Data.Count > 0) return Int32Data.Select(x => (float)x).ToArray();
        if (Int64Data.Count > 0) return Int64Data.Select(x => (float)x).ToArray();
        if (DoubleData.Count > 0) return DoubleData.Select(x => (float)x).ToArray();
        return n == 0 ? [] : throw new InvalidDataException($"Tensor '{Name}' has no float-readable data.");
    }

    /// <summary>Copy of this tensor under a new name; float tensors share the decoded float view.</summary>
    internal OnnxTensorData Renamed(string name)
    {
        var t = new OnnxTensorData { Name = name, DataType = DataType };
        t.Dims.AddRange(Dims);
        if (DataType == TypeFloat)
        {
            // Shape-only clones install the float view directly; it is never
            // written afterwards because float decode from raw bytes is a copy.
            t.SetFloats(AsFloats());
            return t;
        }
        // RawData is shared by reference, not copied. It is read under the lock so it cannot be
        // read while AsFloats is dropping it.
        lock (this) t.RawData = RawData;
        t.FloatData.AddRange(FloatData);
        t.Int32Data.AddRange(Int32Data);
        t.Int64Data.AddRange(Int64Data);
        t.StringData.AddRange(StringData);
        t.DoubleData.AddRange(DoubleData);
        t.UInt64Data.AddRange(UInt64Data);
        return t;
    }

    /// <summary>Decode as int64; truncates float-typed tensors.</summary>
    public long[] AsInt64s()
    {
        byte[] raw;
        float[] floats;
        // Take a consistent snapshot under the lock, then decode outside it.
        lock (this)
        {
            raw = RawData;
            floats = _floats;
        }
        // A float-backed tensor (a decoded float tensor, or a shape-only clone, whose
        // RawData is dropped) has no raw bytes left, so it must convert the float values.
        if (DataType == TypeFloat && floats is not null)
            return floats.Select(x => (long)x).ToArray();
        // When raw bytes are present, the typed lists are ignored. An undecoded FLOAT tensor lands
        // in the TypeFloat case here and is converted without caching the floats.
        if (raw is not null)
            switch (DataType)
            {
                case TypeInt32:
                    var i32 = new int[raw.Length / 4];
                    Buffer.BlockCopy(raw, 0, i32, 0, raw.Length);
                    return i32.Select(x => (long)x).ToArray();
                case TypeInt64:
                    var i64 = new long[raw.Length / 8];
                    Buffer.BlockCopy(raw, 0, i64, 0, raw.Length);
                    return i64;
                case TypeFloat:
                    var f = new float[raw.Length / 4];
                    Buffer.BlockCopy(raw, 0, f, 0, raw.Length);
                    // The cast truncates toward zero: -2.7f becomes -2.
                    return f.Select(x => (long)x).ToArray();
                default:
                    throw new NotSupportedException($"Tensor '{Name}': raw dtype {DataType} cannot be read as int64.");
            }
        else
        {
            // Int64Data takes precedence over Int32Data and FloatData.
            if (Int64Data.Count > 0) return Int64Data.ToArray();
            if (Int32Data.Count > 0) return Int32Data.Select(x => (long)x).ToArray();
            if (FloatData.Count > 0) return FloatData.Select(x => (long)x).ToArray();
        }

        return ElementCount() == 0
            ? []
            : throw new InvalidDataException($"Tensor '{Name}' has no int-readable data.");
    }
}

internal sealed class OnnxValueInfoData
{
    public string Name = "";
    public int ElementType;
    public int[] Shape;
}

internal sealed record OnnxNodeInfo(string OpType, string Name, IReadOnlyList<string> Inputs, IReadOnlyList<string> Outputs);
