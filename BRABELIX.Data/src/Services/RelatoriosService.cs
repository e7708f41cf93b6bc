/*
 * Immutable records carry report figures: monthly cash-flow totals, spending per category and a
 * summary of uncategorized entries. Every derived property is recomputed from the stored amounts
 * on each read.
 */
namespace BRABELIX.Data.Services;

public sealed record PrevistoDoMes(decimal APagar, decimal AReceber)
{
    public bool TemAlgo => APagar != 0m || AReceber != 0m;
}

public sealed record MesDoFluxo(
    string Competencia,
    decimal Receita,
    decimal Despesa,
    decimal ForaQueSaiu,
    decimal ForaQueEntrou,
    PrevistoDoMes Previsto,
    int Lancamentos,
    decimal DasEmpresas = 0m,
    decimal ParaAsEmpresas = 0m,
    decimal ParaOsSocios = 0m,
    decimal DosSocios = 0m,
    decimal Aberturas = 0m,
    decimal ContrapartidaDaPlanilha = 0m)
{
    /// <summary>
    /// True only when the month has entries and an opening amount, while the receipt, expense,
    /// outside and sheet-counterpart amounts are all zero; the company and partner amounts are not
    /// checked.
    /// </summary>
    public bool SoAbertura =>
        TemDado && Aberturas != 0m && Receita == 0m && Despesa == 0m &&
        ForaQueSaiu == 0m && ForaQueEntrou == 0m && ContrapartidaDaPlanilha == 0m;

    public decimal ReceitaSemAsEmpresas => Receita - DasEmpresas;

    public decimal Resultado => Receita - Despesa;

    public decimal ForaDoConsumo => ForaQueSaiu - ForaQueEntrou;

    public decimal ForaQueAndou => ForaQueSaiu + ForaQueEntrou;

    public bool ForaTemAlgo => ForaQueSaiu != 0m || ForaQueEntrou != 0m;

    /// <summary>
    /// For example, Receita 100, Despesa 40, ForaQueSaiu 30, ForaQueEntrou 10 and Contrapartida 5
    /// give 100 - 40 - 20 + 5 = 45.
    /// </summary>
    public decimal Movimento => Receita - Despesa - ForaDoConsumo + ContrapartidaDaPlanilha;

    public bool TemDado => Lancamentos > 0;
}

public sealed record GastoDaCategoria(long CategoriaId, string Nome, decimal Valor, int Lancamentos)
{
    /// <summary>
    /// Not computed from Valor here; it stays 0 unless set in an initializer.
    /// </summary>
    public decimal Fatia { get; init; }
}

public sealed record SemCategoriaResumo(
    int Quantos,
    decimal Saiu,
    decimal Entrou,
    string De,
    string Ate,
    long? ContaMaisFrequente = null)
{
    public bool Tem => Quantos > 0;
}
