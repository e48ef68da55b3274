using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BrateNex.Tests.Core;
using PRIDENEX;
using PRIDENEX.Evdabex;
using RK1828;

namespace BrateNex.Tests.Card;

/// The card's switch and driver are process-wide, so every card test runs in this one collection, one at a time.
[CollectionDefinition("card", DisableParallelization = true)]
public sealed class CardCollection : ICollectionFixture<CardFixture>;

/// The simulated card, loaded the way a run selects it, and two tiny card models written with the project's writer:
/// 128 tokens whose embedding row t is the unit vector e_t, and weights that turn e_t into e_(t+1), so the card (or the
/// host head) answers each token with the next one.
public sealed class CardFixture : IDisposable
{
    public const int Width = 128;
    public SimulatedCard Card { get; }
    public TempFolder Folder { get; } = new();
    public string Head { get; }
    public string Hosted { get; }

    public CardFixture()
    {
        Card = (SimulatedCard)RKDriver.Load(typeof(SimulatedCard).Assembly.Location)!;
        RKDriver.Bus = Card;
        Head = Write("head", false);
        Hosted = Write("hosted", true);
    }

    /// A fresh card in the slot and an armed switch.
    public void Fresh()
    {
        Card.Holder = "";
        Card.Refuse = Card.Stall = false;
        Card.Unplug();
        Card.Plug();
        RKSwitch.Arrive();
        RKSwitch.Rearm();
        Assert.True(RKSwitch.Armed);
    }

    public string Write(string name, bool hosted, byte[]? rknn = null)
    {
        var writer = new HModelWriter(HModelKind.Accelerator, new HModelInfo { Name = name });
        writer.Blob("tiny.rknn", rknn ?? Rknn(hosted));
        var shift = new Half[Width * Width];
        for (int row = 0; row < Width; row++) shift[row * Width + (row + Width - 1) % Width] = (Half)1;
        writer.Blob("tiny.weight", MemoryMarshal.AsBytes(shift.AsSpan()).ToArray());
        if (hosted)
        {
            // The host head needs the int8 tied embedding with its row scales.
            var rows = new byte[Width * Width];
            for (int t = 0; t < Width; t++) rows[t * Width + t] = 127;
            byte[] scales = MemoryMarshal.AsBytes(Enumerable.Repeat(1f / 127, Width).ToArray().AsSpan()).ToArray();
            writer.Tensors(HModel.Weights, [
                new HTensor("embed.weight", "I8", [Width, Width], rows.Length, s => s.Write(rows)),
                new HTensor("embed.weight_scale", "F32", [Width], scales.Length, s => s.Write(scales))]);
        }
        else
        {
            var rows = new Half[Width * Width];
            for (int t = 0; t < Width; t++) rows[t * Width + t] = (Half)1;
            writer.Blob("tiny.embed.bin", MemoryMarshal.AsBytes(rows.AsSpan()).ToArray());
        }
        string path = Folder[name + HModel.AcceleratorExtension];
        writer.Save(path);
        return path;
    }

    /// An .rknn file: the RKNX header with the graphs' JSON (hidden rows of the width, weights of rows by width halves)
    /// in its first region, the RKNX_SUB header, 64 bytes of commands, and for a hosted model a tail after them.
    public static byte[] Rknn(bool hosted, int width = Width, int rows = Width)
    {
        byte[] json = Encoding.UTF8.GetBytes($$"""
            {"weight": {{rows * width * 2}}, "graphs": [
              {"inputs": [{"name": "input_embeds", "shape": [1, 32, {{width}}]}], "outputs": [{"name": "hidden", "shape": [1, 1, {{width}}]}]},
              {"inputs": [{"name": "input_embeds", "shape": [1, 1, {{width}}]}], "outputs": [{"name": "hidden", "shape": [1, 1, {{width}}]}]}]}
            """);
        int constants = 80 + json.Length + 88, commands = 64, tail = hosted ? 64 : 0;
        var file = new byte[constants + commands + tail];
        "RKNX\0\0\0\0"u8.CopyTo(file);
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(8), hosted ? constants + commands : 0);
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(16), tail);
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(56), json.Length);
        json.CopyTo(file, 80);
        "RKNX_SUB"u8.CopyTo(file.AsSpan(80 + json.Length));
        BinaryPrimitives.WriteInt64LittleEndian(file.AsSpan(80 + json.Length + 16), commands);
        file.AsSpan(constants, commands).Fill(7);
        return file;
    }

    public void Dispose()
    {
        Card.Dispose();
        RKDriver.Bus = null;
        Folder.Dispose();
    }
}

[Collection("card")]
public class CardTests(CardFixture fixture)
{
    private SimulatedCard Card => fixture.Card;
    private static readonly RKOptions options = new() { Context = 256 };

    private static void Until(Func<bool> done, string what, int seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "waited in vain for " + what);
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void LoadsAModelAndGeneratesWithTheCardHead()
    {
        fixture.Fresh();
        double loaded = 0;
        using var model = new RKModel(fixture.Head, options, progress => loaded = progress);
        Assert.Equal(1.0, loaded, 3);
        Assert.False(model.Hosted);
        Assert.Equal(CardFixture.Width, model.Vocabulary);
        var reply = new List<int>();
        // 46 to 49, then 50, a stop token, completes the reply.
        Assert.Equal(RKEnd.Complete, model.Generate([2, 45], 20, token => { reply.Add(token); return true; }));
        Assert.Equal([46, 47, 48, 49], reply);
        // A prompt longer than one batch: the card asks the host for the rows past the first 32.
        var asked = new List<int>();
        reply.Clear();
        Assert.Equal(RKEnd.Limit, model.Generate([.. Enumerable.Range(60, 40)], 3, token => { reply.Add(token); return true; },
            offset => { asked.Add(offset); return true; }));
        Assert.Equal([32], asked);
        Assert.Equal([100, 101, 102], reply);
    }

    [Fact]
    public void LoadsAModelAndGeneratesWithTheHostHead()
    {
        fixture.Fresh();
        // Align 1 lets a rewind land anywhere, and the default slack of -1 never starts the model over.
        using var model = new RKModel(fixture.Hosted, options with { Softcap = 30, Align = 1 });
        Assert.True(model.Hosted);
        var reply = new List<int>();
        model.Step([2, 45]);
        while (true)
        {
            float[] logits = model.Logits();
            int next = Array.IndexOf(logits, logits.Max());
            if (options.Stop.Contains(next)) break;
            reply.Add(next);
            Assert.NotNull(model.Step([next]));
        }
        Assert.Equal([46, 47, 48, 49], reply);
        // The card's state is e_50 scaled by the embedding's sqrt(128) in bfloat16, softcapped by the head.
        Assert.Equal(30 * MathF.Tanh(11.3125f / 30), model.Logits()[50], 3);
        Assert.Equal(6, model.Position);
        Assert.Equal(3, model.Rewind(3));
        model.Step([47]);
        Assert.Equal(48, Array.IndexOf(model.Logits(), model.Logits().Max()));
        Assert.Equal(4, model.Position);
    }

    [Fact]
    public void StopsARunAndReadsTheStatus()
    {
        fixture.Fresh();
        using var model = new RKModel(fixture.Head, options);
        var reply = new List<int>();
        Assert.Equal(RKEnd.Stopped, model.Generate([2, 10], 50, token => { reply.Add(token); model.Stop(); return true; }));
        Assert.Equal([11], reply);
        // A stopped run leaves the model ready for the next one.
        Assert.Equal(RKEnd.Limit, model.Generate([2, 10], 2, _ => true));
        RKStatus status = model.Status();
        Assert.True(status.Alive);
        Assert.Equal(256, status.Context);
        Assert.Equal(4L << 30, status.Memory.Total);
        // Commands, weights, the side buffer and one batch of embeddings are taken.
        Assert.Equal(64 + 128 * 128 * 2 + 5000 + 32 * 256, status.Memory.Used);
        Assert.InRange(status.Load, 0, 1);
    }

    [Fact]
    public void EjectsDoneHeldAndRefused()
    {
        fixture.Fresh();
        // Another program holds the card: loading fails, and the system names the holder.
        Card.Holder = "rknn3_transfer_proxy";
        Assert.Equal("RK1828 is used by another application", Assert.Throws<RKException>(() => new RKModel(fixture.Head, options)).Message);
        Assert.Equal(new RKRelease(RKEjection.Held, "rknn3_transfer_proxy"), RKSwitch.Eject());
        Assert.Equal(RKFault.Released, RKSwitch.Fault);
        Card.Holder = "";
        Assert.True(RKSwitch.Rearm());
        // A transfer that never ends keeps its link attached, so the card may not leave until it is pulled out.
        using (var model = new RKModel(fixture.Head, options))
        {
            Card.Stall = true;
            Assert.Equal("RK1828 data transfer timed out", Assert.Throws<RKException>(() => model.Generate([2, 3], 5, _ => true)).Message);
            Assert.Equal(RKFault.Silent, RKSwitch.Fault);
            Assert.Equal(RKEjection.Refused, RKSwitch.Eject().Result);
            Assert.False(RKSwitch.Rearm());
            Card.Unplug();
            Assert.Equal(RKFault.Removed, RKSwitch.Fault);
        }
        Card.Plug();
        RKSwitch.Arrive();
        using (var model = new RKModel(fixture.Head, options)) Assert.Equal(RKEnd.Limit, model.Generate([2, 3], 1, _ => true));
        Assert.Equal(RKEjection.Done, RKSwitch.Eject().Result);
        Assert.Empty(RKDriver.Enumerate());
    }

    [Fact]
    public void WatchSeesACardArriveGetReadyAndLeaveAndBootsADormantOne()
    {
        fixture.Fresh();
        Card.Unplug();
        // The loader's upload is a file the simulated card takes its firmware from.
        Card.Loader = fixture.Folder["firmware"];
        string loader = Script("pcie_upgrade_tool", $"touch '{Card.Loader}'");
        var seen = new ConcurrentQueue<RKState>();
        using var watch = new RKWatch(loader);
        watch.Changed += seen.Enqueue;
        Card.Plug();
        Until(() => watch.State.Presence == RKPresence.Ready, "a ready card");
        Assert.Equal("RK1828 (PCIe Gen3 x2, driver 3.4.0, firmware 3.3.2)", watch.State.Info!.ToString());
        Card.Unplug();
        Until(() => watch.State.Presence == RKPresence.Absent, "an empty slot");
        Card.Plug(firmware: false);
        Until(() => watch.State.Presence == RKPresence.Ready, "the booted card");
        Assert.Contains(seen, state => state is { Presence: RKPresence.Dormant, Holder: "pcie_upgrade_tool" });
        Assert.True(RKSwitch.Armed);
    }

    [Fact]
    public void VanishedAndRemovedCardsAreReportedAndComeBack()
    {
        fixture.Fresh();
        using var watch = new RKWatch();
        Until(() => watch.State.Presence == RKPresence.Ready, "a ready card");
        using (var model = new RKModel(fixture.Head, options))
        {
            Card.Vanish();
            Assert.Equal("RK1828 was disconnected", Assert.Throws<RKException>(() => model.Generate([2, 3], 5, _ => true)).Message);
            // A dead model: the window shows its lost-card text and loads the model again.
            Assert.False(model.Alive);
        }
        // The banner's fault: the card stays in its slot, stopped with its link lost; only a replug clears that.
        Until(() => watch.State is { Presence: RKPresence.Stopped, Reason: RKFault.Vanished }, "a vanished card");
        Assert.False(RKSwitch.Rearm());
        Card.Unplug();
        Until(() => watch.State.Presence == RKPresence.Absent, "an empty slot");
        Card.Plug();
        Until(() => watch.State.Presence == RKPresence.Ready, "the card back");
        using (var model = new RKModel(fixture.Head, options))
        {
            Card.Unplug();
            Assert.Equal(RKFault.Removed, RKSwitch.Fault);
            Assert.Equal("RK1828 was disconnected", Assert.Throws<RKException>(() => model.Generate([2, 3], 5, _ => true)).Message);
        }
        Card.Plug();
        Until(() => watch.State.Presence == RKPresence.Ready, "the card back");
        using (var model = new RKModel(fixture.Head, options)) Assert.Equal(RKEnd.Limit, model.Generate([2, 3], 1, _ => true));
        // A refused ejection leaves the card released; the restart button rearms it and the watch finds it ready.
        Card.Holder = "rknn-smi";
        Assert.Equal(RKEjection.Held, RKSwitch.Eject().Result);
        Until(() => watch.State is { Presence: RKPresence.Stopped, Reason: RKFault.Released }, "a released card");
        Assert.True(RKSwitch.Rearm());
        watch.Refresh();
        Until(() => watch.State.Presence == RKPresence.Ready, "the restarted card");
    }

    [Fact]
    public void WireChecksItsMessages()
    {
        byte[] message = RKWire.Create(RKType.Query, 192);
        Assert.True(RKWire.Valid(message));
        Assert.False(RKWire.Valid(message.AsSpan(0, 191)));
        Assert.False(RKWire.Valid(message.AsSpan(0, 100)));
        // Each answer keeps its status in its own place.
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(128), 7);
        Assert.Equal(7, RKWire.Status(message));
        byte[] store = RKWire.Create(RKType.Store, 256);
        BinaryPrimitives.WriteInt32LittleEndian(store.AsSpan(240), 9);
        Assert.Equal(9, RKWire.Status(store));
        // A reply must echo the question it answers, and keep its counts sane.
        Assert.Throws<RKException>(() => RKWire.Shapes(message));
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(132), (uint)RKQuery.Shapes);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(144), 257);
        Assert.Equal("RK1828 sent a malformed message", Assert.Throws<RKException>(() => RKWire.Shapes(message)).Message);
        // A failure report: the code picks the wording, the text is read to its end and joined by lines.
        byte[] failure = RKWire.Create(RKType.Failure, 256);
        BinaryPrimitives.WriteInt32LittleEndian(failure.AsSpan(128), 15);
        Encoding.UTF8.GetBytes(" arena full \n node 0 \n", failure.AsSpan(132));
        Assert.Equal("RK1828 ran out of memory: arena full; node 0", RKWire.Failure(failure));
        Assert.Throws<RKException>(() => RKWire.Open(new RKOptions { Stop = new int[65] }, "hidden", 256, 128, 32, false));
    }

    [Fact]
    public void PackageRefusesABadFile()
    {
        var writer = new HModelWriter(HModelKind.Accelerator, new HModelInfo());
        writer.Blob("tiny.weight", new byte[16]);
        string none = fixture.Folder["none.hamodel"];
        writer.Save(none);
        Assert.StartsWith("RK1828 model files must include exactly one .rknn file", Assert.Throws<RKException>(() => new RKPackage(none)).Message);
        byte[] magic = CardFixture.Rknn(false);
        magic[3] = (byte)'Y';
        byte[] longer = [.. CardFixture.Rknn(false), 0];
        byte[] tail = CardFixture.Rknn(true);
        BinaryPrimitives.WriteInt64LittleEndian(tail.AsSpan(8), 80);
        foreach (byte[] bad in (byte[][])[magic, longer, tail])
            Assert.Equal("RK1828 model layout is not supported",
                Assert.Throws<RKException>(() => new RKPackage(fixture.Write("bad", false, bad))).Message);
    }

    [Fact]
    public void SwitchKeepsTheWorstFaultUntilItCanClear()
    {
        fixture.Fresh();
        var raised = new List<RKFault>();
        Action<RKFault> note = raised.Add;
        RKSwitch.Changed += note;
        try
        {
            RKSwitch.Trip(RKFault.Silent);
            Assert.Equal("RK1828 does not respond", Assert.Throws<RKException>(() => new RKLink()).Message);
            RKSwitch.Trip(RKFault.Vanished);
            RKSwitch.Trip(RKFault.Silent);
            RKSwitch.Trip(RKFault.Removed);
            RKSwitch.Trip(RKFault.Released);
            Assert.False(RKSwitch.Rearm());
            RKSwitch.Arrive();
            RKSwitch.Trip(RKFault.Released);
            Assert.True(RKSwitch.Rearm());
        }
        finally { RKSwitch.Changed -= note; }
        Assert.Equal([RKFault.Silent, RKFault.Vanished, RKFault.Removed, RKFault.None, RKFault.Released, RKFault.None], raised);
    }

    [Fact]
    public void BootRunsTheLoaderAndReportsItsFailure()
    {
        Assert.Null(RKBoot.Start(Script("good_loader", "exit 0")));
        Assert.Equal("bad_loader failed with code 3: no card on the bus", RKBoot.Start(Script("bad_loader", "echo no card on the bus >&2; exit 3")));
        Assert.StartsWith("missing_loader could not run", RKBoot.Start(fixture.Folder["missing_loader"]));
    }

    private string Script(string name, string body)
    {
        string path = fixture.Folder[name];
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }
}
