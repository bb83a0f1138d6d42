// Stand-in for TELTATRO.Common.OtherExtensions (the maker's library, served by no registry):
// the string, object and exception helpers that the library calls.
using System.Text.Json;

namespace TELTATRO.Common.OtherExtensions;

public static class OtherExtensions
{
    public static string EnsureLastSlash(this string value) => value.EndsWith('/') ? value : value + "/";

    public static string EnsureNoLastSlash(this string value) => value.TrimEnd('/');

    public static Uri ToAbsoluteUri(this string value) => new(value, UriKind.Absolute);

    public static string ToJson(this object value) => JsonSerializer.Serialize(value);

    /// <summary>The message of the innermost exception that has one.</summary>
    public static string GetBestRelevantMessage(this Exception exception)
    {
        var message = exception.Message;
        for (var inner = exception.InnerException; inner != null; inner = inner.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(inner.Message))
                message = inner.Message;
        }
        return message;
    }
}
