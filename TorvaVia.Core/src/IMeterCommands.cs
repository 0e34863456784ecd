/*
 * Controls the meter: starting and stopping, activating a measurement, and leveler bypass, with
 * each call returning a CommandResult.
 */
namespace TorvaVia.Core
{
    public interface IMeterCommands
    {
        Task<CommandResult> Start();
        Task<CommandResult> Stop();
        Task<CommandResult> Activate(Guid measurementId);
        Task<CommandResult> Deactivate();
        Task<CommandResult> SetLevelerBypass(bool bypass);
    }
}
