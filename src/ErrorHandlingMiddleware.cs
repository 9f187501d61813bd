using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using System;
using LORVAFEN.ErrorHandling.AspNetCore.Localization;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Converts exceptions that escape the request pipeline into product-facing API error responses,
/// owning concerns that only the web layer can resolve: transport status, request-header
/// localization and <c>trace_id</c>. Domain, application and infrastructure classes never shape
/// HTTP responses directly; they throw exceptions which this middleware translates centrally.
/// </summary>
public sealed class ErrorHandlingMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ErrorResponseWriterContext _writer;

    public ErrorHandlingMiddleware(
        RequestDelegate next,
        IErrorResponseFactory factory,
        IErrorMessageLocalizer localizer,
        IOptions<ErrorHandlingOptions> options,
        IOptions<JsonOptions> jsonOptions,
        ILogger<ErrorHandlingMiddleware> logger)
    {
        _next = next ?? throw new ArgumentNullException(nameof(next));
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(localizer);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(jsonOptions);
        ArgumentNullException.ThrowIfNull(logger);

        // Conventional middleware is built once per application, so the options values are
        // captured here for its lifetime.
        _writer = new ErrorResponseWriterContext(factory, localizer, options.Value, jsonOptions.Value.JsonSerializerOptions, logger);
    }

    public async Task InvokeAsync(HttpContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        try
        {
            // An OperationCanceledException counts as a disconnect only when RequestAborted fired.
            // Any other cancellation reaches the general catch and becomes an error response. Once
            // the response has started, exceptions propagate, because the status and headers can
            // no longer change.
            await _next(context);
        }
        catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
        {
            // The client disconnected. No body can be delivered, so record the outcome instead of
            // emitting a misleading 500 for a response nobody receives.
            if (!context.Response.HasStarted)
            {
                context.Response.StatusCode = StatusCodes.Status499ClientClosedRequest;
            }
        }
        catch (Exception exception) when (!context.Response.HasStarted)
        {
            // RequestAborted stops the body write if the client leaves mid-write.
            await ErrorResponseWriter.WriteAsync(context, exception, _writer, context.RequestAborted);
        }
    }
}
