using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BRABELIX.Vocabulario;

namespace BRABELIX.Data.Services;

/// <summary>
/// A Mudança Programada — a decisão de VIDA do usuário no futuro que o retrato atual não conhece
/// ("daqui a dois anos eu paro de fumar e sobra isso"). A despesa e a renda MUDAM de um ano em diante.
/// </summary>
/// <param name="Rotulo">O que é, como o usuário o nomearia.</param>
/// <param name="AjustePorAno">
/// Quanto mudou, ano a ano a partir do primeiro: o valor DAQUELE ano. Vazia não mexe em nada.
/// O último valor cobre tudo que vier depois.
/// </param>
/// <param name="Saiu">
/// Ano a ano: <c>true</c> SOME do despesismo a partir daquele ano; o último valor cobre tudo que
/// vier depois.
/// </param>
/// <param name="SaiDaDespesaAnual">
/// O fluxo anual do lançamento que SAI do despesismo, em valor de HOJE.
/// </param>
public sealed record MudancaProgramada(
    string Rotulo,
    IReadOnlyList<decimal> AjustePorAno,
    IReadOnlyList<bool> Saiu,
    decimal SaiDaDespesaAnual)
{
    /// <summary>O ajuste daquele ANO do horizonte (1-indexado) — o último cobre tudo que vier depois.</summary>
    public decimal AjusteNoAno(int t) =>
        AjustePorAno.Count == 0 ? 0m : AjustePorAno[Math.Clamp(t - 1, 0, AjustePorAno.Count - 1)];

    /// <summary>Se a mudança SAI do despesismo naquele ano (o último ano cobre tudo que vier depois).</summary>
    public bool SaiuNoAno(int t) => Saiu.Count > 0 && Saiu[Math.Clamp(t - 1, 0, Saiu.Count - 1)];
}

/// <summary>
/// O que o livro TEM e NÃO entra na projeção — lançamento SEM categoria, de SINAL CONTRÁRIO
/// à categoria, ou com data impossível —, e A SOMA DO QUE FICOU DE FORA.
/// </summary>
public sealed record ForaDoHistorico(
    int SemCategoria,
    decimal SomaSemCategoria,
    int DataImpossivel,
    int SinalContrario,
    decimal SomaSinalContrario)
{
    /// <summary>O que ficou de fora, somando os três motivos.</summary>
    public int Total => SemCategoria + DataImpossivel + SinalContrario;

    /// <summary>
    /// Relies on the three counts being zero or more.
    /// </summary>
    public bool TemAlgo => Total > 0;

    /// <summary>
    /// A frase que leva "do seu histórico", quando há algo de fora; null quando fecha tudo.
    /// </summary>
    public string? Frase(CultureInfo br)
    {
        // Returning early keeps callers from showing a sentence with an empty list after the colon
        // when nothing was left out.
        if (!TemAlgo) return null;
        var pedacos = new List<string>();
        // Only the reasons with a positive count become pieces. Impossible dates carry no sum, so
        // only the other two show an amount, formatted with the given culture.
        if (SemCategoria > 0)
            pedacos.Add($"{Plural.De(SemCategoria, "lançamento", "lançamentos")} SEM CATEGORIA " +
                        $"({SomaSemCategoria.ToString("N2", br)} em módulo)");
        // The pieces list opposite sign before impossible date, and the hints below keep that same
        // order.
        if (SinalContrario > 0)
            pedacos.Add($"{Plural.De(SinalContrario, "lançamento", "lançamentos")} de sinal contrário " +
                        $"à categoria — estorno ou devolução " +
                        $"({SomaSinalContrario.ToString("N2", br)} em módulo)");
        if (DataImpossivel > 0)
            pedacos.Add($"{Plural.De(DataImpossivel, "lançamento", "lançamentos")} com data impossível");
        // The head count is Total, so it always matches the pieces listed. For example, 2 without
        // category and 1 with an impossible date give a count of 3 over two pieces joined by "; ".
        // A hint is appended only for a reason whose count is positive.
        return $"{Plural.De(Total, "lançamento", "lançamentos")} do seu histórico NÃO entram nesta projeção: " +
               $"{string.Join("; ", pedacos)}. Eles não somam nem na despesa-alvo nem no aporte. " +
               (SemCategoria > 0
                   ? "Os sem categoria: classifique-os em «Lançamentos › Extrato e lançamentos». "
                   : "") +
               (SinalContrario > 0
                   ? "Os de sinal contrário: confira se são estorno ou devolução — se a categoria " +
                     "estiver errada, corrija-a. "
                   : "") +
               (DataImpossivel > 0
                   ? "Os de data impossível: corrija a data no extrato. "
                   : "") +
               "Assim os números saem do seu dado inteiro.";
    }

    /// <summary>
    /// With every count at zero, TemAlgo is false and Frase returns null.
    /// </summary>
    public static readonly ForaDoHistorico Nada = new(0, 0, 0, 0, 0);
}

/// <summary>
/// Um ano da simulação, com o patrimônio nominal e real, o aporte do ano e a despesa-alvo nominal.
/// </summary>
public sealed record AnoProjetado(
    int Ano,
    decimal Nominal,
    decimal Real,
    decimal AporteDoAno,
    decimal DespesaAlvoNominal);

/// <summary>
/// A projeção COMPLETA. O que é indeterminado fica nulo.
/// </summary>
public sealed record Projecao(
    IReadOnlyList<AnoProjetado> Anos,
    decimal NumeroFire,
    decimal TaxaDeRetirada,
    int? AnoDoMarco,
    decimal? FaltaNoHorizonte,
    SeedDaProjecao Seed,
    decimal RetornoAnual,
    bool AlvoConhecido,
    int? AnoQuePerdeuOAlvo = null)
{
    /// <summary>Soma do aporte ao longo dos anos.</summary>
    public decimal TotalAportado => Anos.Sum(a => a.AporteDoAno);
}
