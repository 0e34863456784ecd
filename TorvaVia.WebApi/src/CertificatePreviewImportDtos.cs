namespace TorvaVia.WebApi;

/// <summary>Leveler certificate ← SHA-256 fingerprint.</summary>
public record CertificateDto(string CertificateSha256);

/// <summary>Preview of the Leq levels (A, C, Z) of one measurement.</summary>
public record PreviewDto(decimal? LeqA, decimal? LeqC, decimal? LeqZ);

/// <summary>One measurement to import — id, name, number of days and whether it exists already.</summary>
public record ImportPeekDto(Guid Id, string Name, int DayCount, bool Exists);
