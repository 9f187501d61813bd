using System.Collections.Generic;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// The problem details body of an error: the standard members plus the error code, the localized
/// message, the code's arguments, <c>trace_id</c> and the validation errors.
/// </summary>
public sealed class ErrorProblemDetails : ProblemDetails
{
    public string Code { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    [JsonConverter(typeof(ErrorDataJsonConverter))]
    public IDictionary<string, object?> Data { get; set; } = new Dictionary<string, object?>();

    [JsonPropertyName("trace_id")]
    public string? TraceId { get; set; }

    public List<ErrorValidationItem> ValidationErrors { get; set; } = new();
}
