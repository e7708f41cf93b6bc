using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Os filtros da grade de operações: o mês e a conta (corretora) das operações.</summary>
public static class GradeDeOperacoes
{
    /// <summary>
    /// O filtro em vigor: o mês (<c>aaaa-mm</c>, nulo = todos) e, quando <paramref name="FiltraConta"/>,
    /// a conta — nula é a das operações sem conta.
    /// </summary>
    public sealed record Filtro(string? Mes, bool FiltraConta, long? ContaId)
    {
        public bool Ligado => Mes is not null || FiltraConta;
    }

    /// <summary>A linha passa no filtro: o mês da data e a conta; o evento do ativo (sem conta) só responde ao mês.</summary>
    public static bool Passa(Filtro filtro, string dataIso, long? contaId, bool ehEvento) =>
        (filtro.Mes is null || dataIso.StartsWith(filtro.Mes, StringComparison.Ordinal))
        && (!filtro.FiltraConta || ehEvento || contaId == filtro.ContaId);

    /// <summary>Os meses com operação, do mais recente ao mais antigo.</summary>
    public static IReadOnlyList<string> MesesComOperacao(SqliteConnection conn) =>
        conn.Query<string>("SELECT DISTINCT substr(data,1,7) FROM operacao WHERE length(data) >= 7 ORDER BY 1 DESC").ToList();

    /// <summary>O mês como a tela o mostra: «03/2024».</summary>
    public static string MesNaTela(string mesIso) =>
        mesIso.Length >= 7 ? $"{mesIso[5..7]}/{mesIso[..4]}" : mesIso;

    /// <summary>As contas com operação, por nome; as operações sem conta entram ao fim, como «sem conta».</summary>
    public static IReadOnlyList<(long? Id, string Nome)> CorretorasComOperacao(SqliteConnection conn)
    {
        var contas = conn.Query<(long Id, string Nome)>(
                "SELECT DISTINCT c.id, c.nome FROM operacao o JOIN conta c ON c.id = o.conta_id ORDER BY c.nome")
            .Select(c => ((long?)c.Id, c.Nome)).ToList();
        if (conn.ExecuteScalar<long>("SELECT count(*) FROM operacao WHERE conta_id IS NULL") > 0)
            contas.Add((null, "sem conta"));
        return contas;
    }
}
