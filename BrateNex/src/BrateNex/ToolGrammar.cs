/*
 * Tracks a tool call character by character so a decoder can test, pick and commit tokens. Allows
 * and Accept run advance on a copy of the state, and only Accept keeps the copy, and only when the
 * whole token fits. advance handles the quote and end tokens itself and feeds other pieces to step
 * one character at a time. choose narrows a bitmask of candidate words, names or keys, next
 * handles commas and the closing brace, and value picks the phase for each argument's kind.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrateNex;

// Constrains Gemma's tool-call region to the model-text shape
// `call:name{"key":value[,"key":value...]}` while every other token is sampled
// freely. Character matching makes tokenizer boundaries irrelevant: one token
// may start the call, another may finish `call:calendar_create`, and a third
// may join the next key or the closing brace.
sealed class ToolGrammar
{
    private readonly Schema[] schemas;
    private readonly string[] names;
    private readonly string[] pieces;
    private readonly int quote;
    private readonly int end;

    State state;

    public ToolGrammar(IEnumerable<GemmaTool> tools, string[] pieces, int quote, int end)
    {
        // Tools and arguments are capped at 64 so each candidate set fits a ulong, bit i standing
        // for entry i.
        schemas = tools.Take(64).Select(tool =>
        {
            var arguments = tool.Arguments.Take(64).ToArray();
            var keys = arguments.Select(argument => argument.Name).ToArray();
            // Any other type name is treated as quoted text.
            var kinds = arguments.Select(argument => argument.Type.ToLowerInvariant() switch
            {
                "integer" => Kind.Integer,
                "number" => Kind.Number,
                "boolean" => Kind.Boolean,
                _ => Kind.Text
            }).ToArray();
            // A required name with no matching argument sets no bit, so it never blocks the
            // closing brace.
            ulong required = 0;
            foreach (var key in tool.Required)
            {
                var index = System.Array.IndexOf(keys, key);
                if (index >= 0)
                    required |= 1UL << index;
            }
            return new Schema(tool.Name, keys, kinds, required);
        }).ToArray();
        names = schemas.Select(schema => schema.Name).ToArray();
        this.pieces = pieces;
        this.quote = quote;
        this.end = end;
        state = new State { Phase = Phase.Prefix, Mask = 1 };
    }

    // True when generation is currently inside a quoted string.
    public bool InText => state.Phase == Phase.Text;

    public bool Done => state.Phase == Phase.Done;

    public bool Allows(int token)
    {
        // State is a struct, so the probe is a copy and testing never moves the grammar.
        var probe = state;
        return advance(ref probe, token);
    }

    public void Accept(int token)
    {
        var probe = state;
        if (advance(ref probe, token))
            state = probe;
    }

    // Greedy, constrained selection. Scanning every vocabulary token keeps the
    // choice independent of candidate ordering.
    public int Best(ReadOnlySpan<float> logits)
    {
        var best = -1;
        var score = float.NegativeInfinity;
        var n = System.Math.Min(logits.Length, pieces.Length);
        for (var i = 0; i < n; i++)
        {
            // Allows runs only for tokens that would beat the current best; strict comparison
            // keeps the lowest index on ties.
            if (logits[i] <= score || !Allows(i)) continue;
            score = logits[i];
            best = i;
        }
        if (best >= 0) return best;
        // Dead end: close the open string, or fall back to the terminator.
        return state.Phase == Phase.Text ? quote : end;
    }

    // A non-text token met inside a quoted string becomes the closing quote,
    // so the string ends and the ordinary quote/brace transitions resume.
    // Text pieces and the quote itself pass unchanged.
    public int Repair(int token)
    {
        return state.Phase == Phase.Text && pieces[token] == null && token != quote ? quote : token;
    }

    public bool IsText(int token) => pieces[token] != null;

    // Fixed words of the call protocol.
    private static readonly string[] prefix = ["call:"];
    private static readonly string[] words = ["true", "false"];

    private bool advance(ref State s, int token)
    {
        if (token == quote)
        {
            // The quote opens a string only where a text value is due and closes one only from
            // inside.
            if (s.Phase == Phase.Quote) { s.Phase = Phase.Text; return true; }
            if (s.Phase == Phase.Text) { s.Phase = Phase.Next; return true; }
            return false;
        }
        // end is accepted only after the closing brace and moves to Done.
        if (token == end) return s.Phase != Phase.End ? false : ((s.Phase = Phase.Done) == Phase.Done);

        var piece = token < pieces.Length ? pieces[token] : null;
        if (piece == null) return false;
        // Inside a string every text piece passes unchecked.
        if (s.Phase == Phase.Text) return true;
        if (piece.Length == 0) return false;
        foreach (var c in piece) if (!step(ref s, c)) return false;
        return true;
    }

    private string[] options(in State s) => s.Phase switch
    {
        Phase.Prefix => prefix,
        Phase.Name => names,
        Phase.Key => schemas[s.Tool].Keys,
        _ => words
    };

    private bool step(ref State s, char c)
    {
        switch (s.Phase)
        {
            case Phase.Prefix:
            case Phase.Name:
            case Phase.Key:
            case Phase.Word:
                return choose(ref s, c);
            case Phase.Number:
                // A minus is taken only as the first character; Length records it, so a second
                // minus fails.
                if (c == '-' && s.Digits == 0 && !s.Dot && s.Length == 0) { s.Length = 1; return true; }
                if (char.IsAsciiDigit(c)) { s.Digits++; return true; }
                // One dot is allowed, for number kinds only and after a digit: 1.5 passes, .5 and
                // 1.2.3 do not.
                if (c == '.' && schemas[s.Tool].Kinds[s.Key] == Kind.Number && !s.Dot && s.Digits > 0)
                { s.Dot = true; return true; }
                // Any other character ends the number if a digit was seen and is re-read by next,
                // so in 12} the brace closes the call.
                if (s.Digits == 0) return false;
                s.Phase = Phase.Next;
                return next(ref s, c);
            case Phase.Next:
                return next(ref s, c);
            default:
                return false;
        }
    }

    private bool choose(ref State s, char c)
    {
        var options = this.options(s);
        ulong survivors = 0;
        var complete = -1;
        for (var i = 0; i < options.Length; i++)
        {
            if ((s.Mask >> i & 1) == 0) continue;
            if (options[i].Length > s.Length && options[i][s.Length] == c) survivors |= 1UL << i;
            else if (options[i].Length == s.Length) complete = i;
        }
        // Survivors win over a finished match, so with keys a and ab the character b continues ab
        // while : completes a.
        if (survivors != 0)
        {
            s.Mask = survivors;
            s.Length++;
            if (s.Phase == Phase.Prefix && s.Length == prefix[0].Length) begin(ref s, Phase.Name, names.Length);
            return true;
        }
        // An immediate } after { is an empty argument list, allowed only when the tool has no
        // required keys.
        if (s.Phase == Phase.Key && s.Length == 0 && c == '}' && s.Close)
        {
            s.Phase = Phase.End;
            return true;
        }
        if (complete < 0) return false;

        switch (s.Phase)
        {
            case Phase.Name:
                if (c != '{') return false;
                s.Tool = complete;
                s.Used = 0;
                begin(ref s, Phase.Key, schemas[complete].Keys.Length);
                s.Close = schemas[complete].Required == 0;
                return true;
            case Phase.Key:
                if (c != ':') return false;
                s.Key = complete;
                // Used marks the chosen key for next's comma and brace checks.
                s.Used |= 1UL << complete;
                value(ref s);
                return true;
            case Phase.Word:
                // A finished true or false ends the value and the same character is re-read as
                // comma or brace.
                s.Phase = Phase.Next;
                return next(ref s, c);
            default:
                return false;
        }
    }

    private bool next(ref State s, char c)
    {
        var schema = schemas[s.Tool];
        var all = (ulong)(schema.Keys.Length >= 64 ? -1L : (1L << schema.Keys.Length) - 1);
        // A comma needs an unused key left, and the following key is chosen only among unused
        // ones, so no key repeats.
        if (c == ',' && (all & ~s.Used) != 0)
        {
            begin(ref s, Phase.Key, schema.Keys.Length);
            s.Mask = all & ~s.Used;
            s.Close = false;
            return true;
        }
        // With required 0b101 and Used 0b001, 0b100 remains, so } is refused until key 2 is given.
        if (c != '}' || (schema.Required & ~s.Used) != 0) return false;
        s.Phase = Phase.End;
        return true;
    }

    private void value(ref State s)
    {
        switch (schemas[s.Tool].Kinds[s.Key])
        {
            case Kind.Integer:
            case Kind.Number:
                s.Phase = Phase.Number;
                s.Length = 0;
                s.Digits = 0;
                s.Dot = false;
                break;
            case Kind.Boolean:
                begin(ref s, Phase.Word, words.Length);
                break;
            default:
                s.Phase = Phase.Quote;
                break;
        }
    }

    private static void begin(ref State s, Phase phase, int count)
    {
        s.Phase = phase;
        s.Length = 0;
        // C# reduces a shift by 64 to a shift by 0, so 64 entries take the all-ones mask instead.
        s.Mask = (ulong)(count >= 64 ? -1L : (1L << count) - 1);
    }

    private enum Kind { Text, Integer, Number, Boolean }
    private enum Phase { Prefix, Name, Key, Quote, Text, Number, Word, Next, End, Done }

    private sealed record Schema(string Name, string[] Keys, Kind[] Kinds, ulong Required);

    private struct State
    {
        public Phase Phase;
        public int Tool, Key, Length, Digits;
        public ulong Used, Mask;
        public bool Dot, Close;
    }
}
