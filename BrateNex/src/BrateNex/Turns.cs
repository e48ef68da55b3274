using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using Avalonia.Threading;

namespace BrateNex;

/// <summary>The assistant's reply: what it thought, whether it is answering, and its text so far.</summary>
public sealed class BotTurn : Turn
{
    bool is_reading = true;
    string speed = "";
    string read_text = "";

    /// <summary>The ordered reply body: thought and answer segments, events and checklists, restored or live.</summary>
    public ObservableCollection<object> Steps { get; } = new();

    /// <summary>The live plan checklist, the first once several appear in a turn.</summary>
    ChecklistStep? checklist;

    /// <summary>The live seeding progress while the model writes its answer.</summary>
    WritingStep? writing;

    /// <summary>The live prefill fill 0..1 while reading in-app, 0 otherwise.</summary>
    double read_fraction;

    /// <summary>The tool call whose accumulated context is being read in-app, kept until it ends.</summary>
    GemmaToolCall? last_call;

    /// <summary>The open reasoning segment, null once the answer has begun.</summary>
    ThoughtStep? thought;

    /// <summary>The current answer segment, opened when the answer begins after some reasoning.</summary>
    AnswerStep? answer;

    /// <summary>Where the current answer segment began within Text.</summary>
    int answer_start;

    /// <summary>Rebuilds a finished turn from stored text and saved steps.</summary>
    public static BotTurn Restored(string text, IEnumerable<object> steps, string? speed = null)
    {
        var turn = new BotTurn { Speed = speed ?? "" };
        turn.Text = text;
        turn.IsReading = false;
        foreach (var step in steps)
            turn.Steps.Add(step);
        // Only the first checklist is kept live, so later Plan updates apply to it.
        turn.checklist = turn.Steps.OfType<ChecklistStep>().FirstOrDefault();
        // Stored text with no answer segment gets one, so the reply body still shows the answer.
        if (text.Trim().Length > 0 && !turn.Steps.OfType<AnswerStep>().Any())
            turn.Steps.Add(AnswerStep.Restored(text));
        return turn;
    }

    protected override void Changed(string value)
    {
        // The first streamed token settles the turn, so its prompt-reading indicator retires.
        if (value.Length > 0)
            IsReading = false;
    }

    /// <summary>True while the turn is still in the reading phase, before its first streamed token.</summary>
    public bool IsReading
    {
        get => is_reading;
        private set => Set(ref is_reading, value);
    }

    /// <summary>The in-app prefill fill 0..1 while reading, pinned at 1 when the prefill finishes.</summary>
    public double ReadFraction
    {
        get => read_fraction;
        private set => Set(ref read_fraction, value);
    }

    /// <summary>The in-app prefill tally beside the bar, empty when nothing is being read in-app.</summary>
    public string ReadText
    {
        get => read_text;
        private set => Set(ref read_text, value);
    }

    /// <summary>Advances the in-app prefill reading, on the turn while it reads, otherwise on the last tool call's context.</summary>
    public void Read(int done, int total)
    {
        // A zero or negative total has no meaningful fraction and is ignored, which also avoids
        // dividing by zero.
        if (total <= 0)
            return;
        var fraction = Math.Clamp((double)done / total, 0d, 1d);
        if (is_reading)
        {
            ReadFraction = fraction;
            ReadText = $"{done}/{total} tok";
            return;
        }
        // After the first token, in-app reading progress belongs to the last tool call's context;
        // with no such call it is dropped.
        last_call?.ReadContext(fraction);
    }

    /// <summary>The generation rate read from the server's usage report, empty while in flight.</summary>
    public string Speed
    {
        get => speed;
        set => Set(ref speed, value);
    }

    /// <summary>Appends streamed reasoning to the open thought.</summary>
    public BotTurn Think(string chunk)
    {
        current().Append(chunk);
        return this;
    }

    /// <summary>The whole thinking text carried by an agent progress entry, replacing the open thought's content.</summary>
    public BotTurn SetThinking(string content)
    {
        if (content.Length > 0)
            current().Retarget(content);
        return this;
    }

    /// <summary>Appends streamed answer text, closing any open thought first.</summary>
    public BotTurn Write(string chunk)
    {
        if (chunk.Length == 0)
            return this;
        // Answer text ends the reasoning, so the open thought is settled and folded before the
        // text lands.
        close(collapse: true);
        var step = segment(chunk);
        if (step is not null)
            step.Append(chunk);
        Text += chunk;
        return this;
    }

    /// <summary>The full reply text carried by an agent progress entry, replacing the accumulated text.</summary>
    public BotTurn SetText(string content)
    {
        if (content.Length == 0)
            return this;
        close(collapse: true);
        // Only the part beyond the current Text counts as new, so a shorter or equal content
        // yields an empty delta and opens no segment on its own.
        var delta = content.Length > Text.Length ? content[Text.Length..] : "";
        // segment() sets answer whenever it returns non-null, so answer is never null when the
        // retarget runs.
        if (answer is not null || segment(delta) is not null)
            answer!.Retarget(content.Length > answer_start ? content[answer_start..] : "");
        Text = content;
        return this;
    }

    /// <summary>Shows seeding progress while the model writes its answer, which is invisible until output streams.</summary>
    public BotTurn Writing(int done, int total)
    {
        if (writing is null)
        {
            close(collapse: true);
            // Later answer text opens a new segment below the indicator instead of extending the
            // earlier one.
            answer = null;
            IsReading = false;
            var step = new WritingStep();
            writing = step;
            // Steps is only changed through Observable.Ui, so the field is set at once while the
            // visible step follows on the UI thread.
            Observable.Ui(() => Steps.Add(step));
        }
        else if (done - writing.Done < 8)
        {
            return this;                  // throttle tokenizer batches to a smooth count
        }
        writing.Update(done, total);
        return this;
    }

    /// <summary>Drops the seeding indicator once generation starts, tool answers, or finishes.</summary>
    void clear_writing()
    {
        var step = writing;
        if (step is null)
            return;
        writing = null;
        Observable.Ui(() => Steps.Remove(step));
    }

    /// <summary>Adds a tool call as a step, leaving out planning calls whose progress the checklist shows.</summary>
    public BotTurn Use(GemmaToolCall call)
    {
        clear_writing();
        close(collapse: true);
        answer = null;
        IsReading = false;
        // The previous call is pinned at full before the new one replaces it, so its bar never
        // stays part-filled.
        last_call?.ReadContext(1d);    // a call that ran without a model pass is fully read
        last_call = null;
        // Planning calls are never added as steps and are not tracked for context reading.
        if (GemmaPlan.IsPlanTool(call.Name))
            return this;               // planning is the model's own scratchpad, shown as its reasoning
        last_call = call;
        Observable.Ui(() => Steps.Add(call));
        return this;
    }

    /// <summary>Shows the plan as a live checklist, updated in place as steps complete.</summary>
    public BotTurn Plan(IReadOnlyList<GemmaPlanStep> steps)
    {
        close(collapse: true);
        IsReading = false;
        // Text written after the first checklist goes into a fresh answer segment below it. The
        // segment is dropped here on the caller's thread, where Write reads it, and not in show,
        // which runs later and would drop a segment opened in the meantime.
        if (checklist is null)
            answer = null;
        void show()
        {
            if (checklist is null)
            {
                // A restored turn may already hold a checklist, which is reused rather than adding
                // a second.
                checklist = Steps.OfType<ChecklistStep>().FirstOrDefault() ?? new ChecklistStep();
                if (!Steps.Contains(checklist))
                    Steps.Add(checklist);
            }
            checklist.Apply(steps);
        }
        Observable.Ui(show);
        return this;
    }

    /// <summary>The answer segment that incoming answer text belongs in, opened after reasoning once there is text to show.</summary>
    AnswerStep? segment(string incoming)
    {
        if (answer is not null)
            return answer;
        // Whitespace alone after reasoning opens no answer segment; the text still goes into Text.
        if (incoming.Trim().Length == 0)
            return null;
        var step = new AnswerStep();
        answer = step;
        // Recorded before Write appends the chunk to Text, so the segment's own text starts at
        // this offset.
        answer_start = Text.Length;
        Observable.Ui(() => Steps.Add(step));
        return step;
    }

    /// <summary>Closes any open thought without collapsing it and retires the progress indicators.</summary>
    public BotTurn Done()
    {
        clear_writing();
        last_call?.ReadContext(1d);    // an answer that arrived settles the whole prompt read
        // Unlike the other paths, the final thought stays expanded.
        close(collapse: false);
        IsReading = false;
        return this;
    }

    /// <summary>The open thought step, opening one when the last ended with the answer.</summary>
    ThoughtStep current()
    {
        if (thought is not null)
            return thought;

        var step = new ThoughtStep();
        thought = step;
        // Answer text after this thought opens a new segment rather than joining the earlier one.
        answer = null;
        IsReading = false;     // model output has begun, so the reading spinner retires before the thought opens
        Observable.Ui(() => Steps.Add(step));
        return step;
    }

    /// <summary>Settles the open thought, collapsing it when asked.</summary>
    void close(bool collapse)
    {
        thought?.Finish(collapse);
        thought = null;
    }
}

/// <summary>The conversation's turns, each added on the UI thread.</summary>
public sealed class Chat : ObservableCollection<Turn>
{
    public int Tokens { get; set; }

    public UserTurn User(string text) => push(new UserTurn { Text = text });

    public BotTurn Bot(string text = "") => push(new BotTurn { Text = text });

    T push<T>(T turn) where T : Turn
    {
        // The turn is returned before it is added on the UI thread, so callers may use it ahead of
        // its appearance in the collection.
        Observable.Ui(() => Add(turn));
        return turn;
    }
}
