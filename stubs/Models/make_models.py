#!/usr/bin/env python3
# Stand-in for the app's trained ONNX models: writes untrained, fixed-weight placeholder graphs
# (avocado_model.onnx, avocado_damage_model.onnx, face_embedder.onnx) with the inputs and outputs
# the app's loading code expects. Each computes its answer from the picture, so the same picture
# always gives the same answer. Standard library only: the ONNX ModelProto is protobuf-encoded by hand.
import os, struct

def varint(n):
    out = b""
    n &= (1 << 64) - 1
    while True:
        b, n = n & 0x7F, n >> 7
        if n:
            out += bytes([b | 0x80])
        else:
            return out + bytes([b])

def key(field, wire): return varint(field << 3 | wire)
def vint(field, n): return key(field, 0) + varint(n)
def vlen(field, data):
    data = data.encode() if isinstance(data, str) else data
    return key(field, 2) + varint(len(data)) + data

# AttributeProto: name 1, f 2, i 3, ints 8, type 20 (FLOAT 1, INT 2, INTS 7)
def attr_i(name, v): return vlen(5, vlen(1, name) + vint(3, v) + vint(20, 2))
def attr_ints(name, vs): return vlen(5, vlen(1, name) + b"".join(vint(8, v) for v in vs) + vint(20, 7))

# NodeProto: input 1, output 2, op_type 4, attribute 5
def node(op, ins, outs, *attrs):
    return vlen(1, b"".join(vlen(1, i) for i in ins) + b"".join(vlen(2, o) for o in outs)
                + vlen(4, op) + b"".join(attrs))

# TensorProto: dims 1, data_type 2 (FLOAT 1, INT64 7), name 8, raw_data 9
def init(name, dims, values, int64=False):
    raw = struct.pack("<%d%s" % (len(values), "q" if int64 else "f"), *values)
    return vlen(5, b"".join(vint(1, d) for d in dims) + vint(2, 7 if int64 else 1) + vlen(8, name) + vlen(9, raw))

# ValueInfoProto: name 1, type 2 -> TypeProto.tensor_type 1 -> elem_type 1, shape 2 -> dim 1 -> dim_value 1
def value(field, name, dims):
    shape = b"".join(vlen(1, vint(1, d)) for d in dims)
    return vlen(field, vlen(1, name) + vlen(2, vlen(1, vint(1, 1) + vlen(2, shape))))

def model(path, name, inp, out, body):
    graph = body + vlen(2, name) + value(11, *inp) + value(12, *out)
    # ir_version 1, producer_name 2, graph 7, opset_import 8 (version 13)
    data = vint(1, 8) + vlen(2, "stubs/Models/make_models.py") + vlen(7, graph) + vlen(8, vint(2, 13))
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), path), "wb") as f:
        f.write(data)

# Face embedder: 112x112 face -> 8x8 average pool per channel, each channel's mean taken off
# -> flattened 3*14*14 vector (the app L2-normalises it and compares by cosine).
model("face_embedder.onnx", "placeholder_face_embedder",
      ("input", [1, 3, 112, 112]), ("embedding", [1, 588]),
      node("AveragePool", ["input"], ["pooled"], attr_ints("kernel_shape", [8, 8]), attr_ints("strides", [8, 8]))
      + node("ReduceMean", ["pooled"], ["mean"], attr_ints("axes", [2, 3]), attr_i("keepdims", 1))
      + node("Sub", ["pooled", "mean"], ["centred"])
      + node("Flatten", ["centred"], ["embedding"], attr_i("axis", 1)))

# Damage classifier: mean colour of the 224x224 picture -> nearest of six prototype colours,
# as logits k*(2*c.rgb - |c|^2) in the app's order Wind, Sunburn, Bruising, Hail, InsectScarring, Disease.
protos = [(0.60, 0.50, 0.30), (0.90, 0.80, 0.30), (0.35, 0.20, 0.35),
          (0.80, 0.80, 0.80), (0.50, 0.30, 0.15), (0.10, 0.10, 0.10)]
k = 100.0
model("avocado_damage_model.onnx", "placeholder_avocado_damage",
      ("input", [1, 3, 224, 224]), ("logits", [1, 6]),
      init("W", [3, 6], [2 * k * p[ch] for ch in range(3) for p in protos])
      + init("B", [6], [-k * sum(v * v for v in p) for p in protos])
      + node("GlobalAveragePool", ["input"], ["avg"])
      + node("Flatten", ["avg"], ["rgb"], attr_i("axis", 1))
      + node("Gemm", ["rgb", "W", "B"], ["logits"]))

# Fruit detector: YOLOv8 layout [1, 4+1 classes, cells] on the 640x640 letterboxed input.
# One candidate per 32x32 cell: box = the cell (cx, cy, w, h in input pixels), avocado score =
# sigmoid(10*(2G - R - B) - 3) of the cell's mean colour (green cells score high, grey padding low).
cell, n = 32, 640 // 32
boxes = [(c + 0.5) * cell for r in range(n) for c in range(n)] + [(r + 0.5) * cell for r in range(n) for c in range(n)] \
    + [float(cell)] * (2 * n * n)
model("avocado_model.onnx", "placeholder_avocado_detector",
      ("images", [1, 3, 640, 640]), ("output0", [1, 5, n * n]),
      init("boxes", [1, 4, n * n], boxes) + init("Wc", [1, 3, 1, 1], [-10.0, 20.0, -10.0]) + init("Bc", [1], [-3.0])
      + init("shape", [3], [1, 1, n * n], int64=True)
      + node("AveragePool", ["images"], ["cells"], attr_ints("kernel_shape", [cell, cell]), attr_ints("strides", [cell, cell]))
      + node("Conv", ["cells", "Wc", "Bc"], ["logit"])
      + node("Sigmoid", ["logit"], ["score"])
      + node("Reshape", ["score", "shape"], ["scores"])
      + node("Concat", ["boxes", "scores"], ["output0"], attr_i("axis", 1)))
