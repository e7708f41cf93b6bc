using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>Uma assinatura vigente: a série (grupo — a renovação é a próxima dela) e o que custa.</summary>
/// <param name="Detectada">A série foi achada pelo motor de recorrentes, sem registro correspondente.</param>
/// <param name="Chave">A chave da série detectada; nula nas registradas.</param>
public sealed record Assinatura(
    string Grupo, string Nome, string Conta,
    decimal Valor, string ComoRepete, string Renovacao,
    decimal PorMes, decimal PorAno,
    bool Detectada = false, string? Chave = null);

/// <summary>As assinaturas do recorte, com o total por mês e por ano, e a parte que veio só da detecção.</summary>
public sealed record AssinaturasDoRecorte(IReadOnlyList<Assinatura> Itens, decimal TotalPorMes, decimal TotalPorAno,
    int Detectadas = 0, decimal DetectadasPorMes = 0m, decimal DetectadasPorAno = 0m);

/// <summary>Assinaturas da Agenda: as recorrências registradas cuja categoria é de assinatura (pelo código
/// ou por palavra no nome), mais as séries detectadas no histórico que ainda não têm registro.
/// Soma em decimal, sem ponto flutuante.</summary>
public static class AssinaturasDaAgenda
{
    /// <summary>
    /// Label for a charge the recurrence engine found but no registered series covers.
    /// </summary>
    public const string MarcaDaDetectada = "parece assinatura · sem série registrada";

    /// <summary>Prefixos de código de categoria que identificam uma assinatura.</summary>
    public static readonly IReadOnlyList<string> CodigosDeAssinatura = ["V2-01-03", "V2-04-03-04", "V2-06-03-02", "V2-18-05"];

    /// <summary>
    /// Matched inside the category name without regard to case or accents.
    /// </summary>
    static readonly string[] PalavrasDeAssinatura = ["assinatura", "streaming"];

    /// <summary>Comparação pt-BR, sem distinguir caixa nem acento.</summary>
    static readonly CompareInfo Comparador = CultureInfo.GetCultureInfo("pt-BR").CompareInfo;

    /// <summary>Uma categoria é de assinatura quando o código começa por um dos prefixos ou o nome
    /// contém uma das palavras.</summary>
    public static bool CategoriaEhAssinatura(string? codigo, string? nome) =>
        codigo is not null && CodigosDeAssinatura.Any(p => codigo.StartsWith(p, StringComparison.Ordinal)) ||
        nome is not null && PalavrasDeAssinatura.Any(p => Comparador.IndexOf(nome, p, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0);

    /// <summary>Lê as assinaturas registradas (não canceladas, de despesa, com renovação pendente) e, por
    /// último, as detectadas que não têm série registrada, ordenadas pela renovação e pelo nome.</summary>
    public static AssinaturasDoRecorte Ler(SqliteConnection conn, IReadOnlySet<long>? contas, IEnumerable<RecorrenteSugerido>? detectadas = null)
    {
        // intervalo_meses declara a cadência; bancos sem a coluna leem "mensal".
        bool temIntervalo = conn.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info('recorrencia') WHERE name='intervalo_meses'") > 0;
        // A series with no account or category still comes back through the left joins, with null
        // name, code and id.
        var registro = conn.Query<Linha>(
            "SELECT r.grupo AS Grupo, r.repeticao AS Repeticao, " + (temIntervalo ? "r.intervalo_meses" : "1") + " AS IntervaloMeses, r.valor AS Valor, r.descricao AS Descricao, r.conta_id AS ContaId, co.nome AS Conta, ca.codigo AS Codigo, ca.nome AS Categoria, ca.id AS CategoriaId, " +
            "(SELECT min(p.data) FROM previsto p WHERE p.grupo = r.grupo AND p.baixado_lancamento_id IS NULL) AS Renovacao " +
            "FROM recorrencia r LEFT JOIN conta co ON co.id = r.conta_id LEFT JOIN categoria ca ON ca.id = r.categoria_id " +
            "WHERE r.cancelada_em IS NULL")
            .AsList();

        var itens = new List<Assinatura>();
        // Sum of unrounded yearly costs; the monthly total is derived from it by dividing by 12.
        decimal anuais = 0;
        foreach (var l in registro)
        {
            if (contas is not null && !contas.Contains(l.ContaId)) continue;
            // Registered amounts are stored as invariant-culture text; an expense is negative, so
            // unparseable, zero and positive values are skipped and -v is the positive cost.
            if (!decimal.TryParse(l.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) || v >= 0) continue;
            // A series with no unsettled forecast has no next renewal and is left out.
            if (l.Renovacao is null) continue;
            if (!CategoriaEhAssinatura(l.Codigo, l.Categoria)) continue;
            bool anual = l.Repeticao == "anual";
            // Treats a zero or negative interval as monthly, so the division below never sees
            // zero.
            int n = Math.Max(1, l.IntervaloMeses);
            // An annual series costs its value once a year; otherwise the value recurs every n
            // months, e.g. 30 every 3 months gives 30 * 12 / 3 = 120 a year.
            decimal porAno = anual ? -v : -v * 12 / n;
            string como = anual ? "por ano" : n == 1 ? "todo mês" : $"a cada {n} meses";
            itens.Add(new Assinatura(l.Grupo, string.IsNullOrWhiteSpace(l.Descricao) ? (l.Categoria ?? "assinatura") : l.Descricao!.Trim(),
                l.Conta ?? "", -v, como, l.Renovacao, Math.Round(porAno / 12, 2), Math.Round(porAno, 2)));
            anuais += porAno;
        }

        // As detectadas pelo motor de recorrentes que não têm série registrada.
        int detectadasN = 0;
        decimal detectadasAnuais = 0;
        if (detectadas is not null)
        {
            // Keys come from every non-cancelled series, whatever its account, sign or category,
            // so a detection already registered in any form is not listed twice.
            var cadastradas = new HashSet<string>(registro.Select(l => RecorrentesDoHistorico.ChaveDe(l.ContaId, l.Descricao)), StringComparer.Ordinal);
            // (conta, categoria, valor) das assinaturas registradas de despesa com categoria
            var especies = registro.Where(l => CategoriaEhAssinatura(l.Codigo, l.Categoria) && l.CategoriaId.HasValue
                    && decimal.TryParse(l.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) && v < 0)
                .Select(l => (l.ContaId, l.CategoriaId, -decimal.Parse(l.Valor, NumberStyles.Number, CultureInfo.InvariantCulture))).ToList();
            foreach (var d in detectadas)
            {
                if (contas is not null && !contas.Contains(d.ContaId)) continue;
                if (!CategoriaEhAssinatura(d.CategoriaCodigo, d.Categoria)) continue;
                if (cadastradas.Contains(d.Chave)) continue;
                // A mesma conta e categoria de uma registrada, com valor até 20% distante, já é essa série.
                if (especies.Any(s => s.ContaId == d.ContaId && s.CategoriaId == d.CategoriaId
                                      && Math.Abs(d.ValorMedio - s.Item3) <= s.Item3 * 0.20m)) continue;
                // Detected series are always treated as monthly.
                decimal anualMb = d.ValorMedio * 12;
                itens.Add(new Assinatura("", string.IsNullOrWhiteSpace(d.Descricao) ? (d.Categoria ?? "assinatura") : d.Descricao!.Trim(),
                    d.Conta, d.ValorMedio, "todo mês", d.Proxima, Math.Round(d.ValorMedio, 2), Math.Round(anualMb, 2), Detectada: true, Chave: d.Chave));
                anuais += anualMb;
                detectadasAnuais += anualMb;
                detectadasN++;
            }
        }

        // Renewal dates are compared as text, so the order is chronological only while they share
        // one sortable format such as yyyy-MM-dd.
        itens = itens.OrderBy(a => a.Renovacao, StringComparer.Ordinal).ThenBy(a => a.Nome, StringComparer.Ordinal).ToList();
        return new AssinaturasDoRecorte(itens, Math.Round(anuais / 12, 2), Math.Round(anuais, 2), detectadasN,
            Math.Round(detectadasAnuais / 12, 2), Math.Round(detectadasAnuais, 2));
    }

    sealed class Linha
    {
        public string Grupo { get; set; } = "";
        public string Repeticao { get; set; } = "";
        /// <summary>
        /// Stays 1 when the column is absent, matching the literal selected in its place.
        /// </summary>
        public int IntervaloMeses { get; set; } = 1;
        public string Valor { get; set; } = "";
        public string? Descricao { get; set; }
        public long ContaId { get; set; }
        public string? Conta { get; set; }
        public string? Codigo { get; set; }
        public string? Categoria { get; set; }
        public string? Renovacao { get; set; }
        public long? CategoriaId { get; set; }
    }
}
