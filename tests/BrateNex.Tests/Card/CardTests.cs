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

    /// An .rknn file: the RKNX header with the graphs' JSON in its first region, the RKNX_SUB header, 64 bytes of
    /// commands, and for a hosted model a tail after them.
    public static byte[] Rknn(bool hosted)
    {
        byte[] json = Encoding.UTF8.GetBytes($$"""
            {"weight": {{Width * Width * 2}}, "graphs": [
              {"inputs": [{"name": "input_embeds", "shape": [1, 32, {{Width}}]}], "outputs": [{"name": "hidden", "shape": [1, 1, {{Width}}]}]},
              {"inputs": [{"name": "input_embeds", "shape": [1, 1, {{Width}}]}], "outputs": [{"name": "hidden", "shape": [1, 1, {{Width}}]}]}]}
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
}
