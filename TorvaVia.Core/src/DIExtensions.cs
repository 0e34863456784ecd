/*
 * Registers the core services with dependency injection and then starts the ones that need
 * explicit initialization. AddTorvaViaCore takes the platform-specific updater and file exporter
 * as type parameters and registers them along with the rest. Most workers and device-facing
 * services are singletons, while command, exporter and analysis services are transient. After the
 * provider is built, InitializeTorvaViaCore must be awaited: it initializes the meter, starts the
 * update worker and initializes the leveler services in a fixed order. AddTelemetryLogger adds a
 * logging provider separately, through the logging builder.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using TorvaVia.Core.Analysis;
using TorvaVia.Core.Calibration;
using TorvaVia.Core.Leveler;
using TorvaVia.Core.LevelerDevice;
using TorvaVia.Core.Meter;
using TorvaVia.Core.Measurement;
using TorvaVia.Core.OperatingSystem;
using TorvaVia.Core.Telemetry;
using TorvaVia.Core.Uplink;
using TorvaVia.Core.Update;

namespace TorvaVia.Core
{
    public static class DIExtensions
    {
        public static IServiceCollection AddTorvaViaCore<TUpdater, TFileExporter>(this IServiceCollection services)
            where TUpdater : class, IUpdater
            where TFileExporter : class, IFileExporter
        {
            services.AddSingleton<TelemetryService>();
            services.AddSingleton<TelemetryBuffer>();

            // TelemetryService is registered once and then exposed through factories. That way
            // ITelemetry and the hosted service both resolve to the same singleton instead of
            // creating new instances.
            services.AddSingleton<ITelemetry>(r => r.GetRequiredService<TelemetryService>());

            services.AddHostedService(r => r.GetRequiredService<TelemetryService>());

            services.AddSingleton<IRemoteControl, RemoteControl>();
            services.AddSingleton<UplinkStatus>();
            services.AddSingleton<UplinkWorker>();
            services.AddSingleton<IUplink, Uplink.Uplink>();

            services.AddSingleton<ILevelerLink, LevelerLink>();
            services.AddSingleton<ILevelerDeviceManager, LevelerDeviceManager>();
            services.AddSingleton<ILeveler, Leveler.Leveler>();

            services.AddSingleton<MaintenanceApiClient>();
            services.AddSingleton<ISensorDataWatchdog, SensorDataWatchdog>();
            services.AddTransient<ISystemUtilities, SystemUtilities>();
            services.AddTransient<IFileExporter, TFileExporter>();
            services.AddTransient<IUpdater, TUpdater>();
            services.AddTransient<ICsvExporter, CsvExporter>();

            services.AddSingleton<SensorPreviewGate>();
            services.AddTransient<IMeterCommands, MeterCommands>();
            services.AddTransient<IMeasurementCommands, MeasurementCommands>();

            services.AddTransient<IMeasurementAnalysis, MeasurementAnalysis>();

            services.AddSingleton<IUpdateWorker, UpdateWorker>();

            services.AddSingleton<Aggregator>();

            services.AddSingleton<IMeasurementWorker, MeasurementWorker>();

            services.AddSingleton<ISoundLevelMeter, SoundLevelMeter>();

            return services;

        }

        public static async Task InitializeTorvaViaCore(this IServiceProvider serviceProvider)
        {
            await serviceProvider.GetRequiredService<ISoundLevelMeter>().Initialize();
            await serviceProvider.GetRequiredService<IUpdateWorker>().StartAsync(CancellationToken.None);
            await serviceProvider.GetRequiredService<ILeveler>().Initialize();
            await serviceProvider.GetRequiredService<ILevelerDeviceManager>().Initialize();
            await serviceProvider.GetRequiredService<ILevelerLink>().Initialize();
            // The result is discarded; resolving IRemoteControl only forces its singleton to be
            // built at startup rather than on first use.
            serviceProvider.GetRequiredService<IRemoteControl>();
        }


        public static ILoggingBuilder AddTelemetryLogger(this ILoggingBuilder builder)
        {
            // TryAddEnumerable skips the registration if this provider type is already registered,
            // so calling the method twice does not add a second logger.
            builder.Services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, TelemetryCacheLoggingProvider>());
            return builder;
        }

    }
}
