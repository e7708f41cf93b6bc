namespace BRABELIX.App.Services;

/// <summary>Contagens e valores das três pendências de ligação.</summary>
public sealed record PendenciasDeLigacao(
    int SemCategoriaNemTransferencia, int ARevisar,
    int AportesSemAplicacao, decimal ValorDosAportes,
    int ResgatesSemAplicacao, decimal ValorDosResgates);
