/*
 * Holds the signature check result as two flags, copied one-to-one to and from the domain
 * SignatureVerificationInfo.
 */
using PelroLix;

namespace TorvaVia.Core.Store.MeasurementDaySummaries;

internal record FileSystemSignatureVerificationInfo(bool AllSignaturesOk, bool SignedWithInvalidCertificate)
{
    public static FileSystemSignatureVerificationInfo FromDomain(SignatureVerificationInfo domain) =>
        new(domain.AllSignaturesOk, domain.SignedWithInvalidCertificate);

    public SignatureVerificationInfo ToDomain() => new(AllSignaturesOk, SignedWithInvalidCertificate);
}
