using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using Fenrefen.Agent.Core.Models;

namespace Fenrefen.Agent.Core.Services.LocalModels;

public sealed partial class LocalRunClient
{
    /// <summary>
    /// One streamed request to the provider, its text and reasoning sent on as events and closed with assistant-done.
    /// A model that refuses tools (or the usage option) is remembered and asked again without them; a reply that is a
    /// tool call written as text becomes that call. Returns the result and the request's size in characters.
    /// </summary>
    private async Task<(LocalChatResult Result, int PromptChars)> CallAsync(
        LocalProvider provider, string providerModel, string model, Func<bool, JsonArray> buildMessages,
        JsonArray? tools, RunClient.RunPrefs? prefs, string? effort, string runId, int iteration,
        StrongBox<bool> toldNoTools, Func<RunEvent, Task> onEvent, CancellationToken ct)
    {
        while (true)
        {
            var offerTools = tools is { Count: > 0 } && !NoTools.ContainsKey(model);
            var messages = buildMessages(offerTools);
            var promptChars = messages.ToJsonString().Length + (offerTools ? tools!.ToJsonString().Length : 0);
            var held = new StringBuilder();
            var transcript = new Transcript(onEvent, ct, Task.CompletedTask, started: false,
                bubbleId: $"{runId}-{iteration}", deciding: offerTools, held);
            LocalChatResult result;
            try
            {
                result = await OpenAiCompatibleChat.StreamAsync(new OpenAiCompatibleChat.Request
                {
                    Provider = provider,
                    Model = providerModel,
                    Messages = messages,
                    Tools = offerTools ? tools : null,
                    MaxTokens = prefs?.MaxCompletionTokens ?? LocalProviders.MaxOutputOf(provider, providerModel),
                    Temperature = prefs?.Temperature,
                    ReasoningEffort = effort,
                    IncludeUsage = !NoStreamOptions.ContainsKey(model),
                }, transcript.OnDelta, transcript.OnReasoning, ct).ConfigureAwait(false);
            }
            catch (OpenAiCompatibleChat.RejectedException ex) when ((ex.AboutTools && offerTools) || (ex.AboutStreamOptions && !NoStreamOptions.ContainsKey(model)))
            {
                if (ex.AboutStreamOptions) NoStreamOptions[model] = true;
                if (ex.AboutTools && offerTools)
                {
                    NoTools[model] = true;
                    if (!toldNoTools.Value)
                    {
                        toldNoTools.Value = true;
                        await Emit(onEvent, "notice", new JsonObject
                        {
                            ["message"] = $"{model} doesn't take tools, so it's answering without them: it can't read or change files. Pick a model that supports tool calling for agent work.",
                        }).ConfigureAwait(false);
                    }
                }
                continue;
            }
            await transcript.Pending.ConfigureAwait(false);

            // Text still held at the end was never decided: a tool call written as text, or a reply that only looked like one.
            var text = result.Text;
            if (result.ToolCalls.Count == 0 && offerTools && TextToolCalls.Parse(text, ToolNames(tools)) is { Count: > 0 } written)
            {
                result = result with { Text = "", ToolCalls = written.ToList() };
                text = "";
            }
            else if (held.Length > 0)
            {
                transcript.AppendText(held.ToString());
                held.Clear();
                await transcript.Pending.ConfigureAwait(false);
            }
            if (text.Length > 0)
                await Emit(onEvent, "assistant-done", new JsonObject { ["id"] = $"{runId}-{iteration}", ["finalText"] = text }).ConfigureAwait(false);
            return (result, promptChars);
        }
    }
}
