// Stand-in for Sdcb.OpenVINO (not served here, and no OpenVINO runtime can be had). Only the members the
// head detector and the engines call. Inference is handed on to ONNX Runtime: the model file is read as
// ONNX whatever its name; OpenVINO IR (.xml/.bin) is not read by this stand-in. Inputs and outputs are
// taken in the model's order.
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Sdcb.OpenVINO;

public sealed class OVCore : IDisposable
{
    public static OVCore Shared { get; } = new();

    /// <summary>
    /// This stub returns a fixed list holding only CPU. The real OVCore asks the OpenVINO runtime
    /// which devices it can use.
    /// </summary>
    public IReadOnlyList<string> AvailableDevices { get; } = new[] { "CPU" };

    public Model ReadModel(string modelPath) => new(File.ReadAllBytes(modelPath));

    public CompiledModel CompileModel(Model model, string deviceName)
    {
        if (!AvailableDevices.Contains(deviceName))
            throw new ArgumentException($"device {deviceName} is not available", nameof(deviceName));
        return new CompiledModel(new InferenceSession(model.Bytes));
    }

    /// <summary>
    /// This Dispose is empty in the stub, whereas the real OVCore releases its native OpenVINO core
    /// handle.
    /// </summary>
    public void Dispose() { }
}

public sealed class Model : IDisposable
{
    internal byte[] Bytes { get; }
    internal Model(byte[] bytes) => Bytes = bytes;
    public void Dispose() { }
}

public sealed class CompiledModel : IDisposable
{
    private readonly InferenceSession _session;
    internal CompiledModel(InferenceSession session) => _session = session;
    public InferRequest CreateInferRequest() => new(_session);
    public void Dispose() => _session.Dispose();
}

public sealed class Shape
{
    public int[] Dimensions { get; }
    public Shape(params int[] dimensions) => Dimensions = dimensions;
}

public sealed class Tensor : IDisposable
{
    private readonly float[] _data;
    public Shape Shape { get; }

    private Tensor(float[] data, Shape shape)
    {
        _data = data;
        Shape = shape;
    }

    public static Tensor FromArray<T>(T[] data, Shape shape) where T : unmanaged =>
        data is float[] floats ? new Tensor(floats, shape) : throw new NotSupportedException("only float tensors");

    public Span<T> GetData<T>() where T : unmanaged => MemoryMarshal.Cast<float, T>(_data.AsSpan());

    internal DenseTensor<float> ToOnnx() => new(_data, Shape.Dimensions);

    internal static Tensor FromOnnx(DenseTensor<float> tensor) =>
        new(tensor.Buffer.ToArray(), new Shape(tensor.Dimensions.ToArray()));

    public void Dispose() { }
}

public sealed class InferRequest : IDisposable
{
    private readonly InferenceSession _session;
    private readonly Dictionary<int, Tensor> _inputs = new();
    private Tensor[] _outputs = Array.Empty<Tensor>();

    internal InferRequest(InferenceSession session)
    {
        _session = session;
        Inputs = new TensorSlots(i => _inputs[i], (i, t) => _inputs[i] = t);
        Outputs = new TensorSlots(i => _outputs[i], (_, _) => throw new NotSupportedException());
    }

    public TensorSlots Inputs { get; }
    public TensorSlots Outputs { get; }

    public void Run()
    {
        var inputs = _session.InputNames.Select((name, i) => NamedOnnxValue.CreateFromTensor(name, _inputs[i].ToOnnx())).ToList();
        using var results = _session.Run(inputs);
        _outputs = _session.OutputNames
            .Select(name => Tensor.FromOnnx((DenseTensor<float>)results.First(r => r.Name == name).AsTensor<float>()))
            .ToArray();
    }

    public void Dispose() { }
}

public sealed class TensorSlots
{
    private readonly Func<int, Tensor> _get;
    private readonly Action<int, Tensor> _set;
    internal TensorSlots(Func<int, Tensor> get, Action<int, Tensor> set) => (_get, _set) = (get, set);

    public Tensor this[int index]
    {
        get => _get(index);
        set => _set(index, value);
    }
}
