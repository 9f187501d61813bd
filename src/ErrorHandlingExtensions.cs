using Microsoft.Extensions.DependencyInjection;
using LORVAFEN.ErrorHandling.AspNetCore.Localization;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Builder;
using System;

namespace LORVAFEN.ErrorHandling.AspNetCore;

public static class ErrorHandlingExtensions
{
    /// <summary>
    /// Registers the error handling pipeline: localization, the business exception mapper, the
    /// error response factory, problem details and the exception handler.
    /// </summary>
    public static IServiceCollection AddLorvafenErrorHandling(
        this IServiceCollection services,
        Action<ErrorHandlingOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddLorvafenLocalization(configure);
        services.AddLogging();
        // The middleware serializes with JsonOptions.JsonSerializerOptions, so
        // IOptions<JsonOptions> must resolve even in hosts without MVC.
        services.AddOptions<JsonOptions>();

        // TryAddEnumerable keeps this mapper from being added twice if the method runs again.
        // Other IExceptionErrorMapper implementations can still be registered alongside it.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IExceptionErrorMapper, BusinessExceptionErrorMapper>());
        services.TryAddSingleton<ErrorStatusCodeResolver>();
        // An IErrorResponseFactory the host registered before this call stays in place.
        services.TryAddSingleton<IErrorResponseFactory, ErrorResponseFactory>();

        services.AddProblemDetails();
        // This registers the handler only. It runs when the app calls UseExceptionHandler.
        services.AddExceptionHandler<LorvafenExceptionHandler>();

        return services;
    }

    /// <summary>
    /// Adds <see cref="ErrorHandlingMiddleware" /> to the pipeline. It must be placed immediately
    /// after routing and localization, before <c>UseExceptionHandler</c>: the localization culture
    /// and the endpoint metadata must be populated by the time it runs.
    /// </summary>
    public static IApplicationBuilder UseLorvafenErrorHandling(this IApplicationBuilder app)
    {
        ArgumentNullException.ThrowIfNull(app);
        return app.UseMiddleware<ErrorHandlingMiddleware>();
    }
}
