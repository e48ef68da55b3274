using System.Text.Json.Nodes;
using BrateNex;

namespace BrateNex.Tests.Chat;

/// <summary>The rules under the model's tool calls and its plan: the call notation, the call grammar, the checklist.</summary>
public class ChatRuleTests
{
    const string q = "<|\"|>";

    [Fact]
    public void ParsesGemmaCallNotation()
    {
        var call = GemmaCallParser.Parse($" call:ns:get_weather{{city:{q}Praha, CZ{q},days:3,ratio:1.5,hot:true,cold:false,none:null,tags:[{q}a{q},2],inner:{{x:1}},mode:fast}} ")!;
        Assert.Equal("get_weather", call.Name);
        var a = call.Arguments;
        Assert.Equal("Praha, CZ", a["city"]!.GetValue<string>());
        Assert.Equal(3L, a["days"]!.GetValue<long>());
        Assert.Equal(1.5, a["ratio"]!.GetValue<double>());
        Assert.True(a["hot"]!.GetValue<bool>());
        Assert.False(a["cold"]!.GetValue<bool>());
        Assert.True(a.ContainsKey("none") && a["none"] is null);
        Assert.Equal("[\"a\",2]", a["tags"]!.ToJsonString());
        Assert.Equal(1L, a["inner"]!["x"]!.GetValue<long>());
        Assert.Equal("fast", a["mode"]!.GetValue<string>());

        Assert.Null(GemmaCallParser.Parse("hello"));
        Assert.Null(GemmaCallParser.Parse("call:{x:1}"));
        var bare = GemmaCallParser.Parse("call:ping")!;
        Assert.Equal(("ping", 0), (bare.Name, bare.Arguments.Count));
        Assert.Empty(GemmaCallParser.Parse("call:f[1,2]")!.Arguments);
        // An unterminated string takes the rest of the text.
        Assert.Equal("open end", GemmaCallParser.Parse($"call:f{{a:{q}open end")!.Arguments["a"]!.GetValue<string>());
        // A list closed by a brace, as cut-off output may be, ends there (run apart, so a parse that never ends fails the test).
        var mismatched = Task.Run(() => GemmaCallParser.Parse("call:f{tags:[1,2}"));
        Assert.True(mismatched.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("[1,2]", mismatched.Result!.Arguments["tags"]!.ToJsonString());
    }

    // Token ids: 0 and 1 are the quote and the terminator, 2 a special token with no text.
    static readonly string?[] pieces = [null, null, null, "call:", "calc", "mail", "{", "}", ":", ",", "expression", "count", "ratio",
                                        "unread", "true", "false", "1", ".", "-", "5", "x y", "ca", "lc{", "c", "1,", "nope", "tru"];
    static int T(string piece) => Array.IndexOf(pieces, piece);

    static ToolGrammar Grammar() => new([
        new GemmaTool("calc", "").Parameter("expression", "string", "", required: true),
        new GemmaTool("mail", "").Parameter("count", "integer", "", true).Parameter("ratio", "number", "").Parameter("unread", "boolean", ""),
    ], pieces!, 0, 1);

    static bool Feed(ToolGrammar grammar, params object[] tokens)
    {
        foreach (var token in tokens)
        {
            var id = token as int? ?? T((string)token);
            if (!grammar.Allows(id)) return false;
            grammar.Accept(id);
        }
        return true;
    }

    [Fact]
    public void GrammarKeepsCallsToTheDeclaredShape()
    {
        // A call split at any token boundary, with a quoted string, ends with the terminator.
        var grammar = Grammar();
        Assert.True(Feed(grammar, "call:", "ca", "lc{", "expression", ":", 0));
        Assert.True(grammar.InText);
        Assert.Equal(0, grammar.Repair(2));
        Assert.True(Feed(grammar, "x y", 0));
        Assert.False(grammar.Allows(1));
        Assert.True(Feed(grammar, "}", 1));
        Assert.True(grammar.Done);

        // Unknown names, another tool's keys, a premature brace, a repeated key and malformed values are refused.
        Assert.False(Feed(Grammar(), "call:", "nope"));
        Assert.False(Feed(Grammar(), "call:", "calc", "{", "count"));
        Assert.False(Feed(Grammar(), "call:", "mail", "{", "}"));
        Assert.False(Feed(Grammar(), "call:", "mail", "{", "count", ":", "1", ".", "5"));
        Assert.False(Feed(Grammar(), "call:", "mail", "{", "count", ":", "1,", "count"));
        Assert.False(Feed(Grammar(), "call:", "mail", "{", "count", ":", "-", "-"));
        Assert.False(Feed(Grammar(), "call:", "mail", "{", "count", ":", "1,", "unread", ":", "tru", "}"));
        Assert.False(Feed(Grammar(), "call:", "mail", "{", "count", ":", "1,", "ratio", ":", "."));
        grammar = Grammar();
        Assert.True(Feed(grammar, "call:", "mail", "{", "count", ":", "-", "1,", "ratio", ":", "1", ".", "5", ",", "unread", ":", "true", "}", 1));
        Assert.True(grammar.Done);

        // Best picks the likeliest token the grammar allows; outside a string a refused token stays as it is.
        grammar = Grammar();
        Feed(grammar, "call:", "calc");
        var logits = new float[pieces.Length];
        logits[T("}")] = 9;
        logits[T("{")] = 5;
        logits[T("lc{")] = 7;
        Assert.Equal(T("{"), grammar.Best(logits));
        Assert.Equal(2, grammar.Repair(2));
        // With nothing allowed inside a string, the string is closed.
        Feed(grammar, "{", "expression", ":", 0);
        Assert.Equal(0, grammar.Best([float.NegativeInfinity, 0, 0]));
    }

    static string Run(GemmaPlan plan, string name, JsonObject arguments) =>
        plan.Tools.Single(tool => tool.Name == name).Execute(new GemmaToolCall(name, arguments));

    [Fact]
    public void PlanTracksStepsProofsAndTheVerification()
    {
        IReadOnlyList<GemmaPlanStep> shown = [];
        var plan = new GemmaPlan(steps => shown = steps, verify: true);
        Assert.Contains("skip_plan", plan.Reminder(false));
        Assert.StartsWith("Error", Run(plan, "complete_step", new() { ["number"] = 1, ["proof"] = "done" }));
        Assert.StartsWith("Error", Run(plan, "make_plan", new() { ["steps"] = " \n-\n" }));

        Run(plan, "make_plan", new() { ["steps"] = "1. Read the file\n- Sum the column\n\n" });
        Assert.Equal(["Read the file", "Sum the column", "Ověřit správnost provedené práce"], shown.Select(step => step.Text));
        Assert.StartsWith("Error", Run(plan, "skip_plan", new() { ["reason"] = "simple" }));
        Assert.StartsWith("Error", Run(plan, "complete_step", new() { ["number"] = 4, ["proof"] = "done" }));
        Assert.StartsWith("Error", Run(plan, "complete_step", new() { ["number"] = 1, ["proof"] = " ok " }));
        // The verification waits for the other steps.
        Assert.StartsWith("Error", Run(plan, "complete_step", new() { ["number"] = 3, ["proof"] = "checked" }));
        Run(plan, "complete_step", new() { ["number"] = 1, ["proof"] = "read 12 rows" });
        Assert.Equal("read 12 rows", shown[0].Proof);
        // Silent work takes the next open step, but never the verification.
        Assert.Equal(2, plan.Auto("sum 42"));
        Assert.Null(plan.Auto("again"));
        Assert.Contains("only the last step is open", plan.Report(null, 0));
        // Closing the verification without a tool read-back is pushed back once.
        Assert.Contains("nothing was checked", Run(plan, "complete_step", new() { ["number"] = 3, ["proof"] = "looks right" }));
        Assert.False(plan.Finished);
        Run(plan, "complete_step", new() { ["number"] = 3, ["proof"] = "looks right" });
        Assert.True(plan.Finished);
        Assert.Contains("All steps are done", plan.Report(null, 0));

        // Without verification the final answer closes the last step.
        plan = new GemmaPlan(steps => shown = steps);
        Run(plan, "make_plan", new() { ["steps"] = "Answer\nCheck" });
        Assert.False(plan.CloseLast());
        Run(plan, "complete_step", new() { ["number"] = 1, ["proof"] = "answered" });
        Assert.Contains("already shown", plan.Reminder(true));
        Assert.True(plan.CloseLast());
        Assert.True(plan.Finished);
        Assert.Equal("Finální odpověď předána uživateli.", shown[1].Proof);
    }
}
