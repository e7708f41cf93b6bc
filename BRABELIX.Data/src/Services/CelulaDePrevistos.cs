namespace BRABELIX.Data.Services;

/// <param name="TemVencido">Algum previsto da célula já passou do dia sem ser
/// baixado.</param>
public sealed record CelulaDePrevistos(int Quantos, decimal Total, bool TemVencido, bool TemAberto);
