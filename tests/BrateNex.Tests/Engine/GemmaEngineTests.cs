using BrateNex.Tests.Core;
using PRIDENEX;
using PRIDENEX.Gemma;

namespace BrateNex.Tests.Engine;

public class GemmaEngineTests(DeviceFixture fixture) : IClassFixture<DeviceFixture>
{
    private static readonly int[] prompt = [2, TinyGemma.StartOfTurn, 300, 301, TinyGemma.SpaceA, 290, 17, TinyGemma.Space, 299, 301, 302];

    private static void Close(float[] expected, float[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        var worst = expected.Zip(actual, (e, a) => Math.Abs(e - a)).Max();
        Assert.True(worst < 2e-3f, $"logits differ by {worst}");
    }

    [Fact]
    public void LogitsMatchAHostForwardPass()
    {
        using var folder = new TempFolder();
        // bfloat16 weights with a float cache; int8 rows under the HuggingFace names with a 16-bit cache; bfloat16
        // weights squeezed to int8 rows on the device.
        foreach (var (int8, weights, half) in new[] { (false, WeightFormat.BF16, false), (true, WeightFormat.I8, true), (false, WeightFormat.I8, false) })
        {
            var tiny = new TinyGemma(int8);
            var path = tiny.Write(folder[$"tiny-{int8}-{weights}.hmodel"], huggingface: int8);
            using var engine = GemmaEngine.Open(fixture.Device, path, new EngineOptions { Weights = weights, HalfCache = half, MaxContext = 32 });
            if (!int8 && weights == WeightFormat.I8)
            {
                tiny.Squeeze();
            }

            var expected = tiny.Logits(prompt, half);
            var reads = new List<(int, int)>();
            // Five tokens read as 4 + 1 rows, then six as 4 + 2, so every plan's rows and the sliding window show.
            Close(expected[4], engine.Feed(prompt[..5]));
            Close(expected[10], engine.Feed(prompt[5..], (done, total) => reads.Add((done, total))));
            Assert.Equal([(4, 6), (6, 6)], reads);
            Assert.Equal(prompt.Length, engine.Position);
            // Rewinding keeps the cache before the position, so reading the last token again gives the same scores.
            engine.Rewind(10);
            Close(expected[10], engine.Feed(prompt[10..]));
        }
    }

    [Fact]
    public void BeamsStepSelectShareAndRewind()
    {
        using var folder = new TempFolder();
        var tiny = new TinyGemma(false);
        using var engine = GemmaEngine.Open(fixture.Device, tiny.Write(folder["tiny.hmodel"]), new EngineOptions { Weights = WeightFormat.BF16, HalfCache = false, MaxContext = 32, MaxBeams = 4 });
        var greedy = new SampleSettings(Temperature: 0, Seed: 5);
        // Each beam's draw must be the draw from the host scores of that beam's own path.
        void Check(Sample[] drawn, params int[][] tails)
        {
            Assert.Equal(tails.Length, drawn.Length);
            for (var b = 0; b < tails.Length; b++)
            {
                var expected = engine.Choose(tiny.Logits([.. prompt, .. tails[b]])[^1], greedy with { Seed = 5 + b * 7919 });
                Assert.Equal(expected.Token, drawn[b].Token);
                Assert.True(Math.Abs(expected.LogProbability - drawn[b].LogProbability) + Math.Abs(expected.Entropy - drawn[b].Entropy) < 2e-3f);
            }
        }

        engine.Feed(prompt);
        engine.Select([0, 0]);
        Assert.Equal((2, 0), (engine.Beams, engine.Divergence));
        Check(engine.Step([7, 7], greedy), [7], [7]);
        Check(engine.Step([8, 9], greedy), [7, 8], [7, 9]);
        Assert.Equal((13, 2), (engine.Position, engine.Divergence));
        // The beams agree on the row at 11; sharing it leaves one row apart.
        engine.Share(12);
        Assert.Equal(1, engine.Divergence);
        engine.Select([1, 1, 0]);
        Check(engine.Step([5, 6, 5], greedy), [7, 9, 5], [7, 9, 6], [7, 8, 5]);
        engine.Rewind(12);
        Assert.Equal((12, 0), (engine.Position, engine.Divergence));
        Check(engine.Step([3, 4, 3], greedy), [7, 3], [7, 4], [7, 3]);
        // One source keeps that beam and moves its rows into the shared cache for the single sequence.
        engine.Select([1]);
        Assert.Equal((1, 13, 0), (engine.Beams, engine.Position, engine.Divergence));
        Close(tiny.Logits([.. prompt, 7, 4, 5])[^1], engine.Feed([5]));

        Assert.Throws<PRIDENEXException>(() => engine.Step([1, 2], greedy));
        Assert.Throws<PRIDENEXException>(() => engine.Select([0, 1]));
        Assert.Throws<PRIDENEXException>(() => engine.Select([0, 0, 0, 0, 0]));
        Assert.Throws<PRIDENEXException>(() => engine.Rewind(engine.Position + 1));
        engine.Select([0, 0]);
        Assert.Throws<PRIDENEXException>(() => engine.Feed([1]));
    }
}
