using System;
using Microsoft.AspNetCore.Http;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Picks the HTTP status of an error: the one the mapper set, 422 for a
/// <see cref="BusinessException" />, else 500.
/// </summary>
public class ErrorStatusCodeResolver
{
    public int Resolve(Exception exception, ErrorInfo info)
    {
        if (info.StatusCode is { } statusCode)
        {
            return statusCode;
        }

        return exception is BusinessException
            ? StatusCodes.Status422UnprocessableEntity
            : StatusCodes.Status500InternalServerError;
    }
}
