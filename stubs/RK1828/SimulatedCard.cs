// Stand-in for the RK1828 PCIe card and its Windows driver, which this repository cannot have: a plain simulated card
// behind the core's device interface (IRKBus, IRKDevice). It keeps a config space, BAR0 with the firmware's shared area,
// BAR4 with the iATU window and the eDMA doorbells, runs DMA lists and serves bells the way RKLink drives them, and a
// small runtime (Runtime.cs) answers the RKWire messages. A run selects it with PRIDENEX_RK1828=<path of RK1828.dll>.
using PRIDENEX.Evdabex;

namespace RK1828;

/// <summary>
/// The machine's one RK1828 slot. A new card is plugged in with its firmware running. Plug, Unplug, Vanish, Stall, Holder
/// and Refuse act the card's life out: arriving, leaving, losing its link, a DMA engine that stops, another program that
/// holds it, a removal the system refuses.
/// </summary>
public sealed class SimulatedCard : IRKBus, IDisposable
{
    /// <summary>The device path the driver reports for the card.</summary>
    public const string Device = @"\\?\pci#ven_1d87&dev_182a#sim#{rk1828}";

    readonly Lock sync = new();
    Board? board;

    public event Action<bool>? Changed;

    public SimulatedCard() => Plug();

    /// <summary>Another program holding the card (it owns task id 1 and blocks an eject); empty for none.</summary>
    public string Holder { get; set; } = "";

    /// <summary>Whether the system refuses to let the card go.</summary>
    public bool Refuse { get; set; }

    /// <summary>A file whose appearance is the firmware loader's upload: a dormant card starts its firmware then.</summary>
    public string? Loader { get; set; }

    /// <summary>Whether the card's DMA engine has stopped.</summary>
    public bool Stall
    {
        get => board?.Stall ?? false;
        set { if (board != null) board.Stall = value; }
    }

    /// <summary>Whether a card sits in the slot and answers.</summary>
    public bool Ready => board is { Dead: false, Firmware: true };

    /// <summary>Plugs a new card in, with or without its firmware running.</summary>
    public void Plug(bool firmware = true)
    {
        lock (sync)
        {
            if (board != null) return;
            board = new Board(this, firmware);
        }
        Changed?.Invoke(false);
    }

    /// <summary>Pulls the card out: its handles hear the removal, then the system does.</summary>
    public void Unplug()
    {
        Board? gone;
        lock (sync)
        {
            gone = board;
            board = null;
        }
        if (gone == null) return;
        gone.Kill();
        foreach (Handle handle in gone.Handles()) handle.Notice?.Invoke(5);
        Changed?.Invoke(true);
    }

    /// <summary>The card's link drops: it stays in the slot, and every read of it gives all ones.</summary>
    public void Vanish() => board?.Kill();

    public IReadOnlyList<string> Enumerate() => board == null ? [] : [Device];

    public IRKDevice Open(string path, Func<uint, uint>? notice)
    {
        Board? present = board;
        if (present == null || path != Device) throw new RKException("RK1828 was not found");
        return present.Open(notice);
    }

    public RKRelease Eject()
    {
        Board? present = board;
        if (present == null) return new(RKEjection.Refused);
        if (Holder.Length > 0) return new(RKEjection.Held, Holder);
        if (Refuse) return new(RKEjection.Refused);
        // Every open handle is asked first, as the system asks; one refusal keeps the card, and all hear of it.
        Handle[] handles = present.Handles();
        if (handles.Any(handle => (handle.Notice?.Invoke(2) ?? 0) != 0))
        {
            foreach (Handle handle in handles) handle.Notice?.Invoke(3);
            return new(RKEjection.Refused);
        }
        Unplug();
        return new(RKEjection.Done);
    }

    public void Dispose()
    {
        Board? gone;
        lock (sync)
        {
            gone = board;
            board = null;
        }
        gone?.Kill();
    }
}

/// <summary>One open handle of the card.</summary>
sealed unsafe class Handle(Board board, Func<uint, uint>? notice) : IRKDevice
{
    const uint page = 4096;

    readonly List<uint> ids = [];
    bool closed;

    public Func<uint, uint>? Notice => notice;

    public uint Version => 0x030400;

    public uint ReadConfig(uint offset) => board.ReadConfig(offset);

    public void WriteConfig(uint offset, uint value) => board.WriteConfig(offset, value);

    public byte* Map(int bar, out uint size) => board.Map(bar, out size);

    public uint RequestId()
    {
        uint id = board.RequestId();
        lock (ids) ids.Add(id);
        return id;
    }

    public void ReleaseId(uint id)
    {
        lock (ids) if (!ids.Remove(id)) return;
        board.ReleaseId(id);
    }

    /// Host memory as the card sees it: one run per page, at the page's own address.
    public RKRun[] Layout(byte* memory, uint size)
    {
        var runs = new RKRun[(size + page - 1) / page];
        for (uint i = 0; i < runs.Length; i++)
            runs[i] = new((ulong)(memory + i * page), Math.Min(page, size - i * page));
        return runs;
    }

    public void Dispose()
    {
        uint[] left;
        lock (ids)
        {
            if (closed) return;
            closed = true;
            left = [.. ids];
            ids.Clear();
        }
        // Closing a handle gives back the task ids it took.
        foreach (uint id in left) board.ReleaseId(id);
        board.Close(this);
    }
}
