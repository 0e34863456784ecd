/*
 * Verifies RSA PKCS#1 SHA-1 signatures over interval data signed in blocks of up to 15 intervals,
 * each contributing 136 bytes. The static VerifyIntervals sorts a whole set by IntervalTo and
 * fills a shared buffer slot by slot through addIntervalToBlock. Whenever the block number rises
 * or the input ends, verifyFinishedBlock checks the block's last signature and records a
 * CheckedBlock. An instance instead takes intervals one at a time through RegisterInterval,
 * verifying each on arrival and closing the previous block when a higher block number appears; its
 * buffer, open list and last result persist between calls. Both paths also flag intervals dated
 * after the certificate's NotAfter.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PelroLix.Verification;

public class IntervalSignatureChecker
{
    private const int IntervalV1SignedBytesLength = 136;
    /// <summary>
    /// 136 × 15 = 2040 bytes, the buffer size for one full block.
    /// </summary>
    private const int IntervalV1DefaultSignedBytesBlockLength =
        IntervalV1SignedBytesLength * 15;

    private readonly X509Certificate2? _certificate;
    /// <summary>
    /// Intervals of the block still being filled; it is cleared when a higher block number arrives.
    /// </summary>
    private readonly List<ICoreInterval> _openBlockIntervals = new();
    /// <summary>
    /// Holds closed blocks only, so the block holding the latest interval is never in ResultBlocks.
    /// </summary>
    private readonly List<CheckedBlock> _results = new();

    private readonly RSA? _rsa;
    /// <summary>
    /// Reused for every block; slot n holds the signed bytes of the interval at position n.
    /// </summary>
    private readonly byte[] _verifyBuffer = new byte[IntervalV1DefaultSignedBytesBlockLength];
    /// <summary>
    /// Result for the most recent interval, which becomes the block's result when the block closes,
    /// because its signature covers every earlier slot.
    /// </summary>
    private bool _lastVerifyResult;
    private ICoreInterval? _lastRegisteredInterval;

    public IEnumerable<CheckedBlock> ResultBlocks => _results;
    /// <summary>
    /// True while no block has closed yet, since All over an empty list is true.
    /// </summary>
    public bool OverallResult => _results.All(v => v.SignatureOk);

    public IntervalSignatureChecker(X509Certificate2 sensorCertificate)
    {
        // A null certificate leaves the checker unconfigured, so RegisterInterval reports every
        // interval as unverified; a certificate without an RSA key throws.
        if (sensorCertificate != null)
        {
            _certificate = sensorCertificate;
            _rsa = _certificate.GetRSAPublicKey()
                ?? throw new ArgumentException("Unable to load public key from supplied certificate.");
        }
    }

    /// <summary>
    /// Registers an interval and performs verification on the signature.
    /// <br/>
    /// NOTE: Intervals must be passed in in order from oldest to latest. Passing an interval which is older than a previously processed
    /// interval is not supported and throws an exception.
    /// </summary>
    public SingleIntervalVerificationResult RegisterInterval(ICoreInterval interval)
    {
        if (_certificate == null || _rsa == null)
        {
            return new SingleIntervalVerificationResult(false, false);
        }

        // Equal IntervalTo values pass; on the first call the null-conditional yields null and the
        // comparison is false.
        if (_lastRegisteredInterval?.IntervalTo > interval.IntervalTo)
        {
            throw new InvalidOperationException("Registering a 'late arrived' interval is not supported. Intervals must be passed in order.");
        }

        // IntervalsInSignature must be 1 to 15: position 3 gives start 272 and bytes 272 to 408,
        // while 0 or anything above 15 leaves the 2040-byte buffer and throws on slicing.
        var startIndex = (interval.IntervalsInSignature - 1) * IntervalV1SignedBytesLength;
        // False on the first call, as comparing with null is false, so the first interval only
        // opens a block.
        if (interval.SignatureBlockNumber > _lastRegisteredInterval?.SignatureBlockNumber)
        {
            var firstIntervalInBlock = _openBlockIntervals.MinBy(r => r.IntervalTo)
                ?? throw new InvalidOperationException("Earliest block interval cannot be determined.");
            // The block starts at the first interval's end minus its integration time, e.g.
            // 12:01:00 with 60 seconds gives 12:00:00.
            var blockFrom = firstIntervalInBlock.IntervalTo.AddSeconds(-firstIntervalInBlock.SecondsIntegrated);
            // Expiry of a closed block is judged by its last interval.
            var expiredCertificate = WasSignedWithExpiredCertificate(_openBlockIntervals.Last(), _certificate);
            var checkedBlock = new CheckedBlock(
                _openBlockIntervals.Count,
                blockFrom,
                _openBlockIntervals.Max(t => t.IntervalTo),
                _lastVerifyResult,
                expiredCertificate
            );
            _results.Add(checkedBlock);

            // Zeroing keeps bytes of the finished block out of the next block's signed data.
            Array.Clear(_verifyBuffer);
            _openBlockIntervals.Clear();
        }

        var verifyBufferSpan = _verifyBuffer.AsSpan();
        interval.WriteSignedBytesTo(verifyBufferSpan[startIndex..(startIndex + IntervalV1SignedBytesLength)]);
        // Only slots up to this interval's position are verified, so each interval checks the
        // prefix its own signature covers.
        var dataSpan = verifyBufferSpan[..(interval.IntervalsInSignature * IntervalV1SignedBytesLength)];

        var verifyResult = _rsa.VerifyData(dataSpan, interval.Signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);

        _openBlockIntervals.Add(interval);
        _lastRegisteredInterval = interval;
        _lastVerifyResult = verifyResult;

        var signedWithExpiredCertificate = WasSignedWithExpiredCertificate(interval, _certificate);
        return new SingleIntervalVerificationResult(verifyResult, signedWithExpiredCertificate);
    }

    /// <summary>
    /// Verifies a list of intervals from one certificate. All intervals must have been signed by the specific sensor with
    /// the given certificate.
    /// </summary>
    /// <param name="sensorCertificate">The certificate of the sensor which was used while gathering the interval data.</param>
    /// <param name="intervals">
    /// The intervals which should be verified. Intervals should be passed in chronological order from oldest to latest.
    /// </param>
    /// <returns>A verification result which contains detailed information about the verification process.</returns>
    /// <exception cref="ArgumentException">Thrown when the public key cannot be loaded from the sensor certificate.</exception>
    public static VerificationResult VerifyIntervals(X509Certificate2 sensorCertificate, IEnumerable<ICoreInterval> intervals)
    {
        var rsa = sensorCertificate.GetRSAPublicKey()
            ?? throw new ArgumentException("Unable to load public key from supplied certificate.");
        // Block boundaries are found only where the block number rises between sorted neighbours;
        // an empty input yields no blocks and an OverallResult of true.
        var ordered = intervals.OrderBy(i => i.IntervalTo).ToArray();

        // Allocate a buffer with room for an entire, signed block.
        var verifyBuffer = new byte[IntervalV1DefaultSignedBytesBlockLength].AsSpan();

        var checkedBlocks = new List<CheckedBlock>();
        var openBlockIntervals = new List<ICoreInterval>();

        for (var idx = 0; idx < ordered.Length; idx++)
        {
            var isLastInterval = idx == ordered.Length - 1;
            var interval = ordered[idx];
            var previousInterval = idx > 0 ? ordered[idx - 1] : null;
            var hasPreviousInterval = previousInterval != null;

            var isStartOfTheNextBlock = hasPreviousInterval
                && previousInterval!.SignatureBlockNumber < interval.SignatureBlockNumber;

            if (isLastInterval || isStartOfTheNextBlock)
            {
                // Boundary in mid-sequence: close the previous block, then start the new one with
                // this interval.
                if (!isLastInterval && isStartOfTheNextBlock)
                {
                    verifyFinishedBlock(verifyBuffer, rsa, openBlockIntervals, sensorCertificate, checkedBlocks);
                    addIntervalToBlock(interval, verifyBuffer, openBlockIntervals);
                }

                // The last interval opens a new block: close the previous block, then verify the
                // one-interval block at once.
                if (isLastInterval && isStartOfTheNextBlock)
                {
                    verifyFinishedBlock(verifyBuffer, rsa, openBlockIntervals, sensorCertificate, checkedBlocks);
                    addIntervalToBlock(interval, verifyBuffer, openBlockIntervals);
                    verifyFinishedBlock(verifyBuffer, rsa, openBlockIntervals, sensorCertificate, checkedBlocks);
                }

                // The last interval belongs to the current block, including a single-interval
                // input: add it, then verify.
                if (isLastInterval && !isStartOfTheNextBlock)
                {
                    addIntervalToBlock(interval, verifyBuffer, openBlockIntervals);
                    verifyFinishedBlock(verifyBuffer, rsa, openBlockIntervals, sensorCertificate, checkedBlocks);
                }
            }
            else
            {
                addIntervalToBlock(interval, verifyBuffer, openBlockIntervals);
            }
        }

        return new VerificationResult(checkedBlocks);
    }

    private static bool WasSignedWithExpiredCertificate(ICoreInterval interval, X509Certificate2 certificate)
    {
        // NotAfter is a local DateTime, so IntervalTo is converted to local time before comparing.
        return interval.IntervalTo.LocalDateTime > certificate.NotAfter;
    }

    private static void verifyFinishedBlock(
        Span<byte> verifyBuffer,
        RSA rsa,
        List<ICoreInterval> openBlockIntervals,
        X509Certificate2 sensorCertificate,
        List<CheckedBlock> checkedBlocks)
    {
        var firstIntervalInBlock = openBlockIntervals.First();
        var lastIntervalInBlock = openBlockIntervals.Last();
        // The last interval's signature covers every slot before it; position 15 uses the whole
        // 2040 bytes.
        var dataSpan = verifyBuffer[..(lastIntervalInBlock.IntervalsInSignature * IntervalV1SignedBytesLength)];

        bool verifyResult;
        try
        {
            verifyResult = rsa.VerifyData(dataSpan, lastIntervalInBlock.Signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // A malformed signature counts as a failed block instead of aborting the run.
            verifyResult = false;
        }

        var signedWithExpiredCertificate = WasSignedWithExpiredCertificate(lastIntervalInBlock, sensorCertificate);
        var checkedBlock = new CheckedBlock(
            openBlockIntervals.Count,
            firstIntervalInBlock.IntervalTo.AddSeconds(-firstIntervalInBlock.SecondsIntegrated),
            lastIntervalInBlock.IntervalTo,
            verifyResult,
            signedWithExpiredCertificate
        );
        checkedBlocks.Add(checkedBlock);

        // Clears the caller's buffer and list in place so the next block starts empty.
        verifyBuffer.Clear();
        openBlockIntervals.Clear();
    }

    private static void addIntervalToBlock(ICoreInterval interval, Span<byte> verifyBuffer, List<ICoreInterval> openBlockIntervals)
    {
        openBlockIntervals.Add(interval);

        var startIndex = (interval.IntervalsInSignature - 1) * IntervalV1SignedBytesLength;
        interval.WriteSignedBytesTo(verifyBuffer[startIndex..(startIndex + IntervalV1SignedBytesLength)]);
    }
}


public record SingleIntervalVerificationResult(bool SignatureOk, bool SignedWithExpiredCerificate);

public class VerificationResult
{
    public List<CheckedBlock> CheckedBlocks { get; init; }
    public bool OverallResult => CheckedBlocks.All(v => v.SignatureOk);

    public VerificationResult(List<CheckedBlock> checkedBlocks)
    {
        CheckedBlocks = checkedBlocks;
    }
}

/// <summary>
/// Summary of one verified block; BlockFrom is the first interval's start and BlockTo the latest
/// IntervalTo.
/// </summary>
public record CheckedBlock(
    int IntervalsInBlock,
    DateTimeOffset BlockFrom,
    DateTimeOffset BlockTo,
    bool SignatureOk,
    bool SignedWithExpiredCerificate
);
