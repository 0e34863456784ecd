/*
 * Exception for a malformed reply to a named request, putting both in its message and keeping the
 * raw reply.
 */
namespace DrabeLix.SensorInterface;

public class MalformedResponseException : Exception
{
    /// <summary>
    /// Only the response is kept as a property; the request appears only in the message text.
    /// </summary>
    public string Response { get; }

    public MalformedResponseException(
        string request, 
        string response,
        Exception? innerException = null)
        : base($"Received a malformed response for {request} request: {response}.",
               innerException)
    {
        Response = response;
    }
}
