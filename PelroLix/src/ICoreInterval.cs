/*
 * Describes one measured interval: its levels, its spectra and the signature fields that the
 * verification checker uses.
 */
namespace PelroLix;

public interface ICoreInterval
{
    public DateTimeOffset IntervalTo { get; }
    public int SecondsIntegrated { get; }

    public int StateValue { get; }
    public decimal LeqA { get; }
    public decimal LeqC { get; }
    public decimal LeqZ { get; }
    public decimal MaxFA { get; }
    public decimal MaxFC { get; }
    public decimal MaxFZ { get; }
    public decimal[] LeqSpectrum { get; }
    public decimal[] MaxFSpectrum { get; }

    public int SignatureBlockNumber { get; }
    /// <summary>
    /// The checker reads this as the interval's 1-based position within its signed block, and
    /// checks Signature over positions one through this one.
    /// </summary>
    public int IntervalsInSignature { get; }
    public byte[] Signature { get; }

    public ICoreInterval CloneWithOffsets(decimal offsetA, decimal offsetC, decimal offsetZ);
    public void WriteSignedBytesTo(Span<byte> target);
}
