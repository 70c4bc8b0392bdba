/*
 * Turns Markdown text into Spectre.Console renderables. Render parses the text once with a shared
 * pipeline, passes each top-level block to RenderBlock and stacks the results. List items and
 * quotes recurse back through RenderBlock. Paragraphs, headings and table cells go through the
 * inline converter, which builds a Spectre markup string with all literal text escaped. A parse
 * failure falls back to escaped raw text, and blocks with no rendering are dropped.
 */
using System.Text;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Spectre.Console;
using Spectre.Console.Rendering;
using MarkdownTable = Markdig.Extensions.Tables.Table;
using ConsoleTable = Spectre.Console.Table;

namespace Fenrefen.Cli.Rendering;

/// <summary>
/// Renders Markdown as Spectre.Console renderables: headings, code blocks,
/// lists, quotes, pipe tables, rules and inline emphasis, code and links.
/// </summary>
internal static class MarkdownBlock
{
    /// <summary>
    /// The pipeline is built once and reused by every parse. Pipe tables and the emphasis extras
    /// are recognised only because they are enabled here.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UsePipeTables()
        .UseEmphasisExtras(EmphasisExtraOptions.Default)
        .Build();

    public static IRenderable? Render(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return null;

        MarkdownDocument document;
        try
        {
            document = Markdown.Parse(markdown, Pipeline);
        }
        catch
        {
            // If Markdig throws, the whole input is shown as plain escaped text.
            return new Markup(Markup.Escape(markdown.TrimEnd()));
        }

        var blocks = new List<IRenderable>();
        foreach (var block in document)
        {
            var rendered = RenderBlock(block, markdown);
            if (rendered != null)
                blocks.Add(rendered);
        }

        // When no block renders, the result is null, as for blank input. A single block is
        // returned on its own rather than wrapped in a one-item Rows.
        return blocks.Count switch
        {
            0 => null,
            1 => blocks[0],
            _ => new Rows(blocks)
        };
    }

    private static IRenderable? RenderBlock(Block block, string source)
    {
        // CodeBlock matches both fenced and indented code. Any block type not listed gives null,
        // and the caller leaves it out.
        return block switch
        {
            HeadingBlock heading => RenderHeading(heading),
            CodeBlock code => RenderCode(code),
            ListBlock list => RenderList(list, source),
            QuoteBlock quote => RenderQuote(quote, source),
            MarkdownTable table => RenderTable(table),
            ThematicBreakBlock => new Rule().RuleStyle("grey"),
            ParagraphBlock paragraph => new Markup(InlineMarkup(paragraph.Inline)),
            _ => null
        };
    }

    private static IRenderable RenderHeading(HeadingBlock heading)
    {
        var text = InlineMarkup(heading.Inline);
        // Only a level-1 heading gets a grey rule beneath it; every other level is bold text
        // alone.
        if (heading.Level != 1)
            return new Markup("[bold]" + text + "[/]");

        return new Rows(
            new Markup("[bold]" + text + "[/]"),
            new Rule().RuleStyle("grey23"));
    }

    private static IRenderable RenderCode(CodeBlock code)
    {
        // Lines.Lines is the group's backing array and can have more slots than lines, so only the
        // first Lines.Count entries are read.
        var text = string.Join("\n", code.Lines.Lines.Take(code.Lines.Count).Select(l => l.ToString()));
        // The info string after an opening fence, such as "csharp", becomes the panel header.
        // Indented code has no info string and gets no header.
        var info = (code as FencedCodeBlock)?.Info;

        return new Panel(new Markup(Markup.Escape(text.TrimEnd())))
        {
            Header = string.IsNullOrWhiteSpace(info) ? null : new PanelHeader(" " + Markup.Escape(info) + " "),
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(Color.Grey35),
            Expand = false,
            Padding = new Padding(1, 0, 1, 0)
        };
    }

    private static IRenderable RenderList(ListBlock list, string source)
    {
        var items = new List<IRenderable>();
        // An ordered list that starts at "3." is numbered 3, 4, 5. A start that does not parse
        // begins at 1.
        var number = list.IsOrdered && int.TryParse(list.OrderedStart, out var start) ? start : 1;

        foreach (var item in list.OfType<ListItemBlock>())
        {
            var bullet = list.IsOrdered ? $"{number++}." : "•";

            var parts = new List<IRenderable>();
            foreach (var child in item)
            {
                var rendered = RenderBlock(child, source);
                if (rendered != null)
                    parts.Add(rendered);
            }

            if (parts.Count == 0)
                continue;

            var grid = new Grid();
            // The bullet column is one wider than the bullet, so "10." gets width 4.
            grid.AddColumn(new GridColumn().NoWrap().Width(bullet.Length + 1));
            grid.AddColumn();
            grid.AddRow(
                new Markup("[grey]" + Markup.Escape(bullet) + "[/]"),
                parts.Count == 1 ? parts[0] : new Rows(parts));
            items.Add(grid);
        }

        return items.Count == 1 ? items[0] : new Rows(items);
    }

    private static IRenderable RenderQuote(QuoteBlock quote, string source)
    {
        var parts = new List<IRenderable>();
        foreach (var child in quote)
        {
            var rendered = RenderBlock(child, source);
            if (rendered != null)
                parts.Add(rendered);
        }

        // An empty quote yields empty text, so not even the bar is drawn.
        if (parts.Count == 0)
            return new Text("");

        var grid = new Grid();
        grid.AddColumn(new GridColumn().NoWrap().Width(2));
        grid.AddColumn();
        grid.AddRow(
            new Markup("[grey]│[/]"),
            parts.Count == 1 ? parts[0] : new Rows(parts));
        return grid;
    }

    private static IRenderable RenderTable(MarkdownTable table)
    {
        var result = new ConsoleTable
        {
            Border = TableBorder.Rounded,
            BorderStyle = new Style(Color.Grey35)
        };
        var hasHeader = false;

        foreach (var row in table.OfType<Markdig.Extensions.Tables.TableRow>())
        {
            // A cell's paragraphs are joined with spaces into one markup line.
            var cells = row.OfType<TableCell>()
                .Select(cell => new Markup(string.Join(" ", cell.OfType<ParagraphBlock>().Select(p => InlineMarkup(p.Inline)))))
                .Cast<IRenderable>()
                .ToArray();

            if (cells.Length == 0)
                continue;

            // Only the first header row defines the columns; any later row, header or not, is
            // added as data.
            if (!hasHeader && row.IsHeader)
            {
                foreach (var cell in cells)
                    result.AddColumn(new TableColumn(cell));
                hasHeader = true;
                continue;
            }

            // A row wider than the current columns adds blank-headed columns first. With two
            // columns, a three-cell row adds one column, and the Take then keeps every cell.
            while (result.Columns.Count < cells.Length)
                result.AddColumn(new TableColumn(""));

            result.AddRow(cells.Take(result.Columns.Count).ToArray());
        }

        if (result.Columns.Count != 0)
            return result;

        return new Text("");
    }

    /// <summary>
    /// Converts one line of Markdown to Spectre markup; falls back to the
    /// escaped text when it cannot be parsed.
    /// </summary>
    public static string InlineMarkup(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        try
        {
            // Only the first paragraph is used. Text that parses to no paragraph, such as "#
            // Title", is returned escaped.
            var paragraph = Markdown.Parse(text, Pipeline).OfType<ParagraphBlock>().FirstOrDefault();
            return paragraph?.Inline == null ? Markup.Escape(text) : InlineMarkup(paragraph.Inline);
        }
        catch
        {
            return Markup.Escape(text);
        }
    }

    private static string InlineMarkup(ContainerInline? container)
    {
        if (container == null)
            return "";

        var builder = new StringBuilder();
        foreach (var inline in container)
            AppendInline(builder, inline);
        return builder.ToString();
    }

    private static void AppendInline(StringBuilder into, Inline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                into.Append(Markup.Escape(literal.Content.ToString()));
                break;

            case CodeInline code:
                into.Append("[italic grey85 on grey19]").Append(Markup.Escape(code.Content)).Append("[/]");
                break;

            case EmphasisInline emphasis:
                // Any '~' delimiter gives strikethrough. Otherwise two or more delimiters, as in
                // **x**, give bold, and one, as in *x*, gives italic. Other extras such as ==x==
                // or ^x^ therefore come out as bold or italic.
                var style = emphasis.DelimiterChar == '~' ? "strikethrough"
                    : emphasis.DelimiterCount >= 2 ? "bold"
                    : "italic";
                into.Append('[').Append(style).Append(']');
                foreach (var child in emphasis)
                    AppendInline(into, child);
                into.Append("[/]");
                break;

            case LinkInline link:
                var label = new StringBuilder();
                foreach (var child in link)
                    AppendInline(label, child);
                var url = link.Url ?? "";
                // An empty label, or a label that repeats the escaped URL, shows the URL alone in
                // blue. Otherwise the label is followed by the URL in grey brackets.
                into.Append(label.Length == 0 || label.ToString() == Markup.Escape(url)
                    ? "[blue underline]" + Markup.Escape(url) + "[/]"
                    : $"{label} [grey]({Markup.Escape(url)})[/]");
                break;

            case HtmlInline html:
                // An HTML tag in a reply is shown as the tag it is.
                into.Append(Markup.Escape(html.Tag));
                break;

            case LineBreakInline:
                // Soft and hard line breaks both become a space, so the text flows as one line.
                into.Append(' ');
                break;

            // Other container inlines are flattened by appending their children with no added
            // style.
            case ContainerInline container:
                foreach (var child in container)
                    AppendInline(into, child);
                break;

            default:
                into.Append(Markup.Escape(inline.ToString() ?? ""));
                break;
        }
    }
}
