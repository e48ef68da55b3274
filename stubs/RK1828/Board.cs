// Stand-in for the RK1828 card's hardware and firmware transport (see SimulatedCard.cs): config space, BAR0 with the
// shared area, BAR4 with the iATU window and eDMA channels, and a firmware thread that runs DMA lists, serves bells and
// moves framed packets through the bus slots.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RK1828;

/// <summary>One card in the slot, from plugging in until it is pulled out and its last handle closes.</summary>
sealed unsafe class Board
{
    const uint device_id = 0x182A1D87;
    const uint link = 3u << 16 | 2u << 20;          //PCIe Gen3 x2
    const uint reserved = 0x40000;                  //the firmware's shared area inside BAR0
    const uint bar0_size = 0x80000, bar4_size = 0x4000;
    const ulong window = 0xFFFF_A000_0000_0000;     //BAR0 as the card addresses it, never a host address
    const uint firmware_magic = 0x524B4550, firmware_version = 0x030302;
    const uint frame_command = 0x444E4553, frame_status = 0x000CAFFE;
    const uint header = 256, packet = 256 * 1024, slots = 4;

    readonly SimulatedCard card;
    readonly uint[] config = new uint[1024];
    readonly byte* bar0 = (byte*)NativeMemory.AlignedAlloc(bar0_size, 4096);
    readonly byte* bar4 = (byte*)NativeMemory.AlignedAlloc(bar4_size, 4096);
    readonly byte* shared;
    readonly bool[] ids = new bool[32];
    readonly List<Handle> handles = [];
    readonly Dictionary<uint, Client> clients = [];
    readonly Thread thread;
    volatile bool running = true, dead;
    bool freed;

    public volatile bool Stall;
    public volatile bool Firmware;
    public bool Dead => dead;

    public Board(SimulatedCard card, bool firmware)
    {
        this.card = card;
        NativeMemory.Clear(bar0, bar0_size);
        NativeMemory.Clear(bar4, bar4_size);
        shared = bar0 + reserved;
        config[0] = device_id;
        config[0x80 / 4] = link;
        config[0xE14 / 4] = reserved;
        // iATU inbound window 0: enabled, BAR 0, at the card address the DMA lists use.
        W32(bar4 + 0x2000 + 0x104, 0xC0000000);
        W32(bar4 + 0x2000 + 0x114, unchecked((uint)window));
        W32(bar4 + 0x2000 + 0x118, (uint)(window >> 32));
        if (firmware) Start();
        thread = new Thread(Run) { IsBackground = true, Name = "RK1828 firmware" };
        thread.Start();
    }

    public Handle Open(Func<uint, uint>? notice)
    {
        var handle = new Handle(this, notice);
        lock (handles) handles.Add(handle);
        return handle;
    }

    public Handle[] Handles() { lock (handles) return [.. handles]; }

    public void Close(Handle handle)
    {
        lock (handles)
        {
            handles.Remove(handle);
            if (!dead || handles.Count > 0) return;
        }
        Free();
    }

    /// The link drops: the firmware stops, and config space and BARs read as all ones.
    public void Kill()
    {
        if (dead) return;
        running = false;
        thread.Join();
        NativeMemory.Fill(bar0, bar0_size, 0xFF);
        NativeMemory.Fill(bar4, bar4_size, 0xFF);
        lock (handles)
        {
            dead = true;
            if (handles.Count > 0) return;
        }
        Free();
    }

    public uint ReadConfig(uint offset) => dead ? uint.MaxValue : Volatile.Read(ref config[offset / 4]);

    public void WriteConfig(uint offset, uint value)
    {
        if (!dead) Volatile.Write(ref config[offset / 4], value);
    }

    public byte* Map(int bar, out uint size)
    {
        size = bar == 0 ? bar0_size : bar == 4 ? bar4_size : throw new ArgumentOutOfRangeException(nameof(bar));
        return bar == 0 ? bar0 : bar4;
    }

    /// The lowest free task id; another program holding the card has id 1.
    public uint RequestId()
    {
        lock (ids)
            for (uint id = card.Holder.Length > 0 ? 2u : 1u; id < ids.Length; id++)
                if (!ids[id])
                {
                    ids[id] = true;
                    return id;
                }
        return 0;
    }

    public void ReleaseId(uint id)
    {
        lock (ids) ids[id] = false;
    }

    void Start()
    {
        W32(shared + 0x304, firmware_version);
        shared[0x314] = 0;
        W32(shared, firmware_magic);
        Firmware = true;
    }

    void Free()
    {
        lock (handles)
        {
            if (freed) return;
            freed = true;
        }
        foreach (Client task in clients.Values) task.Free();
        clients.Clear();
        NativeMemory.AlignedFree(bar0);
        NativeMemory.AlignedFree(bar4);
    }

    void Run()
    {
        long active = Stopwatch.GetTimestamp();
        while (running)
        {
            bool work = Dma(0x30, 0x500) | Dma(0x10, 0x400);
            if (!Firmware)
            {
                // The loader's upload arrives as its file; the firmware starts from it.
                if (card.Loader is string loader && File.Exists(loader))
                {
                    File.Delete(loader);
                    Start();
                }
            }
            else
            {
                work |= Bells();
                foreach (Client task in clients.Values) work |= task.Receive() | task.Transmit();
            }
            if (work) active = Stopwatch.GetTimestamp();
            else if (Stopwatch.GetElapsedTime(active).TotalMilliseconds < 20) Thread.Yield();
            else Thread.Sleep(1);
        }
    }

    /// Runs the DMA list of a channel whose doorbell rang: 24-byte elements, the last with bit 3, until the element that
    /// links back. Completion clears the channel's count and sets its done bits.
    bool Dma(uint doorbell, uint channel)
    {
        uint ring = R32(bar4 + doorbell);
        if (ring == 0) return false;
        W32(bar4 + doorbell, 0);
        // An abort, or a stalled engine, completes nothing.
        if (ring != 1 || Stall) return true;
        byte* element = Address(R32(bar4 + channel + 0x1C) | (ulong)R32(bar4 + channel + 0x20) << 32);
        while (true)
        {
            uint control = R32(element);
            if (control == 6) break;
            uint size = R32(element + 4);
            ulong source = R32(element + 8) | (ulong)R32(element + 12) << 32;
            ulong destination = R32(element + 16) | (ulong)R32(element + 20) << 32;
            Buffer.MemoryCopy(Address(source), Address(destination), size, size);
            if ((control & 8) != 0) break;
            element += 24;
        }
        W32(bar4 + channel + 8, 0);
        W32(bar4 + channel, R32(bar4 + channel) | 0x60);
        return true;
    }

    /// Serves the message bell of every task whose doorbell bit is set, then clears the bits and the lock among clients.
    bool Bells()
    {
        uint pending = Volatile.Read(ref config[0xE20 / 4]);
        if (pending == 0) return false;
        for (uint id = 0; id < 32; id++)
        {
            if ((pending & 1u << (int)id) == 0) continue;
            byte* bus = shared + 0x1000 + id * 0x1000;
            byte* bell = bus + 0x400;
            if (Volatile.Read(ref bell[12]) != 1) continue;
            switch (R32(bell))
            {
            case 1:   //connect: a card buffer for every slot, then the second bus byte says yes
                clients[id] = new Client(bus);
                Volatile.Write(ref bus[1], 1);
                break;
            case 2:   //detach
                if (clients.Remove(id, out Client? gone)) gone.Free();
                break;
            }
            Volatile.Write(ref bell[12], 0);
        }
        Interlocked.And(ref config[0xE20 / 4], ~pending);
        Volatile.Write(ref config[0xE10 / 4], 0);
        return true;
    }

    /// A card address: inside the BAR0 window it is BAR0, anything else is the host's (or a card buffer's) own address.
    byte* Address(ulong address) =>
        address - window < bar0_size ? bar0 + (address - window) : (byte*)address;

    static uint R32(byte* address) => Volatile.Read(ref *(uint*)address);
    static void W32(byte* address, uint value) => Volatile.Write(ref *(uint*)address, value);

    /// One connected task: its bus page, a card buffer behind each slot, the frames coming in and the messages going out,
    /// and the runtime that answers them.
    sealed class Client
    {
        readonly byte* bus;
        readonly byte*[] buffers = new byte*[slots * 2];
        readonly Runtime runtime = new();
        readonly Queue<byte[]> outgoing = new();
        uint expected, next;
        byte[]? incoming, current;
        int filled, sent;

        public Client(byte* bus)
        {
            this.bus = bus;
            for (int i = 0; i < buffers.Length; i++)
            {
                buffers[i] = (byte*)NativeMemory.AllocZeroed(packet);
                *(ulong*)(bus + 32 + i * 64 + 32) = (ulong)buffers[i];
            }
        }

        /// Takes the next packet the host sent, in sequence order, and hands a whole message to the runtime.
        public bool Receive()
        {
            for (int i = 0; i < slots; i++)
            {
                byte* slot = bus + 32 + i * 64;
                if (Volatile.Read(ref slot[0x38]) != 1 || R32(slot + 48) != expected) continue;
                expected++;
                Accept(new ReadOnlySpan<byte>(buffers[i], (int)Math.Min(R32(slot + 40), packet)));
                Volatile.Write(ref slot[0x38], 0);
                return true;
            }
            return false;
        }

        /// Puts the next packet of the message going out into a free receive slot.
        public bool Transmit()
        {
            if (current == null)
            {
                if (!outgoing.TryDequeue(out current)) return false;
                sent = -1;
            }
            for (int i = (int)slots; i < slots * 2; i++)
            {
                byte* slot = bus + 32 + i * 64;
                if (Volatile.Read(ref slot[0x38]) != 0) continue;
                Span<byte> target = new(buffers[i], (int)packet);
                int size;
                if (sent < 0)
                {
                    int chunk = Math.Min(current.Length, (int)(packet - header));
                    Span<uint> head = MemoryMarshal.Cast<byte, uint>(target[..(int)header]);
                    head.Clear();
                    head[0] = frame_command;
                    head[2] = frame_status;
                    head[3] = (uint)current.Length;
                    head[5] = ~frame_command;
                    head[9] = (uint)chunk;
                    current.AsSpan(0, chunk).CopyTo(target[(int)header..]);
                    size = (int)header + chunk;
                    sent = chunk;
                }
                else
                {
                    size = Math.Min(current.Length - sent, (int)packet);
                    current.AsSpan(sent, size).CopyTo(target);
                    sent += size;
                }
                W32(slot + 16, (uint)size);
                W32(slot + 48, next++);
                Volatile.Write(ref slot[0x38], 1);
                if (sent >= current.Length) current = null;
                return true;
            }
            return false;
        }

        public void Free()
        {
            foreach (byte* buffer in buffers) NativeMemory.Free(buffer);
        }

        void Accept(ReadOnlySpan<byte> data)
        {
            if (incoming == null)
            {
                if (data.Length < header) return;
                ReadOnlySpan<uint> head = MemoryMarshal.Cast<byte, uint>(data[..(int)header]);
                if (head[0] != frame_command || head[5] != ~head[0] || head[2] != frame_status) return;
                int chunk = (int)Math.Min(head[9], head[3]);
                incoming = new byte[head[3]];
                data.Slice((int)header, chunk).CopyTo(incoming);
                filled = chunk;
            }
            else
            {
                int step = Math.Min(data.Length, incoming.Length - filled);
                data[..step].CopyTo(incoming.AsSpan(filled));
                filled += step;
            }
            if (filled < incoming.Length) return;
            byte[] message = incoming;
            incoming = null;
            // An empty frame only says the host is leaving.
            if (message.Length > 0)
                foreach (byte[] reply in runtime.Handle(message)) outgoing.Enqueue(reply);
        }
    }
}
