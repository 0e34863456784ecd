/*
 * Integration tests that start an in-memory web host per test and drive the UI API under
 * /api/ui/v1 and the external /api endpoints through test HttpClients. Operator-PIN and
 * external-API settings are changed through the UI API and persisted in the preferences store, so
 * the PIN test clears its PIN in a finally block. The helpers Get, Send and Token build requests,
 * attach bearer tokens and pull the issued token out of an OK response.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using TorvaVia.API;
using TorvaVia.Core.Preferences;

namespace TorvaVia.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, so these tests never change stored
/// preferences at the same time.
/// </summary>
[Collection(TestWebHost.Collection)]
public class WebApiTests
{
    /// <summary>
    /// Base path of the UI API; Send prefixes it, while external API calls use absolute /api paths.
    /// </summary>
    private const string Ui = "/api/ui/v1";

    [Fact]
    public async Task Host_built_like_the_desktop_host_answers_system()
    {
        await using var app = await TestWebHost.StartAsync();
        var system = await app.UiClient().GetFromJsonAsync<JsonElement>($"{Ui}/system");

        Assert.False(system.GetProperty("pinSet").GetBoolean());
        Assert.Equal("desktop", system.GetProperty("mode").GetString());
        // The licence list is the embedded licenses.json.
        var licenses = await app.UiClient().GetFromJsonAsync<JsonElement>($"{Ui}/licenses");
        Assert.Contains(licenses.EnumerateArray(), l => l.GetProperty("packageId").GetString() == "Swashbuckle.AspNetCore");
    }

    [Fact]
    public async Task Operator_pin_session_rules()
    {
        await using var app = await TestWebHost.StartAsync();
        var client = app.UiClient();
        var prefs = app.Services.GetRequiredService<IUserPreferencesStore>();
        try
        {
            // No PIN: the UI is open.
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"{Ui}/session")).StatusCode);

            // With no PIN stored, setting one needs no token; the OK response already carries a
            // token for the new PIN, kept as first.
            var first = await Token(await client.PutAsJsonAsync($"{Ui}/settings/operator-pin", new { pin = "1234" }));
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"{Ui}/session")).StatusCode);
            // A wrong PIN yields 401 instead of a token.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync($"{Ui}/session", new { pin = "9999" })).StatusCode);
            var token = await Token(await client.PostAsJsonAsync($"{Ui}/session", new { pin = "1234" }));
            Assert.Equal(HttpStatusCode.NoContent, (await Send(client, HttpMethod.Get, "/session", token)).StatusCode);

            // A new PIN voids the tokens of the old one.
            var second = await Token(await Send(client, HttpMethod.Put, "/settings/operator-pin", token, new { pin = "5678" }));
            // first was issued under PIN 1234, so after the change to 5678 it gets 401 while
            // second stays valid.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send(client, HttpMethod.Get, "/session", first)).StatusCode);
            // The token is also accepted as a query parameter; EscapeDataString keeps any reserved
            // characters in it intact.
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"{Ui}/session?token={Uri.EscapeDataString(second)}")).StatusCode);

            // Another website is refused even with a valid token.
            var foreign = new HttpRequestMessage(HttpMethod.Get, $"{Ui}/session");
            foreign.Headers.Authorization = new AuthenticationHeaderValue("Bearer", second);
            foreign.Headers.Add("Origin", "http://other.example");
            // The Origin header names another site, which yields 403 even though the bearer token
            // is valid.
            Assert.Equal(HttpStatusCode.Forbidden, (await app.GetTestClient().SendAsync(foreign)).StatusCode);
        }
        finally
        {
            // Clearing the PIN leaves the UI open again, as the system test expects with pinSet
            // false.
            var p = await prefs.GetUserPreferences();
            p.OperatorPin = null;
            await prefs.SaveUserPreferences(p);
        }
    }

    [Fact]
    public async Task External_api_checks_the_key_and_the_mode()
    {
        // Only this test initializes the external API, through the beforeUi callback of
        // StartAsync.
        await using var app = await TestWebHost.StartAsync(beforeUi: a => a.Services.GetRequiredService<ITorvaViaAPI>().Initialize(a));
        var ui = app.UiClient();
        var api = app.GetTestClient();
        await SetExternalApi(ui, "readControl");

        // The same key is accepted in X-Api-Key, as the Basic password and as the apiKey query
        // parameter.
        Assert.Equal(HttpStatusCode.OK, (await Get(api, "/api/state", r => r.Headers.Add("X-Api-Key", "secret-key"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Get(api, "/api/state", r => r.Headers.Authorization =
            new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret-key"))))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Get(api, "/api/live?apiKey=secret-key")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get(api, "/api/state", r => r.Headers.Add("X-Api-Key", "wrong-key"))).StatusCode);
        // The swagger document is fetched with no key and still returns OK.
        Assert.Equal(HttpStatusCode.OK, (await api.GetAsync("/swagger/current/swagger.json")).StatusCode);

        await SetExternalApi(ui, "externalLevelerOnly");
        var control = await api.PostAsJsonAsync("/api/control?apiKey=secret-key", new { action = "stop" });
        // The key is valid, so 403 rather than 401 shows the mode, not the key, refuses control.
        Assert.Equal(HttpStatusCode.Forbidden, control.StatusCode);

        await SetExternalApi(ui, "off");
        // With mode off even a read with the right key is refused.
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(api, "/api/state?apiKey=secret-key")).StatusCode);
    }

    /// <summary>
    /// Port and key stay fixed at 8084 and secret-key, so only the mode changes between calls; a
    /// 204 confirms the save.
    /// </summary>
    private static async Task SetExternalApi(HttpClient ui, string mode) =>
        Assert.Equal(HttpStatusCode.NoContent,
            (await ui.PutAsJsonAsync($"{Ui}/settings/external-api", new { mode, port = 8084, apiKey = "secret-key" })).StatusCode);

    private static Task<HttpResponseMessage> Get(HttpClient client, string path, Action<HttpRequestMessage>? setup = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        setup?.Invoke(request);
        return client.SendAsync(request);
    }

    private static Task<HttpResponseMessage> Send(HttpClient client, HttpMethod method, string path, string token, object? body = null)
    {
        // A null body leaves Content null, so the GET calls send no body.
        var request = new HttpRequestMessage(method, Ui + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client.SendAsync(request);
    }

    private static async Task<string> Token(HttpResponseMessage response)
    {
        // Asserting OK first makes a refused call fail on its status code instead of on missing
        // JSON.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }
}
