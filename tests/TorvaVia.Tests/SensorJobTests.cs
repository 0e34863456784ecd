/*
 * Checks the sensor and calibration routes of a fresh web host against the shared sensor and a
 * local cloud app. A module initializer names the cloud app's CA bundle in SSL_CERT_FILE before
 * any test runs. The calibration test then starts the cloud app on free ports and points the
 * program at it through process-wide environment variables and a PATH entry for the browser shim.
 * It undoes these changes in a finally block. The tests cover sensor info and live state,
 * weather-protection filter modes, responses when no sensor is registered, and signing a
 * calibration after sign-in, refusing it while recording, and signing out.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CloudStandIn;
using DrabeLix.SensorInterface;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace TorvaVia.Tests;

/// <summary>
/// Sensor info, weather-protection filter and calibration through the web host's UI routes (TorvaVia.WebApi) with the
/// shared stand-in sensor; calibration against the cloud stand-in's maintenance API and sign-in, reached
/// through the program's MSAL interactive flow with the xdg-open shim (stubs/Cloud) as the browser and the
/// program's own appsettings.json (copied beside the tests) for the sign-in settings.
/// </summary>
[Collection(TestWebHost.Collection)]
public class SensorJobTests
{
    private const string Ui = "/api/ui/v1";
    /// <summary>
    /// One state directory in the temp folder, shared by the module initializer and the calibration
    /// test, so both work with the same TLS files.
    /// </summary>
    private static readonly string CloudStateDir = Path.Combine(Path.GetTempPath(), "torvavia-tests-signin");

    /// <summary>
    /// OpenSSL takes the trusted CAs from SSL_CERT_FILE when the process first checks a certificate, so the
    /// sign-in stand-in's CA bundle (system CAs and its certificate, kept in <see cref="CloudStateDir"/>) is
    /// made and named before any test runs, as the start script does for the program.
    /// </summary>
    [ModuleInitializer]
    internal static void TrustSignInStandIn()
    {
        // The cloud app is only built, not started, to reach the CA bundle path; disposing it
        // afterwards leaves the files in the state directory.
        using var cloud = CloudApp.Build([$"--Cloud:StateDir={CloudStateDir}"]);
        var bundle = cloud.Services.GetRequiredService<TlsFiles>().CaBundle;
        // The bundle path is exported as SSL_CERT_FILE for the process.
        UsbStandIn.SetEnvironment("SSL_CERT_FILE", bundle);
    }

    [Fact]
    public async Task Sensor_info_and_state_show_the_sensor_and_the_filter_mode_round_trips()
    {
        var (discovery, discovered, _) = await SharedStandInSensor.Get();
        await using var app = await TestWebHost.StartAsync(services: s => s.AddSingleton(discovery));
        var ui = app.UiClient();

        var sensor = await ui.GetFromJsonAsync<JsonElement>($"{Ui}/sensor");
        Assert.Equal((SharedStandInSensor.Serial, "2.3.1", "R3", "MC-230"), (sensor.GetProperty("serialNumber").GetString(),
            sensor.GetProperty("firmwareVersion").GetString(), sensor.GetProperty("hardwareRevision").GetString(), sensor.GetProperty("capsuleType").GetString()));
        Assert.True(sensor.GetProperty("supportsWeatherProtectionFilterModes").GetBoolean());
        var state = await ui.GetFromJsonAsync<JsonElement>($"{Ui}/sensor/state");
        // Reads state directly from the device; the values must equal what the API returned. The
        // connection is closed before the filter is changed through the host.
        using (var connection = discovery.Connect(discovered))
        {
            var read = await connection.GetState();
            Assert.Equal(((decimal)read.VccSensor, (decimal)read.VccSensorMin, (decimal)read.McuTemperatureMax), (state.GetProperty("vccSensor").GetDecimal(),
                state.GetProperty("vccSensorMin").GetDecimal(), state.GetProperty("mcuTemperatureMax").GetDecimal()));
        }

        // Setting mode v2W1 reports the filter enabled, and reading the sensor afterwards returns
        // that mode.
        var set = await (await ui.PutAsJsonAsync($"{Ui}/sensor/weather-protection-filter", new { mode = "v2W1" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(set.GetProperty("weatherProtectionFilterEnabled").GetBoolean());
        Assert.Equal("v2W1", (await ui.GetFromJsonAsync<JsonElement>($"{Ui}/sensor")).GetProperty("weatherProtectionFilterMode").GetString());
        var off = await (await ui.PutAsJsonAsync($"{Ui}/sensor/weather-protection-filter", new { mode = "off" })).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("off", off.GetProperty("weatherProtectionFilterMode").GetString());
    }

    [Fact]
    public async Task Without_a_sensor_the_sensor_routes_say_so_and_a_bad_filter_mode_is_invalid_first()
    {
        await using var app = await TestWebHost.StartAsync();
        var ui = app.UiClient();

        // With no sensor registered, sensor info is 204 No Content, while state is 404 with the
        // no-sensor code.
        Assert.Equal(HttpStatusCode.NoContent, (await ui.GetAsync($"{Ui}/sensor")).StatusCode);
        var state = await ui.GetAsync($"{Ui}/sensor/state");
        Assert.Equal(HttpStatusCode.NotFound, state.StatusCode);
        Assert.Contains("no-sensor", await state.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, (await ui.PutAsJsonAsync($"{Ui}/sensor/weather-protection-filter", new { mode = "off" })).StatusCode);
        // A valid mode is 404 without a sensor, but the unknown mode "ON" is 400: the mode is
        // validated before the sensor is looked up.
        Assert.Equal(HttpStatusCode.BadRequest, (await ui.PutAsJsonAsync($"{Ui}/sensor/weather-protection-filter", new { mode = "ON" })).StatusCode);
    }

    [Fact]
    public async Task Calibration_is_signed_after_sign_in_written_to_the_sensor_and_refused_while_recording()
    {
        // Port 0 lets the cloud app take free HTTP and HTTPS ports, which Addresses then reads
        // back.
        await using var cloud = CloudApp.Build(["--Cloud:HttpPort=0", "--Cloud:HttpsPort=0", $"--Cloud:StateDir={CloudStateDir}"]);
        await cloud.StartAsync();
        var (http, https) = CloudApp.Addresses(cloud);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The shim directory, reached five levels up from the test output folder, is put first on
        // PATH so sign-in finds the shim before any real browser opener.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Cloud")) + ":" + path);
        // .NET configuration maps the double underscores to section separators, so these variables
        // override the maintenance API address and the sign-in authority. They must be set before
        // the host starts in order to be read.
        Environment.SetEnvironmentVariable("APIs__Maintenance__BaseUrl", http.ToString());
        Environment.SetEnvironmentVariable("APIs__Maintenance__Authentication__Instance", https.ToString().TrimEnd('/'));
        try
        {
            var (discovery, discovered, _) = await SharedStandInSensor.Get();
            await using var app = await TestWebHost.StartAsync(services: s => s.AddSingleton(discovery));
            var ui = app.UiClient();
            object Sign(Guid calibratorId) => new { gain = 1.05m, calibratorId, calibratedFor = "Lab 7", calibratorDevice = "Calibrator 4231" };

            // Signing before sign-in is 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await ui.PostAsJsonAsync($"{Ui}/calibration/sign", Sign(Guid.NewGuid()))).StatusCode);
            var signedIn = await (await ui.PostAsync($"{Ui}/calibration/sign-in", null)).Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("Stand-in User", signedIn.GetProperty("displayName").GetString());
            // The first certificate's calibrator id is the one used for every later signing
            // request.
            var calibratorId = signedIn.GetProperty("certificates")[0].GetProperty("calibratorId").GetGuid();

            // Refused while a measurement records.
            var id = (await (await ui.PostAsJsonAsync($"{Ui}/measurements", new { name = "Calibration", dayBoundary = "06:00" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
            await ui.PostAsync($"{Ui}/measurements/{id}/activate", null);
            Assert.Equal(HttpStatusCode.NoContent, (await ui.PostAsync($"{Ui}/meter/start", null)).StatusCode);
            var refused = await ui.PostAsJsonAsync($"{Ui}/calibration/sign", Sign(calibratorId));
            // The meter is stopped and the measurement removed before the assertion, so a failed
            // assertion does not leave the sensor recording.
            await ui.PostAsync($"{Ui}/meter/stop", null);
            await ui.PostAsync($"{Ui}/meter/deactivate", null);
            await ui.DeleteAsync($"{Ui}/measurements/{id}");
            Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);

            var signed = await ui.PostAsJsonAsync($"{Ui}/calibration/sign", Sign(calibratorId));
            Assert.Equal(HttpStatusCode.OK, signed.StatusCode);
            var sensor = await ui.GetFromJsonAsync<JsonElement>($"{Ui}/sensor");
            // The sensor shows the signed gain and place, the signed-in user as calibrator, and
            // today's local date.
            Assert.Equal((1.05m, "Lab 7", "Stand-in User", DateOnly.FromDateTime(DateTime.Now).ToString("yyyy-MM-dd")), (sensor.GetProperty("calibratedGain").GetDecimal(),
                sensor.GetProperty("calibratedFor").GetString(), sensor.GetProperty("calibratedBy").GetString(), sensor.GetProperty("calibrationDate").GetString()));
            Assert.True(sensor.GetProperty("calibrationValid").GetBoolean());

            // The sensor now holds the issued certificate.
            using var connection = discovery.Connect(discovered);
            var certificate = await connection.GetSensorCertificate();
            using var cloudHttp = new HttpClient { BaseAddress = http };
            // The cloud app's admin state lists the calibrations it issued; the first one's
            // certificate serial must match the certificate read from the sensor.
            var issued = (await cloudHttp.GetFromJsonAsync<JsonElement>("admin/state")).GetProperty("calibrations")[0];
            Assert.Equal(issued.GetProperty("sensorCertificateSerial").GetString(), certificate!.SerialNumber);

            // Signing out returns 204, after which the state shows signed out and signing is 401
            // again.
            Assert.Equal(HttpStatusCode.NoContent, (await ui.DeleteAsync($"{Ui}/calibration/sign-in")).StatusCode);
            Assert.False((await ui.GetFromJsonAsync<JsonElement>($"{Ui}/calibration")).GetProperty("signedIn").GetBoolean());
            Assert.Equal(HttpStatusCode.Unauthorized, (await ui.PostAsJsonAsync($"{Ui}/calibration/sign", Sign(calibratorId))).StatusCode);
        }
        finally
        {
            // The environment is process-wide, so PATH and both overrides are restored even when
            // the test fails.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("APIs__Maintenance__BaseUrl", null);
            Environment.SetEnvironmentVariable("APIs__Maintenance__Authentication__Instance", null);
        }
    }
}
