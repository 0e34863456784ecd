/*
 * Maps one reading, its limit spec and its warning state between the domain
 * ValueWithLimitAndResult and file-storage records. Two record shapes convert to the same domain
 * type: the current one names the reading Value and the V1 one names it MaxValue. Both pass the
 * limit spec to FileSystemValueWithLimit.
 */
using TorvaVia.Core.Store.Measurements;
using PelroLix;

namespace TorvaVia.Core.Store.MeasurementDaySummaries;

internal record FileSystemValueWithLimitAndResult(
    FileSystemValueWithLimit ValueSpecWithLimit, 
    decimal Value, 
    WarningStates WarningState
) {
    public static FileSystemValueWithLimitAndResult FromDomain(ValueWithLimitAndResult domain) =>
        new (
            ValueSpecWithLimit: FileSystemValueWithLimit.FromDomain(domain.ValueSpecWithLimit),
            Value: domain.Value,
            WarningState: domain.WarningState
        );

    /// <summary>
    /// The all-excluded flag is not stored, so every loaded reading comes back with AllExcluded false.
    /// </summary>
    public ValueWithLimitAndResult ToDomain() =>
        new (
            ValueSpecWithLimit: ValueSpecWithLimit.ToDomain(),
            Value: Value,
            WarningState: WarningState,
            AllExcluded: false
        );
} 

/// <summary>
/// Has the same fields as the current record except that the reading is named MaxValue, and
/// FromDomain stores the domain Value there.
/// </summary>
internal record FileSystemValueWithLimitAndResultV1(
    FileSystemValueWithLimit ValueSpecWithLimit, 
    decimal MaxValue, 
    WarningStates WarningState
) {
    public static FileSystemValueWithLimitAndResultV1 FromDomain(ValueWithLimitAndResult domain) =>
        new (
            ValueSpecWithLimit: FileSystemValueWithLimit.FromDomain(domain.ValueSpecWithLimit),
            MaxValue: domain.Value,
            WarningState: domain.WarningState
        );

    /// <summary>
    /// Reads MaxValue back into Value and, like the current shape, sets AllExcluded to false.
    /// </summary>
    public ValueWithLimitAndResult ToDomain() =>
        new (
            ValueSpecWithLimit: ValueSpecWithLimit.ToDomain(),
            Value: MaxValue,
            WarningState: WarningState,
            AllExcluded: false
        );
} 
