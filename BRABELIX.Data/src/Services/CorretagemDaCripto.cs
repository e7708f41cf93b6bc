using System.Globalization;
using System.Text.Json;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// Corretagem de cripto: o lançamento de despesa da corretora no dia carrega a taxa,
/// que é repartida entre as operações de compra e venda do mesmo dia na mesma corretora.
/// </summary>
public static class CorretagemDaCripto
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>O lançamento de despesa do dia é corretagem de cripto (pela descrição).</summary>
    public static bool EhCorretagemDeCripto(string? descricao)
    {
        var d = RegraDeCategoriaRepository.Normalizar(descricao);
        return d.Contains("CORRETAGEM", StringComparison.Ordinal) && d.Contains("CRIPTO", StringComparison.Ordinal);
    }

    /// <summary>
    /// A corretagem que cada operação carrega — rateada pelo valor absoluto dos
    /// lançamentos entre as operações do dia na mesma corretora. Todas as operações
    /// entram no rateio, mas só as sem custos registrados recebem a sua parte.
    /// </summary>
    public static IReadOnlyDictionary<long, decimal> PorOperacao(SqliteConnection conn)
    {
        List<(long Id, string Custos, long ContaId, string Dia, string Valor)> operacoes;
        try
        {
            operacoes = conn.Query<(long Id, string Custos, long ContaId, string Dia, string Valor)>(
                "SELECT o.id, o.custos, l.conta_id, substr(l.data,1,10), l.valor FROM cripto_operacao o " +
                "JOIN lancamento l ON l.id = o.lancamento_id " +
                "WHERE o.tipo IN ('compra','venda') ORDER BY o.id").ToList();
        }
        catch (SqliteException) { return new Dictionary<long, decimal>(); }
        if (operacoes.Count == 0) return new Dictionary<long, decimal>();

        // O débito do resíduo: despesas com a descrição da corretagem do mesmo dia
        // e da mesma corretora.
        var grupos = operacoes.Select(o => (o.ContaId, Dia: o.Dia)).Distinct().ToList();
        // Accounts and days are filtered separately, so pairs with no operation can come back.
        // They are ignored because lookups go by (account, day).
        var contasJson = JsonSerializer.Serialize(grupos.Select(k => k.ContaId).Distinct());
        var diasJson = JsonSerializer.Serialize(grupos.Select(k => k.Dia).Distinct());
        // Expenses are stored as negative values, so negating gives the fee as a positive debit.
        // Non-positive results are discarded. LIKE only prefilters; EhCorretagemDeCripto decides
        // on the normalized text.
        var resto = conn.Query<(long ContaId, string Dia, string Valor, string Descricao)>(
                "SELECT conta_id, substr(data,1,10), valor, descricao FROM lancamento WHERE transferencia_id IS NULL " +
                "AND descricao LIKE '%CORRETAGEM%' AND " + DataCalendario.SqlLente("data") +
                " AND conta_id IN (SELECT value FROM json_each(@contas)) AND substr(data,1,10) IN (SELECT value FROM json_each(@dias))",
                new { contas = contasJson, dias = diasJson })
            .Where(l => EhCorretagemDeCripto(l.Descricao))
            .Select(l => (l.ContaId, l.Dia, Debito: -decimal.Parse(l.Valor, Inv)))
            .Where(l => l.Debito > 0m)
            .GroupBy(l => (l.ContaId, l.Dia))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Debito));

        var porOperacao = new Dictionary<long, decimal>();
        foreach (var grupo in operacoes.GroupBy(o => (o.ContaId, Dia: o.Dia)))
        {
            // A group with no fee debit that day gets no share.
            if (!resto.TryGetValue(grupo.Key, out var residuo)) continue;
            var lista = grupo.ToList();
            // Shares follow absolute amounts. For a fee of 10.00 over amounts 100 and 200, the
            // first share is 3.33 and the last is 10.00 - 3.33 = 6.67.
            var quantidades = lista.Select(o => Math.Abs(decimal.Parse(o.Valor, Inv))).ToList();
            // If the total is zero, every share but the last is zero and the last takes the whole
            // fee.
            var quantidadeTotal = quantidades.Sum();
            decimal atribuida = 0m;
            for (var i = 0; i < lista.Count; i++)
            {
                // A última fatia absorve o arredondamento — soma fecha o débito.
                var parte = i == lista.Count - 1 ? residuo - atribuida
                    : quantidadeTotal == 0m ? 0m
                    : Math.Round(residuo * quantidades[i] / quantidadeTotal, 2, MidpointRounding.AwayFromZero);
                atribuida += parte;
                // Blank costs count as zero.
                var custos = decimal.Parse(string.IsNullOrWhiteSpace(lista[i].Custos) ? "0" : lista[i].Custos, Inv);
                // Operations with recorded costs still take part in the split, but their share is
                // dropped, so the returned shares can sum to less than the day's fee.
                if (custos == 0m && parte > 0m) porOperacao[lista[i].Id] = parte;
            }
        }
        return porOperacao;
    }
}
