/*
 * Records that carry fixed-income events into the check and carry its per-date breakdown and
 * verdict back out.
 */
namespace BRABELIX.Motores;

// SituacaoDaConferencia stands in SituacaoDaConferencia.cs (SemRetencao first, the default).

public sealed record EventoDaRendaFixa(string Tipo, DateOnly Data, decimal Valor);

public sealed record RetencaoConferida(DateOnly Data, int Dias, decimal Aliquota, decimal Base, decimal PelaTabela);

public sealed record ConferenciaDaRendaFixa(
    SituacaoDaConferencia Situacao,
    int DiasAteHoje,
    decimal AliquotaHoje,
    IReadOnlyList<RetencaoConferida> Retencoes,
    decimal PelaTabela,
    decimal Informado,
    decimal Tolerancia)
{
    /// <summary>
    /// Positive when the reported withholding exceeds the table amount.
    /// </summary>
    public decimal Diferenca => Informado - PelaTabela;
}
