using System.Text.Json;
using Fenrefen.Agent.Core.Tools;

namespace Fenrefen.Agent.Core.Services;

/// <summary>
/// Plan mode: the agent explores and proposes, without changing anything. It
/// drops its write tools and calls <c>exit_plan_mode(plan)</c> once it has one,
/// which shows the plan to the user for approval.
/// </summary>
public static class PlanMode
{
    /// <summary>The only tool besides <see cref="ReadOnlyTools"/> a planning agent may call —
    /// it's how the agent hands the plan to the user for approval.</summary>
    public const string ExitPlanMode = "exit_plan_mode";

    /// <summary>The tools a planning agent may use: ones that read or decide, never ones that
    /// change the project.</summary>
    public static readonly IReadOnlySet<string> ReadOnlyTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "list_files", "read_file", "search_files", "semantic_search_files",
        "get_diagnostics", "search_symbols", "get_callers", "get_callees",
        "get_solution", "get_projects", "get_project_references", "get_tests",
        "get_test_results",
        "skill", "todo_write", "command_output", "lsp", "report_findings",
    };

    /// <summary>Whether this tool is available while planning.</summary>
    public static bool Allows(string toolName)
        => toolName is ExitPlanMode or "ask_user_question" || ReadOnlyTools.Contains(toolName);

    /// <summary>The turn-ending tool the planning agent calls when it has a plan.</summary>
    public static ToolSpec Spec() => ToolSpec.Create(
        name: ExitPlanMode,
        description: "Present your implementation plan for the user's approval and leave plan mode. "
            + "Call it once the plan is ready; not for questions.",
        properties: new Dictionary<string, object>
        {
            ["plan"] = new Dictionary<string, object>
            {
                ["type"] = "string",
                ["description"] = "The plan, in markdown.",
            },
        },
        required: ["plan"]);

    /// <summary>The plan argument, or null when the call has no usable one (the caller keeps
    /// the turn going and asks again rather than showing an empty plan).</summary>
    public static string? ReadPlan(string argsJson)
    {
        // Null and blank results are treated alike by the check below.
        var plan = ApprovalService.ExtractStringArg(argsJson, "plan");
        // A missing or whitespace-only plan gives null, so the caller asks again instead of
        // showing an empty plan. A real plan is trimmed, so "  Step 1\n" becomes "Step 1".
        return string.IsNullOrWhiteSpace(plan) ? null : plan.Trim();
    }

    /// <summary>The tool's result: the agent's marching orders now that the user has ruled
    /// on the plan. Approval ends the turn; feedback keeps the agent planning.</summary>
    public static string ResultFor(PlanDecision decision) => decision.Kind == PlanDecisionKind.Approve
        ? "The user approved the plan. Reply with one short sentence and stop: the implementation starts in the next turn, with the tools to make changes."
        : string.IsNullOrWhiteSpace(decision.Feedback)
            ? "The user isn't ready to approve the plan. Ask what they'd like changed, then stop."
            : "The user wants changes to the plan before approving it: " + decision.Feedback!.Trim()
              + "\nRevise the plan and call exit_plan_mode again.";

    /// <summary>The first message of the implementation run: the human's “proceed”, carrying
    /// the plan the human approved. Sent in place of the planning conversation — the run
    /// starts on the build agent's own prompt and tools.</summary>
    public static string ImplementPrompt(string plan)
        => "I approved your plan. Implement it now.\n\n<plan>\n" + plan + "\n</plan>";

    /// <summary>A past plan's title, for event history.</summary>
    public static string Describe(string argsJson) => "Proposed a plan";
}
