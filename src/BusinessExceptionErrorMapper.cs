using System.Collections.Generic;
using System;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// Maps domain <see cref="BusinessException" /> instances to their stable error code and context.
/// The exception carries the canonical key and arguments, so the same mapper serves every bounded
/// context without registering bespoke mappers.
/// </summary>
public sealed class BusinessExceptionErrorMapper : IExceptionErrorMapper
{
    /// <summary>
    /// ErrorResponseFactory sorts mappers by ascending Order, so this mapper is tried after every
    /// other registered mapper.
    /// </summary>
    public int Order { get; } = int.MaxValue;

    public bool TryMap(Exception exception, out ErrorInfo info)
    {
        if (exception is not BusinessException businessException)
        {
            info = null!;
            return false;
        }

        // The copy uses case-insensitive keys, so keys that differ only by case fold into one
        // entry and the later value wins.
        var data = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in businessException.Data)
        {
            data[entry.Key] = entry.Value;
        }

        info = new ErrorInfo(businessException.Code, data);

        return true;
    }
}
