/*
 * Bundles a measurement's name, day boundary, offsets and cloud-uplink switch into one record.
 */
using PelroLix;

namespace TorvaVia.Core;

public record MeasurementUpdate(string Name, TimeOnly DayBoundary, Offsets Offsets, bool EnableCloudUplink);
