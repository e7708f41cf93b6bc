namespace BRABELIX.Data.Services;

/// <summary>O que a decisão produziu à vista: ou a perna que segurou a posição, ou nada.</summary>
public sealed record PernaGarantida(long LancamentoId, bool JaExistia, string DataIso, decimal Valor);
