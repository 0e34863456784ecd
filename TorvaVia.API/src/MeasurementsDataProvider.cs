/*
 * Turns stored measurement metadata into API records. GetMeasurements awaits the injected store's
 * list and passes each entry through MapMeasurement, which copies its fields in order into an
 * ApiMeasurement.
 */
using PelroLix;
using TorvaVia.Core;

namespace TorvaVia.API;

internal class MeasurementsDataProvider
{
    private readonly IMeasurementStore _measurementStore;

    public MeasurementsDataProvider(
        IMeasurementStore measurementStore)
    {
        _measurementStore = measurementStore;
    }

    public async Task<IEnumerable<ApiMeasurement>> GetMeasurements()
    {
        var measurements = await _measurementStore.GetMeasurementsList();

        // Select is deferred, so mapping runs only when the caller enumerates the result, and a
        // null entry becomes a null element.
        return measurements.Select(m => MapMeasurement(m));
    }

    public ApiMeasurement? MapMeasurement(Core.Models.MeasurementMeta measurement)
    {
        if (measurement == null)
        {
            return null;
        }

        return new ApiMeasurement(measurement.Id, measurement.Name, measurement.IsCompleted, measurement.CompletionDate, measurement.ValueProfile,
            measurement.Offsets, measurement.LevelerSettings);
    }

    /// <summary>
    /// Positional record whose field order must match the constructor call in MapMeasurement.
    /// </summary>
    public record ApiMeasurement(
        Guid Id,
        string Name,
        bool IsCompleted,
        DateTimeOffset? CompletionDate,
        ValueProfile? ValueProfile,
        Offsets? Offsets,
        LevelerSettings? LevelerSettings
        );
}
