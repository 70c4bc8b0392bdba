namespace Fenrefen.Cli.Runner;

/// <summary>
/// Reading release versions. Runner tags are <c>1.2.3.N</c>, which <see cref="Version"/>
/// parses as four components. A leading <c>v</c> and anything after <c>-</c> or <c>+</c>
/// are dropped, so <c>1.2.3.4-rc.1</c> reads as <c>1.2.3.4</c>; a bare number gets <c>.0</c>.
/// </summary>
public static class RunnerVersion
{
    public static Version? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var core = value.Trim().TrimStart('v').Split('-', '+')[0];
        // Version needs two components, so "7" is read as "7.0".
        return Version.TryParse(core.Contains('.') ? core : core + ".0", out var version) ? version : null;
    }
}
