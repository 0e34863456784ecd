/*
 * Contract for starting the API standalone, inside a web application, or again after configuration
 * changes.
 */
namespace TorvaVia.API;

public interface ITorvaViaAPI
{
    public Task InitializeStandalone();
    public Task Initialize(WebApplication app);
    public Task ReinitializeAfterConfigChange();
}
