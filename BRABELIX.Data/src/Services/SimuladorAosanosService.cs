
namespace BRABELIX.Data.Services;

/// <summary>Os percentis de um ano da faixa.</summary>
public sealed record FaixaDoAno(int Ano, decimal P10, decimal P25, decimal P50, decimal P75, decimal P90);

/// <summary>
/// O quadro inteiro de uma rodada: as faixas de cada ano e os parâmetros com que ela rodou.
/// O número do arrasto não é guardado: sai do que já está aqui.
/// </summary>
public sealed record Simulacao(
    IReadOnlyList<FaixaDoAno> Anos,
    decimal NumeroFire,
    bool AlvoConhecido,
    decimal ProporcaoQueAlcanca,
    decimal ProporcaoQueTerminaAcima,
    int Cenarios,
    int Semente,
    decimal VolatilidadeAnual,
    decimal RetornoAnual,
    decimal TaxaDeRetirada,
    SeedDaProjecao Seed)
{
    /// <summary>A última faixa, que é a que o arrasto compara.</summary>
    public FaixaDoAno Fim => Anos[Anos.Count - 1];

    /// <summary>Volatilidade zero é a faixa da determinística; nada do que depende da dispersão vale aí.</summary>
    public bool FaixaColapsada => VolatilidadeAnual == 0;

    /// <summary>
    /// O quanto a mediana do final desvia da conta em linha reta: positivo, a carteira termina
    /// abaixo do que a determinística prometia. <c>null</c> quando a determinística é zero ou
    /// negativa.
    /// </summary>
    public decimal? ArrastoSobre(decimal deterministicaNoFim) =>
        deterministicaNoFim <= 0 ? null : (deterministicaNoFim - Fim.P50) / deterministicaNoFim;
}
