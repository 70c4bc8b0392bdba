using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Fenrefen.Agent.Core.Services.LocalModels;

/// <summary>A tool call the model wants the agent to run.</summary>
public sealed record LocalToolCall(string Id, string Name, string Arguments);

/// <summary>
/// One result of a local chat turn: the visible text, any tool calls the model wants the agent to run, the tokens it consumed (both
/// zero when the engine did not report them), and why it stopped. A <c>length</c> finish is a truncated answer.
/// </summary>
public sealed record LocalChatResult(string Text, List<LocalToolCall> ToolCalls, long PromptTokens, long CompletionTokens, string FinishReason);

/// <summary>An OpenAI-compatible chat/completions client.</summary>
/// <remarks>
/// The request asks for token counts outright (<c>stream_options.include_usage</c> when streaming, <c>usage</c> in a whole answer otherwise), and the
/// result carries them so the caller can report them; a backend that will not say leaves them at zero.
///
/// The watchdog is two phases, not one. Until the first byte arrives the longer first-answer limit applies, since a model may spend minutes on hidden
/// thinking before anything is sent. Once the stream has started, every line read re-arms the shorter stall limit, so a busy model never looks dead
/// while one that stops producing output mid-answer is cut off.
/// </remarks>
public static class OpenAiCompatibleChat
{
    /// <summary>
    /// The whole request. <see cref="Model"/> is whatever the engine loaded it as - an LM Studio identifier such as <c>qwen/qwen3.6-27b</c>, or an
    /// Ollama tag such as <c>qwen3:14b</c>; the caller supplies it rather than inventing one.
    /// </summary>
    public sealed class Request
    {
        public required LocalProvider Provider { get; init; }
        public required string Model { get; init; }
        public required JsonArray Messages { get; init; }

        /// <summary>Native tool definitions - OpenAI shape, which Ollama and LM Studio both serve at <c>/v1/chat/completions</c>.</summary>
        public JsonArray? Tools { get; init; }

        public int? MaxTokens { get; init; }

        public double? Temperature { get; init; }

        /// <summary>
        /// Amount of internal reasoning the model should do, sent as the OpenAI <c>reasoning_effort</c> field. <see langword="null"/> or empty leaves the
        /// model at its own default.
        /// </summary>
        public string? ReasoningEffort { get; init; }

        /// <summary>Ask for token counts at the end of the stream - <c>stream_options.include_usage</c>.</summary>
        public bool IncludeUsage { get; init; } = true;
    }

    /// <summary>
    /// A backend turned the request away over its shape - the tools, or the usage ask - before producing anything, so it can be sent again without
    /// the refused part. Carries which refusals were named, so a caller that sent both strips only what was refused.
    /// </summary>
    public sealed class RejectedException(string message, bool aboutTools, bool aboutStreamOptions) : InvalidOperationException(message)
    {
        public bool AboutTools { get; } = aboutTools;
        public bool AboutStreamOptions { get; } = aboutStreamOptions;
    }

    /// <summary>
    /// How long the engine may stay silent between sending the request and receiving the first byte. Generous, because it covers a cold model load
    /// and hidden thinking before the first token.
    /// </summary>
    internal static TimeSpan FirstAnswerTimeout { get; } = TimeSpan.FromMinutes(5);

    /// <summary>A model that has stopped producing output mid-answer has hung - this limit applies once the stream has started.</summary>
    internal static TimeSpan StallTimeout { get; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Streams one chat turn. The second watchdog phase re-arms on every line read from the engine, including hidden thinking, so only a model that is
    /// silent for <see cref="StallTimeout"/> is treated as hung.
    /// </summary>
    public static async Task<LocalChatResult> StreamAsync(
        Request request,
        Action<string> onText,
        Action<string>? onReasoning,
        CancellationToken ct)
    {
        // The messages are cloned because a JsonNode can have only one parent. Attaching the
        // caller's array directly would fail and tie it to this body.
        var body = new JsonObject
        {
            ["model"] = request.Model,
            ["messages"] = request.Messages.DeepClone(),
            ["stream"] = true,
        };
        if (request.IncludeUsage)
            body["stream_options"] = new JsonObject { ["include_usage"] = true };
        if (request.Tools is { Count: > 0 })
            body["tools"] = request.Tools.DeepClone();
        if (request.MaxTokens is { } max)
            body["max_tokens"] = max;
        if (request.Temperature is { } temperature)
            body["temperature"] = temperature;
        // Sent only when set; left out, the model keeps its own default.
        if (!string.IsNullOrEmpty(request.ReasoningEffort))
            body["reasoning_effort"] = request.ReasoningEffort;

        var message = LocalProviders.NewRequest(HttpMethod.Post, request.Provider, "/chat/completions");
        try
        {
            // Content is attached inside the try so the message is disposed even if building it
            // fails.
            message.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // The longer limit holds until the first byte; the watchdog re-arms to StallTimeout once the answer starts.
            watchdog.CancelAfter(FirstAnswerTimeout);
            var phase = "first"; // "first" until the answer starts, then "stream" - the fault message says which limit was crossed.
            try
            {
                HttpResponseMessage response;
                try
                {
                    // Sent once: a resend would double the cost and repeat any tool call already fired.
                    response = await LocalProviders.Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, watchdog.Token).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    throw new InvalidOperationException(LocalErrors.Unreachable(request.Provider, ex), ex);
                }
                catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && !watchdog.IsCancellationRequested)
                {
                    // A cancellation neither the caller nor the watchdog asked for is the client's own connect timeout - say so, rather than letting
                    // it surface as a bare cancellation.
                    throw new InvalidOperationException(LocalErrors.ConnectTimedOut(request.Provider), ex);
                }
                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var detail = await response.Content.ReadAsStringAsync(watchdog.Token).ConfigureAwait(false);

                        // A refusal that names what this request carried means "the backend will not do that", not "the request broke", so the
                        // caller can strip that part and resend. Matched on the backend's own words, per refusal: tools on a 400, the usage ask on
                        // a 400 or 422.
                        var rejectedRequest = response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity;
                        var backendMessage = LocalErrors.MessageOf(detail);
                        // Tools count only when some were sent and only on a 400. Both flags may
                        // be set at once.
                        var aboutTools = response.StatusCode == HttpStatusCode.BadRequest && request.Tools is { Count: > 0 } && backendMessage.Contains("tool", StringComparison.OrdinalIgnoreCase);
                        var aboutStreamOptions = rejectedRequest
                            && request.IncludeUsage
                            && backendMessage.Contains("stream_options", StringComparison.OrdinalIgnoreCase);
                        // Every non-success status throws this type. When both flags are false,
                        // nothing the caller could strip was named.
                        throw new RejectedException(LocalErrors.Failed(request.Provider, request.Model, response.StatusCode, detail), aboutTools, aboutStreamOptions);
                    }

                    // A backend that answers with one JSON object instead of a stream is read whole; the same accumulator handles both.
                    using var stream = await response.Content.ReadAsStreamAsync(watchdog.Token).ConfigureAwait(false);

                    if (response.Content.Headers.ContentType?.MediaType == "application/json")
                    {
                        // The whole body is read under the first-answer limit, and phase stays
                        // "first", so a slow body is reported as no answer.
                        var whole = await new StreamReader(stream).ReadToEndAsync(watchdog.Token).ConfigureAwait(false);
                        return ReadWhole(whole, onText, onReasoning);
                    }

                    phase = "stream";
                    // CancelAfter replaces the running timer, so from here each line gets a fresh
                    // StallTimeout.
                    watchdog.CancelAfter(StallTimeout);
                    return await ReadStreamAsync(stream, onText, onReasoning, onLine: () => watchdog.CancelAfter(StallTimeout), watchdog.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && watchdog.IsCancellationRequested)
            {
                // Reached for a watchdog expiry in either phase, including one during SendAsync,
                // which the inner filter passes on. A caller's own cancellation does not match and
                // surfaces unchanged as OperationCanceledException.
                throw new InvalidOperationException(phase == "first"
                    ? LocalErrors.NoAnswer(request.Provider, request.Model, FirstAnswerTimeout)
                    : LocalErrors.Stalled(request.Provider, request.Model, StallTimeout), ex);
            }
        }
        finally
        {
            // Disposed on every path - success, every thrown fault, and cancellation.
            message?.Dispose();
        }
    }

    /// <summary>
    /// Reads server-sent event lines until end of stream or "[DONE]", folding each chunk's deltas
    /// into one result.
    /// </summary>
    private static async Task<LocalChatResult> ReadStreamAsync(
        Stream stream, Action<string> onText, Action<string>? onReasoning, Action onLine, CancellationToken ct)
    {
        var acc = new Accumulator(onText, onReasoning);

        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (true)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            if (line is null)
                break;
            // Re-armed before any filtering, so comment and keep-alive lines also count as signs
            // of life.
            onLine();

            if (!line.StartsWith("data:", StringComparison.Ordinal))
                continue;
            // Drops the five characters of "data:" and any surrounding spaces.
            var data = line[5..].Trim();
            // "[DONE]" ends the read even if the connection stays open.
            if (data == "[DONE]")
                break;
            if (data.Length == 0)
                continue;

            JsonNode? chunk;
            try { chunk = JsonNode.Parse(data); }
            catch (JsonException) { continue; } // anything non-JSON is skipped, not fatal.

            var error = chunk?["error"];
            // The node is cloned because it still belongs to the chunk. This is not a
            // RejectedException, so it is not treated as a refusal that can be resent.
            if (error is not null)
                throw new InvalidOperationException("The model stopped with an error: " + LocalErrors.MessageOf(new JsonObject { ["error"] = error.DeepClone() }.ToJsonString()));

            // Read before the choice check, because with include_usage the counts come in a last
            // chunk whose choices array is empty.
            acc.AddUsage(chunk?["usage"]);

            // Only the first choice is read; any others are ignored.
            var choice = (chunk?["choices"] as JsonArray)?.FirstOrDefault();
            if (choice is null)
                continue;
            var delta = choice["delta"];

            // Reasoning fields go straight to the callback and never touch the <think> handling of
            // visible text. reasoning_content wins when both are present.
            var reasoning = Str(delta?["reasoning_content"]) ?? Str(delta?["reasoning"]);
            if (reasoning is { Length: > 0 })
                onReasoning?.Invoke(reasoning);

            if (Str(delta?["content"]) is { Length: > 0 } text)
                acc.AddText(text);

            if (delta?["tool_calls"] is JsonArray calls)
                for (var i = 0; i < calls.Count; i++)
                    acc.AddToolCallFragment(calls[i]!, i);

            // A later non-empty finish reason replaces an earlier one; empty ones are ignored.
            if (Str(choice["finish_reason"]) is { Length: > 0 } finish)
                acc.FinishReason = finish;
        }

        return acc.Result();
    }

    /// <summary>
    /// A whole answer goes through the same accumulator. Reasoning, text and tool calls each arrive
    /// in one piece.
    /// </summary>
    private static LocalChatResult ReadWhole(string json, Action<string> onText, Action<string>? onReasoning)
    {
        var acc = new Accumulator(onText, onReasoning);
        var root = JsonNode.Parse(json);

        acc.AddUsage(root?["usage"]);

        var choice = (root?["choices"] as JsonArray)?.FirstOrDefault();
        var message = choice?["message"];
        var reasoning = Str(message?["reasoning_content"]) ?? Str(message?["reasoning"]);
        if (reasoning is { Length: > 0 })
            onReasoning?.Invoke(reasoning);
        if (Str(message?["content"]) is { Length: > 0 } text)
            acc.AddText(text);
        if (message?["tool_calls"] is JsonArray calls)
            for (var i = 0; i < calls.Count; i++)
                acc.AddToolCallFragment(calls[i]!, i);

        // Unlike the stream, a missing finish reason here leaves null.
        acc.FinishReason = Str(choice?["finish_reason"]);
        return acc.Result();
    }

    // The node's string or number, or null when the node is missing or of another JSON kind.
    private static string? Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    private static long? Long(JsonNode? node) => node is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;

    /// <summary>Folds deltas into the final text and tool-call list - the same shape whether the reply was streamed or whole.</summary>
    private sealed class Accumulator(Action<string> onText, Action<string>? onReasoning)
    {
        public readonly StringBuilder Text = new();
        public readonly SortedDictionary<int, (string? Id, StringBuilder Name, StringBuilder Arguments)> Calls = new();
        public long PromptTokens;
        public long CompletionTokens;
        public string? FinishReason;

        // <think> may arrive as "<thi" + "nk>" across two deltas, so text that could still be the start of the tag is held back until it is not a tag.
        private readonly StringBuilder _pending = new();
        private int _thinkState; // 0 = undecided, 1 = inside a <think> block, 2 = past it

        /// <summary>
        /// Splits a &lt;think&gt;…&lt;/think&gt; block at the start of the answer off into
        /// reasoning and passes everything after it to onText. Text that could still be part of a
        /// tag is held in _pending.
        /// </summary>
        public void AddText(string delta)
        {
            // Once past the block, a later "<think>" is ordinary visible text. Only a block at the
            // very start of the answer is split off.
            if (_thinkState == 2)
            {
                Emit(delta);
                return;
            }

            _pending.Append(delta);
            var buffer = _pending.ToString();

            if (_thinkState == 0)
            {
                var trimmed = buffer.TrimStart();
                // Leading whitespace is ignored when deciding. "<thi" is held, and a following
                // "nk>Hi" makes "<think>Hi" and enters the block. A whitespace-only buffer is also
                // held, since every string starts with the empty one.
                if (trimmed.Length < "<think>".Length && "<think>".StartsWith(trimmed, StringComparison.Ordinal))
                    return; // could still become the tag
                if (!trimmed.StartsWith("<think>", StringComparison.Ordinal))
                {
                    _thinkState = 2;
                    _pending.Clear();
                    // The untrimmed buffer is emitted, so whitespace before ordinary text is kept.
                    Emit(buffer);
                    return;
                }
                _thinkState = 1;
                // Whitespace before the opening tag is dropped along with the tag.
                buffer = trimmed["<think>".Length..];
                _pending.Clear().Append(buffer);
            }

            var close = buffer.IndexOf("</think>", StringComparison.Ordinal);
            if (close < 0)
            {
                // Hold back enough for a split closing tag, stream the rest as reasoning.
                var hold = Math.Min(buffer.Length, "</think>".Length - 1);
                // "</think>" is eight characters, so up to seven trailing characters could be the
                // start of a split closing tag. A 20-character buffer with no closing tag flushes
                // 13 characters as reasoning and keeps 7 pending.
                var flushable = buffer.Length - hold;
                if (flushable > 0)
                {
                    onReasoning?.Invoke(buffer[..flushable]);
                    _pending.Remove(0, flushable);
                }
                return;
            }

            if (close > 0)
                onReasoning?.Invoke(buffer[..close]);
            _thinkState = 2;
            _pending.Clear();
            // Only line breaks after the closing tag are stripped; leading spaces reach the
            // visible text.
            var rest = buffer[(close + "</think>".Length)..].TrimStart('\r', '\n');
            if (rest.Length > 0)
                Emit(rest);
        }

        /// <summary>The stream ended - anything still held back was never a tag.</summary>
        public void Finish()
        {
            if (_pending.Length == 0)
                return;
            if (_thinkState == 1)
                onReasoning?.Invoke(_pending.ToString()); // an unclosed <think> block was all reasoning
            else
                Emit(_pending.ToString());
            _pending.Clear();
        }

        private void Emit(string text)
        {
            if (text.Length == 0)
                return;
            Text.Append(text);
            onText(text);
        }

        public void AddToolCallFragment(JsonNode fragment, int fallbackIndex)
        {
            // Streamed fragments of one call carry the same index across chunks, so they fold into
            // one entry. Without an index, the position in this chunk's array is used. The sorted
            // keys keep the calls in index order.
            var index = fragment["index"] is JsonValue idx && idx.TryGetValue<int>(out var i) ? i : fallbackIndex;
            if (!Calls.TryGetValue(index, out var call))
                Calls[index] = call = (null, new StringBuilder(), new StringBuilder());

            if (Str(fragment["id"]) is { Length: > 0 } id)
                call = (id, call.Name, call.Arguments);

            var function = fragment["function"];
            if (Str(function?["name"]) is { } name)
                call.Name.Append(name);

            // Arguments usually stream as a JSON string; a parsed object is folded to text as well.
            var arguments = function?["arguments"];
            // Arguments arrive in pieces such as "{\"a\"" then ":1}" and are joined in arrival
            // order.
            if (arguments is JsonValue argText && argText.TryGetValue<string>(out var piece))
                call.Arguments.Append(piece);
            else if (arguments is not null)
                call.Arguments.Append(arguments.ToJsonString());

            // The tuple is a value copy, so a changed Id would be lost unless it is written back.
            // The two builders are shared references and need no write-back.
            Calls[index] = call;
        }

        /// <summary>
        /// Keeps whatever token counts arrived - a streamed chat's last chunk, or the usage of a whole answer. Counts that are absent stay as they were.
        /// </summary>
        public void AddUsage(JsonNode? usage)
        {
            if (usage is null)
                return;
            if (Long(usage["prompt_tokens"]) is { } prompt)
                PromptTokens = prompt;
            if (Long(usage["completion_tokens"]) is { } completion)
                CompletionTokens = completion;
        }

        public LocalChatResult Result()
        {
            // Flushes text still held back as a possible tag before the result is built.
            Finish();
            // Entries that never got a name are dropped. A missing id becomes an empty string, and
            // missing arguments become "{}".
            var calls = Calls.Values
                .Where(c => c.Name.Length > 0)
                .Select(c => new LocalToolCall(
                    c.Id ?? "",
                    c.Name.ToString(),
                    c.Arguments.Length == 0 ? "{}" : c.Arguments.ToString()))
                .ToList();
            return new LocalChatResult(Text.ToString(), calls, PromptTokens, CompletionTokens, FinishReason);
        }
    }
}
