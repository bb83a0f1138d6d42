// Stand-in for TELTATRO.Common.ErrorHandling (the maker's library, served by no registry):
// the service exceptions and the response check that throws them.
using TELTATRO.Common.ErrorHandling.Exceptions;

namespace TELTATRO.Common.ErrorHandling
{
    public static class HttpResponseMessageExtensions
    {
        public static async Task EnsureSuccessStatusCodeOrThrowServiceException(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            var body = await response.Content.ReadAsStringAsync();
            throw new GeneralServiceException($"Service call failed with {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        }
    }
}

namespace TELTATRO.Common.ErrorHandling.Exceptions
{
    public class GeneralServiceException(string message) : Exception(message)
    {
    }

    public class SimpleMessageServiceException(string message) : GeneralServiceException(message)
    {
    }

    public class SimpleFriendlyException(string friendlyMessage) : Exception(friendlyMessage)
    {
        public string FriendlyMessage { get; } = friendlyMessage;
    }
}
