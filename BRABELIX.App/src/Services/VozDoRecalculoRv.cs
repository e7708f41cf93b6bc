using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;
namespace BRABELIX.App.Services;
/// <summary>O aviso do recálculo da apuração da renda variável depois de uma mudança.</summary>
public static class VozDoRecalculoRv
{
    /// <summary>O aviso do recálculo a partir do ano e do mês da data, precedido de um espaço, ou vazio se a data não serve ou se não há aviso.</summary>
    public static string Apos(SqliteConnection conn, string dataIso)
    {
        if (dataIso == null || dataIso.Length < 7) return "";
        // Year and month are read from fixed positions, so "2024-03-15" gives 2024 and 3; any
        // non-numeric part yields no notice.
        if (!int.TryParse(dataIso[..4], out var ano) || !int.TryParse(dataIso[5..7], out var mes)) return "";
        var corr = new RecalculoDeApuracaoRv(conn).AposMudanca(ano, mes);
        // The leading space lets callers append the notice directly to another message.
        return corr == null ? "" : " " + corr;
    }
}
