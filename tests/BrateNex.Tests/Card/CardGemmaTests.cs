using System.Runtime.InteropServices;
using System.Text;
using BrateNex.Tests.Core;
using BrateNex.Tests.Engine;
using PRIDENEX;
using PRIDENEX.Evdabex;
using Model = BrateNex.Gemma;

namespace BrateNex.Tests.Card;

/// <summary>
/// The local chat model on the simulated card: a tiny random Gemma (the graphics model) and its card build, which
/// names it as its source and takes its config, tokenizer and embedding rows from it. These tests begin behind the
/// licence check, calling Gemma.LoadAsync as the window does after it.
/// </summary>
[Collection("card")]
public class CardGemmaTests(CardFixture fixture)
{
    static readonly string[] specials = ["<|turn>", "<turn|>", "<|tool>", "<tool|>", "<|tool_call>", "<tool_call|>", "<|tool_response>", "<tool_response|>", "<|\"|>", "<|think|>", "<|channel>", "<channel|>"];
    static readonly GemmaMessage[] chat = [new(GemmaRole.User, "Ahoj"), new(GemmaRole.Assistant, "Dobrý den"), new(GemmaRole.User, "Kolik je 2+3?")];
    static readonly GemmaOptions options = new() { SystemPrompt = "Jsi asistent.", Temperature = 0 };

    /// A card build: with the card's head its weights are the embedding rows moved down one token, so the card answers
    /// a token with (most likely) the next one; with the host's head they pass the hidden row on unchanged.
    static string Build(TempFolder folder, bool hosted)
    {
        var tiny = new TinyGemma(false);
        tiny.Write(folder["tiny.hmodel"], false, specials);
        int width = TinyGemma.Hidden, rows = hosted ? width : TinyGemma.Vocabulary;
        var weights = new Half[rows * width];
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < width; column++)
                weights[row * width + column] = hosted
                    ? (Half)(row == column ? 1 : 0)
                    : (Half)tiny.Weights["embed.weight"][(row + rows - 1) % rows * width + column];
        var writer = new HModelWriter(HModelKind.Accelerator, new HModelInfo { Name = "Tiny Gemma card", Source = "tiny" });
        writer.Blob("tiny.rknn", CardFixture.Rknn(hosted, width, rows));
        writer.Blob("tiny.weight", MemoryMarshal.AsBytes(weights.AsSpan()).ToArray());
        var path = folder["tiny" + HModel.AcceleratorExtension];
        writer.Save(path);
        return path;
    }

    [Fact]
    public async Task RunsOnTheCardWithItsHeadAndFallsBackToTheGraphicsCard()
    {
        fixture.Fresh();
        using var folder = new TempFolder();
        var path = Build(folder, false);
        var progress = new List<double>();
        using (var gemma = await Model.LoadAsync(path, options, progress.Add))
        {
            Assert.Equal(1.0, progress[^1], 3);
            Assert.Equal(RK1828.SimulatedCard.Device, gemma.Card?.Path);
            Assert.StartsWith("RK1828 (PCIe Gen3 x2", gemma.Device);
            var text = new StringBuilder();
            var tokens = await gemma.GenerateAsync(chat, null, chunk => text.Append(chunk), max_tokens: 5);
            // The prompt ends in a line feed (byte 10); the card answers with the bytes after it.
            Assert.Equal("\u000b\u000c\r\u000e\u000f", text.ToString());
            Assert.True(gemma.Status() is { Alive: true, Memory.Used: > 0 });
            // The card reads the whole prompt on every run.
            var reads = new List<int>();
            gemma.Reading += (_, total) => reads.Add(total);
            Assert.Equal(tokens, await gemma.GenerateAsync(chat, null, _ => { }, max_tokens: 5));
            Assert.Equal(tokens - 5, reads[^1]);
        }
        // A card that fails to load names the fault the window shows, and the window loads the graphics model instead.
        fixture.Card.Unplug();
        var error = await Assert.ThrowsAsync<RKException>(() => Model.LoadAsync(path, options));
        Assert.Equal("E601", LoadErrors.Describe(error, "").Code);
        using var graphics = await Model.LoadAsync(folder["tiny.hmodel"], options);
        Assert.Null(graphics.Card);
        Assert.Null(graphics.Status());
    }

    [Fact]
    public async Task RunsOnTheCardWithTheHostsHead()
    {
        fixture.Fresh();
        using var folder = new TempFolder();
        using var gemma = await Model.LoadAsync(Build(folder, true), options);
        Assert.NotNull(gemma.Card);
        var text = new StringBuilder();
        var reads = new List<int>();
        gemma.Reading += (_, total) => reads.Add(total);
        var tokens = await gemma.GenerateAsync(chat, null, chunk => text.Append(chunk), workers: 2, max_tokens: 6);
        // The card passes the line feed's row on, and the head scores it as the line feed again.
        Assert.Equal(new string('\n', 6), text.ToString());
        // The card holds the settled reply, and the next turn reads only what follows it.
        Assert.Equal(gemma.held.Count, tokens);
        Assert.Equal(tokens, gemma.Status()!.Position);
        var first = reads[^1];
        await gemma.GenerateAsync([.. chat, new(GemmaRole.Assistant, text.ToString()), new(GemmaRole.User, "A 3+4?")], null, _ => { }, max_tokens: 3);
        Assert.True(reads[^1] < first, $"read {reads[^1]} tokens again after {first}");
    }
}
