/*
 * Adds a typed POST helper that serializes the request as JSON and throws HttpRequestException on
 * a non-success status. It then deserializes the body into TResponse, so callers get either a
 * non-null object or an exception.
 */
using System.Net.Http.Json;

namespace MelriNex.SenseGateway.Client;

public static class HttpClientExtensions
{
    public static async Task<TResponse> PostAsJsonAsync<TRequest, TResponse>(this HttpClient client, string requestUri, TRequest request)
        where TResponse : class
        where TRequest : class
    {
        var responseMessage = await client.PostAsJsonAsync(requestUri, request);
        if (responseMessage == null)
        {
            throw new InvalidOperationException("Invalid response.");
        }

        responseMessage.EnsureSuccessStatusCode();

        var convertedResponse = await responseMessage.Content.ReadFromJsonAsync<TResponse>();
        // A body of JSON null deserializes to null and is rejected here.
        if(convertedResponse == null) 
        {
            throw new InvalidOperationException("Unable to parse response.");
        }

        return convertedResponse;
    }
}
