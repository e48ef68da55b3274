using System.Reflection;
using System.Runtime.InteropServices;

namespace PRIDENEX.Evdabex;

/// <summary>One physically contiguous piece of host memory, as the card's DMA engine addresses it.</summary>
public readonly record struct RKRun(ulong Address, uint Size);

/// <summary>
/// The machine's side of the RK1828 driver: the cards present, opening one, ejecting it, and the notices of a card
/// arriving or leaving. The driver's own interface is not part of this repository; a backend is chosen by the
/// <see cref="RKDriver.Setting"/> environment variable.
/// </summary>
public interface IRKBus
{
    /// <summary>Device paths of the cards present.</summary>
    IReadOnlyList<string> Enumerate();

    /// <summary>Opens a card. A notice, when given, is asked about removals of this handle: 2 asks whether the card
    /// may leave (0 allows, 1223 refuses), 3 tells the removal was refused, 4 and 5 that the card is leaving or
    /// gone.</summary>
    IRKDevice Open(string path, Func<uint, uint>? notice);

    /// <summary>Asks the system to let the card go.</summary>
    RKRelease Eject();

    /// <summary>Raised with true when a card leaves, false when one arrives.</summary>
    event Action<bool>? Changed;
}

/// <summary>One open card: its config space, its BARs, its task ids and the DMA view of host memory.</summary>
public unsafe interface IRKDevice : IDisposable
{
    /// <summary>Driver version, 0x030300 for 3.3.0.</summary>
    uint Version { get; }
    uint ReadConfig(uint offset);
    void WriteConfig(uint offset, uint value);
    /// <summary>Maps a BAR into this process; it stays mapped while the device is open.</summary>
    byte* Map(int bar, out uint size);
    /// <summary>Takes the lowest free task id on the card.</summary>
    uint RequestId();
    void ReleaseId(uint id);
    /// <summary>Locks host memory for DMA while the device is open and returns the runs it lies in.</summary>
    RKRun[] Layout(byte* memory, uint size);
}

/// <summary>
/// The only path to the card's driver. An instance is one open handle; a claimed one also holds the card for a
/// session, takes the removal notices for it and owns the DMA memory it allocates.
/// </summary>
internal sealed unsafe class RKDriver : IDisposable
{
    /// <summary>Environment variable naming the assembly of the driver backend, e.g. the simulated card of
    /// stubs/RK1828. Without it no card is ever found.</summary>
    public const string Setting = "PRIDENEX_RK1828";

    const int page = 4096;

    static readonly Lock sync = new();
    static IRKBus? bus = Load(Environment.GetEnvironmentVariable(Setting));
    static int claims;

    readonly IRKDevice device;
    readonly bool claim;
    readonly List<IntPtr> memory = [];
    bool disposed;

    /// <summary>Raised with true when a card leaves, false when one arrives.</summary>
    public static event Action<bool>? Changed;

    /// <summary>The backend in use; null when there is none.</summary>
    public static IRKBus? Bus
    {
        get => bus;
        set
        {
            lock (sync)
            {
                if (bus != null) bus.Changed -= Forward;
                bus = value;
                if (bus != null) bus.Changed += Forward;
            }
        }
    }

    /// <summary>Whether a session of this process holds a card.</summary>
    public static bool Held => Volatile.Read(ref claims) > 0;

    static RKDriver()
    {
        if (bus != null) bus.Changed += Forward;
    }

    public RKDriver(string path, bool claim)
    {
        IRKBus source = bus ?? throw new RKException("RK1828 was not found");
        device = source.Open(path, claim ? RKSwitch.Notice : null);
        this.claim = claim;
        if (claim) Interlocked.Increment(ref claims);
    }

    public static IReadOnlyList<string> Enumerate() => bus?.Enumerate() ?? [];

    public static RKRelease Eject() => bus?.Eject() ?? new(RKEjection.Refused);

    /// <summary>Loads the backend from the assembly the setting names: its first public class implementing
    /// <see cref="IRKBus"/>. A setting that names nothing usable leaves the machine without a card.</summary>
    public static IRKBus? Load(string? assembly)
    {
        if (string.IsNullOrEmpty(assembly)) return null;
        try
        {
            Type? type = Assembly.LoadFrom(assembly).GetExportedTypes()
                .FirstOrDefault(type => type.IsClass && !type.IsAbstract && typeof(IRKBus).IsAssignableFrom(type));
            return type == null ? null : (IRKBus?)Activator.CreateInstance(type);
        }
        catch (Exception error) when (error is IOException or BadImageFormatException or MissingMethodException or TargetInvocationException)
        {
            return null;
        }
    }

    public uint Version() => device.Version;

    public uint ReadConfig(uint offset) => device.ReadConfig(offset);

    public void WriteConfig(uint offset, uint value) => device.WriteConfig(offset, value);

    public byte* MapBar(int bar, out uint size) => device.Map(bar, out size);

    public uint RequestId() => device.RequestId();

    public void ReleaseId(uint id) => device.ReleaseId(id);

    /// <summary>Page-aligned host memory for the card's DMA, freed with the driver.</summary>
    public byte* Allocate(uint size)
    {
        byte* block;
        try { block = (byte*)NativeMemory.AlignedAlloc(size, page); }
        catch (OutOfMemoryException) { throw new RKException("RK1828 needs more free system memory"); }
        NativeMemory.Clear(block, size);
        memory.Add((IntPtr)block);
        return block;
    }

    public RKRun[] Layout(byte* block, uint size) => device.Layout(block, size);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The handle closes first, so the card no longer reaches the memory when it is freed.
        device.Dispose();
        foreach (IntPtr block in memory) NativeMemory.AlignedFree((void*)block);
        memory.Clear();
        if (claim) Interlocked.Decrement(ref claims);
    }

    static void Forward(bool removed) => Changed?.Invoke(removed);
}
