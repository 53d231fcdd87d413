/*
 * Builds ONNX model files by hand-encoding protobuf, so the detection tests can run real inference
 * without shipped weights. Write gathers graph nodes and float or int64 initializers through local
 * helpers and appends the output stage for the chosen format. It then wraps the graph in a model
 * that declares IR version 8 and opset 13. Msg produces each nested message by running a build
 * action on a fresh Writer and returning its bytes for embedding as a length-delimited field.
 */
using System.Text;

namespace Tests;

/// <summary>
/// Writes tiny ONNX models of the real models' shapes whose outputs are computed from the image:
/// the bright pixels (channel mean over a threshold) give one box, centred on their centroid with the
/// side of a square of their count, scored count / (count + 100).
/// </summary>
public static class TestModels
{
    /// <summary>DamoYOLO head model: input 1x3x480x480 (0..255); cls_scores 1x1x1, bbox_preds 1x1x4.</summary>
    public static string Head(string path) => Write(path, 480, 200f, yolo: false);

    /// <summary>YOLO26: input 1x3x640x640 (0..1); output 1x300x6 rows x1, y1, x2, y2, score, class.</summary>
    public static string Yolo26(string path) => Write(path, 640, 0.78f, yolo: true);

    /// <summary>
    /// threshold is compared with the channel mean in the model's own input scale: 200 of 0..255
    /// for the head model, 0.78 of 0..1 for YOLO26. size sets the square input side and the length
    /// of the coordinate tables.
    /// </summary>
    static string Write(string path, int size, float threshold, bool yolo)
    {
        var nodes = new List<byte[]>();
        var inits = new List<byte[]>();
        // NodeProto fields: 1 inputs, 2 output, 4 op type, 5 attributes. Nodes are written in the
        // order added, which here already puts every producer before its users.
        void Node(string op, string[] inputs, string output, params byte[][] attrs) => nodes.Add(Msg(w =>
        {
            foreach (var i in inputs) w.Str(1, i);
            w.Str(2, output);
            w.Str(4, op);
            foreach (var a in attrs) w.Bytes(5, a);
        }));
        // TensorProto fields: 1 dims, 2 data type (1 is float), 8 name, 9 raw data bytes.
        void Const(string name, long[] dims, float[] values) => inits.Add(Msg(w =>
        {
            foreach (var d in dims) w.Int(1, d);
            w.Int(2, 1);
            w.Str(8, name);
            w.Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray());
        }));
        // A one-dimensional int64 tensor (data type 7), used as a Reshape target shape.
        void ConstLong(string name, long[] values) => inits.Add(Msg(w =>
        {
            w.Int(1, values.Length);
            w.Int(2, 7);
            w.Str(8, name);
            w.Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray());
        }));
        // AttributeProto builders: field 20 is the attribute type, 7 for a list of ints in field 8
        // and 2 for a single int in field 3.
        byte[] Ints(string name, params long[] v) => Msg(w => { w.Str(1, name); foreach (var x in v) w.Int(8, x); w.Int(20, 7); });
        byte[] Int(string name, long v) => Msg(w => { w.Str(1, name); w.Int(3, v); w.Int(20, 2); });

        Const("thr", new long[] { 1 }, new[] { threshold });
        // Pixel-centre coordinates i + 0.5, shaped to broadcast along the width (xs) or the height
        // (ys) against the 1x1xHxW mask.
        Const("xs", new long[] { 1, 1, 1, size }, Enumerable.Range(0, size).Select(i => i + 0.5f).ToArray());
        Const("ys", new long[] { 1, 1, size, 1 }, Enumerable.Range(0, size).Select(i => i + 0.5f).ToArray());
        // eps keeps cx and cy finite when no pixel is bright. Count is then 0, the box collapses
        // to a point and the score is 0.
        Const("eps", new long[] { 1 }, new[] { 1e-6f });
        Const("hundred", new long[] { 1 }, new[] { 100f });
        Const("two", new long[] { 1 }, new[] { 2f });
        // The channel mean gives a 1x1xHxW grey image. A pixel is bright when its mean exceeds
        // thr, and Cast with to = 1 turns the mask into floats.
        Node("ReduceMean", new[] { "images" }, "grey", Ints("axes", 1), Int("keepdims", 1));
        Node("Greater", new[] { "grey", "thr" }, "bright");
        Node("Cast", new[] { "bright" }, "mask", Int("to", 1));
        // With no axes input, opset 13 ReduceSum sums every axis, giving the bright-pixel count
        // and the coordinate sums as single values.
        Node("ReduceSum", new[] { "mask" }, "count", Int("keepdims", 1));
        Node("Mul", new[] { "mask", "xs" }, "mx");
        Node("Mul", new[] { "mask", "ys" }, "my");
        Node("ReduceSum", new[] { "mx" }, "sx", Int("keepdims", 1));
        Node("ReduceSum", new[] { "my" }, "sy", Int("keepdims", 1));
        Node("Add", new[] { "count", "eps" }, "den");
        Node("Div", new[] { "sx", "den" }, "cx");
        Node("Div", new[] { "sy", "den" }, "cy");
        // The box is a square of area count centred on the centroid. A 40x40 blob at model scale
        // gives count 1600, side 40 and score 1600 / 1700 ≈ 0.94.
        Node("Sqrt", new[] { "count" }, "side");
        Node("Div", new[] { "side", "two" }, "half");
        Node("Sub", new[] { "cx", "half" }, "x1");
        Node("Sub", new[] { "cy", "half" }, "y1");
        Node("Add", new[] { "cx", "half" }, "x2");
        Node("Add", new[] { "cy", "half" }, "y2");
        Node("Add", new[] { "count", "hundred" }, "cnt100");
        Node("Div", new[] { "count", "cnt100" }, "score");

        string input = "images";
        List<(string Name, long[] Dims)> outputs;
        if (yolo)
        {
            // The six scalars are concatenated on axis 0 and reshaped into one 1x1x6 row. That row
            // is padded with 299 zero rows to 1x300x6, so every other row scores 0.
            Const("cls", new long[] { 1, 1, 1, 1 }, new[] { 0f });
            Const("zeros", new long[] { 1, 299, 6 }, new float[299 * 6]);
            ConstLong("row", new long[] { 1, 1, 6 });
            Node("Concat", new[] { "x1", "y1", "x2", "y2", "score", "cls" }, "flat", Int("axis", 0));
            Node("Reshape", new[] { "flat", "row" }, "first");
            Node("Concat", new[] { "first", "zeros" }, "output0", Int("axis", 1));
            outputs = new() { ("output0", new long[] { 1, 300, 6 }) };
        }
        else
        {
            // The score becomes 1x1x1 and the four corners a 1x1x4 box, one prediction with one
            // class.
            ConstLong("scoreShape", new long[] { 1, 1, 1 });
            ConstLong("boxShape", new long[] { 1, 1, 4 });
            Node("Reshape", new[] { "score", "scoreShape" }, "cls_scores");
            Node("Concat", new[] { "x1", "y1", "x2", "y2" }, "flat", Int("axis", 0));
            Node("Reshape", new[] { "flat", "boxShape" }, "bbox_preds");
            outputs = new() { ("cls_scores", new long[] { 1, 1, 1 }), ("bbox_preds", new long[] { 1, 1, 4 }) };
        }

        // Builds a ValueInfoProto with a float tensor type (elem type 1) and fixed dims; it
        // declares the graph's input and outputs.
        byte[] ValueInfo(string name, long[] dims) => Msg(w =>
        {
            w.Str(1, name);
            w.Bytes(2, Msg(t => t.Bytes(1, Msg(tt =>
            {
                tt.Int(1, 1);
                tt.Bytes(2, Msg(s => { foreach (var d in dims) s.Bytes(1, Msg(dm => dm.Int(1, d))); }));
            }))));
        });
        // GraphProto fields: 1 nodes, 2 name, 5 initializers, 11 inputs, 12 outputs.
        var graph = Msg(w =>
        {
            foreach (var n in nodes) w.Bytes(1, n);
            w.Str(2, "test");
            foreach (var i in inits) w.Bytes(5, i);
            w.Bytes(11, ValueInfo(input, new long[] { 1, 3, size, size }));
            foreach (var (name, dims) in outputs) w.Bytes(12, ValueInfo(name, dims));
        });
        // ModelProto: field 1 is IR version 8, field 7 the graph, and field 8 an opset import for
        // the default domain at version 13.
        File.WriteAllBytes(path, Msg(w =>
        {
            w.Int(1, 8);
            w.Bytes(7, graph);
            w.Bytes(8, Msg(o => { o.Str(1, ""); o.Int(2, 13); }));
        }));
        return path;
    }

    // minimal protobuf writer
    sealed class Writer
    {
        public readonly MemoryStream S = new();
        /// <summary>
        /// Base-128 varint: seven bits per byte, low bits first, with the high bit set on every
        /// byte but the last. Longs are cast to ulong, and every value written here is
        /// non-negative.
        /// </summary>
        void Varint(ulong v) { while (v >= 0x80) { S.WriteByte((byte)(v | 0x80)); v >>= 7; } S.WriteByte((byte)v); }
        /// <summary>
        /// The tag is field &lt;&lt; 3 with wire type 0, a varint.
        /// </summary>
        public void Int(int field, long v) { Varint((ulong)field << 3); Varint((ulong)v); }
        /// <summary>
        /// Wire type 2: a length prefix followed by the bytes, used for strings and nested
        /// messages.
        /// </summary>
        public void Bytes(int field, byte[] b) { Varint(((ulong)field << 3) | 2); Varint((ulong)b.Length); S.Write(b); }
        public void Str(int field, string s) => Bytes(field, Encoding.UTF8.GetBytes(s));
    }

    /// <summary>
    /// Builds one message on its own so its length is known before it is embedded.
    /// </summary>
    static byte[] Msg(Action<Writer> build)
    {
        var w = new Writer();
        build(w);
        return w.S.ToArray();
    }
}
