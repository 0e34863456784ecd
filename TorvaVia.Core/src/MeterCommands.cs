/*
 * Handles UI commands that start, stop, select and clear the sound level meter's current
 * measurement and switch the leveler bypass. Each command checks meter or leveler state in a fixed
 * order and returns the first failing precondition as a CommandResult error code. Only then does
 * it call the meter, leveler or uplink. Selected exceptions thrown by those calls are also turned
 * into error results.
 */
using TorvaVia.Core.Leveler;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Uplink;

namespace TorvaVia.Core;

/// <summary>
/// Outcome of a UI-initiated command.
/// </summary>
public record CommandResult(string? ErrorCode, string? ErrorMessage)
{
    /// <summary>
    /// A result counts as successful exactly when it has no error code, whatever the message is.
    /// </summary>
    public bool Success => ErrorCode == null;

    /// <summary>
    /// Shared instance returned by every successful command.
    /// </summary>
    public static readonly CommandResult Ok = new(null, null);

    public static CommandResult Error(string errorCode, string errorMessage) => new(errorCode, errorMessage);
}

internal class MeterCommands : IMeterCommands
{
    private readonly ISoundLevelMeter _slm;
    private readonly ILeveler _leveler;
    private readonly IUplink _uplink;
    private readonly SensorPreviewGate _preview;

    public MeterCommands(ISoundLevelMeter slm, ILeveler leveler, IUplink uplink, SensorPreviewGate? preview = null)
    {
        _slm = slm;
        _leveler = leveler;
        _uplink = uplink;
        // When no gate is supplied, each instance gets its own gate.
        _preview = preview ?? new SensorPreviewGate();
    }

    public async Task<CommandResult> Start()
    {
        // Checks run in this order, so with no sensor the caller sees "no-sensor" even if no
        // measurement is active either.
        if (_slm.ActiveSensor == null)
        {
            return CommandResult.Error("no-sensor", "No active sensor found.");
        }

        if (_slm.CurrentMeasurement == null)
        {
            return CommandResult.Error("no-active-measurement", "No measurement activated.");
        }

        if (_slm.State == RecordingState.Measuring)
        {
            return CommandResult.Error("already-started", "Was already started.");
        }

        if (_slm.State == RecordingState.Interrupted)
        {
            return CommandResult.Error("interrupted", "Measurement is interrupted.");
        }

        try
        {
            // The start call runs inside the gate's WithoutPreview wrapper. Only
            // SensorReadException becomes an error result; any other exception propagates to the
            // caller.
            await _preview.WithoutPreview(() => _slm.StartMeasurementAsync());
            return CommandResult.Ok;
        }
        catch (SensorReadException)
        {
            return CommandResult.Error("sensor-error", "The sensor couldn't be read.");
        }
    }

    public async Task<CommandResult> Stop()
    {
        // Only the Stopped state is rejected, so an Interrupted measurement can still be stopped.
        if (_slm.State == RecordingState.Stopped)
        {
            return CommandResult.Error("already-stopped", "Was already stopped.");
        }

        await _slm.StopMeasurementAsync();

        return CommandResult.Ok;
    }

    public async Task<CommandResult> Activate(Guid measurementId)
    {
        // Activation is allowed only from the Stopped state, which also covers switching from one
        // measurement to another.
        if (_slm.State != RecordingState.Stopped)
        {
            return CommandResult.Error("not-stopped", "Measurement has to be stopped before.");
        }

        // When no measurement is current, the null Id never equals the requested one, so
        // activation goes ahead.
        if (_slm.CurrentMeasurement?.Id == measurementId)
        {
            return CommandResult.Error("already-active", "Measurement is already active.");
        }

        try
        {
            await _slm.SetCurrentMeasurement(measurementId);
        }
        catch (MeasurementCompletedException e)
        {
            return CommandResult.Error("measurement-completed", e.Message);
        }
        catch (InvalidOperationException e)
        {
            return CommandResult.Error("measurement-not-found", e.Message);
        }

        // The current measurement is read again after the switch so that the sync works on the
        // newly activated measurement.
        var activated = _slm.CurrentMeasurement;
        // Syncing happens only when the measurement enables the cloud uplink and the uplink itself
        // is enabled.
        if (activated?.EnableCloudUplink == true && _uplink.Enabled)
        {
            await _uplink.SyncMeasurement(activated);
        }

        return CommandResult.Ok;
    }

    public async Task<CommandResult> Deactivate()
    {
        if (_slm.State == RecordingState.Measuring)
        {
            return CommandResult.Error("not-stopped", "Measurement has to be stopped before.");
        }

        if (_slm.State == RecordingState.Interrupted)
        {
            return CommandResult.Error("interrupted", "Measurement is interrupted.");
        }

        if (_slm.CurrentMeasurement == null)
        {
            return CommandResult.Error("no-active-measurement", "No measurement activated.");
        }

        // Clearing is done by passing null. This is reached only from the Stopped state, after
        // both Measuring and Interrupted have been ruled out.
        await _slm.SetCurrentMeasurement(null);

        return CommandResult.Ok;
    }

    public async Task<CommandResult> SetLevelerBypass(bool bypass)
    {
        if (_slm.CurrentMeasurement == null)
        {
            return CommandResult.Error("no-active-measurement", "No measurement activated.");
        }

        // Bypass can be changed only while the leveler reports Active, in addition to a
        // measurement being current.
        if (_leveler.State != LevelerState.Active)
        {
            return CommandResult.Error("leveler-not-active", "Leveler not active.");
        }

        await _leveler.SetBypass(bypass);

        return CommandResult.Ok;
    }
}
