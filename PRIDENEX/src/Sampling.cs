namespace PRIDENEX;

/// <summary>How the next token is drawn from the logits; the defaults leave them unchanged.</summary>
public sealed class SamplingConfig
{
    /// <summary>0 keeps every candidate, k keeps the k largest logits.</summary>
    public int TopK { get; set; }
    /// <summary>Keeps the smallest set of candidates whose cumulative probability reaches top_p.</summary>
    public float TopP { get; set; } = 1;
    /// <summary>Exclude tokens whose probability is below min_p times the highest probability of the call. 0 turns it off.</summary>
    public float MinP { get; set; }
    /// <summary>0 means greedy decode, the argmax token.</summary>
    public float Temperature { get; set; } = 1;
    /// <summary>1 turns it off, above 1 discourages tokens seen earlier this generation and below 1 favours them.</summary>
    public float RepetitionPenalty { get; set; } = 1;
    public int? Seed { get; set; }
}

/// <summary>
/// A seeded sampler over the logits of one last position.
/// </summary>
public sealed class Sampling(int vocab_size, SamplingConfig config)
{
    public int VocabSize { get; } = vocab_size;
    public SamplingConfig Config { get; } = config;

    private readonly Random random = config.Seed is { } seed ? new(seed) : new();

    public int SampleToken(ReadOnlySpan<float> logits,
        IReadOnlyList<int>? previous_tokens = null)
    {
        // Only the last VocabSize values are used, so logits holding several positions still
        // sample from the final one.
        float[] scores = [.. logits[^VocabSize..]];
        ApplyPenalty(scores, previous_tokens);
        // A temperature of zero or less skips every filter and returns the argmax after the
        // penalty.
        if (Config.Temperature <= 0) return Argmax(scores);

        int[] candidates = Candidates(scores, Config.TopK);
        // Subtracting the largest kept score before exp keeps it from overflowing; candidates are
        // sorted largest first.
        float max = scores[candidates[0]];
        var probabilities = candidates.Select(i =>
            MathF.Exp((scores[i] - max) / Config.Temperature)).ToArray();
        double total = probabilities.Sum();
        for (int i = 0; i < probabilities.Length; i++) probabilities[i] /= (float)total;

        int keep = probabilities.Length;
        if (Config.TopP < 1)
        {
            // Smallest set of tokens reaching probability mass top_p.
            float cumulative = 0;
            for (int i = 0; i < probabilities.Length; i++)
            {
                cumulative += probabilities[i];
                // For example with probabilities 0.5, 0.3, 0.2 and top_p 0.7 the first two are
                // kept.
                if (cumulative >= Config.TopP) { keep = i + 1; break; }
            }
        }
        if (Config.MinP > 0)
        {
            // Drops every token whose probability is below min_p times the largest one.
            float threshold = Config.MinP * probabilities[0];
            // At least one token always survives, and candidates are sorted, so the leading run
            // above the threshold is exactly the set to keep.
            keep = int.Min(keep, int.Max(1, probabilities.TakeWhile(p => p >= threshold).Count()));
        }

        double mass = probabilities.Take(keep).Sum();
        // The draw is scaled to the mass kept, which renormalises the survivors without dividing
        // each of them.
        float draw = random.NextSingle() * (float)mass;
        for (int i = 0; i < keep; i++)
        {
            draw -= probabilities[i];
            if (draw <= 0) return candidates[i];
        }
        // Rounding can leave a remainder, the last kept candidate takes it.
        return candidates[keep - 1];
    }

    private static int Argmax(float[] scores)
    {
        int best = 0;
        for (int i = 1; i < scores.Length; i++) if (scores[i] > scores[best]) best = i;
        return best;
    }

    /// <summary>Candidate token ids, largest score first.</summary>
    private static int[] Candidates(float[] scores, int top_k)
    {
        if (top_k <= 0 || top_k >= scores.Length)
        {
            int[] all = [.. Enumerable.Range(0, scores.Length)];
            // Sorting negated scores orders the ids by descending score.
            Array.Sort(scores.Select(s => -s).ToArray(), all);
            return all;
        }

        var queue = new PriorityQueue<int, float>(top_k + 1);
        for (int i = 0; i < scores.Length; i++)
        {
            // The queue is a min-heap holding the k best so far; a score not above the smallest of
            // them can never enter.
            if (queue.Count == top_k
                && queue.TryPeek(out _, out float peeked) && scores[i] <= peeked)
                continue;
            queue.Enqueue(i, scores[i]);
            if (queue.Count > top_k) queue.Dequeue();
        }
        int[] result = new int[queue.Count];
        // Dequeuing yields ascending scores, so filling from the back gives largest first.
        for (int i = result.Length - 1; i >= 0; i--) result[i] = queue.Dequeue();
        return result;
    }

    private void ApplyPenalty(float[] scores, IReadOnlyList<int>? previous_tokens)
    {
        if (previous_tokens is not { Count: > 0 } || Config.RepetitionPenalty == 1) return;
        // Distinct applies the penalty once per token however often it appeared; out-of-range ids
        // are ignored.
        foreach (int token in previous_tokens.Where(t => t >= 0 && t < scores.Length).Distinct())
        {
            ref float value = ref scores[token];
            // Dividing positive and multiplying negative scores both move a score toward less
            // likely when the penalty is above 1.
            value = value > 0 ? value / Config.RepetitionPenalty
                              : value * Config.RepetitionPenalty;
        }
    }
}
