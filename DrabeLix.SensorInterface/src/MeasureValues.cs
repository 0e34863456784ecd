namespace DrabeLix.SensorInterface;

/// <summary><para>The base class for all measure values provided by the
/// sensor.</para><para>Don't transport all properties of this class, like
/// <see cref="Spectrum"/>, electronically! This will lead to severe
/// performance problems.</para></summary>
public record MeasureValue
{
    /// <summary>
    /// Protected rather than a property, so record equality and ToString ignore it; only the
    /// derived records' own timestamp parameters take part.
    /// </summary>
    protected DateTimeOffset Dt;

    /// <param name="dt">The time associated with the value</param>
    protected MeasureValue(DateTimeOffset dt)
    {
        // Derived records pass their own period end time here, so for FValue and Tick this equals
        // FValueTo or TickTo.
        Dt = dt;
    }
}

/// <summary>Object for transporting a single timestamped F value across the
/// network</summary>
/// <param name="FValueTo">The timestamp associated with the F value. Equal to
/// the ending time of the period the value covers.</param>
/// <param name="LFA">F value with A-broadband</param>
/// <param name="LFC">F value with C-broadband</param>
/// <param name="LFZ">F value with Z-broadband</param>
/// <param name="LFSpectrum">Spectrum data for F value. Its availability
/// depends on the capabilities of the sensor.</param>
public record FValue(
    DateTimeOffset FValueTo,
    decimal LFA,
    decimal LFC,
    decimal LFZ,
    decimal[] LFSpectrum) : MeasureValue(FValueTo)
{
}

/// <summary>Object for transporting an Leq 1-s tick and a Max F tick across the
/// network in the same message.</summary>
/// <param name="TickTo">The timestamp associated with the tick. Equal to the
/// ending time of the period the tick covers.</param>
/// <param name="State">The full state flags for the sensor at the tick's
/// ending time</param>
/// <param name="Leq1sA">Leq1s A-broadband</param>
/// <param name="Leq1sC">Leq1s C-broadband</param>
/// <param name="Leq1sZ">Leq1s Z-broadband</param>
/// <param name="MaxFA">Max F A-broadband</param>
/// <param name="MaxFC">Max F C-broadband</param>
/// <param name="MaxFZ">Max F Z-broadband</param>
/// <param name="Leq1sSpectrum">Spectrum for Leq1s</param>
/// <param name="MaxFSpectrum">Spectrum for Max F</param>
public record Tick(
    DateTimeOffset TickTo,
    StateFlags State,
    decimal Leq1sA,
    decimal Leq1sC,
    decimal Leq1sZ,
    decimal MaxFA,
    decimal MaxFC,
    decimal MaxFZ,
    decimal[] Leq1sSpectrum,
    decimal[] MaxFSpectrum) : MeasureValue(TickTo)
{
}
