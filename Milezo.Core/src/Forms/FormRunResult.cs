namespace Milezo.Core.Forms;

/// <summary>Result of running a single client form program.</summary>
public sealed record FormRunResult(
    List<string> Lines,
    string? Trailing);
