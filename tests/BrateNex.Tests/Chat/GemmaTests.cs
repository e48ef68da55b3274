using System.Text;
using BrateNex.Tests.Core;
using BrateNex.Tests.Engine;
using PRIDENEX;
using PRIDENEX.Gemma;
using Model = BrateNex.Gemma;

namespace BrateNex.Tests.Chat;

/// <summary>
/// The local chat model on a tiny random Gemma written by the project's own writer. These tests begin behind the
/// licence check: the window loads a model only with a licence, the tests call Gemma.LoadAsync directly.
/// </summary>
public class GemmaTests
{
    static readonly string[] specials = ["<|turn>", "<turn|>", "<|tool>", "<tool|>", "<|tool_call>", "<tool_call|>", "<|tool_response>", "<tool_response|>", "<|\"|>", "<|think|>", "<|channel>", "<channel|>"];
    static readonly GemmaMessage[] chat = [new(GemmaRole.User, "Ahoj"), new(GemmaRole.Assistant, "Dobrý den"), new(GemmaRole.User, "Kolik je 2+3?")];

    static Task<Model> Load(TempFolder folder, GemmaOptions? options = null, string? generation = null)
    {
        var path = new TinyGemma(false).Write(folder["tiny.hmodel"], false, specials);
        if (generation is not null)
        {
            // An unpacked copy whose generation config restricts what the model may draw.
            HModel.Open(path).Unpack(path = folder["unpacked"]);
            File.WriteAllText(Path.Combine(path, "generation_config.json"), generation);
        }
        return Model.LoadAsync(path, options ?? new GemmaOptions { SystemPrompt = "Jsi asistent.", Temperature = 0 });
    }

    [Fact]
    public async Task LoadsAModelAndStreamsAReply()
    {
        using var folder = new TempFolder();
        var progress = new List<double>();
        var path = new TinyGemma(false).Write(folder["tiny.hmodel"], false, specials);
        using var gemma = await Model.LoadAsync(path, new GemmaOptions { SystemPrompt = "Jsi asistent.", Temperature = 0, Thinking = true }, progress.Add);
        Assert.NotEmpty(progress);
        Assert.True(gemma.Alive);
        Assert.Null(gemma.Card);
        Assert.Equal(gemma.DeviceInfo.Name, gemma.Device);
        var text = new StringBuilder();
        var reads = new List<(int Done, int Total)>();
        gemma.Reading += (done, total) => reads.Add((done, total));
        var tokens = await gemma.GenerateAsync(chat, null, chunk => text.Append(chunk), max_tokens: 12);
        Assert.NotEmpty(text.ToString());
        Assert.Equal(reads[^1].Done, reads[^1].Total);
        Assert.Equal(gemma.held.Count, tokens);
        Assert.True(gemma.LastTokensPerSecond > 0);
    }

    [Fact]
    public async Task StopsAReplyOnCancel()
    {
        using var folder = new TempFolder();
        using var gemma = await Load(folder);
        using var stop = new CancellationTokenSource();
        var chunks = 0;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => gemma.GenerateAsync(chat, null, _ => { if (++chunks == 2) stop.Cancel(); }, null, stop.Token, max_tokens: 100));
        Assert.Equal(2, chunks);
        // The cache holds what was read before the stop, and the model answers again.
        Assert.Equal(gemma.engine.Position, gemma.held.Count);
        Assert.True(await gemma.GenerateAsync(chat, null, _ => { }, max_tokens: 4) > 0);
    }

    [Fact]
    public async Task BeamsRaceAndSettleOnOne()
    {
        using var folder = new TempFolder();
        using var gemma = await Load(folder, new GemmaOptions { Temperature = 1, MaxBeams = 4 });
        var rows = new List<int>();
        var text = new StringBuilder();
        await gemma.GenerateAsync(chat, null, chunk => text.Append(chunk), workers: 3, review: 4, survivors: 2, max_tokens: 30, temperature: 3, top_p: 1,
                                  progress: (done, total) => rows.Add(gemma.engine.Beams));
        Assert.Contains(3, rows);
        Assert.Equal(1, gemma.engine.Beams);
        Assert.NotEmpty(text.ToString());
        // The cache holds exactly the settled beam: its last row scores as a fresh read of the same tokens.
        var held = gemma.held.ToArray();
        Assert.Equal(held.Length, gemma.engine.Position);
        gemma.engine.Rewind(held.Length - 1);
        var cached = gemma.engine.Feed(held[^1..]);
        gemma.engine.Rewind(0);
        var fresh = gemma.engine.Feed(held);
        Assert.True(cached.Zip(fresh, (a, b) => Math.Abs(a - b)).Max() < 1e-2f);
    }

    [Fact]
    public async Task WarmsUpAndNamesTheChat()
    {
        using var folder = new TempFolder();
        using var gemma = await Load(folder);
        Assert.Null(await gemma.TitleAsync());
        var reads = new List<int>();
        gemma.Reading += (_, total) => reads.Add(total);
        await gemma.GenerateAsync(chat, null, _ => { }, max_tokens: 4);
        var cold = reads[^1];
        // A new prompt is read ahead; the next reply then reads only the conversation.
        gemma.SystemPrompt = "Jsi jiný asistent, odpovídáš stručně.";
        var warm = new List<double>();
        await gemma.WarmAsync(warm.Add);
        Assert.Equal(1.0, warm[^1]);
        await gemma.GenerateAsync(chat, null, _ => { }, max_tokens: 4);
        Assert.True(reads[^1] + 10 < cold, $"read {reads[^1]} of {cold}");
        Assert.False(string.IsNullOrWhiteSpace(await gemma.TitleAsync()));
    }

    [Fact]
    public async Task RunsTheToolTheModelCalls()
    {
        using var folder = new TempFolder();
        var tokenizer = GemmaTokenizer.FromBytes(Encoding.UTF8.GetBytes(TinyGemma.Tokenizer(specials)));
        var call = tokenizer.TokenToId("<|tool_call>");
        // The model may draw only the call marker and padding; padding is banned while a call is allowed.
        var suppressed = Enumerable.Range(1, TinyGemma.Vocabulary - 1).Where(id => id != call);
        using var gemma = await Load(folder, new GemmaOptions { Temperature = 0, MaxToolRounds = 2 },
                                     $"{{\"eos_token_id\":[1],\"suppress_tokens\":[{string.Join(",", suppressed)}]}}");
        var runs = 0;
        await gemma.SetToolsAsync([new GemmaTool("ping", "Answers pong.") { DisplayName = "Ping", Confirm = _ => new GemmaApproval("Ping", "server", null, null) }
            .Handle(_ => $"pong {++runs}")]);
        var cards = new List<GemmaToolCall>();
        await gemma.GenerateAsync(chat, null, _ => { }, card =>
        {
            cards.Add(card);
            if (cards.Count == 1) card.Approve(); else card.Decline();
        }, max_tokens: 8);
        Assert.Equal(1, runs);
        Assert.Equal(["ping", "ping"], cards.Select(card => card.Name));
        Assert.Equal(("Ping", "pong 1"), (cards[0].Title, cards[0].Summary));
        // Both results went back into the conversation the model reads on.
        var context = tokenizer.Decode(gemma.held, skip_special: false);
        Assert.Contains("<|tool_call>call:ping{}<tool_call|><|tool_response>response:ping{value:<|\"|>pong 1<|\"|>}<tool_response|>", context);
        Assert.Contains("response:ping{value:<|\"|>The user denied this change.<|\"|>}", context);
    }
}
