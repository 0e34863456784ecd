/*
 * Registers the store services in a Microsoft dependency injection container, all as singletons,
 * so each interface resolves to one shared instance for the container's lifetime; instances are
 * built on first resolution, not here, so registration order does not set construction order.
 */
using Microsoft.Extensions.DependencyInjection;
using TorvaVia.Core.LiveScreens;
using TorvaVia.Core.Preferences;
using TorvaVia.Core.Store.Events;
using TorvaVia.Core.Store.LiveScreens;
using TorvaVia.Core.Store.MeasurementDaySummaries;
using TorvaVia.Core.Store.Measurements;
using TorvaVia.Core.Store.Preferences;
using TorvaVia.Core.Store.TelemetryState;
using TorvaVia.Core.Store.Uplink;
using TorvaVia.Core.Store.ValueProfileTemplates;
using TorvaVia.Core.Telemetry;
using TorvaVia.Core.Uplink;
using TorvaVia.Core.ValueProfiles;
using System.IO.Abstractions;

namespace TorvaVia.Core.Store;

public static class DIExtensions
{
    public static IServiceCollection AddTorvaViaFileSystemStore(this IServiceCollection services)
    {
        services.AddSingleton<IStoreInitializer, StoreInitializer>();
        // Any service taking IFileSystem gets this one System.IO.Abstractions instance, and a
        // later IFileSystem registration replaces it for resolution, since the last registration
        // wins.
        services.AddSingleton<IFileSystem, FileSystem>();
        services.AddSingleton<IFileSystemMeasurementStore, FileSystemMeasurementStore>();
        services.AddSingleton<IMeasurementStore, MeasurementStore>();
        services.AddSingleton<IValueProfileTemplateStore, ValueProfileTemplateStore>();
        services.AddSingleton<ILiveScreenConfigurationStore, LiveScreenConfigurationStore>();
        services.AddSingleton<IMeasurementDaySummaryStore, FileSystemMeasurementDaySummaryStore>();
        services.AddSingleton<IEventStore, EventStore>();
        services.AddSingleton<IUserPreferencesStore, UserPreferencesStore>();
        services.AddSingleton<IUploadProgressStore, UploadProgressStore>();
        services.AddSingleton<ITelemetryStateStore, TelemetryStateStore>();
        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
