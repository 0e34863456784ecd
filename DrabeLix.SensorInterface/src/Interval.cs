/*
 * Holds one interval's integrated levels, spectra and signature details as a measure value, and
 * packs its level fields into a fixed 136-byte little-endian layout. Each value is multiplied by
 * ten and cast to a 16-bit integer.
 */
using System.Buffers.Binary;

namespace DrabeLix.SensorInterface
{
    public record Interval(DateTimeOffset IntervalTo, int SecondsIntegrated, StateFlags State, decimal LeqA, decimal LeqC, decimal LeqZ, decimal MaxFA, decimal MaxFC, decimal MaxFZ, decimal[] LeqSpectrum, decimal[] MaxFSpectrum, int SignatureBlockNumber, int IntervalsInSignature, byte[] Signature) : MeasureValue(IntervalTo)
    {
        public const int SignedBytesLength = 136;
        public const int DefaultSignedBytesBlockLength = 2040;
        
        public void WriteSignedBytesTo(Span<byte> target)
        {
            // The full length is checked first so that no slice fails partway through; bytes
            // beyond 136 are left untouched.
            if (target.Length < SignedBytesLength)
            {
                throw new ArgumentException(nameof(target) + " too small. Should be minimum " + SignedBytesLength + " bytes.");
            }
            // The decimal-to-short cast truncates, so 65.37 becomes 653. Results outside the short
            // range throw OverflowException.
            BinaryPrimitives.WriteInt16LittleEndian(target.Slice(0, 2), (short)(LeqA * 10));
            BinaryPrimitives.WriteInt16LittleEndian(target.Slice(2, 2), (short)(LeqC * 10));
            BinaryPrimitives.WriteInt16LittleEndian(target.Slice(4, 2), (short)(LeqZ * 10));
            BinaryPrimitives.WriteInt16LittleEndian(target.Slice(6, 2), (short)(MaxFA * 10));
            BinaryPrimitives.WriteInt16LittleEndian(target.Slice(8, 2), (short)(MaxFC * 10));
            BinaryPrimitives.WriteInt16LittleEndian(target.Slice(10, 2), (short)(MaxFZ * 10));
            // The 31 Leq bands fill offsets 12 to 73. The MaxF bands then fill offsets 74 to 135.
            // Arrays shorter than 31 throw.
            for (int i = 0; i < 31; i++)
            {
                int offset = 12 + 2 * i;
                BinaryPrimitives.WriteInt16LittleEndian(target.Slice(offset, 2), (short)(LeqSpectrum[i] * 10));
            }
            for (int i = 0; i < 31; i++)
            {
                int offset = 74 + 2 * i;
                BinaryPrimitives.WriteInt16LittleEndian(target.Slice(offset, 2), (short)(MaxFSpectrum[i] * 10));
            }
        }
    }
}
