/*
 * These helpers build ONNX ModelProto bytes directly as protobuf. Raw writes base-128 varints, and
 * Varint and Bytes prefix them with a field key (the field number shifted left 3, OR wire type 0
 * or 2). Str, Tensor, Int64Tensor, Attr, ValueInfo and Node nest these keys into messages, which
 * Model wraps in a graph. The detector is built entirely from constants: each output is a one-row
 * initializer, zero-padded to the full anchor count. The encoder averages the 3 colour channels
 * and multiplies them by a fixed 3x512 matrix, so equal mean colours give equal embeddings.
 */
using System.Text;

namespace SyreTo.Tests.Pipeline;

/// <summary>
/// Writes two tiny ONNX models with the input and output names the face stage expects: an
/// SCRFD-shaped detector that reports one face at the centre of a 640x480 image, and an
/// ArcFace-shaped encoder whose 512-d embedding is a fixed projection of the chip's mean colour.
/// The protobuf is written by hand (field numbers from onnx.proto).
/// </summary>
internal static class TinyOnnx
{
    public static void WriteDetector(string path)
    {
        var nodes = new List<byte[]>();
        var inits = new List<byte[]>();
        var outputs = new List<byte[]>();
        // mean(input) * 0 keeps the input in the graph without changing the scores.
        inits.Add(Tensor("zero", [], [0f]));
        // With no axes given and keepdims 0, ReduceMean collapses the whole input to a scalar.
        nodes.Add(Node("ReduceMean", ["input.1"], ["mean"], Attr("keepdims", 0)));
        nodes.Add(Node("Mul", ["mean", "zero"], ["nil"]));
        (string Score, string Box, string Kps, int Count)[] levels = [("443", "446", "449", 12800), ("468", "471", "474", 3200), ("493", "496", "499", 800)];
        foreach (var (score, box, kps, count) in levels)
        {
            // Stride 8: anchor 4880 is cell (40, 30), i.e. pixel (320, 240).
            int row = score == "443" ? 4880 : 0;
            // hit is 0 on the other two levels, so all of their outputs are zeros.
            float hit = score == "443" ? 1f : 0f;
            AddPadded(score + "_raw", [0.9f * hit], 1, row, count);
            nodes.Add(Node("Add", [score + "_raw", "nil"], [score]));
            // The distances are in stride units: 10 × 8 = 80 px around (320, 240) gives
            // (240,160)-(400,320), the box the face test checks.
            AddPadded(box, [10 * hit, 10 * hit, 10 * hit, 10 * hit], 4, row, count);
            // These are five (x, y) keypoint offsets in the same units, placed around the centre
            // anchor.
            AddPadded(kps, [-4 * hit, -3 * hit, 4 * hit, -3 * hit, 0, 0, -3 * hit, 4 * hit, 3 * hit, 4 * hit], 10, row, count);
            outputs.Add(ValueInfo(score, count, 1));
            outputs.Add(ValueInfo(box, count, 4));
            outputs.Add(ValueInfo(kps, count, 10));
        }
        // The input is declared as 1x3x640x640.
        File.WriteAllBytes(path, Model(nodes, inits, ValueInfo("input.1", 1, 3, 640, 640), outputs));

        // AddPadded stores the values as one 1 x width row, then pads the rows on axis 0 only. For
        // row 4880 and count 12800, it adds 4880 rows before and 7919 after, giving 12800 rows
        // with the values at index 4880.
        void AddPadded(string name, float[] values, int width, int row, int count)
        {
            inits.Add(Tensor(name + "_v", [1, width], values));
            inits.Add(Int64Tensor(name + "_p", [row, 0, count - row - 1, 0]));
            nodes.Add(Node("Pad", [name + "_v", name + "_p"], [name]));
        }
    }

    public static void WriteEncoder(string path)
    {
        // Filling with sin(i+1) gives fixed, varied weights, so the same input always yields the
        // same embedding.
        var weights = new float[3 * 512];
        for (int i = 0; i < weights.Length; i++)
            weights[i] = MathF.Sin(i + 1);
        var nodes = new List<byte[]>
        {
            Node("GlobalAveragePool", ["input.1"], ["pooled"]),
            Node("Flatten", ["pooled"], ["flat"], Attr("axis", 1)),
            Node("MatMul", ["flat", "w"], ["683"])
        };
        // The input is 1x3x112x112, and the single output is a 1x512 row.
        File.WriteAllBytes(path, Model(nodes, [Tensor("w", [3, 512], weights)], ValueInfo("input.1", 1, 3, 112, 112), [ValueInfo("683", 1, 512)]));
    }

    private static byte[] Model(List<byte[]> nodes, List<byte[]> inits, byte[] input, List<byte[]> outputs)
    {
        var graph = new List<byte[]>();
        graph.AddRange(nodes.Select(n => Bytes(1, n)));
        graph.Add(Bytes(2, Encoding.UTF8.GetBytes("tiny")));
        graph.AddRange(inits.Select(t => Bytes(5, t)));
        graph.Add(Bytes(11, input));
        graph.AddRange(outputs.Select(o => Bytes(12, o)));
        // In GraphProto, fields 1, 2, 5, 11 and 12 are node, name, initializer, input and output.
        // ModelProto gets ir_version 8 (field 1), the graph (field 7) and an opset import whose
        // version field 2 holds 13.
        return Concat(Varint(1, 8), Bytes(7, Concat([.. graph])), Bytes(8, Varint(2, 13)));
    }

    /// <summary>
    /// In NodeProto, fields 1, 2, 4 and 5 are input, output, op_type and attribute.
    /// </summary>
    private static byte[] Node(string op, string[] inputs, string[] outputs, params byte[][] attributes)
        => Concat([.. inputs.Select(i => Str(1, i)), .. outputs.Select(o => Str(2, o)), Str(4, op), .. attributes.Select(a => Bytes(5, a))]);

    /// <summary>
    /// Field 3 is the integer value, and type (field 20) is set to 2, meaning INT.
    /// </summary>
    private static byte[] Attr(string name, long value) => Concat(Str(1, name), Varint(3, (ulong)value), Varint(20, 2));

    /// <summary>
    /// These are dims (field 1), data_type 1 for FLOAT (field 2), name (field 8) and the values as
    /// raw_data (field 9).
    /// </summary>
    private static byte[] Tensor(string name, long[] dims, float[] values)
        => Concat([.. dims.Select(d => Varint(1, (ulong)d)), Varint(2, 1), Str(8, name), Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray())]);

    /// <summary>
    /// This is one dim equal to the value count, with data_type 7 for INT64.
    /// </summary>
    private static byte[] Int64Tensor(string name, long[] values)
        => Concat(Varint(1, (ulong)values.Length), Varint(2, 7), Str(8, name), Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray()));

    private static byte[] ValueInfo(string name, params long[] dims)
    {
        var shape = Concat([.. dims.Select(d => Bytes(1, Varint(1, (ulong)d)))]);
        var tensorType = Concat(Varint(1, 1), Bytes(2, shape));
        // ValueInfoProto holds the name plus a TypeProto, whose tensor_type carries elem_type
        // FLOAT and a shape made of one dim_value per dimension.
        return Concat(Str(1, name), Bytes(2, Bytes(1, tensorType)));
    }

    private static byte[] Str(int field, string value) => Bytes(field, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Wire type 2 is length-delimited: key, then length, then bytes. Field 7, for example, gets
    /// key 7&lt;&lt;3|2 = 58.
    /// </summary>
    private static byte[] Bytes(int field, byte[] value) => Concat(Raw((ulong)(field << 3 | 2)), Raw((ulong)value.Length), value);

    private static byte[] Varint(int field, ulong value) => Concat(Raw((ulong)(field << 3)), Raw(value));

    /// <summary>
    /// Raw writes the low 7 bits first and sets the high bit while more bytes follow. For example,
    /// 300 becomes 0xAC 0x02, and the do-while still writes one byte for 0.
    /// </summary>
    private static byte[] Raw(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            byte b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value != 0 ? (byte)(b | 0x80) : b);
        } while (value != 0);
        return [.. bytes];
    }

    private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
