namespace TorvaVia.WebApi;

/// <summary>Certifikát levelera ← SHA-256 odtlačok.</summary>
public record CertificateDto(string CertificateSha256);

/// <summary>Náhľad hladín Leq (A, C, Z) jedného merania.</summary>
public record PreviewDto(decimal? LeqA, decimal? LeqC, decimal? LeqZ);

/// <summary>Jedno meranie na import — identifikátor, názov, počet dní a či už existuje.</summary>
public record ImportPeekDto(Guid Id, string Name, int DayCount, bool Exists);
