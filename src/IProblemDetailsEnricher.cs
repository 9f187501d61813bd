using System;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Adds members to an error body once every standard member is set. Hosts register their own.
/// </summary>
public interface IProblemDetailsEnricher
{
    void Enrich(ErrorProblemDetails problemDetails, ErrorInfo info, Exception exception);
}
