using System.Diagnostics;
using Microsoft.AspNetCore.Http.Features;
using TorvaVia.Core;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Preferences;
using DrabeLix.LevelerInterface;

namespace TorvaVia.WebApi;

// The UI routes that talk to the meter and the devices : the sensor, the update, the privacy
// policy, the system, the cloud registration and the leveler device.
internal static class UiApiDeviceEndpoints
{
	public static void MapDeviceEndpoints(this RouteGroupBuilder api)
	{
		// The sensor that is used.
		api.MapGet("/sensor/state", async (ISoundLevelMeter slm) =>
		{
			DrabeLix.SensorInterface.SensorState? state = await slm.GetSensorState();

			return state is null ? NoSensor() : Json(UiApiDeviceMapping.ToDto(state));
		});

		// Changing the filter is only done while the meter is idle.
		api.MapPut("/sensor/weather-protection-filter", async (UiBody<WeatherProtectionFilterRequest> body, ISoundLevelMeter slm) =>
		{
			// The mode is parsed before the sensor is checked, so a bad mode is reported as
			// invalid even when no sensor is connected.
			if (UiApiDeviceMapping.ParseWeatherProtectionMode(body.Value.Mode) is not DrabeLix.SensorInterface.WPFilterModes mode)
			{
				return UiApiEditEndpoints.Invalid("mode", "off, v1Oem or v2W1.");
			}

			if (slm.ActiveSensor is null)
			{
				return NoSensor();
			}

			if (slm.State != TorvaVia.Core.Meter.RecordingState.Stopped)
			{
				return Problem(409, "measurement-running", "Stop the measurement first.");
			}

			await slm.SetWeatherProtectionFilter(mode);

			// The sensor is read again after the await, since it may have gone away while the
			// filter was being set.
			return slm.ActiveSensor is { } sensor ? Json(UiApiMeasurementMapping.ToDto(sensor)) : NoSensor();
		});

		// The update.
		api.MapGet("/update", (UiUpdateRunner runner) => Json(runner.State()));

		// Starting the update is refused once a measurement is running.
		api.MapPost("/update", (UiUpdateRunner runner, ISoundLevelMeter slm) =>
		{
			if (slm.State != TorvaVia.Core.Meter.RecordingState.Stopped)
			{
				return Problem(409, "measurement-running", "Stop the measurement before updating.");
			}

			if (runner.State().AvailableVersion is null)
			{
				return Problem(409, "no-update", "No update available.");
			}

			// Start returns false when a run is already going, which is answered as a conflict
			// rather than starting a second one.
			return runner.Start() ? Results.Accepted() : Problem(409, "update-running", "An update is already running.");
		});

		// Records whether the privacy policy was accepted.
		api.MapPut("/privacy-policy", async (UiBody<PrivacyPolicyRequest> body, IUserPreferencesStore prefs, ILoggerFactory logs) =>
		{
			UserPreferences uprefs = await prefs.GetUserPreferences();

			// Both true and false are stored, so the policy can be withdrawn; only acceptance is
			// logged.
			uprefs.PrivacyPolicyAccepted = body.Value.Accepted;

			await prefs.SaveUserPreferences(uprefs);

			if (body.Value.Accepted)
			{
				logs.CreateLogger("TorvaVia.WebApi.PrivacyPolicy").LogInformation("Privacy Policy accepted");
			}

			return Results.NoContent();
		});

		// Stops the service. The stop is delayed so the answer is out before the process goes down.
		api.MapPost("/system/exit", (IHostEnvironment env, IHostApplicationLifetime lifetime) =>
		{
			if (UiApiSettingsEndpoints.IsWebServer(env))
			{
				return Problem(409, "not-supported", "Not available on the web server.");
			}

			// Fire-and-forget: the endpoint returns at once, and the 500 ms delay gives the 202
			// time to reach the client before shutdown begins.
			Task.Run(async () =>
			{
				await Task.Delay(500);

				lifetime.StopApplication();
			});

			return Results.Accepted();
		});

		// Lets the UI save a file : the file is sent here, stored and then handed over to the exporter.
		api.MapPost("/system/save-file", async (string name, HttpRequest http, IHostEnvironment env, IFileExporter exporter) =>
		{
			if (UiApiSettingsEndpoints.IsWebServer(env))
			{
				return Problem(409, "not-supported", "Not available on the web server.");
			}

			// Files may run to sizes the server's default request limit refuses.
			if (http.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
			{
				// Null lifts the per-request body size limit; the feature is read-only once the
				// body has started to be read, in which case the default limit stays.
				limit.MaxRequestBodySize = null;
			}

			// The file is buffered in a temporary file, deleted on close, rather than in memory.
			FileStream file = new(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920, FileOptions.DeleteOnClose);

			try
			{
				await http.Body.CopyToAsync(file);

				// The stream is rewound so the exporter reads the upload from its first byte.
				file.Position = 0;

				await exporter.Export(file, name);

				return Results.NoContent();
			}
			finally
			{
				// Disposing closes the file, which deletes it through DeleteOnClose, whether the
				// copy or the export succeeded or threw.
				await file.DisposeAsync();
			}
		});

		// Opens an http or https link in the default browser of the machine the service runs on.
		api.MapPost("/system/open-url", (UiBody<OpenUrlRequest> body, IHostEnvironment env) =>
		{
			if (UiApiSettingsEndpoints.IsWebServer(env))
			{
				return Problem(409, "not-supported", "Not available on the web server.");
			}

			// Only absolute http and https URLs reach the shell, so other schemes such as file
			// paths are not launched.
			if (!Uri.TryCreate(body.Value.Url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
			{
				return UiApiEditEndpoints.Invalid("url", "An http or https URL is required.");
			}

			Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });

			return Results.NoContent();
		});

		// The registration and remote control settings.
		api.MapGet("/cloud", (UiCloudRegistration cloud) => Json(cloud.State()));

		api.MapGet("/cloud/instance", async (UiCloudRegistration cloud) =>
		{
			if (!cloud.Registered)
			{
				return Problem(409, "not-registered", "This instance is not registered.");
			}

			CloudInstanceDto? instance = await cloud.Instance();

			return instance is null ? Problem(503, "cloud-unreachable", "Unable to contact the cloud server.") : Json(instance);
		});

		api.MapPost("/cloud/registration", async (UiCloudRegistration cloud, bool? dev) =>
		{
			if (cloud.Registered)
			{
				return Problem(409, "registered", "This instance is registered already.");
			}

			CloudRegistrationDto? registration = await cloud.Start(dev ?? false);

			return registration is null ? Problem(503, "cloud-unreachable", "Unable to contact the cloud server.") : Json(registration);
		});

		api.MapPost("/cloud/registration/check", async (UiCloudRegistration cloud) =>
		{
			CloudRegistrationCheckDto? check = await cloud.Check();

			// A null result here means no registration was started, not that the server was
			// unreachable.
			return check is null ? Problem(409, "no-registration", "No registration in progress.") : Json(check);
		});

		api.MapPut("/cloud/remote-control", async (UiBody<RemoteControlDto> body, IUserPreferencesStore prefs) =>
		{
			UserPreferences up = await prefs.GetUserPreferences();

			up.RemoteControlEnabled = body.Value.Enabled;

			await prefs.SaveUserPreferences(up);

			return Results.NoContent();
		});

		api.MapDelete("/cloud/registration", async (UiCloudRegistration cloud) =>
		{
			CloudUnregisterDto? unregistered = await cloud.Unregister();

			return unregistered is null ? Problem(409, "not-registered", "This instance is not registered.") : Json(unregistered);
		});

		// The leveler device, fetched all at once since it is asked for as a whole page.
		api.MapGet("/leveler-device/config", async (ILevelerDeviceManager devices, ILogger<UiLiveHub> log) =>
		{
			if (devices.ActiveLevelerInfo is not LevelerDeviceInfo info)
			{
				return NoLeveler();
			}

			// Each setting is fetched on its own so one failing read leaves only its part of the
			// page null.
			EthernetConfig? network = await TryGet(() => devices.GetNetworkConfig(), log, "Ethernet configuration");
			WifiConfig? wifi = await TryGet(() => devices.GetWifiConfig(), log, "WiFi configuration");
			LevelerNetworkApiConfig? networkApi = await TryGet(() => devices.GetNetworkApiConfig(), log, "network API configuration");
			EthernetStatus? ethernet = await TryGet(() => devices.GetEthernetStatus(), log, "Ethernet status");
			WifiStatus? wifiStatus = await TryGet(() => devices.GetWifiStatus(), log, "WiFi status");

			return Json(new LevelerDeviceConfigDto(
				UiApiDeviceMapping.ToDetailsDto(info),
				network is null ? null : UiApiDeviceMapping.ToDto(network),
				wifi is null ? null : UiApiDeviceMapping.ToDto(wifi),
				networkApi is null ? null : UiApiDeviceMapping.ToDto(networkApi),
				ethernet is null ? null : UiApiDeviceMapping.ToDto(ethernet),
				wifiStatus is null ? null : UiApiDeviceMapping.ToDto(wifiStatus)));
		});

		// The whole Ethernet configuration is written at once, as the leveler takes it.
		api.MapPut("/leveler-device/ethernet", async (UiBody<EthernetConfigDto> body, ILevelerDeviceManager devices) =>
		{
			EthernetConfigDto v = body.Value;

			if (!v.Dhcp && LevelerConfigValidation.StaticIp(v.Ip, v.Netmask, v.Gateway, v.Dns) is IResult error)
			{
				return error;
			}

			if (devices.ActiveLevelerInfo is null)
			{
				return NoLeveler();
			}

			// with DHCP on, the static addresses already stored on the leveler are kept
			EthernetConfig current = await devices.GetNetworkConfig();

			// With DHCP off, the static fields are trimmed and a missing DNS is stored as an empty
			// string; they are only dereferenced here after StaticIp passed for the non-DHCP case.
			EthernetConfig config = v.Dhcp
				? new EthernetConfig(true, current.Ip, current.Netmask, current.Gateway, current.Dns)
				: new EthernetConfig(false, v.Ip.Trim(), v.Netmask.Trim(), v.Gateway.Trim(), v.Dns?.Trim() ?? "");

			return await Save(() => devices.SetNetworkConfig(config));
		});

		api.MapPut("/leveler-device/wifi", async (UiBody<WifiConfigDto> body, ILevelerDeviceManager devices) =>
		{
			WifiConfigDto v = body.Value;

			if (v.Enabled && LevelerConfigValidation.Wifi(v) is IResult error)
			{
				return error;
			}

			if (devices.ActiveLevelerInfo is null)
			{
				return NoLeveler();
			}

			WifiConfig current = await devices.GetWifiConfig();

			// Validation runs only when WiFi is enabled, so a disabled WiFi keeps whatever SSID,
			// password and static fields were sent, with null turned into an empty string.
			WifiConfig config = new(v.Enabled, v.Ssid ?? "", v.Password ?? "", v.Dhcp,
				v.Dhcp ? current.Ip : v.Ip?.Trim() ?? "",
				v.Dhcp ? current.Netmask : v.Netmask?.Trim() ?? "",
				v.Dhcp ? current.Gateway : v.Gateway?.Trim() ?? "",
				v.Dhcp ? current.Dns : v.Dns?.Trim() ?? "");

			return await Save(() => devices.SetWifiConfig(config));
		});

		// Turning TLS on or off has to go last.
		api.MapPut("/leveler-device/network-api", async (UiBody<NetworkApiRequest> body, ILevelerDeviceManager devices) =>
		{
			NetworkApiRequest v = body.Value;

			if (LevelerConfigValidation.NetworkApi(v) is IResult error)
			{
				return error;
			}

			if (devices.ActiveLevelerInfo is null)
			{
				return NoLeveler();
			}

			LevelerNetworkApiConfig current = await devices.GetNetworkApiConfig();
			// Only changed settings become steps, so a request that changes nothing writes nothing
			// and still answers with a saved result.
			List<Func<Task>> steps = [];
			// The hostname is compared and stored trimmed and lower-cased, so " Meter " and
			// "meter" count as the same value and queue no step.
			string label = v.Hostname?.Trim().ToLowerInvariant() ?? "";

			if (label != current.Hostname.Configured)
			{
				steps.Add(() => devices.SetHostname(label));
			}

			string key = v.ApiKey?.Trim() ?? "";

			if (key != current.ApiKey)
			{
				steps.Add(() => devices.SetApiKey(key));
			}

			// An empty or missing password means "keep the current one"; unlike the hostname and
			// key, it is never compared, so any non-empty value is always written.
			if (!string.IsNullOrEmpty(v.AdminPassword))
			{
				string password = v.AdminPassword;

				steps.Add(() => devices.SetAdminPassword(password));
			}

			// Queued after the hostname, key and password so those are written before the TLS mode
			// changes, as the group's comment requires.
			if (v.Tls != current.Tls.Configured)
			{
				steps.Add(() => devices.SetTlsMode(v.Tls));
			}

			return await Save(steps.ToArray());
		});

		// The key is generated and shown as proposed : it is written onto the leveler when the
		// network settings are saved, and not when it appears here.
		api.MapPost("/leveler-device/api-key", () => Json(new ApiKeyDto(ObraTo.RandomStringGenerator.GetRandomAlphanumericString(32))));
	}

	// The panel is told which settings the leveler does not have, instead of it failing the whole page.
	private static async Task<T?> TryGet<T>(Func<Task<T>> get, ILogger log, string what) where T : class
	{
		try
		{
			// Any exception, including one from the device, turns into null after a warning, so
			// callers cannot tell an unsupported setting from a failed read.
			return await get();
		}
		catch (Exception ex)
		{
			log.LogWarning(ex, "Unable to load leveler {What}", what);
			return null;
		}
	}

	// Writes a group of settings to the leveler and reports whether they were all saved.
	private static async Task<IResult> Save(params Func<Task>[] steps)
	{
		// The flag starts true and only an "ERR SAVE FAILED" reply turns it false; that reply is
		// absorbed so the remaining steps still run, and the result reports the group as not all
		// saved. Any other failure stops the loop and becomes a 409 carrying the exception
		// message, with earlier steps already applied.
		bool persisted = true;

		try
		{
			foreach (Func<Task> step in steps)
			{
				try
				{
					await step();
				}
				catch (MalformedResponseException ex) when (ex.Response?.EndsWith("ERR SAVE FAILED") ?? false)
				{
					persisted = false;
				}
			}

			return Json(new LevelerSaveDto(persisted));
		}
		catch (Exception ex)
		{
			return Problem(409, "leveler-rejected", ex.Message);
		}
	}

	private static IResult NoSensor() => Problem(404, "no-sensor", "No sensor connected.");

	private static IResult NoLeveler() => Problem(404, "no-leveler", "No leveler connected.");

	private static IResult Json(object value) => Results.Json(value, UiApiJson.Options);

	private static IResult Problem(int status, string code, string detail) =>
		Results.Problem(detail: detail, statusCode: status, extensions: new Dictionary<string, object?> { ["code"] = code });
}
