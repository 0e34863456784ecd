/*
 * Exception for an unparseable device response: the message names the request and response, and
 * Response keeps the raw text.
 */
namespace DrabeLix.LevelerInterface;

public class MalformedResponseException : Exception
{
	public string Response { get; }

	public MalformedResponseException(string request, string response, Exception? innerException = null)
		: base($"Received a malformed response for {request} request: {response}.", innerException)
	{
		Response = response;
	}
}
