/*
 * Immutable outcome of a mark check, holding a verdict, a reason and a source, built through three
 * factory methods.
 */
namespace PelmeVio;

public sealed class MarkCheckResult
{
    public MarkVerdict Verdict   { get; init; }
    public string Reason         { get; init; } = "";
    public string Source         { get; init; } = "";

    public static MarkCheckResult Ok(string src)  => new() { Verdict = MarkVerdict.Allowed, Source = src };
    public static MarkCheckResult No(string why, string src) => new() { Verdict = MarkVerdict.Denied, Reason = why, Source = src };
    /// <summary>
    /// Leaves Source empty, unlike Ok and No.
    /// </summary>
    public static MarkCheckResult Dunno(string why) => new() { Verdict = MarkVerdict.Unknown, Reason = why };
}
