using System;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Settings of the error handling pipeline, given to <c>AddLorvafenErrorHandling</c>.
/// </summary>
public sealed class ErrorHandlingOptions
{
    /// <summary>
    /// Written as the <c>instance</c> member of every error body.
    /// </summary>
    public string? Instance { get; set; }

    /// <summary>
    /// The code of an exception that no mapper recognises.
    /// </summary>
    public string UnexpectedErrorCode { get; set; } = "Common.Http:00500";

    /// <summary>
    /// Adds the type, message and stack trace of an unexpected exception to its body.
    /// </summary>
    public bool IncludeExceptionDetails { get; set; }

    /// <summary>
    /// The host's own message catalogue: a type whose .resx files hold messages by error code. It
    /// is looked up before the library's own messages.
    /// </summary>
    public Type? MessageResourceType { get; set; }
}
