namespace ScreenTimeLimit.Core;

/// <summary>
/// Reads from the given sources in order; the first source that produces a
/// non-empty token wins.
/// Consume then runs <b>in the same order</b> across all sources, independent of which
/// source answered.
/// </summary>
public sealed class CompositeInstallationTokenSource : IInstallationTokenSource
{
    private readonly IInstallationTokenSource[] _sources;

    public CompositeInstallationTokenSource(params IInstallationTokenSource[] sources)
    {
        _sources = sources;
    }

    public string? Read()
    {
        foreach (IInstallationTokenSource s in _sources)
        {
            string? t = s.Read();
            // Blank or whitespace tokens fall through to the next source. If every source is
            // blank, the result is null.
            if (!string.IsNullOrWhiteSpace(t)) return t;
        }
        return null;
    }

    public void Consume()
    {
        // Every source consumes, including those that returned nothing. Otherwise a token in a
        // later source would win the next Read.
        foreach (IInstallationTokenSource s in _sources)
            s.Consume();
    }
}
