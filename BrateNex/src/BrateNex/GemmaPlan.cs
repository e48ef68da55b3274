using System.Text.Json.Nodes;

namespace BrateNex;

/// <summary>
/// The visible checklist the model works through. It records its own steps, every change is
/// published so the user can watch the progress, and whenever the model stops it is reminded
/// of the steps that are still open.
/// </summary>
internal sealed class GemmaPlan
{
    /// <param name="verify">
    /// When true, every plan built here ends with a verification step that the app appends
    /// by itself, so the model does not write it.
    /// </param>
    public GemmaPlan(Action<IReadOnlyList<GemmaPlanStep>>? changed = null, bool verify = false)
    {
        this.changed = changed;
        this.verify = verify;
        Tools =
        [
            new GemmaTool("make_plan", "Creates the checklist of steps needed for the task. It must be the first tool you call, before any other tool. Calling it again replaces the plan.") { DisplayName = "Plán" }
                .Parameter("steps", "string", verify ? "The steps needed to finish the task, one step per line, in order. Do not add a step for checking the result, the app appends the verification as the last step by itself." : "The steps needed to finish the task, one step per line, in order. The last step is checking the final result.", required: true)
                .Handle(arguments => create(arguments["steps"]?.ToString() ?? "")),
            new GemmaTool("complete_step", "Marks one step of the plan as done. Call it only after the step was really carried out and verified by tool results.") { DisplayName = "Kontrola kroku" }
                .Parameter("number", "integer", "Number of the step from the checklist.", required: true)
                .Parameter("proof", "string", "Short evidence from the tool results that the step is really done.", required: true)
                .Handle(arguments => complete(arguments["number"]?.ToString(), arguments["proof"]?.ToString() ?? "")),
            // A request that needs no work at all gets a way past the plan, so that answering
            // directly is the easier path for the model.
            new GemmaTool("skip_plan", "Declares that the request is so simple that it needs no plan, for example a greeting, small talk or a question you can answer directly without tools. Use it instead of make_plan, never for tasks that need tools.") { DisplayName = "Bez plánu" }
                .Parameter("reason", "string", "One short sentence why no plan is needed.", required: true)
                .Handle(_ => skip()),
        ];
    }

    public GemmaTool[] Tools { get; }
    public bool Verifies => verify;

    /// <summary>True once the model decided about a plan: it made one, or declared that
    /// the request needs none.</summary>
    public bool HasPlan => steps.Count > 0 || skipped;

    /// <summary>True when there is nothing left to do: the model either skipped the plan,
    /// or it made one and marked every step done.</summary>
    public bool Finished =>
        skipped ||
        (steps.Count > 0 && steps.All(step => step.Proof is not null));

    /// <summary>The names of the plan's own tools.</summary>
    public static bool IsPlanTool(string name) =>
        name is "make_plan" or "complete_step" or "skip_plan";

    /// <summary>True once the model's answer has been given to the user while the plan
    /// was still open.</summary>
    public bool Answered { get; private set; }

    public bool Owns(string name) => IsPlanTool(name);

    /// <summary>
    /// The nudge the model is woken up with when it stops, spelled from the plan's shape and
    /// from whether its answer was already given. The verification being the only thing left
    /// open gets its own nudge.
    /// </summary>
    public string Reminder(bool replied)
    {
        if (!HasPlan)
        {
            return "You have not decided about a plan yet. If your answer above already fully answers a simple request that needs no tools, call skip_plan with a short reason and do not repeat the answer. Otherwise call make_plan now with the steps needed for this task and carry them out with tools.";
        }
        // With verification on, the first open step being the last one means every step but the
        // appended check is done, so the reminder narrows to the check. Answered is only raised
        // here, never cleared, once a reply was shown.
        if (verify && steps.Count > 0 &&
            steps.FindIndex(step => step.Proof is null) == steps.Count - 1)
        {
            Answered |= replied;
            return $"The task is not finished yet, only the last step is open: {steps[^1].Text}\n{closing()}" + (replied
                ? " Your answer above is already shown to the user, do not repeat it. Only if the check finds a mistake, fix it and tell the user what changed."
                : "");
        }
        if (!replied)
        {
            return "The task is not finished, these steps are still open:\n" + open_steps() + "\nContinue with the next open step using tools and call complete_step after verifying it. Do not write the final answer before every step is done.";
        }

        Answered = true;
        return "Your answer above is already shown to the user and stays there. These steps of the checklist are still open:\n" + open_steps() +
               "\nIf your answer already carried them out, call complete_step for each of them now with the proof and do not repeat or rewrite the answer. Only if something is really missing, continue with tools.";
    }

    /// <summary>The closing step of a plan without verification is closed by the answer
    /// the model already gave, so the user does not see that answer twice.</summary>
    public bool CloseLast()
    {
        // Only closes the last step when it is the sole open one and the plan has no appended
        // check; a verifying plan's last step must be proven by complete_step. Returns false on an
        // empty plan, so callers can tell whether anything changed.
        if (!verify && steps.Count is not 0 && steps.Take(steps.Count - 1).All(step => step.Proof is not null) && steps[^1].Proof is null)
        {
            steps[^1] = (steps[^1].Text, closing_proof);
            publish();
            return true;
        }
        return false;
    }

    private string create(string text)
    {
        // Each line loses a leading list marker such as "1.", "2)", "-", "*" or "•" before it
        // becomes a step, so "1. Read file" is stored as "Read file". Blank lines and lines that
        // were only a marker are dropped.
        var texts = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(line => System.Text.RegularExpressions.Regex.Replace(line, @"^(?:\d+[.)]|[-*•])\s*", ""))
                        .Where(line => line.Length > 0).ToList();
        if (texts.Count == 0)
        {
            return "Error: the plan has no steps. Write one step per line.";
        }
        // Replacing the plan resets the skip and both verification flags, so a new plan's check
        // again needs a tool use and gets its own single push back. Answered is kept.
        skipped = examined = insisted = false;
        steps.Clear();
        steps.AddRange(texts.Select(line => (line, (string?)null)));
        if (verify)
        {
            steps.Add((checking, null));
        }
        publish();
        return render() + "\nPlan saved" + (verify ? ", the app added the verification as the last step" : "") + ". Start with step 1.";
    }

    /// <summary>A tool was used, so the checking that now comes is a real one.</summary>
    public void Witness()
    {
        // Same test as in Reminder: a tool use only counts as examining once every step before the
        // appended check is done, so work done earlier does not pre-approve the check.
        if (verify && steps.Count > 0 &&
            steps.FindIndex(step => step.Proof is null) == steps.Count - 1)
        {
            examined = true;
        }
    }

    /// <summary>Work was done without naming the step it belonged to, so the open step is
    /// taken as done. The verification step is never taken this way, checking has to be
    /// named and proven.</summary>
    public int? Auto(string proof)
    {
        // The first open step is taken, never a later one, so silent work fills steps strictly in
        // order. Returns the 1-based step number, or null when nothing is open or only the
        // appended check is left.
        var open = steps.FindIndex(step => step.Proof is null);
        if (open < 0 || verify && open == steps.Count - 1)
        {
            return null;
        }
        steps[open] = (steps[open].Text, proof);
        publish();
        return open + 1;
    }

    /// <summary>What the result of a tool round says about the plan, and which step that
    /// call marked done automatically.</summary>
    public string Report(int? marked, int silent)
    {
        var result = marked is int number ? $"Step {number} was marked done automatically after this call. " : "";
        return result + (Finished ? done() : status(silent));
    }

    private string status(int silent)
    {
        // Only reached when the plan is not Finished, so with a plan in place open is not -1. With
        // steps done in order, the first open index equals the done count, which the second branch
        // prints as open.
        var open = steps.FindIndex(step => step.Proof is null);
        var report = open < steps.Count - 1
            ? $"Checklist {steps.Count(step => step.Proof is not null)}/{steps.Count} done, next open step {open + 1}: {steps[open].Text}\nIf the result above finished a step, call complete_step for it now with the proof."
            : $"Checklist {open}/{steps.Count} done, only the last step is open: {steps[open].Text}\n{closing()}";
        // Two or more tool rounds without recorded progress add a stronger push; zero or one round
        // gives the plain status.
        return silent >= 2
            ? $"{report} You made {silent} tool rounds without recording progress, so record every finished step before anything else."
            : report;
    }

    private string skip()
    {
        // Skipping is refused once a plan exists, so HasPlan can never come from both at once;
        // create clears skipped, so a plan can still follow a skip.
        if (steps.Count > 0)
        {
            return "Error: a plan already exists, finish its steps instead.";
        }
        skipped = true;
        return "No plan is needed. If you have already answered the user, do not repeat it, just stop. Otherwise answer now.";
    }

    private string complete(string? number, string proof)
    {
        if (steps.Count is 0)
        {
            return "Error: there is no plan yet. Call make_plan first.";
        }
        // Numbers are 1-based as shown in the checklist; anything non-numeric, zero or past the
        // end is rejected without changing state.
        if (!int.TryParse(number, out var position) || position < 1 || position > steps.Count)
        {
            return $"Error: the step number must be between 1 and {steps.Count}.";
        }
        // Evidence shorter than three characters after trimming counts as none.
        if (proof.Trim().Length < 3)
        {
            return "Error: give the evidence that the step is done.";
        }
        if (verify && position == steps.Count && steps.Take(steps.Count - 1).Any(step => step.Proof is null))
        {
            return "Error: the verification is the last step, finish the other open steps first:\n" + open_steps();
        }
        // The push back happens once per plan: after insisted is set, a second call closes the
        // check even without a tool use.
        if (verify && position == steps.Count && !examined && !insisted)
        {
            // The verification is only worth something when the result is read back, so a
            // model that closes it without using a tool gets one push back.
            insisted = true;
            return "Error: nothing was checked yet. Use a tool now that reads back what you wrote or changed or repeats the calculation, compare its result with what the user asked for, and only then call complete_step again.";
        }
        // An already done step can be completed again; its proof is simply replaced.
        steps[position - 1] = (steps[position - 1].Text, proof.Trim());
        publish();
        // When the model already gave its answer and only now closes the plan, the
        // closing step is closed by that answer.
        if (Answered)
        {
            // After an answer was shown, completing the other steps also closes a non-verifying
            // plan's last step, so the model is not asked to answer again.
            CloseLast();
        }

        if (Finished)
        {
            return render() + "\n" + done();
        }
        // Steps may be completed out of order, so this looks for the first open step rather than
        // counting done steps.
        return render() + (steps.FindIndex(step => step.Proof is null) != steps.Count - 1
            ? "\nContinue with the next open step."
            : "\nOnly the last step is open. " + closing());
    }

    /// <summary>What the model is asked to do with the last, open, step. With a verifying
    /// plan that step is the checking the app appended; without one the model's final
    /// answer closes it.</summary>
    private string closing() => verify
        ? $"It is the verification of your work: check the result with tools now, read back what you wrote or changed, repeat the calculation and make sure everything the user asked for is really done. Fix anything that is wrong, then call complete_step {steps.Count} with what you verified."
        : "The last step is closed automatically by your final answer. If the work is done, do not call complete_step, just write the final answer for the user once.";

    /// <summary>
    /// Which closing line the model gets depends on whether a reply was already shown, to keep the
    /// user from seeing the answer twice.
    /// </summary>
    private string done() => Answered
        ? verify
            // Only a verifying plan has a checking step after which the answer could change.
            ? "All steps are done. Your answer above is already shown to the user. If the verification changed anything, tell the user briefly what you corrected, otherwise do not repeat the answer and just end your turn."
            : "All steps are done. Your answer above is already shown to the user, do not repeat or summarize it again, just end your turn."
        : "All steps are done. Write the final summary for the user now.";

    /// <summary>
    /// Subscribers get a fresh list of records, never the internal tuple list, so they cannot
    /// change the plan.
    /// </summary>
    private void publish() =>
        changed?.Invoke(steps.Select(step => new GemmaPlanStep(step.Text, step.Proof)).ToList());

    private string open_steps() => string.Join("\n", steps
        .Select((step, index) => (step, index))
        .Where(entry => entry.step.Proof is null)
        .Select(entry => $"{entry.index + 1}. {entry.step.Text}"));

    private string render() =>
        $"Checklist: {steps.Count(step => step.Proof is not null)}/{steps.Count} done\n" +
        string.Join("\n", steps.Select((step, index) => $"{index + 1}. [{(step.Proof is null ? " " : "x")}] {step.Text}{(step.Proof is null ? "" : " (" + step.Proof + ")")}"));

    private readonly Action<IReadOnlyList<GemmaPlanStep>>? changed;
    private readonly bool verify;
    private bool skipped;

    /// <summary>The note a closing step gets when the model's final answer closed it.</summary>
    const string closing_proof = "Finální odpověď předána uživateli.";

    /// <summary>Whether the model has used any tool at all since the checking step was
    /// named. The verification only counts when it reads something back, so closing the
    /// plan without looking is answered with a push to use a tool first.</summary>
    bool examined;
    bool insisted;
    /// <summary>
    /// Text is the step as written; Proof stays null until the step is done, and null Proof is the
    /// only mark of an open step.
    /// </summary>
    private readonly List<(string Text, string? Proof)> steps = new();

    /// <summary>The last step of a verifying plan.</summary>
    private const string checking =
        "Ověřit správnost provedené práce";
}

public sealed record GemmaPlanStep(string Text, string? Proof);
