using System.Text.RegularExpressions;

namespace LORVAFEN.ErrorHandling.AspNetCore;

/// <summary>
/// The format of an error code: dot-separated segments of letters and digits, each beginning with a
/// letter, then a colon and five digits, e.g. <c>Common.Http:00500</c>.
/// </summary>
public static class ErrorCodeFormat
{
    private static readonly Regex s_pattern = new(@"^[A-Za-z][A-Za-z0-9]*(\.[A-Za-z][A-Za-z0-9]*)*:[0-9]{5}$", RegexOptions.Compiled);

    public static bool IsValid(string code) => s_pattern.IsMatch(code);
}
