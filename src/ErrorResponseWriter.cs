using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using System.Threading;
using System.Threading.Tasks;
using System;
using LORVAFEN.ErrorHandling.AspNetCore.Localization;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Writes the base error shape shared by <see cref="LorvafenExceptionHandler" /> and
/// <see cref="ErrorHandlingMiddleware" />. The status code, code, localized message, arguments,
/// validation errors and <c>trace_id</c> are always present; further members are added by the
/// registered <see cref="IProblemDetailsEnricher"/> instances. Any failure while building the
/// error response falls back to a generic body so the exception unwinds without leaking details.
/// </summary>
internal static class ErrorResponseWriter
{
    private static readonly IReadOnlyDictionary<string, object?> s_noData = new Dictionary<string, object?>();

    /// <summary>
    /// Event ids 1–3 are used in ErrorResponseFactory; this one continues the sequence.
    /// </summary>
    private static readonly Action<ILogger, string?, Exception> s_responseFailed =
        LoggerMessage.Define<string?>(
            LogLevel.Error,
            new EventId(4, "ErrorResponseFailed"),
            "Failed to build the error response for {ExceptionType}; returning the generic error response");

    private const string ProblemJson = "application/problem+json";
    private const string CommonUnexpectedErrorCode = "Common.Http:00500";
    /// <summary>
    /// Used when the localizer throws or has no entry for the generic code.
    /// </summary>
    private const string LastResortMessage = "A system error occurred. Please try again later.";
    private const string InternalServerErrorType = "https://www.rfc-editor.org/rfc/rfc9110#section-15.6.1";

    public static async Task WriteAsync(
        HttpContext context,
        Exception exception,
        ErrorResponseWriterContext writer,
        CancellationToken cancellationToken)
    {
        // The body is serialized to bytes before anything is written, so a serialization failure
        // still finds the response unstarted. Cancellation is never caught here and propagates.
        try
        {
            var response = writer.Factory.Create(exception, context);
            var body = JsonSerializer.SerializeToUtf8Bytes(response.Body, writer.SerializerOptions);

            await WriteBodyAsync(context, response.StatusCode, response.Headers, body, cancellationToken);
        }
        catch (Exception failure) when (!context.Response.HasStarted && failure is not OperationCanceledException)
        {
            // Keep the safety boundary here: record the original failure, then return the known
            // generic shape instead of letting a factory failure escape.
            s_responseFailed(writer.Logger, exception.GetType().FullName ?? exception.GetType().Name, failure);

            // This path uses no factory, mapper or enricher. Only the localizer runs, and it is
            // guarded.
            var body = JsonSerializer.SerializeToUtf8Bytes(
                CreateGenericBody(context, writer),
                writer.SerializerOptions);

            // Headers from the failed attempt are not applied.
            await WriteBodyAsync(context, StatusCodes.Status500InternalServerError, null, body, cancellationToken);
        }
    }

    private static ErrorProblemDetails CreateGenericBody(HttpContext context, ErrorResponseWriterContext writer)
    {
        var message = LocalizeGenericMessage(writer.Localizer);

        return new ErrorProblemDetails
        {
            Type = InternalServerErrorType,
            Title = message,
            Status = StatusCodes.Status500InternalServerError,
            Detail = message,
            Instance = writer.Options.Instance,
            Code = writer.Options.UnexpectedErrorCode,
            Message = message,
            TraceId = Activity.Current?.Id ?? context.TraceIdentifier
        };
    }

    /// <summary>
    /// Localizes the generic error message. English remains the safety-net response when
    /// localization fails or has no translation.
    /// </summary>
    private static string LocalizeGenericMessage(IErrorMessageLocalizer localizer)
    {
        try
        {
            // Catching here keeps a localizer failure from escaping the fallback path.
            return localizer.Localize(CommonUnexpectedErrorCode, s_noData) ?? LastResortMessage;
        }
        catch (Exception)
        {
            return LastResortMessage;
        }
    }

    private static async Task WriteBodyAsync(
        HttpContext context,
        int statusCode,
        IReadOnlyDictionary<string, string>? headers,
        byte[] body,
        CancellationToken cancellationToken)
    {
        // Clear drops the status, headers and buffered body set earlier in the pipeline. The
        // response must not have started yet.
        context.Response.Clear();
        context.Response.StatusCode = statusCode;

        if (headers is not null)
        {
            foreach (var header in headers)
            {
                // The indexer replaces any existing value instead of appending.
                context.Response.Headers[header.Key] = header.Value;
            }
        }

        // The content type is set after the error headers, so a Content-Type entry among them
        // cannot override it.
        context.Response.ContentType = ProblemJson;

        await context.Response.Body.WriteAsync(body, cancellationToken);
    }
}
