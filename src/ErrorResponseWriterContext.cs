using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Shared dependencies used by the error response writer, grouped so the exception handler and the
/// middleware can re-use dependencies they have already resolved. Both entry points use the same
/// message localizer so the "500" fallback cannot diverge between the two pipeline positions.
/// </summary>
internal sealed record ErrorResponseWriterContext(
    IErrorResponseFactory Factory,
    Localization.IErrorMessageLocalizer Localizer,
    ErrorHandlingOptions Options,
    JsonSerializerOptions SerializerOptions,
    ILogger Logger);
