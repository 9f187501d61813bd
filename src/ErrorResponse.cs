using System.Collections.Generic;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// The fully-built HTTP response of an error: the status code driven by the error's semantics, the
/// problem details body, and any transport headers derived from the error. Produced by
/// <see cref="IErrorResponseFactory" /> so error classification, localization and serialization
/// stay decoupled from <c>IExceptionHandler</c> and <c>ErrorHandlingMiddleware</c>.
/// </summary>
public sealed record ErrorResponse(
    int StatusCode,
    ErrorProblemDetails Body,
    IReadOnlyDictionary<string, string>? Headers = null);
