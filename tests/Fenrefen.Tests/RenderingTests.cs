/*
 * Checks that InlineMarkup shows a raw HTML tag from a reply as literal text, with no Markdig name
 * leaking into the markup.
 */
using Fenrefen.Cli.Rendering;

namespace Fenrefen.Tests;

public class RenderingTests
{
    [Fact]
    public void AnHtmlTagInAReplyShowsAsTheTag()
    {
        var markup = MarkdownBlock.InlineMarkup("before <summary> after");
        Assert.Contains("<summary>", markup);
        Assert.DoesNotContain("Markdig", markup);
    }
}
