using BRABELIX.Contracts;

namespace BRABELIX.App.Services;

public sealed record ComeCotasDoFundo(
    long AplicacaoId,
    string Nome,
    string PrazoFiscal,
    decimal Rendimento,
    CenarioComeCotas Cenario,
    ResultadoComeCotas Resultado,
    string Origem = "pelos rendimentos lançados")
{
    /// <summary>
    /// True only when PrazoFiscal is exactly "longo"; the comparison is case-sensitive, so any
    /// other text counts as not long.
    /// </summary>
    public bool Longo => PrazoFiscal == "longo";

    public decimal Imposto => Resultado.Imposto;
}

/// <summary>
/// O confronto entre o imposto retido declarado no informe e o imposto apurado pelo motor.
/// </summary>
public sealed record ConfrontoDoInforme(long AplicacaoId, string Fundo, decimal Retido, decimal Apurado)
{
    /// <summary>
    /// Positive when the computed tax exceeds the reported one; for example, Apurado 120 and Retido
    /// 100 give 20.
    /// </summary>
    public decimal Diferenca => Apurado - Retido;
}
