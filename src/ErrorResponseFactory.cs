/*
 * Turns an exception into an ErrorResponse. TryMap walks the exception and its inner exceptions
 * through the mappers in Order, and falls back to an unexpected-error ErrorInfo with status 500
 * when none match. The resolved status and the mapped info then drive a chain of localization
 * attempts and fallbacks for the message. After that the body and its validation items are filled,
 * enrichers run, and the outcome is logged. Mappers and enrichers are copied into arrays once, in
 * the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Diagnostics;
using System;
using LORVAFEN.ErrorHandling.AspNetCore.Localization;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// The only place that turns an exception into an <see cref="ErrorResponse" />: registered mappers
/// unwrap the exception into an <see cref="ErrorInfo" />, the localizer resolves the message, the
/// status code resolver drives the HTTP status, and enrichers attach the standard integration
/// members. Framework extensions such as MVC validation plug in as <see cref="IExceptionErrorMapper" />.
/// </summary>
public sealed class ErrorResponseFactory : IErrorResponseFactory
{
    /// <summary>
    /// Last-resort message key, tried only after the error's own key, its fallback message and the
    /// status-specific key all yield nothing.
    /// </summary>
    private const string CommonUnexpectedErrorCode = "Common.Http:00500";

    /// <summary>
    /// Shared empty argument map for keys that take no arguments; it also serves as Data of the
    /// unexpected-error ErrorInfo, which the body copies rather than exposes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, object?> s_noData = new Dictionary<string, object?>();

    /// <summary>
    /// A status code with no entry leaves Type null; a 418, for instance, gets no problem type.
    /// </summary>
    private static readonly Dictionary<int, string> s_problemTypes = new()
    {
        [StatusCodes.Status400BadRequest] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.1",
        [StatusCodes.Status401Unauthorized] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.2",
        [StatusCodes.Status403Forbidden] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.4",
        [StatusCodes.Status404NotFound] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.5",
        [StatusCodes.Status409Conflict] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.10",
        [StatusCodes.Status422UnprocessableEntity] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.21",
        [StatusCodes.Status429TooManyRequests] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.5.30",
        [StatusCodes.Status500InternalServerError] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.6.1",
        [StatusCodes.Status502BadGateway] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.6.3",
        [StatusCodes.Status503ServiceUnavailable] = "https://www.rfc-editor.org/rfc/rfc9110#section-15.6.4"
    };

    /// <summary>
    /// Emitted only from Localize when warnWhenMissing is true, so lookups of the generic fallback
    /// keys stay silent.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> s_missingTranslation =
        LoggerMessage.Define<string, string>(
            LogLevel.Warning,
            new EventId(1, "MissingTranslation"),
            "Missing translation for {ErrorCode} in {Culture}");

    /// <summary>
    /// Client errors are logged at Warning, and Log passes no exception, so no stack trace is
    /// attached.
    /// </summary>
    private static readonly Action<ILogger, int, string, IReadOnlyDictionary<string, object?>, Exception?> s_clientError =
        LoggerMessage.Define<int, string, IReadOnlyDictionary<string, object?>>(
            LogLevel.Warning,
            new EventId(2, "ClientError"),
            "Request failed with status {StatusCode} and error {ErrorCode}. Data: {@ErrorData}");

    /// <summary>
    /// Server errors are logged at Error together with the original exception.
    /// </summary>
    private static readonly Action<ILogger, int, string, IReadOnlyDictionary<string, object?>, Exception?> s_serverError =
        LoggerMessage.Define<int, string, IReadOnlyDictionary<string, object?>>(
            LogLevel.Error,
            new EventId(3, "ServerError"),
            "Request failed with status {StatusCode} and error {ErrorCode}. Data: {@ErrorData}");

    private readonly IReadOnlyList<IExceptionErrorMapper> _mappers;
    private readonly IReadOnlyList<IProblemDetailsEnricher> _enrichers;
    private readonly IErrorMessageLocalizer _localizer;
    private readonly ErrorStatusCodeResolver _statusResolver;
    private readonly ErrorHandlingOptions _options;
    private readonly ILogger<ErrorResponseFactory> _logger;

    public ErrorResponseFactory(
        IEnumerable<IExceptionErrorMapper> mappers,
        IEnumerable<IProblemDetailsEnricher> enrichers,
        IErrorMessageLocalizer localizer,
        ErrorStatusCodeResolver statusResolver,
        IOptions<ErrorHandlingOptions> options,
        ILogger<ErrorResponseFactory> logger)
    {
        ArgumentNullException.ThrowIfNull(mappers);
        ArgumentNullException.ThrowIfNull(enrichers);
        ArgumentNullException.ThrowIfNull(options);

        // OrderBy is stable, so mappers with equal Order keep their registration order, and lower
        // values are tried first; BusinessExceptionErrorMapper, at int.MaxValue, is tried last.
        _mappers = mappers.OrderBy(mapper => mapper.Order).ToArray();
        _enrichers = enrichers.ToArray();
        _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
        _statusResolver = statusResolver ?? throw new ArgumentNullException(nameof(statusResolver));
        _options = options.Value;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public ErrorResponse Create(Exception exception, HttpContext httpContext)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(httpContext);

        // unexpected is true only when no mapper matched anywhere in the unwrapped chain;
        // rootException is then the original exception, otherwise the exception that matched.
        var unexpected = !TryMap(exception, out var info, out var rootException);
        // The resolver sees the matched inner exception, not the wrapper that was thrown.
        var statusCode = _statusResolver.Resolve(rootException, info);
        // The culture is passed to Localize only for the missing-translation log, not to the
        // localizer. The status key below prefixes the status, so 404 tries Common.Http:00404.
        var culture = CultureInfo.CurrentUICulture;

        // The mapper may carry a fallback message of its own (e.g. a framework's user-safe
        // validation summary); the writer does not enumerate framework exception types, and the
        // caller's fallback or the generic "...:00..." message follow as the last resorts.
        var message = info.PreferFallbackMessage && !string.IsNullOrEmpty(info.FallbackMessage)
            ? info.FallbackMessage
            : Localize(info.Code, info.Data, culture)
              ?? NullIfEmpty(info.FallbackMessage)
              ?? Localize($"Common.Http:00{statusCode}", s_noData, culture, warnWhenMissing: false)
              ?? Localize(CommonUnexpectedErrorCode, s_noData, culture, warnWhenMissing: false)
              ?? string.Empty;

        s_problemTypes.TryGetValue(statusCode, out var problemType);

        var body = new ErrorProblemDetails
        {
            Type = problemType,
            Title = message,
            Status = statusCode,
            Detail = message,
            Instance = _options.Instance,
            Code = info.Code,
            Message = message,
            Data = new Dictionary<string, object?>(info.Data),
            TraceId = Activity.Current?.Id ?? httpContext.TraceIdentifier
        };

        // Each validation item gets its own message chain, ending in a generic validation key and
        // then an empty string.
        foreach (var validationError in info.ValidationErrors)
        {
            var hasFallback = !string.IsNullOrEmpty(validationError.FallbackMessage);
            var validationFallback = validationError.PreferFallbackMessage && hasFallback
                ? validationError.FallbackMessage
                : null;

            // With a fallback present, a missing translation warns only if the code passes
            // ErrorCodeFormat.IsValid; a fallback paired with a code that fails the check is used
            // silently.
            var validationMessage = validationFallback
                ?? Localize(validationError.Code, validationError.Data, culture, warnWhenMissing: !hasFallback || ErrorCodeFormat.IsValid(validationError.Code))
                ?? NullIfEmpty(validationError.FallbackMessage)
                ?? Localize("Common.Validation:00001", s_noData, culture, warnWhenMissing: false)
                ?? string.Empty;

            // Empty argument maps become null instead of an empty dictionary, and non-empty ones
            // are copied.
            body.ValidationErrors.Add(new ErrorValidationItem
            {
                Field = validationError.Field,
                Code = validationError.Code,
                Message = validationMessage,
                Data = validationError.Data.Count == 0
                    ? null
                    : new Dictionary<string, object?>(validationError.Data)
            });
        }

        // The exception type/message of an unexpected error is diagnostic detail, so it is
        // disclosed only when the host opts in; it is never derived from the response status code.
        if (unexpected && _options.IncludeExceptionDetails)
        {
            // Stored under the "exception" extension; only unexpected errors reach here, so mapped
            // errors never expose their stack trace.
            body.Extensions["exception"] = new Dictionary<string, object?>
            {
                ["type"] = exception.GetType().FullName,
                ["message"] = exception.Message,
                ["stackTrace"] = exception.StackTrace
            };
        }

        // Enrichers run after the body is complete, exception details included, in registration
        // order, and they receive the original thrown exception rather than the matched inner one.
        foreach (var enricher in _enrichers)
        {
            enricher.Enrich(body, info, exception);
        }

        // Logging happens after enrichment, so an enricher that throws leaves this error unlogged
        // here.
        Log(statusCode, info, exception);

        return new ErrorResponse(statusCode, body, info.Headers);
    }

    private bool TryMap(Exception exception, out ErrorInfo info, out Exception mapped)
    {
        var current = exception;

        // The loop ends when Unwrap returns null: no inner exception, or an aggregate holding zero
        // or several exceptions.
        while (current is not null)
        {
            foreach (var mapper in _mappers)
            {
                if (mapper.TryMap(current, out info))
                {
                    mapped = current;
                    return true;
                }
            }

            current = Unwrap(current);
        }

        // The code comes from options, and status 500 is set explicitly, since no mapper supplied
        // one.
        info = new ErrorInfo(_options.UnexpectedErrorCode, s_noData, StatusCodes.Status500InternalServerError);
        mapped = exception;

        return false;
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Flatten collapses nested aggregates, so an AggregateException wrapping another that wraps X
    /// unwraps to X in one step; with two or more inner exceptions unwrapping stops, because no
    /// single cause can be chosen.
    /// </summary>
    private static Exception? Unwrap(Exception exception)
    {
        if (exception is AggregateException aggregate)
        {
            var flattened = aggregate.Flatten();

            return flattened.InnerExceptions.Count == 1 ? flattened.InnerExceptions[0] : null;
        }

        return exception.InnerException;
    }

    /// <summary>
    /// Returns null when the localizer has no message. Exceptions from the localizer are not caught
    /// here, so they leave Create and reach the caller.
    /// </summary>
    private string? Localize(string code, IReadOnlyDictionary<string, object?> data, CultureInfo culture, bool warnWhenMissing = true)
    {
        var message = _localizer.Localize(code, data);

        if (message is null && warnWhenMissing)
        {
            s_missingTranslation(_logger, code, culture.Name, null);
        }

        return message;
    }

    private void Log(int status, ErrorInfo info, Exception exception)
    {
        // Any status of 500 or above counts as a server error, whether it came from the resolver
        // or from the unexpected-error fallback.
        if (status >= StatusCodes.Status500InternalServerError)
        {
            s_serverError(_logger, status, info.Code, info.Data, exception);
        }
        else
        {
            s_clientError(_logger, status, info.Code, info.Data, null);
        }
    }
}
