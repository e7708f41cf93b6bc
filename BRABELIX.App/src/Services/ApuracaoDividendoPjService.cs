using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.Contracts;
using BRABELIX.Data.Repositories;
using BRABELIX.Motores;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Apuração do dividendo PJ (DOM-009) de um mês: lê as distribuições registradas
/// (<c>distribuicao_pj</c>) e passa cada uma pelo motor.
///
/// "Registrar é aceitar" (Camada 3 – PJ, principal): absorve todos os eventos possíveis
/// (estoque pré-2026 = Ramo 10; mecânica 2025; DOM-009). A faixa é decidida pelo COMPOSTO,
/// em código — NUNCA pelo motor. Antes de 2026 a distribuição do mês entra só como
/// informação (não há apuração M09 para regra que não existia); o estoque pré-2026 é
/// reconhecido como entrada do anexo "6- Dividendos" e compõe o comparativo do comp(8)
/// na apuração do ano (hoje no cockpit).
/// </summary>
public sealed class ApuracaoDividendoPjService
{
    private readonly SqliteConnection _conn;
    /// <summary>
    /// One motor instance is reused for every scenario of every call.
    /// </summary>
    private readonly DividendoPJMotor _motor = new();

    /// <summary>
    /// The connection is not owned here; it is neither opened nor disposed by this service.
    /// </summary>
    public ApuracaoDividendoPjService(SqliteConnection conn) => _conn = conn;

    /// <summary>Soma tolerante a decimal/double/long vindos do SQLite (colunas em GROUP BY).</summary>
    private static decimal Dinheiro(object? v) => v switch
    {
        null => 0m,
        decimal d => d,
        double db => (decimal)db,
        long l => l,
        _ => decimal.Parse(v.ToString()!, CultureInfo.InvariantCulture)
    };

    /// <param name="declaranteId">
    /// Filtro da lente (Camada 6): só as distribuições de USUFRUTO do declarante; as de
    /// nua-propriedade (<c>RENDA_MENSAL_OUTRA_PESSOA</c>) não valem para a faixa dele. Null = todas.
    /// </param>
    public ApuracaoDividendoMes ApurarMes(int ano, int mes, long? declaranteId = null)
    {
        // Por PJ: a faixa de 20% é por fonte pagadora, AGREGADA a todos os valores dela no mês
        // (comp(4) "somatório do valor pago no mês por PJ"), no comp(5) "ramo do dividendo
        // recebido de uma PJ". Entrada de 2 meses da mesma PJ → num_pj=2 → jamais esses 20%.
        var linhas = _conn.Query(
            "SELECT p.id AS Id, p.nome AS Nome, d.valor AS Valor,        d.estoque_pre2026 AS Estoque,        d.irrf_informado AS Irrf,        d.pessoa_id AS PessoaId, pe.nome AS Pessoa " +
            "FROM distribuicao_pj d JOIN pessoa_juridica p ON p.id = d.pj_id " +
            "LEFT JOIN pessoa pe ON pe.id = d.pessoa_id " +
            "WHERE d.competencia_ano = @ano AND d.competencia_mes = @mes" + DistribuicaoPjRepository.SqlSoDividendos(_conn, "d.") +
            " ORDER BY p.nome, p.id", new { ano, mes })
            .GroupBy(x => new { Id = (long)x.Id, Nome = (string)x.Nome, PessoaId = (long?)x.PessoaId, Pessoa = (string?)x.Pessoa })
            .Where(g => declaranteId == null || g.Key.PessoaId == null || g.Key.PessoaId == declaranteId)
            .Select(g => new { g.Key.Id, g.Key.Nome, g.Key.PessoaId, g.Key.Pessoa,
                Valor = g.Sum(x => Dinheiro((object?)x.Valor)),          // comp(4): soma o mês
                Irrf = g.Sum(x => Dinheiro((object?)x.Irrf)),
                Estoque = g.Max(x => Convert.ToInt32(x.Estoque ?? 0)) })   // 1 = Ramo 10 (estoque pré-2026)
            .OrderBy(x => x.Nome).ThenBy(x => x.PessoaId == null ? 1 : 0).ThenBy(x => x.Pessoa)
            .ToList();

        // One item per company and person group, in the sorted order, including pre-2026 months
        // whose result is all zero.
        var itens = new List<DistribuicaoDaPj>();
        foreach (var l in linhas)
        {
            // Rounding happens after summing, so sums like 0.1 + 0.2 coming back as double from
            // SQLite end as 0.30 rather than carrying binary error.
            var bruto = Math.Round(l.Valor, 2);
            // Estoque is the Max over the group, so one pre-2026 stock row marks the whole company
            // and person sum as Ramo 10.
            var estoquePre2026 = l.Estoque == 1;
            var irrfNaFonte = Math.Round(l.Irrf, 2);           // DI005: abate o IRRF do DAN
            var origem = M09Origem.dividendo_propria;
            // numPj counts grouped rows with the same PessoaId, so a beneficiary paid by two or
            // more companies in the month gets ComMaisDeUmaPeriodicidadeMensal. Rows without a
            // person all share null and are counted together.
            var numPj = linhas.Count(o => o.PessoaId == l.PessoaId) > 1 ? M09NumPj.multiplas : M09NumPj.uma;
            // The comparison against the presumed profit is always passed as
            // DistribuicaoMenorIgualPresumido, and origem is always DistribuicaoPosLc224, whatever
            // the row holds.
            var cenario = new CenarioDividendoPJ(origem, bruto, numPj, M09DistribuicaoVsPresumido.ate_presumido,
                $"dividendo-{ano:D4}-{mes:D2}-pj{l.Id}" + (l.PessoaId is not null ? $"-p{l.PessoaId}" : ""),
                EstoquePre2026: estoquePre2026);
            // Antes de 2026 não há apuração M09 (a regra não existia): a distribuição do mês é
            // ENTRADA do anexo "6- Dividendos" e compõe o comparativo do ano no cockpit, mas
            // nada "à pagar" em março — jamais o ramo final.
            var resultado = ano >= 2026 ? _motor.Apurar(cenario) : new ResultadoDividendoPJ(0m, 0m, false);
            // A null person is shown with an empty name and kept in the list; the query sort puts
            // it after the named ones of the same company.
            itens.Add(new DistribuicaoDaPj(l.Id, l.Nome, bruto, estoquePre2026, irrfNaFonte, cenario, resultado) { PessoaId = l.PessoaId, Declarante = l.Pessoa ?? "" });
        }
        return new ApuracaoDividendoMes(ano, mes, itens);
    }
}
