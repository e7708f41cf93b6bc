/*
 * Builds monthly spending and income figures from a SQLite database: totals for the whole month or
 * split at a given day, averages over earlier months, top categories and places, and a category
 * comparison with the previous month. Every figure comes from Partes, which filters rows in SQL,
 * and from the rule in Somar that sorts each part into received or spent. Averages look back up to
 * MesesDoNormal months and skip months with no rows at all. Comparativo gets its groups from
 * CategoriasDoPeriodoService, using windows with the same number of days.
 */
using System.Globalization;
using System.Text;
using Dapper;
using BRABELIX.Data.Domain;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

public sealed class ResumoDoMesService
{
    /// <summary>
    /// Number of earlier months scanned for an average; months without rows are skipped, so the
    /// divisor can be smaller.
    /// </summary>
    public const int MesesDoNormal = 6;
    /// <summary>
    /// How many entries the category and place rankings keep.
    /// </summary>
    public const int Maiores = 5;

    private readonly SqliteConnection _c;

    /// <summary>
    /// DataMapping.Ensure runs on construction, before any query; this class neither opens nor
    /// disposes the connection.
    /// </summary>
    public ResumoDoMesService(SqliteConnection c) { DataMapping.Ensure(); _c = c; }

    /// <summary>
    /// The valor column can arrive in several types. Null becomes zero, text and UTF-8 blobs are
    /// parsed with invariant culture (so the decimal separator is a dot), and numeric types convert
    /// directly; text that cannot be parsed throws FormatException.
    /// </summary>
    private static decimal ValorDe(object? v) => v switch
    {
        null => 0m,
        string s => decimal.Parse(s, CultureInfo.InvariantCulture),
        byte[] b => decimal.Parse(Encoding.UTF8.GetString(b), CultureInfo.InvariantCulture),
        IConvertible c => c.ToDecimal(CultureInfo.InvariantCulture),
        _ => decimal.Parse(v.ToString()!, CultureInfo.InvariantCulture),
    };

    /// <summary>Lançamentos do mês, por parte (uma linha por parte de
    /// transferência), em reais, sem trocas de bolso nem categorias fora do
    /// consumo. <paramref name="depoisDe"/> e <paramref name="ate"/> cortam o
    /// mês num dia; <paramref name="soForaDaCesta"/> deixa só as categorias
    /// fora da cesta.</summary>
    private IReadOnlyList<Parte> Partes(
        int ano, int mes,
        string? depoisDe = null, string? ate = null,
        bool soForaDaCesta = false)
    {
        // The @folga ids move rows across the cut: with ate they are included even if dated later,
        // and with depoisDe they are excluded. Run with the same date, the two halves do not
        // overlap and together cover the whole month. Uncategorized rows pass the nao_consumo test
        // through COALESCE but are dropped when soForaDaCesta is set.
        var sql = "SELECT l.valor AS Valor, c.nome AS Categoria, l.descricao AS Descricao, c.natureza AS Natureza " +
                  "FROM lancamento_por_parte l LEFT JOIN categoria c ON c.id = l.categoria_id " +
                  "WHERE " + EntreFamiliaEEmpresa.SqlNaoEhTrocaDeBolso("l", "c") +
                  " AND substr(l.data,1,7)=@p AND " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id") +
                  (depoisDe == null ? "" : " AND l.data > @depoisDe AND l.id NOT IN (SELECT value FROM json_each(@folga))") +
                  (ate == null ? "" : " AND (l.data <= @ate OR l.id IN (SELECT value FROM json_each(@folga)))") +
                  " AND COALESCE(c.nao_consumo, 0) = 0" +
                  (soForaDaCesta ? " AND c.natureza_orcamento = 'fora_da_cesta'" : "");
        // Zero-padded to match the first seven characters of l.data, so month 3 is written as 03.
        var periodo = $"{ano:D4}-{mes:D2}";
        var corte = ate ?? depoisDe;
        // ate wins over depoisDe; with no cut, folga is an empty JSON array, so json_each yields
        // nothing.
        var folga = corte != null ? RealizadoDaInstituicao.IdsEmJson(_c, corte) : "[]";
        return _c.Query<ParteLida>(sql, new { p = periodo, depoisDe, ate, folga })
            .Select(l => new Parte(ValorDe(l.Valor), l.Categoria, l.Descricao, l.Natureza))
            .ToList();
    }

    /// <summary>
    /// A positive value that is not a reversal is received; anything else is subtracted, so
    /// outflows raise gasto and reversals lower it. For example, -100, +30 (despesa) and +500 give
    /// recebido 500 and gasto 70.
    /// </summary>
    private static (decimal recebido, decimal gasto) Somar(IEnumerable<Parte> partes)
    {
        decimal gasto = 0m, recebido = 0m;
        foreach (var p in partes)
        {
            if (p.Valor > 0 && !p.EhEstorno)
                recebido += p.Valor;
            else
                gasto -= p.Valor;
        }
        return (recebido, gasto);
    }

    /// <summary>O que já passou no mês, até hoje inclusive, recebido e gasto.</summary>
    public (decimal recebido, decimal gasto) AteHoje(int ano, int mes, string hojeIso) =>
        Somar(Partes(ano, mes, ate: hojeIso));

    /// <summary>
    /// hojeIso must be yyyy-MM-dd, because the day is read from characters 8–9. A month with no
    /// rows at all is skipped; a month with rows but none up to the cut counts with zero. Only the
    /// current gasto is returned, next to the average rounded to two places.
    /// </summary>
    public (decimal agora, decimal media, int mesesComDado) ComparadoAteHoje(
        int ano, int mes, string hojeIso)
    {
        int diaDeAgora = int.Parse(hojeIso.Substring(8, 2), CultureInfo.InvariantCulture);

        decimal soma = 0m;
        int n = 0;
        for (int j = 1; j <= MesesDoNormal; j++)
        {
            var m = new DateTime(ano, mes, 1).AddMonths(-j);
            if (Partes(m.Year, m.Month).Count == 0) continue;

            n++;
            // Pelo relógio: até o mesmo dia de hoje, em cada mês anterior.
            int diaAte = Math.Min(diaDeAgora, DateTime.DaysInMonth(m.Year, m.Month));
            string iso = new DateTime(m.Year, m.Month, diaAte)
                .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            soma += Somar(Partes(m.Year, m.Month, ate: iso)).gasto;
        }

        var agora = AteHoje(ano, mes, hojeIso);
        return (agora.gasto, n == 0 ? 0m : Math.Round(soma / n, 2), n);
    }

    /// <summary>O que ainda vem, do dia seguinte até o fim do mês.</summary>
    public (decimal recebido, decimal gasto) DepoisDeHoje(int ano, int mes, string hojeIso) =>
        Somar(Partes(ano, mes, depoisDe: hojeIso));

    /// <summary>
    /// Each value is subtracted, so receipts and reversals in these categories lower the total; a
    /// negative result is clamped to zero.
    /// </summary>
    public decimal ForaDaCestaAteHoje(int ano, int mes, string hojeIso)
    {
        decimal total = 0m;
        foreach (var p in Partes(ano, mes, ate: hojeIso, soForaDaCesta: true))
            total -= p.Valor;
        return Math.Max(0m, total);
    }

    /// <summary>
    /// Totals follow the Somar rule inline. The rankings use only negative parts, so reversals do
    /// not offset them. The average covers whole earlier months and counts outflows and reversals,
    /// but not receipts.
    /// </summary>
    public ResumoDoMes Resumo(int ano, int mes)
    {
        var todas = Partes(ano, mes);
        decimal gasto = 0m, recebido = 0m;
        foreach (var p in todas)
            if (p.Valor > 0 && !p.EhEstorno) recebido += p.Valor;
            else gasto -= p.Valor;

        // Rows with no category are grouped under "Sem categoria"; the summed value is turned
        // positive.
        var porCategoria = todas
            .Where(p => p.Valor < 0)
            .GroupBy(p => p.Categoria ?? "Sem categoria")
            .Select(g => new ItemDoResumo(g.Key, -g.Aggregate(0m, (s, p) => s + p.Valor)))
            .OrderByDescending(i => i.Valor)
            .Take(Maiores)
            .ToList();

        // Places are grouped by normalized description, an empty key is dropped, and the display
        // name comes from the raw descriptions in the group.
        var porLugar = todas
            .Where(p => p.Valor < 0)
            .GroupBy(p => SugestoesDosDozeMeses.Normalizar(p.Descricao))
            .Where(g => g.Key.Length > 0)
            .Select(g => new ItemDoResumo(NomeDoLugar(g.Key, g.Select(p => p.Descricao!)),
                -g.Aggregate(0m, (s, p) => s + p.Valor)))
            .OrderByDescending(i => i.Valor)
            .Take(Maiores)
            .ToList();

        decimal saidasAnteriores = 0m;
        int meses = 0;
        for (int j = 1; j <= MesesDoNormal; j++)
        {
            var m = new DateTime(ano, mes, 1).AddMonths(-j);
            var a = Partes(m.Year, m.Month);
            if (a.Count == 0) continue;
            meses++;
            foreach (var p in a)
                if (p.Valor < 0 || p.EhEstorno)
                    saidasAnteriores -= p.Valor;
        }
        var media = meses == 0
            ? 0m
            : Math.Round(saidasAnteriores / meses, 2);

        return new ResumoDoMes(ano, mes, todas.Count, recebido, gasto, media, meses, porCategoria, porLugar);
    }

    /// <summary>O nome do lugar como mais aparece nos lançamentos (em empate,
    /// o ordinalmente menor, para ser determinístico). Se for longo demais ou
    /// não tiver minúsculas, vira <see cref="Exibir(string)"/> do
    /// normalizado.</summary>
    private static string NomeDoLugar(string normalizado, IEnumerable<string> descricoes)
    {
        // Picks the most frequent trimmed description; a tie goes to the ordinally smallest.
        var contagem = descricoes
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim())
            .GroupBy(d => d, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .FirstOrDefault()?.Key;
        // All-caps names (with no lowercase letter), names over 40 characters, or no usable
        // description fall back to the formatted normalized key.
        if (contagem == null || contagem.Length > 40 || !contagem.Any(char.IsLower))
            return Exibir(normalizado);
        return contagem;
    }

    /// <summary>Conjunções, preposições e artigos que ficam em minúsculas
    /// quando não são a primeira palavra do nome.</summary>
    private static readonly HashSet<string> Ligaduras = new(StringComparer.Ordinal)
    {
        "DE", "DA", "DO", "DAS", "DOS", "E", "EM", "NA", "NO", "NAS", "NOS",
        "A", "O", "COM", "PARA",
    };

    /// <summary>O nome normalizado para apresentação: palavras sem letra nem
    /// dígito caem, as ligaduras depois da primeira palavra vão para
    /// minúsculas, palavras de 3 ou mais caracteres ficam só com a inicial
    /// como está e as de 1 ou 2 caracteres ficam como vêm.</summary>
    public static string Exibir(string normalizado)
    {
        // For example, "PADARIA DA ESQUINA 24" becomes "Padaria da Esquina 24". The connector
        // check is ordinal, so it matches only uppercase words.
        var palavras = normalizado.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => p.Any(char.IsLetterOrDigit))
            .ToList();
        return string.Join(' ', palavras.Select((p, i) =>
        {
            if (i > 0 && Ligaduras.Contains(p)) return p.ToLowerInvariant();
            // The first character is kept as it is, and only the rest is lowercased.
            if (p.Length > 2) return p[0] + p.Substring(1).ToLowerInvariant();
            return p;
        }));
    }

    /// <summary>
    /// Returns null for a malformed date or when either window has no groups. It only considers
    /// groups that were positive in the previous window and are not "Sem categoria"; a group
    /// missing now counts as zero. It returns the group with the largest absolute Diferenca, ties
    /// going to the name, and skips zero differences.
    /// </summary>
    public ComparativoDoMes? Comparativo(string hojeIso)
    {
        if (!DateTime.TryParseExact(hojeIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var hoje))
            return null;

        var inicio = new DateTime(hoje.Year, hoje.Month, 1);
        var inicioAnterior = inicio.AddMonths(-1);
        // Pelo relógio: o mesmo número de dias, no mês anterior.
        var fimAnterior = inicioAnterior.AddDays(
            Math.Min(hoje.Day, DateTime.DaysInMonth(inicioAnterior.Year, inicioAnterior.Month)) - 1);

        var svc = new CategoriasDoPeriodoService(_c);
        var agora = svc.PorGrupo(Iso(inicio), Iso(hoje), true);
        var antes = svc.PorGrupo(Iso(inicioAnterior), Iso(fimAnterior), true);
        if (agora.Count == 0 || antes.Count == 0) return null;

        // ToDictionary throws if two group names compare equal under the current culture.
        var atuais = agora.ToDictionary(g => g.Grupo, g => g.Valor, StringComparer.CurrentCulture);

        return antes
            .Where(g => g.Valor > 0 && g.Grupo != "Sem categoria")
            .Select(g => new ComparativoDoMes(
                g.Grupo,
                atuais.GetValueOrDefault(g.Grupo),
                g.Valor,
                Iso(inicio), Iso(hoje),
                Iso(inicioAnterior), Iso(fimAnterior)))
            .OrderByDescending(c => Math.Abs(c.Diferenca))
            .ThenBy(c => c.Grupo, StringComparer.CurrentCulture)
            .FirstOrDefault(c => c.Diferenca != 0);
    }

    internal static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Net outflow for one normalized place in the month; receipts with the same name lower it, and
    /// a negative result is clamped to zero.
    /// </summary>
    internal decimal SaidasDoLugar(string normalizado, int ano, int mes)
    {
        decimal total = 0m;
        foreach (var p in Partes(ano, mes))
            if (SugestoesDosDozeMeses.Normalizar(p.Descricao) == normalizado)
                total -= p.Valor;
        return Math.Max(0m, total);
    }

    /// <summary>
    /// Valor is untyped because the column's storage type varies; ValorDe converts it.
    /// </summary>
    private sealed class ParteLida
    {
        public object? Valor { get; set; }
        public string? Categoria { get; set; }
        public string? Descricao { get; set; }
        public string? Natureza { get; set; }
    }

    private sealed record Parte(decimal Valor, string? Categoria, string? Descricao, string? Natureza = null)
    {
        /// <summary>
        /// A positive value in a despesa category is a reversal and is counted against spending,
        /// not as income.
        /// </summary>
        public bool EhEstorno => Valor > 0 && Natureza == "despesa";
    }
}

/// <summary>
/// Holds a Tipo, an Alvo, a display name and an optional ceiling Teto; the two constants are string
/// values named for category and establishment.
/// </summary>
public sealed record ItemVigiado(string Tipo, string Alvo, string Nome, decimal? Teto)
{
    public const string Categoria = "categoria";
    public const string Estabelecimento = "estabelecimento";
}
