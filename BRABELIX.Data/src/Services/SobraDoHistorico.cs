namespace BRABELIX.Data.Services;

/// <summary>
/// Aceite sacado do historico da conta: quanto o cliente arrecada
/// e gasta por mes, medido a partir do que ele proprio ja lancou.
///
/// Conta-se disciplina, nao renda: <see cref="MediaMensal"/> pode sair negativa
/// (gasta mais do que recebe), e isso tem que aparecer como deficit, nao esconder.
/// </summary>
public sealed record SobraDoHistorico(
    decimal Receita,
    decimal Despesa,
    int Meses,
    string PrimeiraCompetencia,
    string UltimaCompetencia)
{
    /// <summary>Sobra media por mes do periodo. Negativa = a conta roda no vermelho.</summary>
    public decimal? MediaMensal => Meses == 0
        ? null
        : Math.Round((Receita - Despesa) / Meses, 2, MidpointRounding.AwayFromZero);
}
