using System;
using System.Collections.Generic;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// A domain rule that was broken, named by its error code and the arguments of its message.
/// </summary>
public class BusinessException : Exception
{
    public BusinessException(string code, IReadOnlyDictionary<string, object?>? data = null)
        : base(code)
    {
        Code = code;
        Data = data ?? new Dictionary<string, object?>();
    }

    public string Code { get; }

    /// <summary>
    /// The arguments of the error message, keyed as given.
    /// </summary>
    public new IReadOnlyDictionary<string, object?> Data { get; }
}
