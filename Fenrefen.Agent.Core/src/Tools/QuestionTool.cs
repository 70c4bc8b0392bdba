using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace Fenrefen.Agent.Core.Tools;

/// <summary>
/// A selectable option that an agent may present to the user.
/// </summary>
/// <param name="Label">Short, human-readable option label.</param>
/// <param name="Description">Optional explanation of the option.</param>
public sealed record QuestionOption(string Label, string Description);

/// <summary>
/// A single structured question for the user.
/// </summary>
/// <param name="Question">The complete question to ask the user.</param>
/// <param name="Header">Short display header for the option list.</param>
/// <param name="Options">Available choices.</param>
/// <param name="MultiSelect">Whether multiple options may be selected.</param>
public sealed record UserQuestion(
    string Question,
    string Header,
    IReadOnlyList<QuestionOption> Options,
    bool MultiSelect);

/// <summary>
/// Request emitted when an agent requests user input.
/// </summary>
/// <param name="CallId">Identifier for the tool call awaiting answers.</param>
/// <param name="Questions">Questions that must be answered by the user.</param>
public sealed record UserQuestionRequest(
    string CallId,
    IReadOnlyList<UserQuestion> Questions);

/// <summary>
/// User-provided answers for a pending question request.
/// </summary>
/// <param name="Answers">Answers given by the user, keyed by string.</param>
public sealed record UserQuestionAnswers(IReadOnlyDictionary<string, string> Answers);
