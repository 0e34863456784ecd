/*
 * Combinable status bits; Ok is zero, meaning no bit set.
 */
namespace MelriNex.SenseGateway.Models;

[Flags]
public enum StateFlags
{
    Ok = 0,
    Clip = 1 << 0,
    Low = 1 << 1,
    VoltageTooLow = 1 << 2,
    TemperatureTooHigh = 1 << 3,
    WeatherProtectionFilterEnabled = 1 << 4,
}
