using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>O método <b>kakeibo</b>: o consumo do mês nos grupos do método e a ponte até o que o plano conta.</summary>
public sealed class KakeiboService
{
    private readonly SqliteConnection _conn;
    private readonly TimedExecutor _timing;

    public KakeiboService(SqliteConnection conn, TimedExecutor? timing = null)
    {
        DataMapping.Ensure();
        _conn = conn;
        _timing = timing ?? new TimedExecutor(null);
    }

    /// <summary>A visão do mês: o consumo de cada grupo do kakeibo, o que fica fora da cesta, o que não tem grupo e o total pelo plano.</summary>
    public VisaoKakeibo Visao(string competencia) => _timing.Run("Kakeibo.Visao", () =>
    {
        if (!DataCalendario.EhCompetencia(competencia))
            throw new ArgumentException("Competência inválida: «" + competencia + "» — o formato é AAAA-MM.", nameof(competencia));

        var soma = new Dictionary<string, decimal>();
        var contagem = new Dictionary<string, int>();
        decimal fora = 0m, foraEntradas = 0m, naoCla = 0m, naoClaSaidas = 0m, naoClaEntradas = 0m;
        int lidas = 0, naoClassificadas = 0;

        // Uma leitura: o grupo de cada consumo vem de categoria.kakeibo.
        var sqlKakeibo =
            "SELECT l.valor AS Valor, c.natureza AS Natureza, c.kakeibo AS Kakeibo " +
            "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
            "WHERE substr(l.data,1,7) = @competencia AND l.transferencia_id IS NULL " +
            "AND COALESCE(c.codigo,'') <> 'V2-11-05-08' AND " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id");

        // Dapper fills value tuples by column position, not by name, so the SELECT order Valor,
        // Natureza, Kakeibo must match the tuple order.
        foreach (var (valor, natureza, kakeibo) in _conn.Query<(decimal Valor, string? natureza, string? kakeibo)>(sqlKakeibo, new { competencia }))
        {
            // Every row read is counted here, before any skip, so lidas also includes revenue and
            // off-basket rows.
            lidas++;

            // a orientação da saída: a negação do sinal, não do valor absoluto
            var saida = -valor;

            if (natureza == "receita") continue; // as receitas não são consumo
            if (natureza == "nao_consumo" || kakeibo == "fora_da_cesta") // agregado à parte
            {
                // Credits are kept positive and apart: a refund of valor +50 gives saida -50 and
                // adds 50 to foraEntradas instead of lowering fora.
                if (saida >= 0) fora += saida;
                else foraEntradas += -saida;     // o crédito sai à parte
                continue;
            }

            // A null or unknown group lands here. naoCla is the net, while the two other sums keep
            // the gross sides: -30 and +10 give naoCla 20, saídas 30, entradas 10.
            if (kakeibo is null || !GrupoKakeibo.EhGrupo(kakeibo))
            {
                naoCla += saida; naoClassificadas++; // conta, mas não é dos grupos
                if (saida >= 0) naoClaSaidas += saida;
                else naoClaEntradas += -saida;
                continue;
            }

            // Groups are net, so a refund inside a group lowers its total.
            soma[kakeibo] = soma.GetValueOrDefault(kakeibo) + saida;
            contagem[kakeibo] = contagem.GetValueOrDefault(kakeibo) + 1;
        }

        var grupos = GrupoKakeibo.Todos.Select(g => new FatiaKakeibo(g, Arredonda(soma.GetValueOrDefault(g)), contagem.GetValueOrDefault(g))).ToList();

        // O total PELO PLANO: o que o plano conta, todo ele, com o lado de cada lançamento.
        var sqlNoPlano =
          "SELECT valor FROM lancamento " +
          "WHERE substr(data,1,7) = @competencia AND transferencia_id IS NULL AND NOT " + DataCalendario.SqlLente("data");
        // This count and total read lancamento under the negated lens, not lancamento_por_parte,
        // so they need not match lidas.
        var noPlano = _conn.Query<decimal>(sqlNoPlano, new { competencia }).ToList();
        int lancamentosNoPlano = noPlano.Count;
        decimal totPlano = 0m;
        foreach (var v in noPlano) totPlano += v;

        // The consumption total sums group values already rounded; the plan total is negated to
        // the outflow orientation.
        return new VisaoKakeibo(competencia, grupos, Arredonda(grupos.Sum(g => g.Valor)), Arredonda(fora), Arredonda(foraEntradas), Arredonda(naoCla), naoClassificadas, lidas, lancamentosNoPlano, Arredonda(-totPlano), Arredonda(naoClaSaidas), Arredonda(naoClaEntradas));
    });

    /// <summary>A ponte do mês: do consumo do kakeibo ao que o plano conta, parcela a parcela.</summary>
    public PonteDoMes Ponte(string competencia) => _timing.Run("Kakeibo.Ponte", () =>
    {
        // A visão vai primeiro: ela valida a competência e dá o consumo de partida.
        var consumo = Visao(competencia).TotalDeConsumo;

        // The SortedSet keeps each parcel's category names unique and in ordinal order.
        var acum = new Dictionary<string, (decimal Valor, SortedSet<string> Cats)>(StringComparer.Ordinal);
        void Acum(string chave, decimal v, string? cat)
        {
            var (val, cats) = acum.TryGetValue(chave, out var e) ? e : (0m, new SortedSet<string>(StringComparer.Ordinal));
            if (!string.IsNullOrWhiteSpace(cat)) cats.Add(cat);
            // The tuple is a copy, so the new value must be written back; the set is the same
            // instance.
            acum[chave] = (val + v, cats);
        }

        var sqlPonte =
            "SELECT l.valor AS Valor, c.natureza AS Natureza, c.kakeibo AS Kakeibo, c.natureza_orcamento AS Orc, l.categoria_id AS CategoriaId, c.nome AS Nome, " +
            "EXISTS(SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id) AS Evento " +
            "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
            "WHERE substr(l.data,1,7) = @competencia AND l.transferencia_id IS NULL AND " + OrcamentoPercentualService.SqlSemAporteGemeo("l") + " AND " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id");

        // SQLite returns EXISTS as an integer, 0 or 1, hence long.
        foreach (var (valor, natureza, kakeibo, orc, categoriaId, nome, evento) in
                 _conn.Query<(decimal Valor, string? Natureza, string? Kakeibo, string? Orc, long? CategoriaId, string? Nome, long Evento)>(sqlPonte, new { competencia }))
        {
            if (natureza == "receita") continue;
            var saida = -valor; // a orientação da saída

            // noGrupo repeats the group test of Visao; take marks a row the plan counts in a
            // slice, never one linked to an application event.
            var noGrupo = natureza != "nao_consumo" && kakeibo != "fora_da_cesta" && kakeibo is not null && GrupoKakeibo.EhGrupo(kakeibo);
            var take = evento == 0 && categoriaId is not null && orc != "fora_da_cesta" && (natureza != "nao_consumo" || orc == "investimento") && orc is not null && NaturezaDoOrcamento.EhFatia(orc);
            // o que só o plano conta entra na sua parcela; o que só o kakeibo conta sai como «fora»
            if (take && !noGrupo) Acum(orc == "compromisso" ? "compromisso" : orc == "investimento" ? "investimento" : "essencial", saida, nome);
            else if (noGrupo && !take) Acum("fora", -saida, nome);
        }

        // Os aportes do mês entram como uma parcela própria.
        var aportes = _conn.Query<decimal>(
            "SELECT valor FROM evento_aplicacao WHERE tipo = 'aporte' AND substr(data,1,7) = @competencia" + AporteDaEmpresa.ForaDoEvento("evento_aplicacao"), new { competencia }).Sum();
        if (aportes != 0m) Acum("aportes", aportes, null);

        // Parcels come in this fixed order, and any whose rounded value is 0.00 is dropped.
        var parcelas = new[] { "essencial", "compromisso", "investimento", "aportes", "fora" }
            .Where(acum.ContainsKey)
            .Select(k => (Chave: k, Acumulado: acum[k]))
            .Where(x => Arredonda(x.Acumulado.Valor) != 0)
            .Select(x => new ParcelaDaPonte(DescricaoDaParcela(x.Chave), Arredonda(x.Acumulado.Valor), x.Acumulado.Cats.ToList()))
            .ToList();

        return new PonteDoMes(consumo, parcelas);
    });

    public RitualDoKakeibo Ritual(string competencia, decimal? quantoTenho, decimal? quantoQueroPoupar)
        => new RitualDoKakeibo(Visao(competencia), quantoTenho, quantoQueroPoupar);

    /// <summary>
    /// Midpoints go away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Arredonda(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Any key not listed, "fora" included, gets the last description.
    /// </summary>
    internal static string DescricaoDaParcela(string chave) => chave switch
    {
        "essencial" => "despesas que o plano conta e o Kakeibo deixa fora do consumo",
        "compromisso" => "compromissos (dívidas e financiamentos), que o plano separa do consumo",
        "investimento" => "investimento (previdência), que o plano conta",
        "aportes" => "aportes em aplicações, que o plano conta como investimento",
        _ => "consumo que o plano não orça por percentual da renda",
    };
}
