using System;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Turns an exception into an error code and its arguments. Hosts register their own mappers beside
/// <see cref="BusinessExceptionErrorMapper" />; the first one that maps the exception wins.
/// </summary>
public interface IExceptionErrorMapper
{
    /// <summary>
    /// Mappers are tried by ascending Order.
    /// </summary>
    int Order { get; }

    /// <summary>
    /// Returns true and sets <paramref name="info" /> when this mapper recognises the exception.
    /// </summary>
    bool TryMap(Exception exception, out ErrorInfo info);
}
