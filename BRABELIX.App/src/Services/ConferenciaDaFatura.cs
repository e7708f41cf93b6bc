namespace BRABELIX.App.Services;

/// <summary>
/// Confere uma fatura: o total que veio da instituição contra o total
/// registrado no BRABELIX.
/// </summary>
public sealed record ConferenciaDaFatura(
    string Id, string FechamentoIso, string VencimentoIso,
    decimal TotalDaInstituicao, decimal NoBrabelix, int Linhas)
{
    /// <summary>Diferença em reais (instituição menos BRABELIX). Zero quando bate.</summary>
    public decimal Diferenca => Math.Round(TotalDaInstituicao - NoBrabelix, 2);
}
