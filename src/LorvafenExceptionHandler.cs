/*
 * Writes the error body for exceptions that only the framework's exception handler middleware
 * catches. At construction it bundles the factory, localizer, options, JSON serializer settings
 * and logger into one writer context. Each call hands the exception to ErrorResponseWriter with
 * that context.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LORVAFEN.ErrorHandling.AspNetCore.Localization;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Writes the error body for exceptions that only <c>UseExceptionHandler</c> catches, such as those
/// thrown before <see cref="ErrorHandlingMiddleware" /> runs.
/// </summary>
public sealed class LorvafenExceptionHandler : IExceptionHandler
{
    private readonly ErrorResponseWriterContext _writer;

    public LorvafenExceptionHandler(
        IErrorResponseFactory factory,
        IErrorMessageLocalizer localizer,
        IOptions<ErrorHandlingOptions> options,
        IOptions<JsonOptions> jsonOptions,
        ILogger<LorvafenExceptionHandler> logger)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(localizer);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(jsonOptions);
        ArgumentNullException.ThrowIfNull(logger);

        // options.Value and the MVC JsonSerializerOptions are read once here, so every response
        // this instance writes uses the settings in place at construction.
        _writer = new ErrorResponseWriterContext(factory, localizer, options.Value, jsonOptions.Value.JsonSerializerOptions, logger);
    }

    public async ValueTask<bool> TryHandleAsync(HttpContext httpContext, Exception exception, CancellationToken cancellationToken)
    {
        await ErrorResponseWriter.WriteAsync(httpContext, exception, _writer, cancellationToken);
        // Returning true marks the exception as handled, so the middleware tries no later
        // IExceptionHandler.
        return true;
    }
}
