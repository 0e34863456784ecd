/*
 * Declares immutable positional records for cloud state, registration and remote-control data, so
 * each type gets value equality and a constructor from its parameter list.
 */
namespace TorvaVia.WebApi;

public record CloudInstanceDto(Guid Id, string HostName, string OwnerDisplayName);
public record CloudStateDto(string ConnectionState, bool Registered, bool RemoteControlEnabled, bool DevCloud, bool DevCloudAvailable);
public record RemoteControlDto(bool Enabled);
/// <summary>
/// The command is nested as its own record, so comparing two topic values also compares the
/// command's three strings.
/// </summary>
public record RemoteControlTopicDto(bool Active, RemoteCommandDto Command);
public record RemoteCommandDto(string Command, string UserName, string MeasurementName);
public record CloudRegistrationDto(string ConfirmationLink, DateTimeOffset ValidTo, string QrCodePng);
public record CloudRegistrationCheckDto(bool Confirmed, bool Expired);
public record CloudUnregisterDto(bool CloudUnregistered);
