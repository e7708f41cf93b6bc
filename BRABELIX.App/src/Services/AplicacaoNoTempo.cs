using Dapper;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Uma aplicação financeira com suas datas, o valor resgatável, o saldo e a conta a que pertence.
/// </summary>
public sealed record AplicacaoNoTempo(long Id, string Nome, string Classe, string Tipo,
    string DataAplicacao, string? Vencimento, string? CarenciaAte, decimal? Resgatavel, decimal Saldo,
    long? ContaId)
{
    /// <summary>A <see cref="SituacaoDeResgate"/> que a liquidez da aplicação dá na data informada.</summary>
    public SituacaoDeResgate Situacao(string hojeIso) =>
        PainelDeAplicacoes.LiquidezDe(Classe, Tipo, Vencimento, CarenciaAte, Resgatavel, Saldo, hojeIso);
}
