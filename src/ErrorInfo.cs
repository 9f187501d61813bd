using System;
using System.Collections.Generic;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// What a mapper made of an exception: the error code and its arguments, and optionally the HTTP
/// status, a fallback message, validation errors and response headers.
/// </summary>
public sealed record ErrorInfo(
    string Code,
    IReadOnlyDictionary<string, object?> Data,
    int? StatusCode = null)
{
    /// <summary>
    /// Used when no catalogue holds a message for the code, or first when
    /// <see cref="PreferFallbackMessage" /> is set.
    /// </summary>
    public string? FallbackMessage { get; init; }

    public bool PreferFallbackMessage { get; init; }

    public IReadOnlyList<ValidationErrorInfo> ValidationErrors { get; init; } = Array.Empty<ValidationErrorInfo>();

    /// <summary>
    /// Headers written to the error response.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
}
