/*
 * Turns a named action request into a meter command and reports success plus an error message.
 * Handle trims and lowercases the action name, calls the matching IMeterCommands method and wraps
 * its CommandResult in an ActionResponse. Unknown names, and activate without an id, produce error
 * results instead of throwing.
 */
using TorvaVia.Core;
using PelroLix;

namespace TorvaVia.API;

public class ActionHandler
{
    private readonly IMeterCommands _meterCommands;

    public ActionHandler(IMeterCommands meterCommands)
    {
        _meterCommands = meterCommands;
    }
    
    public async Task<ActionResponse> Handle(ActionRequest request)
    {
        // Opened before any command and disposed when Handle returns, so every command call runs
        // inside an Api-kind origin scope.
        using var origin = EventOriginScope.Begin(new EventOrigin(EventOriginKind.Api, null, null));

        CommandResult result;
        // Normalising makes " Start " and "START" both select the "start" case.
        switch (request.Action.Trim().ToLowerInvariant())
        {
            case "activate":
                // A missing id returns an error without calling Activate.
                if (!request.Id.HasValue)
                {
                    result = CommandResult.Error("invalid-payload", "An id is required for this action");
                    break;
                }
                result = await _meterCommands.Activate(request.Id.Value);
                break;
            case "start":
                result = await _meterCommands.Start();
                break;
            case "stop":
                result = await _meterCommands.Stop();
                break;
            case "leveler-bypass":
                result =  await _meterCommands.SetLevelerBypass(true);
                break;
            case "leveler-disable-bypass":
                result =  await _meterCommands.SetLevelerBypass(false);
                break;
            default:
                result = CommandResult.Error("unknown-command", "Unknown action");
                break;
        }
        
        // The error code, such as "invalid-payload", is dropped here, so callers see only Success
        // and ErrorMessage.
        return new ActionResponse(result.Success, result.ErrorMessage);
    }

    public record ActionRequest(string Action, Guid? Id);
    public record ActionResponse(bool Success, string? ErrorMessage);
}
