using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Um mês com venda de renda variável e sem apuração gravada, de um contribuinte (null = sem dono).</summary>
public sealed record MesDeRvPendente(int Ano, int Mes, long? PessoaId)
{
    /// <summary>A competência como a tela mostra: MM/AAAA.</summary>
    public string Competencia => $"{Mes:D2}/{Ano}";
}

/// <summary>
/// Os meses com venda e sem apuração de renda variável gravada, do ano, até o mês anterior ao de hoje
/// (o mês corrente ainda não fechou). A venda é da pessoa dona da conta da operação.
/// </summary>
public static class MesesDeRvPendentes
{
    /// <summary>Os meses pendentes de uma pessoa, ou de todas as vendas no consolidado (pessoa null).</summary>
    public static IReadOnlyList<MesDeRvPendente> DoRecorte(SqliteConnection conn, int ano, long? pessoaId, string? hojeIso)
        => Pendentes(conn, ano, hojeIso, pessoaId is null ? _ => true : p => p == pessoaId, pessoaId is null);

    /// <summary>Os meses pendentes de cada contribuinte que o escopo inclui, cada um no seu CPF.</summary>
    public static IReadOnlyList<MesDeRvPendente> DoEscopo(SqliteConnection conn, int ano, Func<long?, bool> inclui, string? hojeIso)
        => Pendentes(conn, ano, hojeIso, inclui, consolidado: false);

    /// <summary>Os meses por extenso, em ordem: «03/2024, 05/2024 e 07/2024».</summary>
    public static string PorExtenso(IEnumerable<MesDeRvPendente> meses)
    {
        var lista = meses.OrderBy(m => m.Ano).ThenBy(m => m.Mes).Select(m => m.Competencia).Distinct().ToList();
        return lista.Count <= 1 ? string.Join("", lista) : string.Join(", ", lista.Take(lista.Count - 1)) + " e " + lista[^1];
    }

    private static IReadOnlyList<MesDeRvPendente> Pendentes(SqliteConnection conn, int ano, string? hojeIso,
        Func<long?, bool> inclui, bool consolidado)
    {
        var hoje = DateTime.TryParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var h)
            ? h : DateTime.Today;
        // Only closed months count: the current month's sales are assessed when it ends.
        var limite = hoje.Year * 100 + hoje.Month;
        var vendas = conn.Query<(string Mes, long? Pessoa)>(
            "SELECT DISTINCT substr(o.data,1,7), c.pessoa_id FROM operacao o LEFT JOIN conta c ON c.id=o.conta_id " +
            "WHERE o.tipo='venda' AND substr(o.data,1,4)=@ano",
            new { ano = ano.ToString("D4", CultureInfo.InvariantCulture) });
        var gravadas = conn.Query<(long Mes, long? Pessoa)>(
            "SELECT competencia_mes, pessoa_id FROM apuracao WHERE motor='rv' AND competencia_ano=@ano AND competencia_mes IS NOT NULL",
            new { ano }).ToHashSet();
        var pendentes = new List<MesDeRvPendente>();
        foreach (var (mesTxt, pessoa) in vendas)
        {
            if (mesTxt.Length < 7 || !int.TryParse(mesTxt[5..7], out var mes)) continue;
            if (ano * 100 + mes >= limite || !inclui(pessoa)) continue;
            // The consolidated view has one pending month per month, whoever sold in it.
            var dono = consolidado ? null : pessoa;
            if (gravadas.Contains((mes, dono))) continue;
            pendentes.Add(new MesDeRvPendente(ano, mes, dono));
        }
        return pendentes.Distinct().OrderBy(p => p.PessoaId ?? 0).ThenBy(p => p.Mes).ToList();
    }
}
