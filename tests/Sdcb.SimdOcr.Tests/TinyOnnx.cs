/*
 * Builds ONNX models in memory from protobuf messages, so engine tests can feed small hand-made
 * graphs. Node and the attribute and tensor helpers make the graph parts. Build wraps them in a
 * graph with one declared input and one declared output and serializes the model to bytes.
 */
using Google.Protobuf;
using Onnx;

namespace Sdcb.SimdOcr.Tests;

/// <summary>Builds small ONNX graphs in memory with the protobuf classes the engine's reader uses.</summary>
internal static class TinyOnnx
{
    public static NodeProto Node(string op, string[] inputs, string[] outputs, params AttributeProto[] attributes)
    {
        // The node name joins the op type to the first output, so outputs must not be empty, and
        // two nodes of one op need different first outputs to get distinct names.
        var n = new NodeProto { OpType = op, Name = op + "_" + outputs[0] };
        n.Input.AddRange(inputs);
        n.Output.AddRange(outputs);
        n.Attribute.AddRange(attributes);
        return n;
    }

    public static AttributeProto Ints(string name, params long[] values)
    {
        // The attribute type is set explicitly to Ints; an AttributeProto does not infer it from
        // which field holds data.
        var a = new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints };
        a.Ints.AddRange(values);
        return a;
    }

    public static AttributeProto Int(string name, long value) => new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    public static AttributeProto Float(string name, float value) => new() { Name = name, Type = AttributeProto.Types.AttributeType.Float, F = value };

    public static AttributeProto Tensor(string name, TensorProto t) => new() { Name = name, Type = AttributeProto.Types.AttributeType.Tensor, T = t };

    public static TensorProto Floats(string name, long[] dims, float[] values)
    {
        // Data type 1 is float in the ONNX TensorProto enum. The values go in float_data, and
        // their count should equal the product of dims.
        var t = new TensorProto { Name = name, DataType = 1 };
        t.Dims.AddRange(dims);
        t.FloatData.AddRange(values);
        return t;
    }

    public static TensorProto Int64s(string name, params long[] values)
    {
        // Data type 7 is int64. The tensor is always one-dimensional, with its single dim equal to
        // the number of values.
        var t = new TensorProto { Name = name, DataType = 7 };
        t.Dims.Add(values.Length);
        t.Int64Data.AddRange(values);
        return t;
    }

    /// <summary>A model of opset 17 with one float input and one float output.</summary>
    public static byte[] Build(NodeProto[] nodes, string input, long[] inputShape, string output, params TensorProto[] initializers)
    {
        var g = new GraphProto { Name = "tiny" };
        g.Node.AddRange(nodes);
        g.Initializer.AddRange(initializers);
        g.Input.Add(Value(input, inputShape));
        // Value leaves Shape unset for null, so the output carries only its float element type.
        g.Output.Add(Value(output, null));
        // IR version 8 with opset 17 in the default domain; no producer or other metadata is set.
        var m = new ModelProto { IrVersion = 8, Graph = g };
        m.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 17 });
        return m.ToByteArray();
    }

    private static ValueInfoProto Value(string name, long[]? shape)
    {
        // ElemType 1 is float, so every declared input and output is a float tensor.
        var t = new TypeProto.Types.Tensor { ElemType = 1 };
        if (shape != null)
        {
            t.Shape = new TensorShapeProto();
            // Each dimension is a fixed DimValue; no symbolic dimensions are produced.
            foreach (long d in shape) t.Shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = d });
        }
        return new ValueInfoProto { Name = name, Type = new TypeProto { TensorType = t } };
    }
}
