/*
 * Immutable positional records with value equality carry decimal amounts between calculation code;
 * PosicaoExteriorPorCusto nests a read-only list of AlienacaoExteriorApurada entries beside its
 * quantity and cost totals.
 */
using System.Collections.Generic;

namespace BRABELIX.Contracts;

/// <summary>
/// PerdaACompensar defaults to zero, so callers passing only five arguments get 0m for it.
/// </summary>
public sealed record ResultadoExterior(
    decimal GanhoBrl,
    decimal Credito,
    decimal Imposto,
    decimal CamadaPrincipal,
    decimal CamadaLucro,
    decimal PerdaACompensar = 0m);

public sealed record MovimentoExterior(string Tipo, string Data, decimal Quantidade, decimal ValorBrl);

public sealed record AlienacaoExteriorApurada(
    string Data,
    decimal Quantidade,
    decimal ValorBrl,
    decimal CustoBrl,
    decimal GanhoBrl);

public sealed record PosicaoExteriorPorCusto(
    decimal Quantidade,
    decimal CustoBrl,
    decimal CustoMedioBrl,
    IReadOnlyList<AlienacaoExteriorApurada> Alienacoes,
    decimal GanhoRealizadoBrl);
