/*
 * Registers the error message localizer and the error handling options with a dependency injection
 * container, applying the caller's configure delegate when one is passed.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace LORVAFEN.ErrorHandling.AspNetCore.Localization;

public static class LocalizationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the error message localizer and <see cref="ErrorHandlingOptions" />, applying
    /// <paramref name="configure" /> when given.
    /// </summary>
    public static IServiceCollection AddLorvafenLocalization(
        this IServiceCollection services,
        Action<ErrorHandlingOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddLocalization();
        // AddOptions makes IOptions<ErrorHandlingOptions> resolvable even when configure is null.
        services.AddOptions<ErrorHandlingOptions>();

        if (configure is not null)
        {
            services.Configure(configure);
        }

        // TryAdd keeps any IErrorMessageLocalizer the host registered earlier and adds the default
        // only when none exists.
        services.TryAddSingleton<IErrorMessageLocalizer, ErrorMessageLocalizer>();

        return services;
    }
}
