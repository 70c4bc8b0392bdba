using System;
using PrettyPrompt;

namespace Fenrefen.Cli.Services
{
    /// <summary>
    /// Raw return from a keyboard-action handler. Two channels:
    ///
    /// - <see cref="Submit"/> — when non-null, the line is run through the
    ///   normal submit pipeline.
    /// - <see cref="Prefill"/> — when non-null and <see cref="Submit"/> is null,
    ///   this replaces the buffer and caret in place.
    ///
    /// <see cref="CaretFromEnd"/> is the number of UTF-16 code units to back
    /// the caret off the end of Prefill; 0 parks at the end (the common case).
    /// </summary>
    internal sealed record PromptActionResult(string Submit, string Prefill)
    {
        /// <summary>
        /// Neither Keep nor Run sets this, so both leave the caret at the end. Use a
        /// with-expression to move it: Keep("say \"\"") with CaretFromEnd = 1 puts the caret
        /// between the two quotes.
        /// </summary>
        public int CaretFromEnd { get; init; }

        /// <summary>In-place rewrite. Buffer becomes <paramref name="text"/>, caret at end.</summary>
        public static PromptActionResult Keep(string text)
            => new(Submit: null, Prefill: text);

        /// <summary>Submit a command, with <paramref name="draft"/> as the accompanying buffer text.</summary>
        public static PromptActionResult Run(string line, string draft)
            => new(Submit: line, Prefill: draft);
    }
}
