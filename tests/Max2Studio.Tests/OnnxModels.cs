/*
 * Builds small ONNX model files by writing the protobuf encoding by hand, with no protobuf
 * library. Each public method nests Node, Initializer, Input and Output bytes into a graph, then
 * Save wraps that graph in a model and writes it to disk, returning the path. Every message is
 * either a varint field or a length-prefixed field, built from Key and RawVarint. Concat joins the
 * pieces.
 */
using System.Text;

namespace Max2Studio.Tests;

/// <summary>
/// Tiny ONNX models written as protobuf bytes, standing in for the pinned weights that can't be
/// had here. Height and width are symbolic, so any frame size runs.
/// </summary>
public static class OnnxModels
{
    /// <summary>Restore model, scale 1: y = x · 0.5.</summary>
    public static string Halve(string dir) => Save(dir, "halve.onnx", Graph(
        Node("Mul", new[] { "x", "half" }, "y"),
        Initializer("half", 1, new long[0], Floats(0.5f)),
        Input("x", 3), Output("y")));

    /// <summary>Restore model, scale 4: nearest-neighbour 4x upscale.</summary>
    public static string Upscale4(string dir) => Save(dir, "up4.onnx", Graph(
        Node("Resize", new[] { "x", "", "scales" }, "y"),
        Initializer("scales", 1, new long[] { 4 }, Floats(1, 1, 4, 4)),
        Input("x", 3), Output("y")));

    /// <summary>RIFE with separate inputs: img0 + (img1 − img0) · t.</summary>
    public static string Lerp(string dir) => Save(dir, "lerp.onnx", Graph(
        Concat(Node("Sub", new[] { "img1", "img0" }, "d"), Node("Mul", new[] { "d", "timestep" }, "m"), Node("Add", new[] { "img0", "m" }, "y")),
        new byte[0], Concat(Input("img0", 3), Input("img1", 3), Input("timestep", 1, fixedHw: true)), Output("y")));

    /// <summary>RIFE with one 7-channel input: returns its first frame.</summary>
    public static string FirstOf7(string dir) => Save(dir, "first7.onnx", Graph(
        Node("Slice", new[] { "x", "starts", "ends", "axes" }, "y"),
        Concat(Initializer("starts", 7, new long[] { 1 }, Longs(0)), Initializer("ends", 7, new long[] { 1 }, Longs(3)),
               Initializer("axes", 7, new long[] { 1 }, Longs(1))),
        Input("x", 7), Output("y")));

    private static string Save(string dir, string name, byte[] graph)
    {
        // ModelProto fields: 1 is the IR version (7), 2 the producer name, 7 the graph, and 8 an
        // opset import whose domain is empty and whose version is 13.
        var model = Concat(Varint(1, 7), Bytes(2, Encoding.UTF8.GetBytes("m2s-tests")), Bytes(7, graph),
                           Bytes(8, Concat(Bytes(1, new byte[0]), Varint(2, 13))));
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, model);
        return path;
    }

    private static byte[] Graph(byte[] nodes, byte[] inits, byte[] inputs, byte[] output) =>
        Concat(nodes, Bytes(2, Encoding.UTF8.GetBytes("g")), inits, inputs, output);

    private static byte[] Node(string op, string[] inputs, string output) =>
        Bytes(1, Concat(inputs.Select(i => Bytes(1, Encoding.UTF8.GetBytes(i))).Concat(new[] {
            Bytes(2, Encoding.UTF8.GetBytes(output)), Bytes(4, Encoding.UTF8.GetBytes(op)) }).ToArray()));

    private static byte[] Initializer(string name, int dataType, long[] dims, byte[] data) =>
        Bytes(5, Concat(dims.Select(d => Varint(1, d)).Concat(new[] {
            Varint(2, dataType), Bytes(8, Encoding.UTF8.GetBytes(name)), Bytes(9, data) }).ToArray()));

    /// <summary>A float tensor [1, channels, h, w] (or [1, 1, 1, 1] for a timestep).</summary>
    private static byte[] Input(string name, int channels, bool fixedHw = false) => Bytes(11, ValueInfo(name, channels, fixedHw));

    private static byte[] Output(string name) => Bytes(12, ValueInfo(name, 3, false));

    /// <summary>
    /// ValueInfoProto: the name is field 1, and the type is field 2, holding a tensor type (field
    /// 1) with float element type 1 and a shape. Each dimension is either a fixed value (dim_value,
    /// field 1) or the symbol "h" or "w" (dim_param, field 2).
    /// </summary>
    private static byte[] ValueInfo(string name, int channels, bool fixedHw)
    {
        byte[] Dim(long v) => Bytes(1, Varint(1, v));
        byte[] Sym(string s) => Bytes(1, Bytes(2, Encoding.UTF8.GetBytes(s)));
        var shape = Concat(Dim(1), Dim(channels), fixedHw ? Dim(1) : Sym("h"), fixedHw ? Dim(1) : Sym("w"));
        return Concat(Bytes(1, Encoding.UTF8.GetBytes(name)), Bytes(2, Bytes(1, Concat(Varint(1, 1), Bytes(2, shape)))));
    }

    private static byte[] Floats(params float[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();

    private static byte[] Longs(params long[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>
    /// Wire type 0, a bare varint. A negative value would cast to a large ulong and take ten bytes.
    /// </summary>
    private static byte[] Varint(int field, long value) => Concat(Key(field, 0), RawVarint((ulong)value));

    /// <summary>
    /// Wire type 2: the key, then the length as a varint, then the bytes. An empty array gives just
    /// the key and a zero length.
    /// </summary>
    private static byte[] Bytes(int field, byte[] data) => Concat(Key(field, 2), RawVarint((ulong)data.Length), data);

    /// <summary>
    /// A protobuf key is the field number shifted left 3 bits, with the wire type in the low bits;
    /// for example field 11 with wire type 2 gives 90.
    /// </summary>
    private static byte[] Key(int field, int wire) => RawVarint((ulong)(field << 3 | wire));

    private static byte[] RawVarint(ulong v)
    {
        var b = new List<byte>();
        // Writes 7 bits per byte, lowest first, and sets the high bit while more bytes follow. For
        // 300: 300 & 0x7f is 44, so 0xAC is written with the flag set; then 2 is left and is
        // written as 0x02. The do loop makes zero encode as one 0x00 byte.
        do { byte x = (byte)(v & 0x7f); v >>= 7; b.Add(v != 0 ? (byte)(x | 0x80) : x); } while (v != 0);
        return b.ToArray();
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
