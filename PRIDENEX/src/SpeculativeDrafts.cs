namespace PRIDENEX;

/// <summary>
/// How many tokens to draft before the next verification pass. Each listed
/// size, zero included, is scored by its expected accepted tokens per
/// millisecond of a verification pass, taking the measured acceptance as an
/// independent per position probability; acceptance and pass times are kept
/// as decaying averages.
/// </summary>
public sealed class DraftPolicy(IEnumerable<int> sizes, double decay = 0.9)
{
    private readonly double decay = decay;
    /// <summary>
    /// Size 0 is always a choice, and sizes are ascending so the loop can stop once it reaches the
    /// available count.
    /// </summary>
    private readonly int[] sizes = [.. sizes.Append(0).Distinct().Order()];
    private readonly Dictionary<int, double> cost = [];
    /// <summary>
    /// Both counts start at one, so acceptance begins at one half before any pass is observed.
    /// </summary>
    private double accepted = 1, rejected = 1;

    public double Acceptance => accepted / (accepted + rejected);

    /// <summary>The draft size maximizing expected accepted tokens per verification millisecond.</summary>
    public int Choose(int available)
    {
        // Acceptance is capped below one so the series denominator 1 - p never becomes zero.
        double p = double.Min(Acceptance, .99);
        double best_value = 0;
        double pass_cost = 1;
        int draft = 0;
        foreach (int k in sizes)
        {
            // A size never measured inherits the last measured cost of a smaller size, or 1 when
            // there is none.
            if (cost.TryGetValue(k, out double observed)) pass_cost = observed;
            // Expected tokens per pass are 1 + p + ... + p^k = (1 - p^(k+1)) / (1 - p); with p =
            // 0.5 and k = 2 that is 1.75.
            double value = (1 - double.Pow(p, double.Min(k, available) + 1)) / (1 - p) / pass_cost;
            if (value > best_value) { draft = k; best_value = value; }
            if (k >= available) break;
        }

        // Without a draft no pass reports acceptance, so the estimate decays
        // toward even odds and drafting gets tried again.
        if (available > 0 && draft == 0) { accepted = accepted * decay + (1 - decay); rejected = rejected * decay + (1 - decay); }
        return int.Min(draft, available);
    }

    /// <summary>Reports one pass, the size it was sent with, how many tokens
    /// it accepted and the milliseconds it took.</summary>
    public void Observe(int drafts, int taken, double milliseconds)
    {
        // A pass runs at the size it was sent with, rounded up to the next
        // listed one, the largest standing in for anything above it.
        int key = sizes.FirstOrDefault(s => s >= drafts, sizes[^1]);
        cost[key] = cost.TryGetValue(key, out double previous)
            ? previous * decay + (1 - decay) * double.Min(milliseconds, previous * 2)
            : milliseconds;
        if (drafts == 0) return;
        accepted = accepted * decay + taken;
        // Each pass adds one rejection at most, and only when the draft was not fully taken.
        rejected = rejected * decay + (taken < drafts ? 1 : 0);
    }
}

/// <summary>
/// Drafts tokens from the history alone: finds the latest earlier occurrence
/// of the history's suffix and proposes the tokens that followed it.
/// </summary>
public sealed class NGramDraft(int max_ngram = 4, int min_ngram = 2)
{
    public int MaxNgram { get; } = max_ngram;
    public int MinNgram { get; } = min_ngram;

    /// <summary>Up to count tokens predicted from the most recent earlier match.</summary>
    public int[] Propose(IReadOnlyList<int> history, int count)
    {
        int n = history.Count;
        // The pattern is the last pattern tokens of the history and must leave at least one
        // earlier position to match against.
        for (int pattern = int.Min(MaxNgram, n - 1); pattern >= MinNgram; pattern--)
        {
            // Scans backwards from the most recent earlier position, longer patterns first.
            for (int start = n - pattern - 1; start >= 0; start--)
            {
                if (!Enumerable.Range(0, pattern).All(i => history[start + i] == history[n - pattern + i]))
                    continue;
                int after = start + pattern;
                int available = int.Min(count, n - after);
                // A match ending at the very end has nothing after it, so the scan goes on to
                // earlier matches.
                if (available <= 0) continue;
                int[] draft = new int[available];
                for (int i = 0; i < available; i++) draft[i] = history[after + i];
                return draft;
            }
        }
        return [];
    }
}
