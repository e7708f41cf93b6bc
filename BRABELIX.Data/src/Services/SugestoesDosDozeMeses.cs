using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;

namespace BRABELIX.Data.Services;

/// <summary>
/// O que o histórico recente sugere — e só sugere: nunca cria rota, lote nem meta, que são decisões do
/// utilizador. Duas coisas, lidas do histórico dos meses passados:
///
/// Recorrentes — assinaturas e contas da luz. Agrupa por (conta, título «desmascarado», sinal) e pede
/// três coisas ao mesmo tempo: aparecimento em meses quase consecutivos, valor estável e dia do mês
/// estável. Exige as três porque cada uma sozinha acerta mal — gasto mensal sem forma é o
/// supermercado, valor estável sozinho é a prestação do carro. Tira do título números e pontuação,
/// para que «NFE 087 FC/09» e «NFE 087 FC/11» caiam no mesmo grupo.
///
/// Orçamento — a média mensal de despesa por categoria nos meses fechados, ao lado do que já está
/// orçado para o mês corrente.
/// </summary>
public sealed class SugestoesDosDozeMeses
{
    private readonly SqliteConnection _c;
    public SugestoesDosDozeMeses(SqliteConnection c) => _c = c;

    private static readonly Regex Ruido = new(@"[\d/\-\.\*#:]+", RegexOptions.Compiled);
    private static readonly Regex Espacos = new(@"\s+", RegexOptions.Compiled);

    /// <summary>As três primeiras palavras do título, sem acento, em maiúsculas e sem números nem pontuação.</summary>
    public static string Normalizar(string descricao)
    {
        if (string.IsNullOrWhiteSpace(descricao)) return "";
        // «DÉBITO» e «Débito» são o mesmo título para o banco.
        var semAcento = new string(descricao.Normalize(NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            .ToArray());
        // Digits and the punctuation in Ruido become spaces, so «NFE 087 FC/09» ends as «NFE FC».
        var limpo = Espacos.Replace(Ruido.Replace(semAcento.ToUpperInvariant(), " "), " ").Trim();
        return string.Join(' ', limpo.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(3));
    }

    private static decimal Mediana(IReadOnlyList<decimal> v)
    {
        var s = v.OrderBy(x => x).ToList();
        // With an even count the two middle values are averaged: 10 and 12 give 11.
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2m;
    }

    private sealed class Linha { public long ContaId { get; init; } public string Conta { get; init; } = "";
        public string Data { get; init; } = ""; public string Valor { get; init; } = "0";
        public string Descricao { get; init; } public long? CategoriaId { get; init; } public string? Categoria { get; init; } }

    /// <summary>
    /// Os lançamentos da janela, de todas as contas numa lista só, sem transferências, parcelas nem
    /// compras parceladas.
    /// </summary>
    private IReadOnlyList<Linha> Linhas(string desdeIso, string ateIso) =>
        _c.Query<Linha>("""
            SELECT l.conta_id AS ContaId, c.nome AS Conta, l.data AS Data, l.valor AS Valor, l.descricao AS Descricao,
                   l.categoria_id AS CategoriaId, cat.nome AS Categoria
            FROM lancamento l JOIN conta c ON c.id = l.conta_id LEFT JOIN categoria cat ON cat.id = l.categoria_id
            WHERE l.data >= @desdeIso AND l.data <= @ateIso
              AND l.transferencia_id IS NULL AND l.parcela_id IS NULL
              AND l.compra_parcelada_id IS NULL AND
            """ + " " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id"),
            new { desdeIso, ateIso }).ToList();

    /// <summary>
    /// A mesma janela lida de lancamento_por_parte, sem transferências.
    /// </summary>
    private IReadOnlyList<Linha> LinhasDoRealizado(string desdeIso, string ateIso) =>
        _c.Query<Linha>("""
            SELECT l.conta_id AS ContaId, c.nome AS Conta, l.data AS Data, l.valor AS Valor, l.descricao AS Descricao,
                   l.categoria_id AS CategoriaId, cat.nome AS Categoria
            FROM lancamento_por_parte l JOIN conta c ON c.id = l.conta_id LEFT JOIN categoria cat ON cat.id = l.categoria_id
            WHERE l.data >= @desdeIso AND l.data <= @ateIso
              AND l.transferencia_id IS NULL AND
            """ + " " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id"),
            new { desdeIso, ateIso }).ToList();

    public IReadOnlyList<RecorrenteAchado> Recorrentes(string hojeIso)
    {
        var hoje = DateTime.ParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var inicioDoMes = new DateTime(hoje.Year, hoje.Month, 1);
        var desde = inicioDoMes.AddMonths(-12);              // janela de doze meses fechados
        var seisAtras = inicioDoMes.AddMonths(-6);            // «ativo»: viu-se há ≤6 meses

        // Abrange qualquer recorrência com cancelada_em IS NULL (proposta ou confirmada) — do
        // contrário a proposta gerada aqui seria re-sugerida após confirmada.
        var jaCadastrados = _c.Query<(long ContaId, string Descricao)>(
            "SELECT conta_id AS ContaId, descricao AS Descricao FROM recorrencia WHERE cancelada_em IS NULL")
            .Select(r => (r.ContaId, Desc: Normalizar(r.Descricao)))
            .ToHashSet();
        var achados = new List<RecorrenteAchado>();

        // Entries whose value or date fails to parse are dropped here, as are titles shorter than
        // three characters once normalized.
        var grupos = Linhas(desde.ToString("yyyy-MM-dd"), hojeIso)
            .Select(l => (Linha: l, Valor: decimal.TryParse(l.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m,
                          Data: DateTime.TryParseExact(l.Data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? (DateTime?)d : null))
            .Where(x => x.Valor != 0 && x.Data != null && Normalizar(x.Linha.Descricao).Length >= 3)
            .GroupBy(x => (x.Linha.ContaId, Desc: Normalizar(x.Linha.Descricao), Entrada: x.Valor > 0));

        foreach (var g in grupos)
        {
            // Matches on account and normalized title only, so one registered recurrence hides
            // both the income group and the expense group with that title.
            if (jaCadastrados.Contains((g.Key.ContaId, g.Key.Desc))) continue;

            var porMes = g.GroupBy(x => (x.Data!.Value.Year, x.Data!.Value.Month)).ToList();
            var meses = porMes.Count;
            // Keeps a group if it appears in at least three of the six closed months before the
            // current one, or in at least six months anywhere in the window. Months are compared
            // as Year*12+Month, so the check works across year boundaries.
            if (!(porMes.Count(m => m.Key.Year * 12 + m.Key.Month >= seisAtras.Year * 12 + seisAtras.Month
                                 && m.Key.Year * 12 + m.Key.Month < inicioDoMes.Year * 12 + inicioDoMes.Month) >= 3 || meses >= 6)) continue;
            // At most a third of the months may hold more than one entry, using integer division:
            // nine months allow three such months, two months allow none.
            if (porMes.Count(m => m.Count() > 1) > meses / 3) continue;

            // Only the first entry of each month, in the order the query returned it, counts
            // towards the value and the day.
            var somaMediana = porMes.Select(m => Math.Abs(m.First().Valor)).ToList();
            var mediana = Mediana(somaMediana);
            // Every month's value must lie within 25% of the median. With a median of 100, values
            // from 75 to 125 pass.
            if (mediana == 0 || somaMediana.Any(v => Math.Abs(v - mediana) > mediana * 0.25m)) continue;

            var diaDoMes = porMes.Select(m => m.First().Data!.Value.Day).ToList();
            // Days 3 and 9 pass; days 3 and 10 do not.
            if (diaDoMes.Max() - diaDoMes.Min() > 6) continue;  // recorrência presta-se a dia marcado

            // ISO dates sort as text in date order, so Last is the most recent entry. Its raw
            // title and account name are what the suggestion shows.
            var ultima = g.OrderBy(x => x.Linha.Data).Last().Linha;
            // Most frequent category among the categorised entries; null when none has one.
            var moda = g.Where(x => x.Linha.CategoriaId != null)
                        .GroupBy(x => (x.Linha.CategoriaId, x.Linha.Categoria))
                        .OrderByDescending(c => c.Count()).FirstOrDefault();
            var valorTipico = PrevisaoService.Centavos(mediana);

            achados.Add(new RecorrenteAchado(g.Key.ContaId, ultima.Conta, ultima.Descricao.Trim(),
                moda?.Key.CategoriaId, moda?.Key.Categoria,
                g.Key.Entrada ? valorTipico : -valorTipico,
                (int)Math.Round(diaDoMes.Average()), meses, ultima.Data, g.Key.Entrada));
        }
        // Expenses come before income, then longer histories, then larger values.
        return achados.OrderBy(a => a.Entrada).ThenByDescending(a => a.Meses).ThenByDescending(a => Math.Abs(a.ValorTipico)).ToList();
    }

    public IReadOnlyList<OrcamentoAchado> Orcamento(string hojeIso, int meses = 6)
    {
        var hoje = DateTime.ParseExact(hojeIso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var inicioDoMes = new DateTime(hoje.Year, hoje.Month, 1);
        // The window is the `meses` whole months before the current one, ending on the last day of
        // the previous month.
        var desde = inicioDoMes.AddMonths(-meses).ToString("yyyy-MM-dd");
        var ate = inicioDoMes.AddDays(-1).ToString("yyyy-MM-dd");

        var linhas = LinhasDoRealizado(desde, ate)
            .Where(l => l.CategoriaId != null && !string.Equals(l.Categoria, "Cheque especial", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Já orçado no mês corrente: segue ao lado da sugestão.
        var jaOrcado = _c.Query<(long CategoriaId, string Valor)>(
            "SELECT o.categoria_id AS CategoriaId, o.valor_orcado AS Valor FROM orcamento o WHERE o.ano = @a AND o.mes = @m AND " + VisaoDoOrcamento.Familia.SqlLinhas("o"),
            new { a = hoje.Year, m = hoje.Month })
            .GroupBy(x => x.CategoriaId)
            .ToDictionary(g => g.Key, g => g.Sum(x => decimal.TryParse(x.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m));

        var porCategoria = linhas
            .Select(l => (L: l, V: decimal.TryParse(l.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m))
            .Where(x => x.V < 0)
            .GroupBy(x => (x.L.CategoriaId!.Value, x.L.Categoria ?? ""));

        return porCategoria.Select(g =>
        {
            var categoria = g.Key.Item1;
            var categoriaNome = g.Key.Item2;
            // Divides by the whole window rather than by the months with movement: 300 spent in a
            // single month over six months gives 50.
            var media = Math.Round(-g.Sum(x => x.V) / meses, 2);
            var mesesComMovimento = g.Select(x => x.L.Data[..7]).Distinct().Count();
            // The budget is taken by magnitude, whatever sign it was stored with. Null means
            // nothing is budgeted yet.
            decimal? atual = jaOrcado.TryGetValue(categoria, out var orcado) ? Math.Abs(orcado) : null;
            return new OrcamentoAchado(categoria, categoriaNome, media, mesesComMovimento, atual);
        }).Where(o => o.Media >= 1m).OrderByDescending(o => o.Media).ToList();
    }
}
