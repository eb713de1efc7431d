// Построитель графов ONNX для моделей-заглушек (типы Onnx.* пакета OnnxSharp, только стандартные операторы)
using Google.Protobuf;
using Onnx;

namespace Weights;

/// <summary>
/// Collects nodes, initializers, inputs and outputs into one GraphProto. Each Op, Const or Ints
/// call returns a generated tensor name ("t" or "c" plus a shared counter), so calls nest into
/// expressions. Comparison helpers cast their results to float. Save wraps the graph in a
/// ModelProto with IR version 8 and opset 18.
/// </summary>
public sealed class OnnxGraph
{
    public const int Float = 1, Int64 = 7, Bool = 9;
    readonly GraphProto _graph = new() { Name = "stand_in" };
    int _count;

    /// <summary>Вход графа; размерность 0 и меньше — символьная (N)</summary>
    public string Input(string name, int type, params long[] dims)
    {
        _graph.Input.Add(Value(name, type, dims));
        return name;
    }

    public void Output(string name, int type, params long[] dims) => _graph.Output.Add(Value(name, type, dims));

    /// <summary>Узел с одним выходом; атрибуты: long, float, string, long[], float[] или TensorProto</summary>
    public string Op(string op, string[] inputs, params (string Name, object Value)[] attributes)
    {
        var node = new NodeProto { OpType = op, Name = $"n{_count}" };
        node.Input.AddRange(inputs);
        var output = $"t{_count++}";
        node.Output.Add(output);
        foreach (var (name, value) in attributes)
        {
            var a = new AttributeProto { Name = name };
            switch (value)
            {
                case long i: a.Type = AttributeProto.Types.AttributeType.Int; a.I = i; break;
                case int i: a.Type = AttributeProto.Types.AttributeType.Int; a.I = i; break;
                case float f: a.Type = AttributeProto.Types.AttributeType.Float; a.F = f; break;
                case string str: a.Type = AttributeProto.Types.AttributeType.String; a.S = ByteString.CopyFromUtf8(str); break;
                case long[] ints: a.Type = AttributeProto.Types.AttributeType.Ints; a.Ints.AddRange(ints); break;
                case float[] floats: a.Type = AttributeProto.Types.AttributeType.Floats; a.Floats.AddRange(floats); break;
                case TensorProto t: a.Type = AttributeProto.Types.AttributeType.Tensor; a.T = t; break;
                default: throw new ArgumentException(name);
            }
            node.Attribute.Add(a);
        }
        _graph.Node.Add(node);
        return output;
    }

    public string Op(string op, params string[] inputs) => Op(op, inputs, []);

    /// <summary>Константа float (хранится в графе как инициализатор)</summary>
    public string Const(float[] values, params long[] dims)
    {
        var t = new TensorProto { Name = $"c{_count++}", DataType = Float };
        t.Dims.AddRange(dims);
        t.RawData = ByteString.CopyFrom(values.SelectMany(BitConverter.GetBytes).ToArray());
        _graph.Initializer.Add(t);
        return t.Name;
    }

    public string Const(float value) => Const([value]);

    public string Ints(params long[] values)
    {
        var t = new TensorProto { Name = $"c{_count++}", DataType = Int64 };
        t.Dims.Add(values.Length);
        t.Int64Data.AddRange(values);
        _graph.Initializer.Add(t);
        return t.Name;
    }

    // Частые сочетания
    public string Add(string a, string b) => Op("Add", a, b);
    public string Sub(string a, string b) => Op("Sub", a, b);
    public string Mul(string a, string b) => Op("Mul", a, b);
    public string Div(string a, string b) => Op("Div", a, b);
    public string Max(string a, string b) => Op("Max", a, b);
    public string Min(string a, string b) => Op("Min", a, b);
    public string Neg(string a) => Op("Neg", a);
    public string ToFloat(string a) => Op("Cast", [a], ("to", (long)Float));
    public string Less(string a, string b) => ToFloat(Op("Less", a, b));
    public string Greater(string a, string b) => ToFloat(Op("Greater", a, b));
    public string Equal(string a, string b) => ToFloat(Op("Equal", a, b));
    public string Reshape(string a, params long[] shape) => Op("Reshape", a, Ints(shape));
    public string ReduceMax(string a, params long[] axes) => Op("ReduceMax", [a, Ints(axes)], ("keepdims", 1L));
    public string ReduceMin(string a, params long[] axes) => Op("ReduceMin", [a, Ints(axes)], ("keepdims", 1L));
    public string ReduceSum(string a, params long[] axes) => Op("ReduceSum", [a, Ints(axes)], ("keepdims", 1L));
    public string CumSum(string a, long axis) => Op("CumSum", a, Ints(axis));
    public string Slice(string a, long axis, long start, long end) => Op("Slice", a, Ints(start), Ints(end), Ints(axis));

    /// <summary>Максимум по окну (kh, kw) с шагом 1 без изменения размера (вход N x C x H x W)</summary>
    public string MaxPool(string a, long kh, long kw) =>
        Op("MaxPool", [a], ("kernel_shape", new[] { kh, kw }), ("pads", new[] { kh / 2, kw / 2, (kh - 1) / 2, (kw - 1) / 2 }));

    public string MinPool(string a, long kh, long kw) => Neg(MaxPool(Neg(a), kh, kw));

    /// <summary>Выборка изображения [N,C,H,W] в точках (x, y) — пиксели, тензоры [N,H',W']; вне изображения — ноль</summary>
    public string Sample(string image, string x, string y, long width, long height, string mode)
    {
        // With align_corners, pixel 0 maps to −1 and pixel size−1 maps to 1.
        string Unit(string a, long size) => Op("Unsqueeze", Sub(Mul(a, Const(2f / (size - 1))), Const(1f)), Ints(3));
        // Adding y·0 to x, and x·0 to y, broadcasts both coordinates to one shape before they are
        // concatenated.
        var grid = Op("Concat", [Unit(Add(x, Mul(y, Const(0f))), width), Unit(Add(y, Mul(x, Const(0f))), height)], ("axis", 3L));
        return Op("GridSample", [image, grid], ("mode", mode), ("padding_mode", "zeros"), ("align_corners", 1L));
    }

    /// <summary>Сдвиг по оси на одну позицию вперёд, в начало — ноль (x[i-1])</summary>
    public string Previous(string a, long axis, long length, long[] zeroShape) =>
        Op("Concat", [Const(new float[zeroShape.Aggregate(1L, (p, d) => p * d)], zeroShape), Slice(a, axis, 0, length - 1)], ("axis", axis));

    public void Save(string path)
    {
        var model = new ModelProto { IrVersion = 8, ProducerName = "stand-in", Graph = _graph };
        model.OpsetImport.Add(new OperatorSetIdProto { Version = 18 });
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, model.ToByteArray());
    }

    static ValueInfoProto Value(string name, int type, long[] dims)
    {
        var shape = new TensorShapeProto();
        for (var i = 0; i < dims.Length; i++)
            shape.Dim.Add(dims[i] > 0 ? new TensorShapeProto.Types.Dimension { DimValue = dims[i] } : new TensorShapeProto.Types.Dimension { DimParam = i == 0 ? "N" : $"d{i}" });
        return new ValueInfoProto
        {
            Name = name,
            Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = type, Shape = shape } }
        };
    }
}
