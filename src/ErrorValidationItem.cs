using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// One invalid field in an error body. Data is null when the error has no arguments.
/// </summary>
public sealed class ErrorValidationItem
{
    public string Field { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    [JsonConverter(typeof(ErrorDataJsonConverter))]
    public IDictionary<string, object?>? Data { get; set; }
}
