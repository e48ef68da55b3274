using System.Buffers.Binary;

namespace PRIDENEX {
    /// <summary>What a section holds: the model's bytes, or a runtime's tensors.</summary>
    public enum HSectionKind : byte { Blob = 1, Tensors = 2 }

    /// <summary>What a model file describes.</summary>
    public enum HModelKind : byte { Model = 1, Accelerator = 2 }

    /// <summary>How a tensor's bytes are encoded.</summary>
    public enum DType : byte { Float32 = 0, Float16 = 1, BFloat16 = 2, Int32 = 3, Int8 = 4, Float8E4M3 = 5, UInt8 = 6 }
}
