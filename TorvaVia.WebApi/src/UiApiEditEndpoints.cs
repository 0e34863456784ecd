using System.Globalization;
using Microsoft.AspNetCore.Http.Features;
using PelroLix;
using TorvaVia.Core;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Models;
using TorvaVia.Core.ValueProfiles;
using DrabeLix.LevelerInterface.Network;
using ObraTo;

namespace TorvaVia.WebApi;

/// <summary>
/// The measurement edit and leveler endpoints of the UI API: create, edit and
/// delete a measurement, set its offsets and value profile, exclude time ranges,
/// file a comment, choose a leveler connection with its settings, test or pair a
/// network leveler, and import measurement files.
/// </summary>
internal static class UiApiEditEndpoints
{
	/// <summary>Maps the edit endpoints on the <c>/ui-api</c> route group.</summary>
	public static void MapEditEndpoints(this RouteGroupBuilder api)
	{
		// The value profile templates a new measurement can be based on.
		api.MapGet("/value-profile-templates", async (IValueProfileTemplateStore templates) =>
			Json((await templates.GetValueProfileTemplates()).Select(UiApiEditMapping.ToDto).ToList()));

		// ========== measurements, edit endpoints ==========
		// Create a new, empty measurement.
		api.MapPost("/measurements", async (UiBody<CreateMeasurementRequest> body, IMeasurementCommands commands) =>
		{
			// The value profile is checked only when the name and day boundary pass, so only the
			// first problem is reported.
			IResult? invalid = Validate(body.Value.Name,
				body.Value.DayBoundary, out TimeOnly dayBoundary) ?? Validate(body.Value.ValueProfile);
			if (invalid is not null) return invalid;

			var measurement = new MeasurementMeta
			{
				Id = Guid.NewGuid(),
				Name = body.Value.Name,
				DayBoundary = dayBoundary,
				EnableCloudUplink = body.Value.EnableCloudUplink,
				SelectedValueProfileTemplate = body.Value.SelectedValueProfileTemplate ?? Guid.Empty,
				ValueProfile = body.Value.ValueProfile is null ? null : UiApiEditMapping.ToModel(body.Value.ValueProfile),
				LevelerConnection = LevelerConnectionSettings.ForNewMeasurement,
			};
			await commands.Create(measurement);
			// The answer is 201 with the new id in the body.
			return Results.Json(new CreatedDto(measurement.Id), UiApiJson.Options, statusCode: StatusCodes.Status201Created);
		});

		// Edit a stopped and open measurement.
		api.MapPut("/measurements/{id:guid}", async (Guid id, UiBody<UpdateMeasurementRequest> body, IMeasurementStore store,
				ISoundLevelMeter slm, IMeasurementCommands commands) =>
		{
			IResult? invalid = Validate(body.Value.Name, body.Value.DayBoundary, out TimeOnly dayBoundary);
			// Existence, running and closed are checked before the validation result is used, so a
			// bad body on an unknown, running or closed measurement answers 404 or 409 rather than
			// 400.
			if (await Editable(id, store, slm) is { } blocked) return blocked;
			if (invalid is not null) return invalid;

			await commands.Update(id, new MeasurementUpdate(
				body.Value.Name, dayBoundary, UiApiEditMapping.ToModel(body.Value.Offsets),
				body.Value.EnableCloudUplink));
			return Results.NoContent();
		});

		// Remove a stopped measurement with all of its data.
		api.MapDelete("/measurements/{id:guid}", async (Guid id, IMeasurementStore store,
				ISoundLevelMeter slm, IMeasurementCommands commands) =>
		{
			if (await Deletable(id, store, slm) is { } blocked) return blocked;
			await commands.Delete(id);
			return Results.NoContent();
		});

		// Only the offsets.
		api.MapPut("/measurements/{id:guid}/offsets", async (Guid id, UiBody<OffsetsDto> offsets,
				IMeasurementStore store, ISoundLevelMeter slm, IMeasurementCommands commands) =>
		{
			if (await Editable(id, store, slm) is { } blocked) return blocked;
			await commands.UpdateOffsets(id, UiApiEditMapping.ToModel(offsets.Value));
			return Results.NoContent();
		});

		// File a comment as an event on the timeline.
		api.MapPost("/measurements/{id:guid}/events/comment", async (Guid id, UiBody<CommentRequest> body,
				IMeasurementStore store, IMeasurementCommands commands) =>
		{
			MeasurementMeta? measurement = await UiApiMeasurementEndpoints.GetMeasurementOrNull(store, id);
			if (measurement is null) return NotFound();
			// Without a timestamp the comment is filed at the current time.
			DateTimeOffset timestamp = body.Value.Timestamp ?? WallClock.Now;
			IResult? invalid = ToResult(MeasurementRules.ValidateComment(body.Value.Text,
				timestamp, WallClock.Now, measurement.CompletionDate));
			if (invalid is not null) return invalid;
			await commands.AddComment(id, timestamp, body.Value.Text);
			return Results.NoContent();
		});

		// Replace the whole list of exclusions.
		api.MapPut("/measurements/{id:guid}/excluded-ranges", async (Guid id,
				UiBody<ExcludedRangesRequest> body, IMeasurementStore store,
				IMeasurementCommands commands) =>
		{
			MeasurementMeta? measurement = await UiApiMeasurementEndpoints.GetMeasurementOrNull(store, id);
			if (measurement is null) return NotFound();
			// A null list is treated as empty and clears every exclusion. A range sent without an
			// id gets a new one, while one sent with an id keeps it.
			var ranges = (body.Value.Ranges ?? [])
				.Select(r => new ExcludedRange(r.Id ?? Guid.NewGuid(), r.From, r.To, r.Comment)).ToList();
			IResult? invalid = ToResult(MeasurementRules.ValidateExcludedRanges(
				ranges, WallClock.Now, measurement.CompletionDate));
			if (invalid is not null) return invalid;
			await commands.UpdateExcludedRanges(id, ranges);
			return Results.NoContent();
		});

		// The value profile of an editable measurement.
		api.MapPut("/measurements/{id:guid}/value-profile", async (Guid id, UiBody<ValueProfileRequest> body,
				IMeasurementStore store, ISoundLevelMeter slm, IMeasurementCommands commands) =>
		{
			if (await Editable(id, store, slm) is { } blocked) return blocked;
			if (Validate(body.Value.ValueProfile) is { } invalid) return invalid;
			await commands.UpdateValueProfile(id, body.Value.SelectedValueProfileTemplate ?? Guid.Empty,
				body.Value.ValueProfile is null ? null : UiApiEditMapping.ToModel(body.Value.ValueProfile));
			return Results.NoContent();
		});

		// The leveler connection with its settings, for editing them on an existing measurement.
		api.MapGet("/measurements/{id:guid}/leveler", async (Guid id, IMeasurementStore store) =>
		{
			MeasurementMeta? measurement = await UiApiMeasurementEndpoints.GetMeasurementOrNull(store, id);
			return measurement is null ? NotFound() : Json(new LevelerConfigDto(
				UiApiEditMapping.ToDto(measurement.LevelerConnection),
				UiApiMeasurementMapping.ToDto(measurement.LevelerSettings)));
		});

		// Update the leveler connection and its settings.
		api.MapPut("/measurements/{id:guid}/leveler", async (Guid id, UiBody<LevelerConfigRequest> body,
				IMeasurementStore store, IMeasurementCommands commands) =>
		{
			MeasurementMeta? measurement = await UiApiMeasurementEndpoints.GetMeasurementOrNull(store, id);
			if (measurement is null) return NotFound();
			// Unlike the other edits, this one refuses only a completed measurement, not one that
			// is being recorded.
			if (measurement.IsCompleted)
				return Problem(StatusCodes.Status409Conflict, "measurement-completed", "The measurement is closed.");
			(string Field, string Message)? invalid = LevelerSettingsRules.Validate(
				UiApiEditMapping.ToModel(body.Value.Settings));
			// The settings are validated before anything is written. The connection and the
			// settings are then stored by two separate commands, connection first.
			if (invalid is { } bad) return Invalid(bad.Field, bad.Message);
			await commands.UpdateLevelerConnection(id, UiApiEditMapping.ToModel(body.Value.Connection));
			await commands.UpdateLevelerSettings(id, UiApiEditMapping.ToModel(body.Value.Settings),
				body.Value.LineOffsetCapturedAtDbA, body.Value.LineOffsetCapturedAtDbC,
				body.Value.LineOffsetCapturedAtDbZ);
			return Results.NoContent();
		});

		// The state of the leveler link.
		api.MapGet("/leveler-link", (ILevelerLink link) => Json(UiApiEditMapping.ToDto(link)));

		// Tests a network connection and answers with the leveler's type, serial and version.
		api.MapPost("/leveler-link/test", async (UiBody<LevelerConnectionDto> connection,
				ILevelerLink link) =>
		{
			try
			{
				NetworkLevelerInfo info = await link.TestNetworkConnection(UiApiEditMapping.ToModel(connection.Value));
				return Json(new NetworkLevelerInfoDto(info.Type, info.Serial, info.Version));
			}
			catch (LevelerCertificateMismatchException ex)
			{
				// The detail carries the certificate actually presented rather than a message.
				return Problem(StatusCodes.Status409Conflict, "certificate-mismatch", ex.Actual);
			}
			catch (LevelerApiException ex) when (ex.IsLockedOut)
			{
				// Lock-out is tested before unauthorized, so an exception with both flags answers
				// "locked-out".
				return Problem(StatusCodes.Status409Conflict, "locked-out", ex.Message);
			}
			catch (LevelerApiException ex) when (ex.IsUnauthorized)
			{
				return Problem(StatusCodes.Status409Conflict, "unauthorized", ex.Message);
			}
			catch (Exception ex)
			{
				// Every other failure, including a timeout, is reported as a failed connection.
				return Problem(StatusCodes.Status502BadGateway, "connection-failed", ex.Message);
			}
		});

		// Creates network settings from the attached USB leveler.
		api.MapPost("/leveler-link/settings-from-usb", async (ILevelerLink link) =>
		{
			try
			{
				return Json(UiApiEditMapping.ToDto(await link.CreateNetworkSettingsFromUsb()));
			}
			catch (Exception ex)
			{
				// Any failure while reading the USB leveler answers 409.
				return Problem(StatusCodes.Status409Conflict, "usb-failed", ex.Message);
			}
		});

		// The network levelers responding on the local network.
		api.MapGet("/leveler-device/discovery", async (ILevelerNetworkDiscovery discovery) =>
		{
			try
			{
				// The browse always waits the full two seconds before answering.
				IReadOnlyList<NetworkLeveler> levelers = await discovery.Browse(TimeSpan.FromSeconds(2));
				return Json(levelers.Select(UiApiEditMapping.ToDto).ToList());
			}
			catch (Exception ex)
			{
				return Problem(StatusCodes.Status502BadGateway, "discovery-failed", ex.Message);
			}
		});

		// The certificate presented on a host, for the pairing dialogue.
		api.MapPost("/leveler-device/certificate", async (UiBody<CertificateRequest> body) =>
		{
			try
			{
				// The host is trimmed, and the port is always 443.
				string sha = await LevelerHttpClient.FetchCertificateSha256(body.Value.Host.Trim(), 443);
				return Json(new CertificateDto(sha));
			}
			catch (Exception ex)
			{
				return Problem(StatusCodes.Status502BadGateway, "certificate-failed", ex.Message);
			}
		});

		// The measurement an import file holds. Changes nothing.
		api.MapPost("/measurements/import/peek", async (HttpRequest http, IMeasurementStore store) =>
		{
			using MemoryStream body = await ReadBody(http);
			try
			{
				(Guid id, string name, int dayCount, bool exists) =
					await store.Peek(body, leaveOpen: true);
				return Json(new ImportPeekDto(id, name, dayCount, exists));
			}
			catch (Exception ex)
			{
				// Any failure to read the file is answered as an invalid file.
				return Problem(StatusCodes.Status400BadRequest, "invalid-file", ex.Message);
			}
		});

		// Imports a measurement file. Overwriting an existing one must be asked for.
		api.MapPost("/measurements/import", async (HttpRequest http, bool? overwrite,
				IMeasurementStore store, IMeasurementCommands commands, ISoundLevelMeter slm) =>
		{
			using MemoryStream body = await ReadBody(http);
			Guid id;
			try
			{
				(Guid fileId, _, _, bool exists) = await store.Peek(body, leaveOpen: true);
				// A missing overwrite flag counts as false.
				if (exists && overwrite is not true)
					return Problem(StatusCodes.Status409Conflict, "measurement-exists", "The measurement exists already.");
				// The id comes from the file, not from the request, so the running check below
				// must follow the peek.
				id = fileId;
			}
			catch (Exception ex)
			{
				return Problem(StatusCodes.Status400BadRequest, "invalid-file", ex.Message);
			}
			// A measurement that is being recorded may not be replaced.
			if (IsRunning(id, slm)) return Running();
			// Peek has moved the position, so the buffer must be rewound before the import reads
			// it again.
			body.Seek(0, SeekOrigin.Begin);
			await commands.Import(id, body);
			// An import answers 200 with the id, also when it overwrote a measurement.
			return Json(new CreatedDto(id));
		});
	}

	/// <summary>
	/// Buffers the whole request body in memory and returns it positioned at its start.
	/// </summary>
	private static async Task<MemoryStream> ReadBody(HttpRequest http)
	{
		// A measurement file may be larger than the request limit.
		IHttpMaxRequestBodySizeFeature? limit = http.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
		// Once the body has started to be read the limit is read-only and stays in force. Null
		// removes the limit entirely, and the whole file is then held in memory.
		if (limit is { IsReadOnly: false }) limit.MaxRequestBodySize = null;

		var body = new MemoryStream();
		await http.Body.CopyToAsync(body);
		// The position is reset so that Peek reads from the first byte.
		body.Seek(0, SeekOrigin.Begin);
		return body;
	}

	/// <summary>
	/// The measurement exists and is open, not running and not completed. Returns
	/// the problem to answer with, otherwise null.
	/// </summary>
	private static async Task<IResult?> Editable(Guid id, IMeasurementStore store, ISoundLevelMeter slm) =>
		await Deletable(id, store, slm) ?? ((await store.GetMeasurement(id)).IsCompleted
			? Problem(StatusCodes.Status409Conflict, "measurement-completed", "The measurement is closed.")
			: null);

	/// <summary>
	/// The measurement exists and is not being recorded. Returns the problem to
	/// answer with, otherwise null.
	/// </summary>
	private static async Task<IResult?> Deletable(Guid id, IMeasurementStore store, ISoundLevelMeter slm)
	{
		if (await UiApiMeasurementEndpoints.GetMeasurementOrNull(store, id) is null) return NotFound();
		return IsRunning(id, slm) ? Running() : null;
	}

	/// <summary>
	/// Any state other than Stopped counts as running, but only for the measurement the meter is
	/// currently on. A null current measurement is never running.
	/// </summary>
	private static bool IsRunning(Guid id, ISoundLevelMeter slm) =>
		slm.State != RecordingState.Stopped && slm.CurrentMeasurement?.Id == id;

	private static IResult Running() =>
		Problem(StatusCodes.Status409Conflict, "measurement-running", "Stop the measurement first.");

	/// <summary>The request in domain terms, or the problem to answer with.</summary>
	private static IResult? Validate(string name, string dayBoundaryText, out TimeOnly dayBoundary)
	{
		// An exact 24-hour format in the invariant culture is required: "07:30" parses, but "7:30"
		// and "07:30:00" do not.
		if (!TimeOnly.TryParseExact(dayBoundaryText, "HH:mm", CultureInfo.InvariantCulture,
				DateTimeStyles.None, out dayBoundary))
			return Invalid("dayBoundary", "00:00 to 06:00 in 30 minute steps.");
		// The day boundary is checked before the name. Only one problem is answered.
		return ToResult(MeasurementRules.ValidateDayBoundary(dayBoundary) ?? MeasurementRules.ValidateName(name));
	}

	internal static IResult? Validate(ValueProfileDto? profile) =>
		ToResult(MeasurementRules.ValidateValueProfile(profile is null ? null : UiApiEditMapping.ToModel(profile)));

	private static IResult? ToResult((string Field, string Message)? invalid) =>
		invalid is { } i ? Invalid(i.Field, i.Message) : null;

	/// <summary>
	/// Validation problems carry code "validation" and an errors map with one field and one
	/// message.
	/// </summary>
	internal static IResult Invalid(string field, string message) =>
		Results.Problem(message, statusCode: StatusCodes.Status400BadRequest,
			extensions: new Dictionary<string, object?>
			{
				["code"] = "validation",
				["errors"] = new Dictionary<string, string[]> { [field] = [message] },
			});

	private static IResult Json(object value) => Results.Json(value, UiApiJson.Options);

	private static IResult NotFound() =>
		Problem(StatusCodes.Status404NotFound, "measurement-not-found", "Unknown measurement.");

	/// <summary>
	/// Every problem carries a machine-readable code next to the human-readable detail.
	/// </summary>
	private static IResult Problem(int status, string code, string detail) =>
		Results.Problem(detail, statusCode: status, extensions: new Dictionary<string, object?> { ["code"] = code });
}
