using System.Text.Json.Nodes;

namespace BrateNex;

/// <summary>
/// A tool the model may call: its name, description and arguments, the approval a change asks
/// for, and the handler that does the work. Parameter and the Handle methods change the tool and
/// return it, so a tool is built in one expression.
/// </summary>
public sealed class GemmaTool(string name, string description)
{
    readonly List<GemmaToolArgument> arguments = [];
    Func<JsonObject, GemmaToolCall, Task<object?>>? handler;

    public string Name { get; } = name;
    public string Description { get; } = description;
    /// <summary>The Czech name the tool card shows.</summary>
    public string DisplayName { get; init; } = name;
    /// <summary>Builds what the user approves before the tool changes anything; null runs it at once.</summary>
    public Func<JsonObject, GemmaApproval>? Confirm { get; init; }
    /// <summary>The tool changes something even without asking.</summary>
    public bool Changes { get; init; }

    public IReadOnlyList<GemmaToolArgument> Arguments => arguments;
    public IEnumerable<string> Required => arguments.Where(argument => argument.Required).Select(argument => argument.Name);

    /// <summary>The function schema: {type, function: {name, description, parameters: {type, properties, required}}}.</summary>
    public JsonObject Definition
    {
        get
        {
            var properties = new JsonObject();
            foreach (var argument in arguments)
                properties[argument.Name] = new JsonObject { ["type"] = argument.Type, ["description"] = argument.Description };
            return new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = Name,
                    ["description"] = Description,
                    ["parameters"] = new JsonObject
                    {
                        ["type"] = "object",
                        ["properties"] = properties,
                        ["required"] = new JsonArray([.. Required.Select(key => (JsonNode)key)])
                    }
                }
            };
        }
    }

    public GemmaTool Parameter(string name, string type, string description, bool required = false)
    {
        arguments.Add(new(name, type, description, required));
        return this;
    }

    public GemmaTool Handle(Func<JsonObject, string> handle)
    {
        handler = (arguments, _) => Task.FromResult<object?>(handle(arguments));
        return this;
    }

    public GemmaTool HandleAsync(Func<JsonObject, Task<object?>> handle)
    {
        handler = (arguments, _) => handle(arguments);
        return this;
    }

    /// <summary>The handler also gets the call, to show its own progress on the card.</summary>
    public GemmaTool HandleAsync(Func<JsonObject, GemmaToolCall, Task<object?>> handle)
    {
        handler = handle;
        return this;
    }

    /// <summary>
    /// Shows the approval on the call's card and waits for the user's answer. A tool without
    /// Confirm needs none.
    /// </summary>
    public async Task<bool> ConfirmAsync(GemmaToolCall call)
    {
        if (Confirm is null)
            return true;
        describe(call);
        // A path outside the user's folder is not asked about: the handler refuses it with the same error, which
        // goes back to the model as the call's result, and nothing is written.
        try { call.Approval = Confirm(call.Arguments); }
        catch (UnauthorizedAccessException) { return true; }
        call.IsAwaitingApproval = true;
        try
        {
            return await call.Answer;
        }
        finally
        {
            call.IsAwaitingApproval = false;
        }
    }

    /// <summary>
    /// Runs the handler and waits for it. The result goes back to the model as text, a failure as
    /// an error it can read, and the card's cancel ends the wait.
    /// </summary>
    public string Execute(GemmaToolCall call)
    {
        describe(call);
        call.IsRunning = true;
        string result;
        try
        {
            var work = handler!(call.Arguments, call);
            work.Wait(call.Cancelled);
            result = work.Result?.ToString() ?? "";
        }
        catch (OperationCanceledException) when (call.Cancelled.IsCancellationRequested)
        {
            result = "The user cancelled this tool call.";
        }
        catch (Exception e)
        {
            result = "Error: " + (e is AggregateException { InnerException: { } inner } ? inner : e).Message;
        }
        finally
        {
            call.IsRunning = false;
        }
        // The card shows the result's first line.
        var line = result.Split('\n', 2)[0].Trim();
        call.Summary = line.Length > 120 ? line[..120] + "…" : line;
        return result;
    }

    void describe(GemmaToolCall call)
    {
        call.Title = DisplayName;
        // The detail names what the call works on: its text arguments, in order.
        call.Detail = string.Join(" · ", call.Arguments.Select(entry => entry.Value?.ToString() ?? "").Where(text => text.Length > 0 && text.Length <= 80));
    }
}

/// <summary>One argument of a tool: a JSON schema type (string, integer, number, boolean).</summary>
public sealed record GemmaToolArgument(string Name, string Type, string Description, bool Required);

/// <summary>What the user is asked to approve: a title, the details, and the text before and after a change.</summary>
public sealed record GemmaApproval(string Title, string Details, string? Before, string? After)
{
    public bool HasBefore => Before != null;
    /// <summary>Without After there is nothing to compare; with only After the card shows the addition.</summary>
    public bool HasDiff => After != null;
}

/// <summary>
/// A call the model made, shown as a card in the reply: waiting for approval, running, moving
/// data, reading its result back, and what it returned.
/// </summary>
public sealed class GemmaToolCall(string name, JsonObject arguments) : Observable
{
    readonly TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly CancellationTokenSource cancel = new();

    string title = name, detail = "", summary = "";
    bool is_running, is_awaiting_approval, is_transferring, is_transfer_indeterminate, show_context;
    double transfer_progress, context_fill;
    string transfer_text = "", route_from = "", route_to = "", route_label = "", route_tip = "";
    GemmaApproval? approval;

    public string Name { get; } = name;
    public JsonObject Arguments { get; } = arguments;

    /// <summary>Resolved by Approve (true), Decline or Cancel (false).</summary>
    internal Task<bool> Answer => answer.Task;
    internal CancellationToken Cancelled => cancel.Token;

    public void Approve() => answer.TrySetResult(true);
    public void Decline() => answer.TrySetResult(false);

    /// <summary>Stops waiting for the tool; a pending approval counts as declined.</summary>
    public void Cancel()
    {
        answer.TrySetResult(false);
        cancel.Cancel();
    }

    /// <summary>How much of the call's result the model has read back, 0..1.</summary>
    public void ReadContext(double fraction)
    {
        ContextFill = fraction;
        ShowContext = true;
    }

    public string Title { get => title; set => Set(ref title, value); }
    public string Detail { get => detail; set => Set(ref detail, value); }
    public bool IsRunning { get => is_running; set { Set(ref is_running, value); Raise(nameof(ShowRunningLabel)); } }
    public bool ShowRunningLabel => is_running && !is_transferring;
    public bool IsAwaitingApproval { get => is_awaiting_approval; set => Set(ref is_awaiting_approval, value); }
    public GemmaApproval? Approval { get => approval; set => Set(ref approval, value); }

    public bool IsTransferring { get => is_transferring; set { Set(ref is_transferring, value); Raise(nameof(ShowRunningLabel)); } }
    public bool IsTransferIndeterminate { get => is_transfer_indeterminate; set => Set(ref is_transfer_indeterminate, value); }
    public double TransferProgress { get => transfer_progress; set => Set(ref transfer_progress, value); }
    public string TransferText { get => transfer_text; set => Set(ref transfer_text, value); }

    public bool ShowRoute => route_from.Length > 0 || route_to.Length > 0;
    public string RouteFrom { get => route_from; set { Set(ref route_from, value); Raise(nameof(ShowRoute)); } }
    public string RouteTo { get => route_to; set { Set(ref route_to, value); Raise(nameof(ShowRoute)); } }
    public string RouteLabel { get => route_label; set => Set(ref route_label, value); }
    public string RouteTip { get => route_tip; set => Set(ref route_tip, value); }

    public string Summary { get => summary; set { Set(ref summary, value); Raise(nameof(HasSummary)); } }
    public bool HasSummary => summary.Length > 0;

    public bool ShowContext { get => show_context; private set => Set(ref show_context, value); }
    public double ContextFill { get => context_fill; private set => Set(ref context_fill, value); }
}
