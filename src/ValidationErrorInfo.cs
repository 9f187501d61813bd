using System.Collections.Generic;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// One invalid field of a request: its error code and arguments, and optionally a fallback message.
/// </summary>
public sealed record ValidationErrorInfo(
    string Field,
    string Code,
    IReadOnlyDictionary<string, object?> Data)
{
    public string? FallbackMessage { get; init; }

    public bool PreferFallbackMessage { get; init; }
}
