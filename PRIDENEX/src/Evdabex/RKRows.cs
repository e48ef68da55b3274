/*
 * Reads one row of a two-dimensional checkpoint tensor from a mapped table and writes it as half
 * floats, multiplied by a factor. Find checks a named entry's shape, element type and byte size
 * against the table and picks a storage form. For int8 data it also finds a per-row float scale
 * tensor. Copy then converts one row, picked by token index, on each call.
 */
using System.Runtime.InteropServices;

namespace PRIDENEX.Evdabex;

/// A matrix in the storage form the runtime reads, with a multiplier the checkpoint does not bring.
internal sealed class RKRows {

    public readonly int Count;
    public readonly int Width;

    private readonly RKTable table;
    private readonly RKForm form;
    private readonly long origin;
    private readonly long scales;
    private readonly int columns;
    private readonly float factor;

    /// <summary>
    /// Width is the output row in bytes, two per column, whatever the stored element size is.
    /// </summary>
    public RKRows(RKTable table, long origin, int count, int columns, RKForm form, float factor = 1, long scales = 0) {
        this.table = table;
        this.origin = origin;
        this.columns = columns;
        this.form = form;
        this.factor = factor;
        this.scales = scales;
        Count = count;
        Width = columns * sizeof(ushort);
    }

    public static RKRows? Find(RKTable table, long origin, IReadOnlyDictionary<string, SafeTensors.Entry> entries, string name, float factor) {
        // Only a two-dimensional entry with positive dimensions qualifies; anything else yields
        // null rather than an exception.
        if (!entries.TryGetValue(name, out SafeTensors.Entry entry) || entry.Shape.Length != 2 || entry.Shape[0] <= 0 || entry.Shape[1] <= 0) return null;
        int count = entry.Shape[0], columns = entry.Shape[1];
        long items = (long)count * columns;
        // An element type outside the four listed maps to Ready, which the check below rejects, so
        // Find only returns converting forms.
        RKForm form = entry.Type switch {
            "I8" => RKForm.Scaled,
            "BF16" => RKForm.Brain,
            "F16" => RKForm.Half,
            "F32" => RKForm.Single,
            _ => RKForm.Ready,
        };
        long size = form switch {
            RKForm.Single => items * sizeof(float),
            RKForm.Scaled => items,
            _ => items * sizeof(ushort),
        };
        long scales = 0;
        // Entry offsets count from origin, so End must not pass the table length minus origin. A
        // byte count that disagrees with shape times element size also returns null.
        if (form == RKForm.Ready || entry.Bytes != size || entry.End > table.Length - origin) return null;
        if (form == RKForm.Scaled) {
            // Int8 rows need a companion float tensor named with the _scale suffix, holding
            // exactly one float per row.
            if (!entries.TryGetValue(name + "_scale", out SafeTensors.Entry scale) || scale.Type != "F32" || scale.Bytes != count * sizeof(float) || scale.End > table.Length - origin) return null;
            scales = origin + scale.Begin;
        }
        return new(table, origin + entry.Begin, count, columns, form, factor, scales);
    }

    /// Writes one row as half floats, the width the graphs expect regardless of the storage form.
    public void Copy(int token, Span<byte> target) {
        // The unsigned comparison rejects negative tokens as well as tokens past the last row.
        if ((uint)token >= (uint)Count) throw new RKException($"RK1828 token {token} is outside the vocabulary");
        // target must hold at least Width bytes, or this slice throws.
        Span<Half> values = MemoryMarshal.Cast<byte, Half>(target[..Width]);
        switch (form) {
        // Ready rows are already half floats and are copied byte for byte, so the factor is not
        // applied to them.
        case RKForm.Ready: {
            ReadOnlySpan<byte> raw = table.Read(origin + token * (long)Width, Width);
            raw.CopyTo(target);
            break;
        }
        case RKForm.Half: {
            ReadOnlySpan<Half> raw = MemoryMarshal.Cast<byte, Half>(table.Read(origin + token * (long)Width, Width));
            for (int i = 0; i < columns; i++) values[i] = (Half)((float)raw[i] * factor);
            break;
        }
        case RKForm.Brain: {
            ReadOnlySpan<ushort> raw = MemoryMarshal.Cast<byte, ushort>(table.Read(origin + token * (long)Width, Width));
            // A bfloat16 value is the top 16 bits of a float, so shifting it left by 16 rebuilds
            // the float exactly before scaling.
            for (int i = 0; i < columns; i++) values[i] = (Half)(BitConverter.UInt32BitsToSingle((uint)raw[i] << 16) * factor);
            break;
        }
        case RKForm.Single: {
            ReadOnlySpan<float> raw = MemoryMarshal.Cast<byte, float>(table.Read(origin + token * (long)columns * sizeof(float), columns * sizeof(float)));
            for (int i = 0; i < columns; i++) values[i] = (Half)(raw[i] * factor);
            break;
        }
        default: {
            ReadOnlySpan<sbyte> raw = MemoryMarshal.Cast<byte, sbyte>(table.Read(origin + token * (long)columns, columns));
            // Each int8 value is multiplied by its row's scale times factor: a raw -3 with scale
            // 0.02 and factor 2 writes -0.12.
            float scale = MemoryMarshal.Read<float>(table.Read(scales + token * sizeof(float), sizeof(float))) * factor;
            for (int i = 0; i < columns; i++) values[i] = (Half)(raw[i] * scale);
            break;
        }
        }
    }
}
