using BRABELIX.Data.Repositories;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma conta do painel de caixas na data do corte. Traz o saldo lançado e o saldo que a
/// instituição informou, com a diferença entre os dois. Traz também a situação, o selo de
/// conciliação e a data até a qual o selo se sustenta.
/// </summary>
public sealed record ContaNoCorte(
    long ContaId,
    string Conta,
    string Moeda,
    decimal SaldoNoCorte,
    decimal? SaldoDaInstituicaoNoCorte,
    decimal? Diferenca,
    string InformadoEm,
    string Situacao,
    SeloDeConciliacao Selo,
    string SeloQuebrado,
    string DataSelavel);
