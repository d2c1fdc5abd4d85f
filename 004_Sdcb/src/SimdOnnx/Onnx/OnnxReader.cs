using System.Collections.Concurrent;
using Google.Protobuf;
using Proto = global::Onnx;

namespace Sdcb.SimdOnnx.Onnx;

/// <summary>A parsed ONNX model with the graph rewrites of <see cref="OnnxRewrites"/> applied.
/// The protobuf is decoded by the OnnxSharp package and copied into these classes.</summary>
internal sealed class OnnxModel
{
    private readonly ConcurrentDictionary<string, float[]> _interned = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (float[] A, float[]? B, float[] R)> _derived = new(StringComparer.Ordinal);

    private OnnxModel(OnnxGraphData graph, int opset) => (Graph, Opset) = (graph, opset);

    public OnnxGraphData Graph { get; }

    /// <summary>Version of the default ("" or "ai.onnx") operator set; 0 when not declared.</summary>
    public int Opset { get; }

    public static OnnxModel Load(ReadOnlySpan<byte> source)
    {
        byte[] bytes = source.ToArray();
        return From(Parse(() => Proto.ModelProto.Parser.ParseFrom(bytes)));
    }

    public static OnnxModel Load(Stream source)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var ms = new MemoryStream();
        source.CopyTo(ms);
        if (ms.Length == 0) throw new InvalidDataException("ONNX model is empty.");
        return From(Parse(() => Proto.ModelProto.Parser.ParseFrom(ms.ToArray())));
    }

    private static Proto.ModelProto Parse(Func<Proto.ModelProto> parse)
    {
        try { return parse(); }
        catch (InvalidProtocolBufferException e) { throw new InvalidDataException("Not a valid ONNX model: " + e.Message, e); }
    }

    /// <summary>One shared array per key, so plans compiled for other shapes reuse a constant.</summary>
    public float[] Intern(string key, float[] values)
    {
        var kept = _interned.GetOrAdd(key, values);
        if (ReferenceEquals(kept, values) || kept.AsSpan().SequenceEqual(values)) return kept;
        _interned[key] = values;
        return values;
    }

    /// <summary>A constant computed once from <paramref name="a"/> and <paramref name="b"/>; recomputed
    /// when the key is asked with other source arrays.</summary>
    public float[] Derive(string key, float[] a, float[]? b, Func<float[]> compute)
    {
        if (_derived.TryGetValue(key, out var d) && ReferenceEquals(d.A, a) && ReferenceEquals(d.B, b)) return d.R;
        float[] r = compute();
        _derived[key] = (a, b, r);
        return r;
    }

    private static OnnxModel From(Proto.ModelProto m)
    {
        if (m.Graph == null) throw new InvalidDataException("ONNX model has no graph.");
        int opset = 0;
        foreach (var o in m.OpsetImport)
            if (o.Domain is "" or "ai.onnx") opset = checked((int)o.Version);
        var pg = m.Graph;
        var g = new OnnxGraphData();
        foreach (var t in pg.Initializer) g.Initializers.Add(Tensor(t));
        foreach (var v in pg.Input) g.Inputs.Add(ValueInfo(v));
        foreach (var v in pg.Output) g.Outputs.Add(ValueInfo(v));
        foreach (var n in pg.Node)
        {
            var nd = new OnnxNodeData { OpType = n.OpType, Name = n.Name };
            nd.Inputs.AddRange(n.Input);
            nd.Outputs.AddRange(n.Output);
            foreach (var a in n.Attribute)
            {
                var ad = new OnnxAttributeData { Name = a.Name, Float = a.F, Int = a.I, String = a.S.ToStringUtf8(), Tensor = a.T == null ? null : Tensor(a.T) };
                ad.Floats.AddRange(a.Floats);
                ad.Ints.AddRange(a.Ints);
                nd.Attributes.Add(ad);
            }
            g.Nodes.Add(nd);
        }

        var init = new Dictionary<string, OnnxTensorData>(StringComparer.Ordinal);
        foreach (var t in g.Initializers) init[t.Name] = t;
        OnnxRewrites.Apply(g, init);
        // Rewrites add tensors to init only; keep those a node or a graph input still names.
        var used = new HashSet<string>(g.Nodes.SelectMany(n => n.Inputs).Concat(g.Inputs.Select(i => i.Name)), StringComparer.Ordinal);
        g.Initializers.Clear();
        g.Initializers.AddRange(init.Values.Where(t => used.Contains(t.Name)));
        return new OnnxModel(g, opset);
    }

    private static OnnxTensorData Tensor(Proto.TensorProto t)
    {
        var d = new OnnxTensorData { Name = t.Name, DataType = t.DataType };
        d.Dims.AddRange(t.Dims);
        if (!t.RawData.IsEmpty) d.RawData = t.RawData.ToByteArray();
        d.FloatData.AddRange(t.FloatData);
        d.Int32Data.AddRange(t.Int32Data);
        d.Int64Data.AddRange(t.Int64Data);
        d.DoubleData.AddRange(t.DoubleData);
        d.UInt64Data.AddRange(t.Uint64Data);
        foreach (var s in t.StringData) d.StringData.Add(s.ToByteArray());
        if (t.DataLocation == Proto.TensorProto.Types.DataLocation.External)
            throw new NotSupportedException($"Tensor '{t.Name}': external data is not supported.");
        return d;
    }

    private static OnnxValueInfoData ValueInfo(Proto.ValueInfoProto v)
    {
        var r = new OnnxValueInfoData { Name = v.Name };
        if (v.Type?.TensorType is { } tt)
        {
            r.ElementType = tt.ElemType;
            // A symbolic or missing dimension is read as -1.
            if (tt.Shape != null)
                r.Shape = tt.Shape.Dim.Select(d => d.ValueCase == Proto.TensorShapeProto.Types.Dimension.ValueOneofCase.DimValue ? checked((int)d.DimValue) : -1).ToArray();
        }
        return r;
    }
}

internal sealed class OnnxGraphData
{
    public List<OnnxNodeData> Nodes { get; } = new();
    public List<OnnxTensorData> Initializers { get; } = new();
    public List<OnnxValueInfoData> Inputs { get; } = new();
    public List<OnnxValueInfoData> Outputs { get; } = new();
}

internal sealed class OnnxNodeData
{
    public string OpType = "";
    public string Name = "";
    public List<string> Inputs { get; } = new();
    public List<string> Outputs { get; } = new();
    public List<OnnxAttributeData> Attributes { get; } = new();

    public OnnxAttributeData? Attr(string name)
    {
        foreach (var a in Attributes) if (a.Name == name) return a;
        return null;
    }

    public long IntAttr(string name, long fallback) => Attr(name) is { } a ? a.Int : fallback;
    public float FloatAttr(string name, float fallback) => Attr(name) is { } a ? a.Float : fallback;
    /// <summary>An absent attribute gives an empty array.</summary>
    public long[] IntsAttr(string name) => Attr(name)?.Ints.ToArray() ?? [];
    public string StringAttr(string name, string fallback) => Attr(name) is { } a ? a.String : fallback;
}

internal sealed class OnnxAttributeData
{
    public string Name = "";
    public float Float;
    public long Int;
    public string String = "";
    public OnnxTensorData? Tensor;
    public List<float> Floats { get; } = new();
    public List<long> Ints { get; } = new();
}
