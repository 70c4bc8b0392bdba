/*
 * Sends CliExceptionHandler.Handle one unexpected exception and three expected kinds: an HTTP
 * failure, a cancellation and a signed-out error. It checks that each maps to ExitCodes.Error and
 * that the report callback receives only the unexpected one. Console output goes into a
 * StringWriter that nothing reads.
 */
using Fenrefen.Agent.Core.Services;
using Fenrefen.Cli.Services;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Fenrefen.Tests;

public class ExceptionHandlerTests
{
    [Fact]
    public void OnlyCrashesAreReported()
    {
        var reported = new List<Exception>();
        Task Report(string context, Exception ex) { reported.Add(ex); return Task.CompletedTask; }
        var console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(new StringWriter()) });

        var crash = new NullReferenceException("boom");
        Assert.Equal(ExitCodes.Error, CliExceptionHandler.Handle(crash, console, false, Report));
        Assert.Equal(ExitCodes.Error, CliExceptionHandler.Handle(new HttpRequestException("offline"), console, false, Report));
        Assert.Equal(ExitCodes.Error, CliExceptionHandler.Handle(new TaskCanceledException(), console, false, Report));
        Assert.Equal(ExitCodes.Error, CliExceptionHandler.Handle(new NotSignedInException("signed out"), console, false, Report));
        // Sequence equality with a one-element list, so reporting any of the three expected
        // exceptions fails here.
        Assert.Equal([crash], reported);
    }
}
