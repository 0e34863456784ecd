namespace TorvaVia.Core.Uplink;

/// <summary>
/// Raised after a <see cref="MelriNex.SenseGateway.Models.RemoteCommandRequest"/> was received and executed locally.
/// </summary>
/// <param name="Command">The command that was received and executed.</param>
/// <param name="UserName">The name of the Remote user executing the command.</param>
/// <param name="MeasurementName">The name of the <see cref="Models.MeasurementMeta"/>.</param>
public record RemoteCommandExecuted(
	string Command,
	string UserName,
	string MeasurementName);
