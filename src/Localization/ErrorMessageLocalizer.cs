using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace LORVAFEN.ErrorHandling.AspNetCore.Localization;

/// <summary>
/// Looks an error code up in the host's catalogue (<see cref="ErrorHandlingOptions.MessageResourceType" />),
/// then in the library's own, and replaces each <c>{name}</c> placeholder with the argument of that
/// name, formatted with the current culture. A placeholder without a value stays as it is.
/// </summary>
public sealed class ErrorMessageLocalizer : IErrorMessageLocalizer
{
    private static readonly Regex s_placeholder = new(@"\{(\w+)\}", RegexOptions.Compiled);

    private readonly IStringLocalizer[] _catalogues;

    public ErrorMessageLocalizer(IStringLocalizerFactory factory, IOptions<ErrorHandlingOptions> options)
    {
        ArgumentNullException.ThrowIfNull(factory);
        ArgumentNullException.ThrowIfNull(options);

        var own = factory.Create(typeof(ErrorMessageLocalizer));
        _catalogues = options.Value.MessageResourceType is { } hostType
            ? new[] { factory.Create(hostType), own }
            : new[] { own };
    }

    public string? Localize(string code, IReadOnlyDictionary<string, object?> data)
    {
        foreach (var catalogue in _catalogues)
        {
            var message = catalogue[code];

            if (!message.ResourceNotFound)
            {
                return s_placeholder.Replace(
                    message.Value,
                    match => data.TryGetValue(match.Groups[1].Value, out var value) && value is not null
                        ? Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty
                        : match.Value);
            }
        }

        return null;
    }
}
