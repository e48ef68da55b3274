/*
 * Holds view-model items for a conversation: user turns, thinking and answer steps, a checklist
 * and writing progress, each raising change notifications through Observable. Thinking and answer
 * steps show text through a Typewriter. It takes new targets from any caller under a lock and, on
 * a dispatcher timer, moves the displayed string toward the target. Growth that only appends is
 * typed on directly. Other revisions are diffed by tokens into a plan of changes, each erased and
 * then retyped a few characters per tick. The checklist rebuilds or refreshes its items from plan
 * step records.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BrateNex;

public abstract class Turn : Observable
{
    string text = "";
    /// <summary>
    /// Changed runs on every assignment, even when Set sees an equal value.
    /// </summary>
    public string Text { get => text; set { Set(ref text, value); Changed(value); } }
    protected virtual void Changed(string value) { }
}

public sealed class UserTurn : Turn;

/// <summary>
/// Every displayed string is passed to show, and tick defaults to 5 ms.
/// </summary>
public sealed class Typewriter(Action<string> show, TimeSpan? tick = null)
{
    const int tick_ms = 5, settle_ms = 90, erase_divisor = 20, type_divisor = 24, minimum_suffix = 8, maximum_checks = 400, maximum_cells = 60_000, minimum_anchor = 3;
    readonly Action<string> show = show;
    readonly TimeSpan tick = tick ?? TimeSpan.FromMilliseconds(tick_ms);
    Avalonia.Threading.DispatcherTimer? timer;
    readonly object gate = new();
    /// <summary>
    /// target is the latest requested text and shown is the text last sent to show. planned is the
    /// target the current plan was built for, so a new target forces a rebuild.
    /// </summary>
    string target = "";
    string shown = "";
    /// <summary>
    /// Cache for the anchor found by anchor(), so later fallbacks can reuse it while it still
    /// matches.
    /// </summary>
    string suffix = "", planned = "";
    int suffix_at = -1;
    /// <summary>
    /// Stays set across ticks, so a change keeps deleting until its old text is empty.
    /// </summary>
    bool erasing;
    /// <summary>
    /// Time of the last retarget that was not a pure append; step waits settle_ms after it before
    /// repairing.
    /// </summary>
    long changed_at;
    List<Change> plan = [];

    /// <summary>
    /// At is the change's position in shown. Old is the text now occupying that span and changes as
    /// the change plays out, while New is the final text.
    /// </summary>
    sealed class Change(int at, string old, string replacement)
    {
        public int At { get; set; } = at;
        public string Old { get; set; } = old;
        public string New { get; } = replacement;
    }

    public string Target { get { lock (gate) return target; } }

    public void Append(string chunk) => Retarget(Target + chunk);

    /// <summary>
    /// Shows value at once without animation and discards the plan and the anchor cache, so a
    /// running timer stops at its next tick unless the target changes again.
    /// </summary>
    public void Jump(string value)
    {
        lock (gate)
        {
            target = shown = value;
            suffix = "";
            suffix_at = -1;
            erasing = false;
            plan.Clear();
            planned = value;
        }
        show(value);
    }

    /// <summary>
    /// An equal value returns early without starting the timer. A value that does not extend the
    /// current target stamps changed_at so step can let the revision settle. start is handed to
    /// Observable.Ui.
    /// </summary>
    public void Retarget(string value)
    {
        lock (gate)
        {
            if (value == target) return;
            if (!value.StartsWith(target, StringComparison.Ordinal))
                changed_at = Environment.TickCount64;
            target = value;
        }
        Observable.Ui(start);
    }

    void start()
    {
        // The timer is created once and reused; later calls only restart it.
        if (timer is null)
        {
            timer = new Avalonia.Threading.DispatcherTimer { Interval = tick };
            timer.Tick += (_, _) => step();
        }
        timer.Start();
    }

    void step()
    {
        string next;
        lock (gate)
        {
            // Edit until the requested text becomes visible. Otherwise a quick reply
            // can return to the original draft and stop after one character.
            if (shown == target)
            {
                plan.Clear();
                timer?.Stop();
                return;
            }
            if (planned != target)
            {
                // Let the model revise or finish a recent draft before repairing it.
                // Append-only growth remains immediate.
                if (!target.StartsWith(shown, StringComparison.Ordinal)
                    && Environment.TickCount64 - changed_at < settle_ms)
                    return;
                // The plan is rebuilt only when the target has moved since the last build, not on
                // every tick.
                plan = build();
                planned = target;
            }
            // An empty plan leaves nothing to animate, so the target is shown at once.
            if (plan.Count == 0)
            {
                next = shown = target;
            }
            else
            {
                Change change = plan[0];
                string old = change.Old;
                string replacement = change.New;
                string piece;
                if (old.Length > 0 && (erasing || !replacement.StartsWith(old, StringComparison.Ordinal)))
                {
                    // Delete until the common prefix is restored.
                    erasing = true;
                    // Each tick removes about a twentieth of the old text and at least three
                    // characters. With 100 characters left, count is 100 - 5 = 95; with 2 left,
                    // count is 0 and the rest goes at once.
                    int count = Math.Max(0, old.Length - Math.Max(minimum_anchor, old.Length / erase_divisor));
                    piece = old[..safe_cut(old, count)];
                }
                else
                {
                    // Each tick types at least one character plus a twenty-fourth of what remains.
                    // For a 240-character replacement the counts run 10, then 19, so the pace
                    // slows as the text fills in.
                    erasing = false;
                    // Insertions retain a minimum pace so correction is visible in quick replies too.
                    int count = Math.Min(replacement.Length, old.Length + Math.Max(1, (replacement.Length - old.Length) / type_divisor));
                    // A cut inside a surrogate pair moves past it: moving back, as safe_cut does,
                    // may give the piece typed so far, and typing would never end.
                    piece = replacement[..(safe_cut(replacement, count) < count ? count + 1 : count)];
                }
                // Splices the piece over the change's current span in shown.
                next = shown[..change.At] + piece + shown[(change.At + old.Length)..];
                change.Old = piece;
                // Later changes are held in shown coordinates, so they shift by how much this one
                // grew or shrank.
                for (int i = 1; i < plan.Count; i++) plan[i].At += piece.Length - old.Length;
                // A change is dropped only once its span holds the full replacement.
                if (piece == replacement) plan.RemoveAt(0);
                shown = next;
            }
        }
        show(next);
    }

    List<Change> build()
    {
        int common = shown.AsSpan().CommonPrefixLength(target);
        // When shown is a prefix of target, a single insertion at the end is enough.
        if (common == shown.Length) return [new Change(common, "", target[common..])];

        // Diffing starts at the beginning of the word holding the first difference, so whole words
        // are compared.
        int start = word_start(shown, common);
        List<string> old = tokens(shown, start), fresh = tokens(target, start);
        // Beyond 60,000 table cells the token diff is skipped in favor of one replacement span
        // from fallback.
        if ((long)old.Count * fresh.Count > maximum_cells) return [fallback(common)];

        // table[i, j] is the length of the longest common token subsequence of old[i..] and
        // fresh[j..], filled from the ends backwards.
        int[,] table = new int[old.Count + 1, fresh.Count + 1];
        for (int i = old.Count - 1; i >= 0; i--)
            for (int j = fresh.Count - 1; j >= 0; j--)
                table[i, j] = old[i] == fresh[j] ? table[i + 1, j + 1] + 1 : Math.Max(table[i + 1, j], table[i, j + 1]);

        List<(bool Equal, System.Text.StringBuilder Old, System.Text.StringBuilder New)> segments = [];
        void add(bool equal, string old, string replacement)
        {
            if (segments.Count == 0 || segments[^1].Equal != equal)
                segments.Add((equal, new(), new()));
            segments[^1].Old.Append(old);
            segments[^1].New.Append(replacement);
        }
        // Walks both lists and merges consecutive equal or edited tokens into segments; on a tie
        // an insertion is taken before a deletion.
        for (int i = 0, j = 0; i < old.Count || j < fresh.Count;)
            if (i < old.Count && j < fresh.Count && old[i] == fresh[j]) add(true, old[i++], fresh[j++]);
            else if (j < fresh.Count && (i == old.Count || table[i, j + 1] >= table[i + 1, j])) add(false, "", fresh[j++]);
            else add(false, old[i++], "");
        // Isolated repeated whitespace creates a fake anchor between two edits.
        // Fold it into the edit instead of preserving a stale or miscounted gap.
        for (int i = 1; i < segments.Count - 1; i++)
        {
            if (!segments[i].Equal || segments[i - 1].Equal || segments[i + 1].Equal) continue;
            string anchor = segments[i].Old.ToString();
            // A short anchor is merged into the preceding edit together with the following edit. i
            // steps back so the next segment is checked against the merged edit.
            if (anchor.Count(c => !char.IsWhiteSpace(c)) >= minimum_anchor) continue;
            segments[i - 1].Old.Append(anchor).Append(segments[i + 1].Old);
            segments[i - 1].New.Append(anchor).Append(segments[i + 1].New);
            segments.RemoveRange(i, 2);
            i--;
        }

        List<Change> edits = [];
        // at tracks the position in shown and advances by each segment's old text.
        int at = start;
        foreach ((bool equal, System.Text.StringBuilder piece, System.Text.StringBuilder replacement) in segments)
        {
            string removed = piece.ToString();
            if (equal) { at += removed.Length; continue; }
            string added = replacement.ToString();
            // An ASCII space followed by non-space text may encode either a token
            // boundary or a deliberate double space. Keep that choice character-level.
            int common_prefix = 0, common_suffix = 0;
            while (common_prefix < removed.Length && common_prefix < added.Length && char.IsWhiteSpace(removed[common_prefix]) && removed[common_prefix] == added[common_prefix])
                common_prefix++;
            while (common_suffix < removed.Length - common_prefix && common_suffix < added.Length - common_prefix
                && char.IsWhiteSpace(removed[^(common_suffix + 1)]) && removed[^(common_suffix + 1)] == added[^(common_suffix + 1)])
                common_suffix++;
            // Shared leading and trailing whitespace stays out of the change, so only the
            // differing text is erased and retyped.
            edits.Add(new(at + common_prefix, removed[common_prefix..^common_suffix], added[common_prefix..^common_suffix]));
            at += removed.Length;
        }
        return edits;
    }

    /// <summary>
    /// Replaces one span, from the start of the word at the first difference up to a suffix of
    /// shown that also appears in target. The anchor is first stepped back over matching
    /// whitespace. Without an anchor the span runs to the end of both texts.
    /// </summary>
    Change fallback(int common)
    {
        (int suffixAt, int value) = anchor(common);
        while (suffixAt < shown.Length && suffixAt > 0 && value > 0
            && char.IsWhiteSpace(shown[suffixAt - 1]) && shown[suffixAt - 1] == target[value - 1])
        { suffixAt--; value--; }
        // at lies at or before the first difference, so the text before it is the same in shown
        // and target and one index serves both.
        int at = word_start(shown, Math.Min(common, Math.Min(suffixAt, value)));
        return new Change(at, shown[at..suffixAt], target[at..value]);
    }

    /// <summary>
    /// Splits into alternating runs of whitespace and non-whitespace, so "ab  c" gives "ab", "  "
    /// and "c".
    /// </summary>
    static List<string> tokens(string text, int start)
    {
        List<string> result = [];
        for (int i = start; i < text.Length;)
        {
            bool blank = char.IsWhiteSpace(text[i]);
            int end = i + 1;
            while (end < text.Length && char.IsWhiteSpace(text[end]) == blank) end++;
            result.Add(text[i..end]);
            i = end;
        }
        return result;
    }

    (int, int) anchor(int common)
    {
        // Reuse the previous anchor while it still matches both texts.
        if (suffix.Length > 0 && shown.EndsWith(suffix, StringComparison.Ordinal)
            && target.AsSpan(Math.Min(suffix_at, target.Length)).StartsWith(suffix, StringComparison.Ordinal))
            return (shown.Length - suffix.Length, suffix_at);
        suffix = "";
        suffix_at = -1;
        // Try ever shorter suffixes of the shown text, each starting after whitespace,
        // and look for them in the target at a token boundary.
        for (int start = common, checks = 0; start <= shown.Length - minimum_suffix && checks < maximum_checks; start++)
        {
            // Only suffixes of at least eight characters that start right after whitespace are
            // counted, and at most 400 are tried.
            if (start == 0 || !char.IsWhiteSpace(shown[start - 1])) continue;
            checks++;
            string text = shown[start..];
            int at = target.IndexOf(text, common, StringComparison.Ordinal);
            while (at >= 0)
            {
                // A match counts only at the start of target or right after whitespace, so the
                // anchor never begins mid-word.
                if (at == 0 || char.IsWhiteSpace(target[at - 1]))
                {
                    suffix = text;
                    suffix_at = at;
                    return (start, at);
                }
                at = target.IndexOf(text, at + 1, StringComparison.Ordinal);
            }
        }
        // With no usable suffix, the anchor sits at the end of both texts.
        return (shown.Length, target.Length);
    }

    /// <summary>
    /// Returns the index after the last space, newline or tab before index, or 0 when there is
    /// none. In "hello wor" at 9 it gives 6.
    /// </summary>
    static int word_start(string text, int index)
        => index == 0 ? 0 : text.AsSpan(0, index).LastIndexOfAny(' ', '\n', '\t') + 1;

    /// <summary>
    /// Steps back one when index falls on a low surrogate, so a cut never splits a surrogate pair.
    /// </summary>
    static int safe_cut(string text, int index)
        => index > 0 && index < text.Length && char.IsLowSurrogate(text[index]) ? index - 1 : index;
}

public sealed class ThoughtStep : Observable
{
    readonly Typewriter typewriter;

    /// <summary>
    /// The typewriter writes into Text, while Content is the full target text.
    /// </summary>
    public ThoughtStep() => typewriter = new(value => Text = value);

    /// <summary>
    /// Shows saved content at once and marks the step finished and collapsed.
    /// </summary>
    public static ThoughtStep Restored(string content)
    {
        ThoughtStep step = new();
        step.typewriter.Jump(content);
        step.Finish(true);
        return step;
    }

    public string Content => typewriter.Target;
    string text = "";
    public string Text { get => text; private set => Set(ref text, value); }
    bool is_thinking = true;
    public bool IsThinking { get => is_thinking; private set => Set(ref is_thinking, value); }
    bool is_open = true;
    public bool IsOpen { get => is_open; set => Set(ref is_open, value); }

    public void Append(string chunk) => typewriter.Append(chunk);
    public void Retarget(string content) => typewriter.Retarget(content);

    public void Finish(bool collapse)
    {
        IsThinking = false;
        if (collapse) IsOpen = false;
    }
}

public sealed class AnswerStep : Observable
{
    readonly Typewriter typewriter;

    public AnswerStep() => typewriter = new(value => Shown = value);

    /// <summary>
    /// Shows saved content without animation.
    /// </summary>
    public static AnswerStep Restored(string content)
    {
        AnswerStep step = new();
        step.typewriter.Jump(content);
        return step;
    }

    string shown = "";
    public string Shown { get => shown; private set => Set(ref shown, value); }
    public string Content => typewriter.Target;

    public void Append(string chunk) => typewriter.Append(chunk);
    public void Retarget(string content) => typewriter.Retarget(content);
}

public sealed class ChecklistItem : Observable
{
    string? current;
    bool is_current;

    public ChecklistItem(string text, string proof)
    {
        current = proof;
        Text = text;
    }

    public string Text { get; }

    public string Proof => current ?? "";
    // A null proof means the step is not done yet.
    public bool IsDone => current != null;

    public bool IsCurrent
    {
        get => is_current;
        internal set => Set(ref is_current, value);
    }

    /// <summary>
    /// Raises Proof and IsDone only when the value differs, since both derive from it.
    /// </summary>
    public void Update(string value)
    {
        if (value == current) return;
        current = value;
        Raise(nameof(Proof));
        Raise(nameof(IsDone));
    }
}

public sealed class ChecklistStep : Observable
{
    public ObservableCollection<ChecklistItem> Items { get; } = [];

    public int Done => Items.Count(item => item.IsDone);
    public string Progress => $"{Done}/{Items.Count}";
    /// <summary>
    /// An empty checklist is never finished.
    /// </summary>
    public bool IsFinished => Items.Count > 0 && Done == Items.Count;

    public static ChecklistStep Restored(IEnumerable<GemmaPlanStep> steps)
    {
        ChecklistStep step = new();
        step.Apply(steps);
        return step;
    }

    /// <summary>
    /// Rebuilds the items when the count or any text differs, replacing the item objects; otherwise
    /// only proofs change and bound items stay. The first item not done becomes current, and none
    /// is current when all are done. For example, proofs "x", null, null make the second item
    /// current with Progress "1/3".
    /// </summary>
    public void Apply(IEnumerable<GemmaPlanStep> steps)
    {
        List<GemmaPlanStep> list = steps.ToList();
        // Refresh proof in place when the visible steps have not changed.
        if (list.Count != Items.Count || list.Where((entry, index) => Items[index].Text != entry.Text).Any())
        {
            Items.Clear();
            foreach (GemmaPlanStep entry in list) Items.Add(new(entry.Text, entry.Proof));
        }
        else
        {
            for (int i = 0; i < list.Count; i++) Items[i].Update(list[i].Proof);
        }
        ChecklistItem? current = Items.FirstOrDefault(item => !item.IsDone);
        foreach (ChecklistItem item in Items) item.IsCurrent = item == current;
        // Done, Progress and IsFinished are computed, so their notifications are raised here by
        // hand.
        Raise(nameof(Done));
        Raise(nameof(Progress));
        Raise(nameof(IsFinished));
    }
}

public sealed class WritingStep : Observable
{
    public int Done { get; private set; }
    double progress;
    public double Progress { get => progress; private set => Set(ref progress, value); }
    string text = "";
    public string Text { get => text; private set => Set(ref text, value); }

    /// <summary>
    /// Progress is done over total clamped to 0..1, or 0 when total is not positive. For example,
    /// 30 of 120 gives 0.25 and the text "30 tok".
    /// </summary>
    public void Update(int done, int total)
    {
        Done = done;
        Progress = total > 0 ? Math.Clamp((double)done / total, 0, 1) : 0;
        Text = $"{done} tok";
    }
}
