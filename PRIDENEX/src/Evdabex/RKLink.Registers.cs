namespace PRIDENEX.Evdabex;

/// Register and shared-memory access of the link. Every access is volatile, because the card reads and writes the same
/// memory while the host polls it, and no access may be merged, split or reordered by the compiler.
public sealed partial class RKLink
{
    static unsafe byte Read8(byte* address) => Volatile.Read(ref *address);
    static unsafe uint Read32(byte* address) => Volatile.Read(ref *(uint*)address);
    static unsafe ulong Read64(byte* address) => Volatile.Read(ref *(ulong*)address);
    static unsafe void Write8(byte* address, byte value) => Volatile.Write(ref *address, value);
    static unsafe void Write32(byte* address, uint value) => Volatile.Write(ref *(uint*)address, value);
    static unsafe void Write64(byte* address, ulong value) => Volatile.Write(ref *(ulong*)address, value);
}
