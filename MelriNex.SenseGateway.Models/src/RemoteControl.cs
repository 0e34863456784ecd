/*
 * Shared constants for remote commands: a method name, a protocol number and JSON options, plus
 * the command strings and a check that separates the three get- commands (queries) from the rest.
 */
using System.Text.Json;

namespace MelriNex.SenseGateway.Models;

public static class RemoteControl
{
	public const string HubMethod = "RemoteCommand";
	public const int Protocol = 1;

	/// <summary>
	/// The web defaults write camelCase property names and match property names case-insensitively
	/// when reading.
	/// </summary>
	public static readonly JsonSerializerOptions JsonOptions = JsonSerializerOptions.Web;
}

public static class RemoteCommands
{
	public const string Start = "start";
	public const string Stop = "stop";
	public const string Activate = "activate";
	public const string Deactivate = "deactivate";
	public const string Create = "create";
	public const string UpdateMeasurement = "update-measurement";
	public const string UpdateOffsets = "update-offsets";
	public const string UpdateLevelerSettings = "update-leveler-settings";
	public const string SetLevelerBypass = "set-leveler-bypass";
	public const string UpdateValueProfile = "update-value-profile";
	public const string Complete = "complete";
	public const string Reopen = "reopen";
	public const string AddComment = "add-comment";
	public const string SetExcludedRanges = "set-excluded-ranges";
	public const string GetMeasurements = "get-measurements";
	public const string GetMeasurement = "get-measurement";
	public const string GetValueProfileTemplates = "get-value-profile-templates";

	/// <summary>
	/// String == compares ordinally and case-sensitively, so "Get-Measurements" or null returns
	/// false, and every other listed command counts as a non-query.
	/// </summary>
	public static bool IsQuery(string command)
	{
		return command == GetMeasurements || command == GetMeasurement || command == GetValueProfileTemplates;
	}
}
