/*
 * Contract for an asynchronous setup step of the store, run through Initialize.
 */
namespace TorvaVia.Core.Store;

public interface IStoreInitializer
{
    Task Initialize();
}
