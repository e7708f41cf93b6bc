/*
 * Immutable records pairing one crypto scenario's inputs with its result: gain, tax, exemption
 * flag, DARF flag and new-lot cost base.
 */
namespace BRABELIX.Contracts;

public sealed record CenarioCripto(
    M07Custodia Custodia,
    M07Operacao Operacao,
    decimal VolumeAlienacoesMes,
    M07TipoAtivo TipoAtivo,
    bool RecebimentoRenda,
    decimal CustoMedio,
    string Caso = "");

public sealed record ResultadoCripto(
    decimal Ganho,
    decimal Imposto,
    bool Isento,
    bool GeraDarf4600,
    decimal CustoBaseNovoLote);
