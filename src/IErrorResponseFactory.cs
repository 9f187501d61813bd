using System;
using Microsoft.AspNetCore.Http;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Builds the error response of an exception.
/// </summary>
public interface IErrorResponseFactory
{
    ErrorResponse Create(Exception exception, HttpContext httpContext);
}
