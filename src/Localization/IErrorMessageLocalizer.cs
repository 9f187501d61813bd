using System.Collections.Generic;

namespace LORVAFEN.ErrorHandling.AspNetCore.Localization;

/// <summary>
/// Finds the message of an error code for the current UI culture.
/// </summary>
public interface IErrorMessageLocalizer
{
    /// <summary>
    /// Returns the message with its placeholders filled from <paramref name="data" />, or null when
    /// no message is found.
    /// </summary>
    string? Localize(string code, IReadOnlyDictionary<string, object?> data);
}
