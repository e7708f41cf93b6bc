using System.Text.Json;
using BRABELIX.Data;
using BRABELIX.Motores;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

// A linha de uma Pessoa Jurídica no mês apurado: o cálculo do motor (cenário + resultado) e o valor que entrou no desfecho.
// Os recortes pré-2026 e o IRRF informado ficam no próprio cenário.
public sealed record DistribuicaoDaPj(
    long PjId,
    string Nome,
    decimal ValorNoMes,
    bool EstoquePre2026,
    decimal IrrfInformado,
    Contracts.CenarioDividendoPJ Cenario,
    Contracts.ResultadoDividendoPJ Resultado)
{
    // O IRRF da linha é o IRRF informado para esta PJ.
    public decimal Irrf => IrrfInformado;

    // Sem IRRF informado numa PJ em que há retenção no mês — o desfecho aponta, não inventa.
    public bool Alerta => Resultado.RetencaoNoMes && IrrfInformado == 0;

    // O declarante é opcional.
    public long? PessoaId { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so a line without a declarant still renders; test
    /// SemDeclarante, not this text, to know it is missing.
    /// </summary>
    public string Declarante { get; init; } = "";
    /// <summary>
    /// Only the absent id counts as no declarant, even when a name is set.
    /// </summary>
    public bool SemDeclarante => PessoaId == null;
}

// A apuração do mês em que a distribuição cai. Sem distribuição, sem IRRF.
public sealed record ApuracaoDividendoMes(int Ano, int Mes, IReadOnlyList<DistribuicaoDaPj> Pjs)
{
    /// <summary>
    /// An empty list is the only signal that nothing was paid this month; IrrfTotal is then zero
    /// because Sum over no items is zero.
    /// </summary>
    public bool SemDistribuicao => Pjs.Count == 0;

    // A soma do IRRF informado de cada PJ do mês.
    public decimal IrrfTotal => Pjs.Sum(p => p.Irrf);
}
