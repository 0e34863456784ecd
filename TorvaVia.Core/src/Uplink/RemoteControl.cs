/*
 * Handles remote commands delivered by the uplink worker. The constructor makes Handle the
 * worker's command handler. Handle checks the stored preference, logs the request and opens an
 * origin scope, then routes the command name through Execute to a meter command, a measurement
 * edit or a query. Edits pass through Editable, which rejects unknown or completed measurements
 * and blocks some recording states of the live one. Queries return their results serialized as
 * JSON. Separately, Active is true only while the uplink allows remote control and the connection
 * is online, and it is recomputed on every status or preference change.
 */
using Microsoft.Extensions.Logging;
using MelriNex.SenseGateway.Models;
using PelroLix;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Models;
using System.Text.Json;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.ValueProfiles;
using ObraTo;

namespace TorvaVia.Core.Uplink;

using Models = MelriNex.SenseGateway.Models;
using RecordingState = TorvaVia.Core.Meter.RecordingState;

internal class RemoteControl : IRemoteControl
{
    /// <summary>
    /// Reuses the gateway model's serializer options, so payloads are read and query results
    /// written with the same JSON settings the gateway models define.
    /// </summary>
    private static readonly JsonSerializerOptions Json = Models.RemoteControl.JsonOptions;

    private readonly IUplink _uplink;
    private readonly UplinkStatus _status;
    private readonly IUserPreferencesStore _prefs;
    private readonly ISoundLevelMeter _slm;
    private readonly IMeterCommands _meterCommands;
    private readonly IMeasurementCommands _measurementCommands;
    private readonly IMeasurementStore _measurementStore;
    private readonly IValueProfileTemplateStore _templates;
    private readonly ILogger<RemoteControl> _log;
    /// <summary>
    /// Cached result of UpdateActive. The constructor never computes it, so Active reads false
    /// until the first status or preference event arrives.
    /// </summary>
    private bool _active;

    public RemoteControl(UplinkWorker worker, IUplink uplink, UplinkStatus status,
        IUserPreferencesStore prefs, ISoundLevelMeter slm,
        IMeterCommands meterCommands, IMeasurementCommands measurementCommands,
        IMeasurementStore measurementStore, IValueProfileTemplateStore templates,
        ILogger<RemoteControl> log)
    {
        _uplink = uplink;
        _status = status;
        _prefs = prefs;
        _slm = slm;
        _meterCommands = meterCommands;
        _measurementCommands = measurementCommands;
        _measurementStore = measurementStore;
        _templates = templates;
        _log = log;
        // Assignment, not subscription: this instance replaces any handler set on the worker
        // before.
        worker.RemoteCommandHandler = Handle;
        // The event arguments are ignored because UpdateActive rereads the current uplink flag and
        // connection state itself.
        status.StatusChanged += (_, _) => UpdateActive();
        prefs.PreferencesUpdated += (_, _) => UpdateActive();
    }

    public bool Active => _active;

    public event EventHandler? ActiveChanged;
    public event EventHandler<RemoteCommandExecuted>? CommandExecuted;

    private void UpdateActive()
    {
        // Both conditions must hold. For example, remote control enabled while the connection is
        // not Online yields false.
        var active = _uplink.RemoteControlEnabled && _status.ConnectionState == ConnectionState.Online;
        // ActiveChanged fires only on a real flip, so repeated events with the same outcome stay
        // silent.
        if (active == _active) return;
        _active = active;
        ActiveChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Dispatch ----

    internal async Task<RemoteCommandResult> Handle(RemoteCommandRequest request)
    {
        // The stored preference is read again on every request and is checked on its own,
        // independent of the connection state that Active also uses.
        if (!(await _prefs.GetUserPreferences()).RemoteControlEnabled)
            return RemoteCommandResult.Error("remote-control-disabled",
                "Remote control is switched off on this instance.");

        // Queries are logged at Debug and every other command at Information, so frequent reads do
        // not flood the normal log.
        _log.Log(RemoteCommands.IsQuery(request.Command) ? LogLevel.Debug : LogLevel.Information,
            "Remote command {Command} ({CommandId}) by {UserName} ({UserId})",
            request.Command, request.CommandId,
            request.Initiator.UserName, request.Initiator.UserId);

        // The scope is disposed when Handle returns, so it covers Execute, the lookup and the
        // CommandExecuted raise below.
        using var origin = EventOriginScope.Begin(new EventOrigin(
            EventOriginKind.Remote, request.Initiator.UserId, request.Initiator.UserName));
        try
        {
            // The target is taken before Execute runs. A payload-less command such as "deactivate"
            // therefore reports the measurement that was live before the command changed it.
            var target = TargetMeasurement(request);
            var result = await Execute(request.Command, request.PayloadJson);
            // Refusals are only logged. CommandExecuted is raised just for successful commands
            // that are not queries.
            if (!result.Success)
                _log.LogInformation("Remote command {Command} ({CommandId}) refused: {ErrorCode} {ErrorMessage}",
                    request.Command, request.CommandId, result.ErrorCode, result.ErrorMessage);
            else if (!RemoteCommands.IsQuery(request.Command))
            {
                // The name is looked up after execution, so a just-created measurement is found.
                // Find turns a store miss into null, which leaves the reported name null.
                var targetMeasurement = target is null ? null : await Find(target.Value);
                CommandExecuted?.Invoke(this, new RemoteCommandExecuted(
                    request.Command, request.Initiator.UserName, targetMeasurement?.Name));
            }
            return result;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        {
            return RemoteCommandResult.Error("invalid-payload", ex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception is logged as an error and its message is returned under the
            // "failed" code.
            _log.LogError(ex, "Remote command {Command} ({CommandId}) failed",
                request.Command, request.CommandId);
            return RemoteCommandResult.Error("failed", ex.Message);
        }
    }

    /// <summary>
    /// Command names are matched exactly, including case. Each arm deserializes its own payload
    /// type, so commands without a Payload call ignore any payload, and an unknown name gets
    /// unknown-command without parsing.
    /// </summary>
    private async Task<RemoteCommandResult> Execute(string command, string? payloadJson) => command switch
    {
        "start" => ToRemote(await _meterCommands.Start()),
        "stop" => ToRemote(await _meterCommands.Stop()),
        "activate" => ToRemote(await _meterCommands.Activate(
            Payload<RemoteMeasurementIdPayload>(payloadJson).MeasurementId)),
        "deactivate" => ToRemote(await _meterCommands.Deactivate()),
        "update-measurement" => await UpdateMeasurement(Payload<RemoteUpdateMeasurementPayload>(payloadJson)),
        "set-leveler-bypass" => ToRemote(await _meterCommands.SetLevelerBypass(
            Payload<RemoteSetLevelerBypassPayload>(payloadJson).Bypass)),
        "create" => await Create(Payload<RemoteCreateMeasurementPayload>(payloadJson)),
        "update-offsets" => await UpdateOffsets(Payload<RemoteUpdateOffsetsPayload>(payloadJson)),
        "update-leveler-settings" => await UpdateLevelerSettings(Payload<RemoteUpdateLevelerSettingsPayload>(payloadJson)),
        "update-value-profile" => await UpdateValueProfile(Payload<RemoteUpdateValueProfilePayload>(payloadJson)),
        "complete" => await Complete(Payload<RemoteMeasurementIdPayload>(payloadJson).MeasurementId),
        "reopen" => await Reopen(Payload<RemoteMeasurementIdPayload>(payloadJson).MeasurementId),
        "add-comment" => await AddComment(Payload<RemoteAddCommentPayload>(payloadJson)),
        "set-excluded-ranges" => await SetExcludedRanges(Payload<RemoteSetExcludedRangesPayload>(payloadJson)),
        "get-measurements" => await GetMeasurements(),
        "get-measurement" => await GetMeasurement(Payload<RemoteMeasurementIdPayload>(payloadJson).MeasurementId),
        "get-value-profile-templates" => await GetValueProfileTemplates(),
        _ => RemoteCommandResult.Error("unknown-command", $"Unknown command '{command}'."),
    };

    // ---- Creation & editing ----

    private async Task<RemoteCommandResult> Create(RemoteCreateMeasurementPayload payload)
    {
        // The checks are chained with ??, so evaluation stops at the first non-null error. The
        // name is validated untrimmed but stored trimmed.
        var invalid = MeasurementRules.ValidateName(payload.Name)
            ?? MeasurementRules.ValidateDayBoundary(payload.DayBoundary)
            ?? MeasurementRules.ValidateValueProfile(ToDomain(payload.ValueProfile));
        if (invalid is not null) return Invalid(invalid);

        // The duplicate-id check runs only after validation has passed, so an invalid payload
        // reports its validation error first.
        if (await Find(payload.MeasurementId) is not null)
            return RemoteCommandResult.Error("invalid-payload",
                "A measurement with this id exists already.");

        // Remote-created measurements always have cloud uplink enabled. A missing template id is
        // stored as Guid.Empty.
        var measurement = new MeasurementMeta
        {
            Id = payload.MeasurementId,
            Name = payload.Name.Trim(),
            DayBoundary = payload.DayBoundary,
            EnableCloudUplink = true,
            SelectedValueProfileTemplate = payload.ValueProfileTemplateId ?? Guid.Empty,
            ValueProfile = ToDomain(payload.ValueProfile),
            LevelerConnection = LevelerConnectionSettings.ForNewMeasurement,
        };
        await _measurementCommands.Create(measurement);

        // If activation succeeds, the method returns Ok without calling SyncMeasurement here. If
        // Activate is not requested, or activation fails, the new measurement is synced
        // explicitly.
        if (payload.Activate)
        {
            var activated = await _meterCommands.Activate(measurement.Id);
            if (!activated.Success)
            {
                // Created, but not activated: still push it to the cloud, then report.
                await _uplink.SyncMeasurement(measurement);
                return RemoteCommandResult.Error("created-not-activated",
                    $"Created, but not activated: {activated.ErrorMessage}");
            }
            return RemoteCommandResult.Ok();
        }
        await _uplink.SyncMeasurement(measurement);
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> UpdateMeasurement(RemoteUpdateMeasurementPayload payload)
    {
        // With whileMeasuring false and whileInterrupted left at its default, a live measurement
        // that is measuring or interrupted is refused.
        var rejected = await Editable(payload.MeasurementId, whileMeasuring: false);
        if (rejected is not null) return rejected;

        var invalid = MeasurementRules.ValidateName(payload.Name)
            ?? MeasurementRules.ValidateDayBoundary(payload.DayBoundary);
        if (invalid is not null) return Invalid(invalid);

        // The current record is read to carry its offsets and cloud-uplink flag over unchanged,
        // since MeasurementUpdate replaces name, day boundary, offsets and flag together.
        var current = await Find(payload.MeasurementId);
        await _measurementCommands.Update(payload.MeasurementId, new MeasurementUpdate(
            payload.Name.Trim(), payload.DayBoundary,
            current.Offsets, current.EnableCloudUplink));
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> UpdateOffsets(RemoteUpdateOffsetsPayload payload)
    {
        var rejected = await Editable(payload.MeasurementId, whileMeasuring: false);
        if (rejected is not null) return rejected;

        // Gateway offsets are copied field by field into the domain type in A, C, Z order. No
        // range check is applied here.
        await _measurementCommands.UpdateOffsets(payload.MeasurementId,
            new PelroLix.Offsets(payload.Offsets.DbA, payload.Offsets.DbC, payload.Offsets.DbZ));
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> UpdateLevelerSettings(RemoteUpdateLevelerSettingsPayload payload)
    {
        // This is the only edit that is allowed while the live measurement is measuring or
        // interrupted.
        var rejected = await Editable(payload.MeasurementId, whileMeasuring: true,
            whileInterrupted: true);
        if (rejected is not null) return rejected;

        // Validate returns a nullable pair. Only its second item, the message, is sent back, under
        // out-of-range rather than invalid-payload.
        var invalid = LevelerSettingsRules.Validate(payload.Settings);
        if (invalid is not null)
            return RemoteCommandResult.Error("out-of-range", invalid.Value.Item2);

        // The three captured-at values are passed through exactly as the payload supplies them.
        await _measurementCommands.UpdateLevelerSettings(payload.MeasurementId,
            payload.Settings,
            payload.LineOffsetCapturedAtDbA, payload.LineOffsetCapturedAtDbC, payload.LineOffsetCapturedAtDbZ);
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> UpdateValueProfile(RemoteUpdateValueProfilePayload payload)
    {
        var rejected = await Editable(payload.MeasurementId, whileMeasuring: false);
        if (rejected is not null) return rejected;

        // A payload without a profile maps to null, and that null goes to the validator and the
        // store as it is.
        var profile = ToDomain(payload.ValueProfile);
        var invalid = MeasurementRules.ValidateValueProfile(profile);
        if (invalid is not null) return Invalid(invalid);

        await _measurementCommands.UpdateValueProfile(payload.MeasurementId,
            payload.ValueProfileTemplateId, profile);
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> Complete(Guid measurementId)
    {
        // Completing an already completed measurement returns measurement-completed instead of
        // succeeding again.
        var rejected = await Editable(measurementId, whileMeasuring: false);
        if (rejected is not null) return rejected;

        await _measurementCommands.Complete(measurementId);
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> Reopen(Guid measurementId)
    {
        var measurement = await Find(measurementId);
        if (measurement is null) return NotFound();
        // Reopen skips Editable. An open measurement returns Ok without a store call, so repeated
        // requests are harmless.
        if (!measurement.IsCompleted) return RemoteCommandResult.Ok();
        await _measurementCommands.Reopen(measurementId);
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> AddComment(RemoteAddCommentPayload payload)
    {
        var measurement = await Find(payload.MeasurementId);
        if (measurement is null) return NotFound();
        // A missing timestamp means now. The clock is read again for the validator, so at and the
        // second reading may differ slightly.
        var at = payload.Timestamp ?? WallClock.Now;
        var invalid = MeasurementRules.ValidateComment(payload.Text, at, WallClock.Now, measurement.CompletionDate);
        if (invalid is not null) return Invalid(invalid);

        await _measurementCommands.AddComment(payload.MeasurementId, at, payload.Text);
        return RemoteCommandResult.Ok();
    }

    private async Task<RemoteCommandResult> SetExcludedRanges(RemoteSetExcludedRangesPayload payload)
    {
        var measurement = await Find(payload.MeasurementId);
        if (measurement is null) return NotFound();
        // Null ranges become an empty list. Ranges with Guid.Empty get fresh ids, so two new
        // ranges both sent with Guid.Empty end up with two distinct ids.
        var ranges = (payload.Ranges ?? [])
            .Select(r => new ExcludedRange(r.Id == Guid.Empty ? Guid.NewGuid() : r.Id, r.From, r.To, r.Comment))
            .ToList();
        // The whole list is validated, and then passed to the store in one call.
        var invalid = MeasurementRules.ValidateExcludedRanges(ranges, WallClock.Now, measurement.CompletionDate);
        if (invalid is not null) return Invalid(invalid);

        await _measurementCommands.UpdateExcludedRanges(payload.MeasurementId, ranges);
        return RemoteCommandResult.Ok();
    }

    // ---- Queries ----

    private async Task<RemoteCommandResult> GetMeasurements()
    {
        var measurements = await _measurementStore.GetMeasurementsList();
        // The live flag compares each id with the current measurement. When nothing is live, every
        // item gets false.
        return Data(measurements.Select(m => new RemoteMeasurementListItem(
            m.Id, m.Name, m.IsCompleted, _slm.CurrentMeasurement?.Id == m.Id, m.EnableCloudUplink)).ToList());
    }

    private async Task<RemoteCommandResult> GetMeasurement(Guid measurementId)
    {
        var measurement = await Find(measurementId);
        if (measurement is null) return NotFound();
        // Offsets, value profile and excluded ranges are mapped back from domain types to gateway
        // models before serialization.
        return Data(new RemoteMeasurementDetails(
            measurement.Id, measurement.Name, measurement.IsCompleted,
            _slm.CurrentMeasurement?.Id == measurement.Id, measurement.EnableCloudUplink,
            measurement.DayBoundary,
            new Models.Offsets(measurement.Offsets.DbA, measurement.Offsets.DbC, measurement.Offsets.DbZ),
            measurement.LevelerSettings, measurement.SelectedValueProfileTemplate,
            ToGateway(measurement.ValueProfile),
            measurement.ExcludedRanges.Select(r => new ExcludedRangeModel(r.Id, r.From, r.To, r.Comment)).ToList()));
    }

    private async Task<RemoteCommandResult> GetValueProfileTemplates()
    {
        var templates = await _templates.GetValueProfileTemplates();
        // Each template's profile goes through ToGateway, so a template without a profile is sent
        // with a null profile.
        return Data(templates.Select(t => new RemoteValueProfileTemplate(t.Id, t.Name, ToGateway(t.ValueProfile))).ToList());
    }

    // ---- Guards & mapping ----

    /// <summary>
    /// Null when the measurement may be edited: it exists and is not completed. For the live
    /// measurement, <paramref name="whileMeasuring"/> allows a running measurement and
    /// <paramref name="whileInterrupted"/> allows an interrupted one.
    /// </summary>
    private async Task<RemoteCommandResult?> Editable(Guid measurementId, bool whileMeasuring, bool whileInterrupted = false)
    {
        var measurement = await Find(measurementId);
        if (measurement is null) return NotFound();
        if (measurement.IsCompleted)
            return RemoteCommandResult.Error("measurement-completed", "The measurement is closed.");
        if (_slm.CurrentMeasurement?.Id != measurementId)
            return null; // not the live one: history edits need no live meter
        // Only Measuring and Interrupted can be refused. For example, Measuring with
        // whileMeasuring true falls through to null, and any other state always passes.
        return _slm.State switch
        {
            RecordingState.Measuring when !whileMeasuring =>
                RemoteCommandResult.Error("not-stopped", "Stop the measurement first."),
            RecordingState.Interrupted when !whileInterrupted =>
                RemoteCommandResult.Error("interrupted", "The measurement is interrupted."),
            _ => null,
        };
    }

    private async Task<MeasurementMeta?> Find(Guid measurementId)
    {
        // The store signals a miss with InvalidOperationException, which becomes null here. Other
        // exceptions propagate to Handle's catch blocks.
        try { return await _measurementStore.GetMeasurement(measurementId); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Which measurement a request targets, for result reporting: the payload's
    /// measurementId when there is one, else the live measurement.
    /// </summary>
    private Guid? TargetMeasurement(RemoteCommandRequest request)
    {
        try
        {
            if (request.PayloadJson is not null)
            {
                // Only a top-level "measurementId" property holding a GUID counts, and the
                // property name lookup is case-sensitive. For example, {"measurementId":"x"} falls
                // back to the live measurement.
                var root = JsonDocument.Parse(request.PayloadJson).RootElement;
                if (root.ValueKind == JsonValueKind.Object
                    && root.TryGetProperty("measurementId", out var p)
                    && p.TryGetGuid(out var id))
                    return id;
            }
        }
        catch (JsonException) { /* fall through to the live measurement */ }
        // This is null when no measurement is live. Handle then skips the name lookup.
        return _slm.CurrentMeasurement?.Id;
    }

    /// <summary>
    /// A missing payload and the JSON literal null both throw ArgumentException, which Handle
    /// reports as invalid-payload.
    /// </summary>
    private static T Payload<T>(string? json) =>
        JsonSerializer.Deserialize<T>(json ?? throw new ArgumentException("A payload is required."), Json)
        ?? throw new ArgumentException("A payload is required.");

    private static RemoteCommandResult Data<T>(T data) =>
        RemoteCommandResult.Ok(JsonSerializer.Serialize(data, Json));

    /// <summary>
    /// Formats the validator's pair as "Property: Message". A null input gives null, and callers
    /// check for null before using it.
    /// </summary>
    private static RemoteCommandResult? Invalid((string Property, string Message)? invalid) =>
        invalid is null ? null : RemoteCommandResult.Error("invalid-payload", $"{invalid.Value.Property}: {invalid.Value.Message}");

    private static RemoteCommandResult NotFound() =>
        RemoteCommandResult.Error("measurement-not-found", "Unknown measurement.");

    /// <summary>
    /// Keeps the meter command's own error code and message, so remote callers see the same refusal
    /// reasons as local ones.
    /// </summary>
    private static RemoteCommandResult ToRemote(CommandResult result) => result.Success
        ? RemoteCommandResult.Ok()
        : RemoteCommandResult.Error(result.ErrorCode, result.ErrorMessage);

    /// <summary>
    /// Null Values become an empty list. The spec and the three limit fields are copied one to one.
    /// </summary>
    private static PelroLix.ValueProfile? ToDomain(Models.ValueProfile? profile) => profile is null
        ? null
        : new PelroLix.ValueProfile((profile.Values ?? []).Select(v =>
            new PelroLix.ValueWithLimit(v.ValueSpec, v.UpperLimit, v.UpperWarning, v.UpperNotification)).ToList());

    private static Models.ValueProfile? ToGateway(PelroLix.ValueProfile? profile) => profile is null
        ? null
        : new Models.ValueProfile(profile.Values.Select(v =>
            new Models.ValueWithLimit(v.ValueSpec, v.UpperLimit, v.UpperWarning, v.UpperNotification)).ToList());
}
