/*
 * Runs one claimed session with the RK1828 over PCIe, using BAR0 shared memory and BAR4 DMA engine
 * registers. The constructor identifies the card, sets up this task's page with four outgoing and
 * four incoming buffer slots, and connects by posting doorbell messages. Send splits a message
 * into a header packet plus continuation packets; each is placed in a free outgoing slot and moved
 * by DMA over a scatter-gather list. Receive pumps incoming slots in sequence order and
 * reassembles the packets in the received buffer. The sync lock serializes every public call, and
 * any timeout, all-ones read or generation change marks the session broken.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;

namespace PRIDENEX.Evdabex;

/// <summary>
/// Transport session to the RK1828.
/// Data and messages are exchanged through the Evdabex PCIe engine and
/// shared memory. The session keeps its device claim for its whole lifetime.
/// </summary>
public sealed partial class RKLink : IDisposable
{
    /// <summary>
    /// Identify compares device_id with config word 0 and firmware_magic with the first word of
    /// shared memory; host_version is written during the handshake.
    /// </summary>
    const uint device_id = 0x182A1D87;
    const uint firmware_magic = 0x524B4550;
    const uint host_version = 0x030302;

    /// <summary>
    /// Each of the eight slots owns one list_size scatter list, so a task's lists span 8 * 4 KiB =
    /// 0x8000 bytes, which is the per-task stride used in the constructor. A 4 KiB list fits 170
    /// entries of 24 bytes plus the 16-byte closing link (170 * 24 + 16 = 4096).
    /// </summary>
    const uint shared_size = 160 * 1024;
    const uint buffer_count = 4;
    const uint buffer_size = 256 * 1024;
    const uint list_size = 4 * 1024;
    const uint header_size = 256;

    /// <summary>
    /// These header words are written by Frame and checked by Accept; message_limit caps the total
    /// of an incoming message at 256 MiB.
    /// </summary>
    const uint frame_command = 0x444E4553;
    const uint frame_status = 0x000CAFFE;
    const uint message_limit = 256u * 1024 * 1024;

    /// <summary>
    /// poll_gap and transfer_gap are in microseconds because Spin takes microseconds;
    /// spin_milliseconds and abandon_wait are in milliseconds.
    /// </summary>
    const int spin_milliseconds = 250;
    const int abandon_wait = 2000;
    const long poll_gap = 100;
    const long transfer_gap = 8;

    /// <summary>
    /// Static, so it serializes opening the driver across every instance and Probe.
    /// </summary>
    static readonly Lock gate = new();

    public readonly RKInfo Info;
    /// <summary>
    /// Invoked from Acknowledge on the thread running Pump, with sync held, and given the message
    /// type and at most 1504 payload bytes.
    /// </summary>
    public Action<uint, byte[]>? Notice;

    /// <summary>
    /// One buffer slot. Entry points at its 64-byte descriptor in the bus page. Size and Peer
    /// record the transfer its list was last built for; they start at zero, so the first Transfer
    /// always builds the list.
    /// </summary>
    sealed class Node
    {
        public unsafe byte* Entry;
        public unsafe byte* Memory;
        public RKRun[] Runs;
        public unsafe byte* List;
        public ulong ListAddress;
        public uint Size;
        public ulong Peer;

        public unsafe Node(byte* entry, byte* memory, RKRun[] runs,
            byte* list, ulong list_address)
        {
            Entry = entry;
            Memory = memory;
            Runs = runs;
            List = list;
            ListAddress = list_address;
        }
    }

    readonly Lock sync = new();
    readonly RKTimer timer = new();
    readonly RKDriver driver;
    /// <summary>
    /// shared is BAR0 plus the reserved offset, engine is BAR4, and bus is this task's 4 KiB page
    /// inside shared.
    /// </summary>
    readonly unsafe byte* shared;
    readonly unsafe byte* engine;
    readonly unsafe byte* bus;
    readonly uint task;
    /// <summary>
    /// rate is an estimate in bytes per microsecond, and generation is the RKSwitch generation that
    /// Gone compares against.
    /// </summary>
    readonly uint rate;
    readonly int generation;

    readonly Node[] outgoing = new Node[buffer_count];
    readonly Node[] incoming = new Node[buffer_count];
    /// <summary>
    /// Holds copies of messages that complete while Claim is waiting for a free slot, because
    /// received is reused; Receive returns these first.
    /// </summary>
    readonly Queue<byte[]> inbox = new();

    /// <summary>
    /// Grows but never shrinks. A span returned by Receive points into this array and is
    /// overwritten by the next message.
    /// </summary>
    byte[] received = new byte[1024 * 1024];
    int received_size, received_filled;
    /// <summary>
    /// The packet counters are written to and matched against descriptor offset 48. A nonzero
    /// frame_sequence means at least one frame was sent, which Close uses to decide whether to send
    /// the closing empty frame.
    /// </summary>
    uint send_sequence, receive_sequence;
    ulong frame_sequence;
    bool partial, attached, broken, released, disposed;
    /// <summary>
    /// Set when a DMA transfer times out; it is volatile because the Dangling property reads it
    /// without taking sync.
    /// </summary>
    volatile bool dangling;

    /// <summary>
    /// Packet means one packet was consumed but its message is still incomplete.
    /// </summary>
    enum Progress { None, Packet, Message }

    /// <summary>
    /// Connects to the first detected RK1828. Fails if there is no device,
    /// the firmware is not running or another application owns it.
    /// </summary>
    public unsafe RKLink()
    {
        // Two phases: a failure before the driver opens only detaches and disposes the timer,
        // while a later failure goes through Close.
        lock (sync)
        {
            string path;
            try
            {
                generation = RKSwitch.Attach(this);
                path = RKDriver.Enumerate().FirstOrDefault()
                    ?? throw new RKException("RK1828 was not found");

                lock (gate) driver = new RKDriver(path, true);
            }
            catch
            {
                // The driver was never assigned, so Release must not run; setting released keeps
                // Close logic consistent.
                released = true;
                RKSwitch.Detach(this);
                timer.Dispose();
                throw;
            }

            try
            {
                Info = Identify(driver, path, out shared, out uint window);
                if (!Info.Ready)
                    throw new RKException("RK1828 firmware is not running");

                // Window reads up to engine + 0x2000 + 7 * 0x200 + 0x118 = 0x2F18, which is why
                // the window must be at least 0x3000 bytes.
                engine = driver.MapBar(4, out uint window_size);
                if (window_size < 0x3000)
                    throw new RKException("RK1828 DMA window is too small");

                // Only firmware whose version at 0x304 has major byte 3 is accepted: 0x030105
                // passes, while 0x040000 fails.
                Write32(shared + 0x300, host_version);
                if ((Read32(shared + 0x304) & 0xFF0000) != 0x030000)
                    throw new RKException(
                        "RK1828 firmware " + Info.Firmware + " is not supported");

                // This is the address at which the engine sees shared memory. The scatter lists
                // are given to the engine through it.
                ulong device = Window(0) + window;
                // Gen3 x4 gives 4 * 800 = 3200 bytes/µs, Gen1 x1 gives 250, any generation above 2
                // counts as 800, and zero lanes count as one.
                rate = (uint)(Math.Max(Info.LinkLanes, 1) *
                    (Info.LinkGeneration == 1 ? 250 : Info.LinkGeneration == 2 ? 500 : 800));
                // Only id 1 is accepted, and the page and list offsets below are computed from it.
                task = driver.RequestId();
                if (task != 1)
                    throw new RKException("RK1828 is used by another application");

                // Clear whatever a dead predecessor left in a DMA channel
                if ((Read32(engine + 0x54) & 2) != 0)
                    Write32(engine + 0x58, 0x20002);
                if ((Read32(engine + 0xA8) & 2) != 0)
                    Write32(engine + 0xAC, 0x20002);

                // With task 1, bus is shared + 0x2000 and the lists start at shared + 0x18000;
                // lists_address is that same offset in device address space.
                bus = shared + 0x1000 + task * 0x1000;
                byte* lists = shared + 0x18000 + (task - 1) * 0x8000;
                ulong lists_address = device + 0x18000 + (task - 1) * 0x8000;

                // The whole page is zeroed before the header fields are set, so no descriptor or
                // doorbell state from an earlier session survives.
                for (uint offset = 0; offset < 0x1000; offset += 4)
                    Write32(bus + offset, 0);
                Write8(bus, 1);
                Write8(bus + 3, 9);
                Write32(bus + 8, buffer_count);
                Write32(bus + 12, buffer_count);
                Write64(bus + 16, buffer_size);
                Write64(bus + 24, buffer_size);

                // Descriptors sit at bus + 32 and are 64 bytes each, ending at 32 + 8 * 64 =
                // 0x220, below the doorbells at 0x400 and 0xA00. The flag at +0x38 means 0 free, 2
                // claimed by the host, and 1 ready. Only outgoing slots get a size up front.
                for (uint i = 0; i < buffer_count * 2; i++)
                {
                    byte* slot = bus + 32 + i * 64;
                    byte* memory = driver.Allocate(buffer_size);
                    var node = new Node(slot, memory, driver.Layout(memory, buffer_size),
                        lists + i * list_size, lists_address + i * list_size);
                    Write64(slot, (ulong)memory);
                    if (i < buffer_count)
                    {
                        Write32(slot + 16, buffer_size);
                        outgoing[i] = node;
                    }
                    else incoming[i - buffer_count] = node;
                }

                // attached is set right after the connect is posted, so a failure from here on
                // makes Close post a detach.
                Post(1, []);
                attached = true;
                Await(bus + 1, 1, "RK1828 did not accept the connection");
                Write8(bus + 1, 0);

                // The 12-byte payload carries the task id in byte 8. 0x40C is the flag byte of the
                // host doorbell at 0x400, so this waits until the firmware has taken the message.
                Post(3, stackalloc byte[]
                    { 2, 0, 0, 0, 1, 0, 0, 0, (byte)task, 0, 0, 0 });
                Await(bus + 0x40C, 0, "RK1828 did not accept the connection");
            }
            catch
            {
                // A handshake that timed out marked the session broken, yet its detach is still
                // posted; Close skips it anyway once the card is gone.
                broken = false;
                // Passing false skips the closing empty frame; the connect never completed.
                Close(false);
                throw;
            }
        }
    }

    /// <summary>
    /// Reads its fields without sync.
    /// </summary>
    public bool Healthy => !disposed && !broken && !Gone();

    /// <summary>True while a device transfer is believed to still be active.</summary>
    internal bool Dangling => dangling;

    /// <summary>
    /// Identifies the RK1828, if one is present, without taking its claim.
    /// </summary>
    public static unsafe RKInfo? Probe()
    {
        // Returns null when the switch is not armed, no device is listed, the driver is held, or
        // Identify throws RKException. The checks repeat inside gate because the state may change
        // before the lock is taken.
        if (!RKSwitch.Armed || RKDriver.Enumerate().FirstOrDefault() is not string path) return null;
        lock (gate)
        {
            if (RKDriver.Held || !RKSwitch.Armed) return null;
            // The driver is disposed right after identification, and the shared pointer is
            // discarded.
            try { using var driver = new RKDriver(path, false); return Identify(driver, path, out _, out _); }
            catch (RKException) { return null; }
        }
    }

    /// <summary>
    /// Sends one message and waits until the device has taken all of it.
    /// </summary>
    public void Send(ReadOnlySpan<byte> data)
    {
        lock (sync)
        {
            Check();
            Frame(data);
        }
    }

    /// <summary>
    /// Waits for one message. A pace, when given, rests first and is told
    /// how long the message took to arrive.
    /// </summary>
    internal bool Receive(int timeout, out ReadOnlySpan<byte> data, RKPace? pace)
    {
        // A rest is counted as eased only when timer.Wait returns true, and eased is reported only
        // if the message is already there on the first pump after the rest.
        using (sync.EnterScope())
        {
            Check();
            if (inbox.TryDequeue(out byte[]? pending))
            {
                data = pending;
                return true;
            }

            long start = Stopwatch.GetTimestamp();
            long progress = start;
            bool eased = false;
            if (pace is not null && pace.Rest > 0 && timer.Wait(Math.Min(pace.Rest, timeout)))
                eased = true;

            while (true)
            {
                Progress step = Pump();
                long now = Stopwatch.GetTimestamp();
                if (step == Progress.Message)
                {
                    pace?.Note(Stopwatch.GetElapsedTime(start, now).TotalMilliseconds, eased);
                    data = received.AsSpan(0, received_size);
                    return true;
                }
                eased = false;

                // While packets keep arriving, the timeout is not checked, so a long multi-packet
                // message can finish after timeout has passed.
                if (step == Progress.Packet) progress = now;
                else
                {
                    if (Stopwatch.GetElapsedTime(start, now).TotalMilliseconds >= timeout)
                    {
                        data = default;
                        return false;
                    }
                    // For 250 ms after the last progress it polls every 100 µs. After that it
                    // waits about 1 ms on the timer, or sleeps when the wait returns false.
                    if (Stopwatch.GetElapsedTime(progress, now).TotalMilliseconds < spin_milliseconds)
                        Spin(poll_gap);
                    else if (!timer.Wait(1))
                        Thread.Sleep(1);
                }
            }
        }
    }

    public bool Receive(int timeout, out ReadOnlySpan<byte> data) => Receive(timeout, out data, null);

    public void Dispose()
    {
        // Repeated calls return at once; Close(true) may send the closing frame before detaching.
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            Close(true);
        }
    }

    /// <summary>
    /// Gives up on this session after a fault. While a device transfer is
    /// still believed active, the driver is kept unless release is forced.
    /// </summary>
    internal void Abandon(bool forced)
    {
        // If sync stays held for 2000 ms, it returns without marking the session or releasing
        // anything.
        if (!sync.TryEnter(abandon_wait)) return;
        try
        {
            broken = true;
            Release(forced);
        }
        finally { sync.Exit(); }
    }

    /// <summary>
    /// The driver version must have major 3 and be at least 3.3.0: 0x030205 fails, and so does
    /// 0x040000. Ready needs at least 160 KiB of BAR0 past the reserved offset, the magic word, and
    /// a zero byte at 0x314. Generation comes from bits 16-19 of config word 0x80 and lanes from
    /// bits 20-25; the firmware string is empty when not ready.
    /// </summary>
    static unsafe RKInfo Identify(RKDriver driver, string path,
        out byte* shared, out uint reserved)
    {
        if (driver.ReadConfig(0) != device_id)
            throw new RKException("RK1828 does not respond");

        uint driver_version = driver.Version();
        uint link = driver.ReadConfig(0x80);
        if (driver_version >> 16 != 3 || driver_version < 0x030300)
            throw new RKException("RK1828 driver " + Version(driver_version) +
                " is not supported");

        reserved = driver.ReadConfig(0xE14);
        byte* bar0 = driver.MapBar(0, out uint size);
        shared = bar0 + reserved;
        bool ready = reserved < size && size - reserved >= shared_size &&
            Read32(shared) == firmware_magic && Read8(shared + 0x314) == 0;
        return new RKInfo(path, Version(driver_version),
            ready ? Version(Read32(shared + 0x304)) : "",
            (int)(link >>> 16) & 0xF,
            (int)(link >>> 20) & 0x3F, ready);
    }

    /// <summary>
    /// Scans eight register blocks 0x200 bytes apart and takes the first one whose top two flag
    /// bits are set and whose bits 8-10 equal bar. The 64-bit address is built from two words.
    /// </summary>
    unsafe ulong Window(uint bar)
    {
        for (uint i = 0; i < 8; i++)
        {
            byte* window = engine + 0x2000 + i * 0x200;
            uint flags = Read32(window + 0x104);
            if (flags >> 30 != 3 || (flags >> 8 & 7) != bar) continue;
            return Read32(window + 0x114) | ((ulong)Read32(window + 0x118) << 32);
        }
        throw new RKException("RK1828 shared memory has no device address");
    }

    unsafe void Close(bool announce)
    {
        // Device traffic is skipped when there was never a connect, the session is broken or
        // released, or the generation changed. The driver and timer are still released below.
        if (attached && !broken && !released && !Gone())
        {
            try
            {
                // Settle then waits up to one second for the outgoing slots to drain.
                if (announce && frame_sequence != 0)
                {
                    Frame([]);
                    Settle();
                }

                // Detach first - the firmware must stop filling this ring. The task id is given back only once
                // the firmware has taken the detach: the next link clears this page, and a detach still being
                // served would then take the next link's connect with it.
                Post(2, []);
                Await(bus + 0x40C, 0, "RK1828 does not accept messages");
                driver.ReleaseId(task);
                Write8(bus, 0);
            }
            catch (RKException) { }
        }
        Release(false);
        timer.Dispose();
    }

    /// <summary>
    /// Runs once. While dangling and not forced, it keeps the driver open and stays attached, so
    /// Dispose on a dangling session leaves both in place.
    /// </summary>
    void Release(bool forced)
    {
        if (released || (dangling && !forced)) return;
        released = true;
        driver.Dispose();
        RKSwitch.Detach(this);
    }

    /// <summary>
    /// The one-second budget is shared by all four slots, not given to each.
    /// </summary>
    unsafe void Settle()
    {
        long start = Stopwatch.GetTimestamp();
        foreach (Node node in outgoing)
            while (Flag(node.Entry + 0x38) != 0 &&
                Stopwatch.GetElapsedTime(start).TotalSeconds < 1)
                Thread.Sleep(1);
    }

    /// <summary>
    /// The first packet carries the 256-byte header and up to 261888 data bytes, and later packets
    /// carry up to 262144. For example, 600000 bytes go as 261888 + 262144 + 75968. Empty data
    /// sends a header-only packet with total 0. The header layout is word 0 command, 2 status, 3
    /// total, 5 the complement of word 0, 6-7 the sequence, and 9 the first chunk's length.
    /// </summary>
    unsafe void Frame(ReadOnlySpan<byte> data)
    {
        uint total = (uint)data.Length;
        uint first = Math.Min(buffer_size - header_size, total);

        Node node = Claim();
        uint* header = (uint*)node.Memory;
        new Span<byte>(header, (int)header_size).Clear();
        header[0] = frame_command;
        header[2] = frame_status;
        header[3] = total;
        header[5] = ~frame_command;
        ulong* sequence = (ulong*)(header + 6);
        *sequence = frame_sequence++;
        header[9] = first;
        data[..(int)first].CopyTo(new Span<byte>(node.Memory + header_size, (int)first));
        Transmit(node, header_size + first);

        for (uint sent = first; sent < total;)
        {
            uint step = Math.Min(buffer_size, total - sent);
            node = Claim();
            data.Slice((int)sent, (int)step).CopyTo(new Span<byte>(node.Memory, (int)step));
            Transmit(node, step);
            sent += step;
        }
    }

    /// <summary>
    /// A slot is free when its flag is 0 and is marked 2 when claimed. While none is free, incoming
    /// packets are pumped and completed messages are copied into inbox; after 30 s it gives up
    /// through Hang.
    /// </summary>
    unsafe Node Claim()
    {
        long start = Stopwatch.GetTimestamp();
        while (true)
        {
            foreach (Node node in outgoing)
                if (Flag(node.Entry + 0x38) == 0)
                {
                    Write8(node.Entry + 0x38, 2);
                    return node;
                }
            if (Pump() == Progress.Message) inbox.Enqueue(received.AsSpan(0, received_size).ToArray());
            if (Stopwatch.GetElapsedTime(start).TotalSeconds > 30)
                throw Hang("RK1828 does not accept data");
            Spin(poll_gap);
        }
    }

    /// <summary>
    /// The ready flag is written last, after the data has been copied and the size and sequence
    /// fields are in place.
    /// </summary>
    unsafe void Transmit(Node node, uint size)
    {
        Write32(node.Entry + 16, size);
        Transfer(node, size, true);
        Write32(node.Entry + 40, size);
        Write32(node.Entry + 48, send_sequence++);
        Write8(node.Entry + 0x38, 1);
    }

    /// <summary>
    /// Takes at most one packet per call, and only from the slot whose sequence equals
    /// receive_sequence, so packets are consumed in order. Clearing the flag hands the slot back.
    /// When no packet is ready, it checks the notice doorbell instead.
    /// </summary>
    unsafe Progress Pump()
    {
        if (Gone()) throw Fail(RKSwitch.Describe(RKSwitch.Fault));

        foreach (Node node in incoming)
        {
            if (Flag(node.Entry + 0x38) != 1 ||
                Read32(node.Entry + 48) != receive_sequence) continue;

            uint size = Read32(node.Entry + 16);
            if (size == 0 || size > buffer_size) throw Fail("RK1828 sent a malformed packet");

            receive_sequence++;
            Transfer(node, size, false);
            bool complete = Accept(node.Memory, size);
            Write8(node.Entry + 0x38, 0);
            return complete ? Progress.Message : Progress.Packet;
        }

        Acknowledge();
        return Progress.None;
    }

    bool Gone()
    {
        return RKSwitch.Generation != generation;
    }

    /// <summary>
    /// Continuation bytes beyond the declared total are ignored. The buffer grows to a power of
    /// two: a total of 1500000 becomes 2097152 bytes. A total of 0 completes at once with empty
    /// data.
    /// </summary>
    unsafe bool Accept(byte* packet, uint size)
    {
        if (partial)
        {
            uint step = Math.Min(size, (uint)(received_size - received_filled));
            new ReadOnlySpan<byte>(packet, (int)step).CopyTo(received.AsSpan(received_filled));
            received_filled += (int)step;
        }
        else
        {
            uint* header = (uint*)packet;
            if (size < header_size || header[5] != ~header[0] || header[2] != frame_status)
                throw Fail("RK1828 sent a malformed packet");
            uint total = header[3];
            uint chunk = header[9];
            if (total > message_limit || chunk > total || chunk > size - header_size)
                throw Fail("RK1828 sent a malformed packet");
            if (received.Length < total)
                received = GC.AllocateUninitializedArray<byte>((int)BitOperations.RoundUpToPowerOf2(total));

            new ReadOnlySpan<byte>(packet + header_size, (int)chunk).CopyTo(received);
            received_size = (int)total;
            received_filled = (int)chunk;
        }

        partial = received_filled < received_size;
        return !partial;
    }

    /// <summary>
    /// Mirrors the host doorbell layout: +0 type, +8 length, +12 flag, +13 payload. The 1504-byte
    /// cap keeps the payload inside the page (0xA00 + 13 + 1504 = 4077). The flag is cleared before
    /// Notice runs.
    /// </summary>
    unsafe void Acknowledge()
    {
        byte* bell = bus + 0xA00;
        if (Flag(bell + 12) != 1) return;

        uint type = Read32(bell);
        byte[] data = new byte[Math.Min(Read32(bell + 8), 1504u)];
        for (int i = 0; i < data.Length; i++) data[i] = Read8(bell + 13 + i);
        Write8(bell + 12, 0);
        Notice?.Invoke(type, data);
    }

    /// <summary>
    /// Runs one DMA transfer over a scatter-gather list
    /// held in device-visible shared memory.
    /// </summary>
    unsafe void Transfer(Node node, uint size, bool outbound)
    {
        // The firmware supplies the device-side address at +32, and the list is rebuilt only when
        // the size or that address changes.
        ulong peer = Read64(node.Entry + 32);
        if (peer == 0) throw Fail("RK1828 has no buffer for the transfer");

        if (node.Size != size || node.Peer != peer)
        {
            Build(node, size, peer, outbound);
            node.Size = size;
            node.Peer = peer;
        }

        uint channel = outbound ? 0x500u : 0x400u;
        uint status = outbound ? 0xA0u : 0x4Cu;
        long wire_time = size / rate;
        int retries = 0;

        while (true)
        {
            Write32(engine + (outbound ? 0x2C : 0x0C), 1);
            Write32(engine + channel + 0, 0x308);
            Write32(engine + channel + 4, 0);
            Write32(engine + channel + 0x1c, (uint)node.ListAddress);
            Write32(engine + channel + 0x20, (uint)(node.ListAddress >> 32));
            if (!outbound) Write32(engine + 0x218, 0);
            Write32(engine + (outbound ? 0x30 : 0x10), 1);

            // With a 256 KiB packet, Gen1 x1 spins 262144 / 250 = 1048 µs before polling, while
            // Gen3 x4 gets 81 and skips the spin.
            if (wire_time > 128) Spin(wire_time);
            long start = Stopwatch.GetTimestamp();
            int result;
            while ((result = Status(channel, status)) == 0)
            {
                if (Stopwatch.GetElapsedTime(start).TotalSeconds > 2)
                {
                    Write32(engine + (outbound ? 0x30 : 0x10), 0x80000001);
                    dangling = true;
                    throw Hang("RK1828 data transfer timed out");
                }
                Spin(transfer_gap);
            }
            // An inbound failure is retried once (retries goes 0 then 1), while an outbound
            // failure throws at once.
            if (result > 0) return;
            if (outbound || retries++ > 0) throw Fail("RK1828 data transfer failed");
        }
    }

    unsafe int Status(uint channel, uint status)
    {
        // All ones means the card no longer answers. With bit 1 clear, completion is read from the
        // channel registers, and this path never returns -1.
        uint routing = Read32(engine + status + 8);
        if (routing == uint.MaxValue) throw Vanish();
        if ((routing & 2) == 0)
        {
            if (Read32(engine + channel + 8) != 0 ||
                (Read32(engine + channel) & 0x60) != 0x60) return 0;
            return 1;
        }

        // Bit 1 is done and bit 17 is failure. Each is acknowledged by writing it back at +12, and
        // failure wins when both are set.
        uint value = Read32(engine + status);
        if ((value & 2) != 0) Write32(engine + status + 12, 2);
        if ((value & 0x20000) == 0) return (int)(value >> 1 & 1);
        Write32(engine + status + 12, 0x20000);
        return -1;
    }

    /// <summary>
    /// Writes one 24-byte entry per run until size is consumed, with the device side advancing
    /// contiguously from peer. For example, 10000 bytes over 4096-byte runs give entries of 4096,
    /// 4096 and 1808. The last entry's control word is 0x19, and a closing entry links back to the
    /// list's own address.
    /// </summary>
    static unsafe void Build(Node node, uint size, ulong peer, bool outbound)
    {
        byte* list = node.List;
        ulong address = peer;
        uint left = size;
        int index = 0;
        while (left > 0)
        {
            RKRun run = node.Runs[index];
            uint step = Math.Min(run.Size, left);
            ulong source = outbound ? run.Address : address;
            ulong destination = outbound ? address : run.Address;
            left -= step;
            address += step;
            Write32(list + 0, left == 0 ? 1u | 1u << 3 | 1u << 4 : 1u);
            Write32(list + 4, step);
            Write32(list + 8, (uint)source);
            Write32(list + 12, (uint)(source >> 32));
            Write32(list + 16, (uint)destination);
            Write32(list + 20, (uint)(destination >> 32));
            index++;
            list += 24;
        }
        Write32(list + 0, 6);
        Write32(list + 4, 0);
        Write32(list + 8, (uint)node.ListAddress);
        Write32(list + 12, (uint)(node.ListAddress >> 32));
    }

    /// <summary>
    /// Waits until the previous message has been taken, fills type, task, length and payload, sets
    /// the flag, then rings.
    /// </summary>
    unsafe void Post(uint type, ReadOnlySpan<byte> data)
    {
        byte* bell = bus + 0x400;
        Await(bell + 12, 0, "RK1828 does not accept messages");
        Write32(bell, type);
        Write32(bell + 4, task);
        Write32(bell + 8, (uint)data.Length);
        for (int i = 0; i < data.Length; i++) Write8(bell + 13 + i, data[i]);
        Write8(bell + 12, 1);
        Ring();
    }

    /// <summary>
    /// Rings the host doorbell shared with the firmware.
    /// The firmware clears its bit in the register once it has been served.
    /// </summary>
    void Ring()
    {
        // Task 1 gives register 0xE20 and bit 2; task 33 would give 0xE24 and bit 2.
        uint register = 0xE20 + 4 * (task >> 5);
        uint bit = 1u << (int)(task & 31);

        long start = Stopwatch.GetTimestamp();
        // The result is discarded; the read only throws if the card reads all ones.
        Config(0xE10);
        while (true)
        {
            // 0xE10 is taken by writing task while it reads 0 and confirming by reading it back.
            if (Config(0xE10) == 0)
            {
                driver.WriteConfig(0xE10, task);
                if (Config(0xE10) == task) break;
            }
            if (Gone()) throw Fail(RKSwitch.Describe(RKSwitch.Fault));
            if (Stopwatch.GetElapsedTime(start).TotalSeconds > 5)
                throw Hang("RK1828 does not respond to signals");
            Spin(50);
        }

        start = Stopwatch.GetTimestamp();
        uint pending;
        while (((pending = Config(register)) & bit) != 0)
        {
            if (Gone()) throw Fail(RKSwitch.Describe(RKSwitch.Fault));
            if (Stopwatch.GetElapsedTime(start).TotalSeconds > 1)
            {
                // A bit still set after one second is cleared here, and the write below sets it
                // again.
                driver.WriteConfig(register, pending & ~bit);
                break;
            }
            Spin(50);
        }
        driver.WriteConfig(register, pending | bit);
    }

    uint Config(uint offset)
    {
        uint value = driver.ReadConfig(offset);
        if (value != uint.MaxValue) return value;
        throw Vanish();
    }

    /// <summary>
    /// A flag byte of 0xFF is always treated as a lost card, never as a value.
    /// </summary>
    unsafe byte Flag(byte* address)
    {
        byte value = Read8(address);
        if (value != byte.MaxValue) return value;
        throw Vanish();
    }

    /// <summary>
    /// Busy-polls for the first 5 ms, then sleeps 1 ms per try, and fails through Fail rather than
    /// Hang after 5 s.
    /// </summary>
    unsafe void Await(byte* flag, byte value, string error)
    {
        long start = Stopwatch.GetTimestamp();
        while (Flag(flag) != value)
        {
            if (Gone()) throw Fail(RKSwitch.Describe(RKSwitch.Fault));
            TimeSpan elapsed = Stopwatch.GetElapsedTime(start);
            if (elapsed.TotalSeconds > 5) throw Fail(error);
            if (elapsed.TotalMilliseconds > 5) Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Order matters: disposal is reported first, then a generation change with the switch's fault,
    /// then a broken session.
    /// </summary>
    void Check()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Gone()) throw Fail(RKSwitch.Describe(RKSwitch.Fault));
        if (broken) throw new RKException("RK1828 connection is lost");
    }

    /// <summary>
    /// These helpers set broken before the caller throws. Hang and Vanish also trip RKSwitch, with
    /// Silent and Vanished respectively.
    /// </summary>
    RKException Fail(string message)
    {
        broken = true;
        return new RKException(message);
    }

    RKException Hang(string message)
    {
        broken = true;
        RKSwitch.Trip(RKFault.Silent);
        return new RKException(message);
    }

    RKException Vanish()
    {
        broken = true;
        RKSwitch.Trip(RKFault.Vanished);
        return new RKException("RK1828 was disconnected");
    }

    /// <summary>
    /// 0x030302 gives "3.3.2".
    /// </summary>
    static string Version(uint value) => (value >> 16 & 255) + "." + (value >> 8 & 255) + "." + (value & 255);

    /// <summary>
    /// Converts microseconds to Stopwatch ticks and busy-waits; at 10 MHz, 100 µs is 1000 ticks.
    /// </summary>
    static void Spin(long microseconds)
    {
        long end = Stopwatch.GetTimestamp() + microseconds * Stopwatch.Frequency / 1_000_000;
        while (Stopwatch.GetTimestamp() < end) Thread.SpinWait(4);
    }
}
