/*
 * Records for a remote command exchange: a request carries the command name, initiator and JSON
 * payload, and a result reports either success with optional data JSON or failure with an error
 * code.
 */
namespace MelriNex.SenseGateway.Models;

public record RemoteCommandInitiator(
	string UserId,
	string UserName);

public record RemoteCommandRequest(
	Guid CommandId,
	string Command,
	RemoteCommandInitiator Initiator,
	string PayloadJson);

public record RemoteCommandResult(
	bool Success,
	string? ErrorCode,
	string? ErrorMessage,
	string? DataJson)
{
	/// <summary>
	/// Success leaves both error fields null.
	/// </summary>
	public static RemoteCommandResult Ok(string? dataJson = null) =>
		new(true, null, null, dataJson);

	/// <summary>
	/// Failure requires an error code, takes an optional message, and never carries data JSON.
	/// </summary>
	public static RemoteCommandResult Error(string errorCode, string? errorMessage = null) =>
		new(false, errorCode, errorMessage, null);
}

public record RemoteMeasurementIdPayload(Guid MeasurementId);

public record RemoteCreateMeasurementPayload(
	Guid MeasurementId,
	string? Name,
	TimeOnly DayBoundary,
	Guid? ValueProfileTemplateId,
	ValueProfile? ValueProfile,
	bool Activate);

public record RemoteUpdateMeasurementPayload(
	Guid MeasurementId,
	string? Name,
	TimeOnly DayBoundary);

public record RemoteUpdateOffsetsPayload(
	Guid MeasurementId,
	Offsets Offsets);
