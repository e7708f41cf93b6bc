using System.Data;
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;

namespace BRABELIX.App.Services;

/// <summary>
/// A moldura das contas que se repetem, lida do diário.
///
/// <see cref="Detectar"/> só recebe dados e devolve a sugestão — sem banco, sem tela. Quem
/// traz o histórico é <see cref="Sugestoes"/>, a única casa que toca a base.
///
/// A saída é <b>normalizada</b>: o diário guarda a saída como valor negativo, e a
/// detecção sempre recebe e entrega o valor positivo.
/// </summary>
public sealed class RecorrentesDoHistorico
{
    /// <summary>Ocorrências mínimas para virar proposta. Abaixo é ocasional demais para perguntar.</summary>
    public const int MinimoDeOcorrencias = 3;

    /// <summary>
    /// Tolerância da data, em dias, na conferência do <b>vão mensal</b> (a regra a um mês).
    /// Uma conta que vence sempre no dia 10 nem sempre é lançada no dia 10.
    /// </summary>
    public const int ToleranciaDias = 5;

    /// <summary>
    /// Meses recentes de que a <b>média</b> olha quando a conta varia de valor. A detecção
    /// conta toda a série, mas o valor sugerido de uma conta variável vem só dos últimos
    /// meses, que respondem por onde a conta está agora.
    /// </summary>
    public const int MesesDaMediaVariavel = 3;

    /// <summary>
    /// Janela de leitura, em meses contados a partir do primeiro dia do mês corrente.
    /// </summary>
    public const int MesesLidos = 13;

    /// <summary>Prefixo da preferência que marca uma proposta descartada.</summary>
    public const string PrefixoDescartado = "agenda.recorrente.descartado.";

    private readonly SqliteConnection _c;

    /// <summary>
    /// O código da categoria de <b>Escola e faculdade</b> na árvore do cliente. Achado por
    /// código porque o nome da categoria pode não conter a palavra "escola".
    /// </summary>
    public const string CodigoEscolaFaculdade = "V2-05-01-01";

    public RecorrentesDoHistorico(SqliteConnection c)
    {
        _c = c;
    }

    /// <summary>
    /// É escola/faculdade se o software já sabe o que é — a categoria fixa — OU pelo nome.
    /// A segunda cobre as categorias que o cliente abriu à mão sob qualquer nome, do tipo
    /// "Escola e faculdade" filho <i>do grupo</i> "Educação" V2-05-01.
    /// </summary>
    public static bool EhEscolaOuFaculdade(string? codigo, string? nomeDaCategoria)
    {
        if (codigo == CodigoEscolaFaculdade) return true;
        // Padding with spaces lets a whole word match at the start or end of the name. It also
        // keeps "ESCOLA" from matching inside a longer word.
        var nome = " " + SugestoesDosDozeMeses.Normalizar(nomeDaCategoria) + " ";
        return nome.Contains(" ESCOLA ", StringComparison.Ordinal)
            || nome.Contains(" FACULDADE ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Chave estável de uma conta guardada: conta + descrição JÁ NORMALIZADA, para que a
    /// mesma conta, lançada com detalhes que mudam a cada mês, caia sempre na mesma chave.
    /// </summary>
    public static string ChaveDe(long contaId, string? descricao)
        => contaId.ToString(CultureInfo.InvariantCulture) + "|" + SugestoesDosDozeMeses.Normalizar(descricao);

    /// <summary>
    /// Data de um dia calendário de 10 caracteres, medida como dia CIVIL (sem hora, sem
    /// fuso). <c>null</c> se não for uma data de verdade.
    /// </summary>
    private static DateTime? Dia(string? iso)
        => DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
               DateTimeStyles.None, out var d) ? d : null;

    private static decimal Mediana(IReadOnlyList<decimal> v)
    {
        var o = v.OrderBy(x => x).ToList();
        // With an even count, the median is the mean of the two middle values, so 10, 20, 30 and
        // 40 give 25. The list must not be empty, which the callers guarantee with the minimum of
        // three.
        return o.Count % 2 == 1 ? o[o.Count / 2] : (o[o.Count / 2 - 1] + o[o.Count / 2]) / 2m;
    }

    /// <summary>
    /// O vão mensal: em meses CIVIS, no intervalo
    /// <c>[anterior+1 mês − tolerância, anterior+1 mês + tolerância]</c>.
    /// </summary>
    public static bool UmMesDepois(DateTime anterior, DateTime seguinte)
        => Math.Abs((seguinte - anterior.AddMonths(1)).TotalDays) <= ToleranciaDias;

    /// <summary>
    /// Detecta as contas que se repetem. Função pura: <paramref name="saidas"/> são as
    /// saídas do diário, em qualquer ordem; <paramref name="hojeIso"/> o dia de hoje;
    /// <paramref name="excluir"/> as chaves (conta||descrição normalizados) a deixar de fora.
    /// </summary>
    public static IReadOnlyList<RecorrenteSugerido> Detectar(
        IEnumerable<SaidaDoHistorico> saidas, string hojeIso,
        IReadOnlySet<string>? excluir = null)
    {
        // An invalid today stops the detection with an exception instead of returning an empty
        // list.
        var hoje = Dia(hojeIso) ?? throw new ArgumentException("hoje inválido: " + hojeIso, nameof(hojeIso));
        var result = new List<RecorrenteSugerido>();

        // A normalização e a data de cada saída são calculadas UMA vez: elas entravam na
        // chave do grupo, na ordenação do vão e na da mediana — o mesmo trabalho três vezes.
        var tratadas = saidas
            .Select(s => (S: s, Data: Dia(s.Data), Chave: SugestoesDosDozeMeses.Normalizar(s.Descricao)))
            .Where(x => x.Data != null && x.S.Valor > 0 && x.Chave.Length >= MinimoDeOcorrencias && x.Data <= hoje);

        foreach (var grupo in tratadas.GroupBy(x => (x.S.ContaId, x.Chave)))
        {
            // This key must be built the same way as in ChaveDe, because it is checked against
            // recurrences, forecasts and dismissals stored under that format.
            var chave = grupo.Key.ContaId.ToString(CultureInfo.InvariantCulture) + "|" + grupo.Key.Chave;
            // The group is discarded whole before the series is built, so a dismissed or already
            // scheduled bill never comes back.
            if (excluir != null && excluir.Contains(chave)) continue;

            // Sorting by value as well makes ties on the same day come out in a fixed order. The
            // newest entry is the one with the larger value.
            var asc = grupo.OrderBy(x => x.Data).ThenBy(x => x.S.Valor).ToList();
            // A série vai de TRÁS para a frente: só entra o que forma corrente com a anterior.
            var serie = new List<(SaidaDoHistorico S, DateTime? Data, string Chave)> { asc[^1] };
            for (var i = asc.Count - 2; i >= 0; i--)
            {
                // Walking backwards from the newest entry means an old run, cut off by a gap,
                // never joins the current one. The first link that does not fall about a month
                // before the series start ends the loop.
                if (!UmMesDepois(asc[i].Data!.Value, serie[0].Data!.Value)) break;
                serie.Insert(0, asc[i]);
            }
            // A run shorter than three links is too occasional to suggest, even when the group as
            // a whole has many entries.
            if (serie.Count < MinimoDeOcorrencias) continue;

            var ultima = serie[^1].Data!.Value;

            // O vão mensal tem que se sustentar até HOJE. Se o próximo mês esperado já
            // passou da tolerância, o ciclo parou de bater e a conta saiu de moda.
            if (ultima.AddMonths(1).AddDays(ToleranciaDias) < hoje) continue;

            var valores = serie.Select(x => x.S.Valor).ToList();
            var mediana = Mediana(valores);

            // Mediana zero não é conta mensal.
            if (mediana <= 0) continue;
            // Variou 60% para mais ou para menos da mediana: a conta deixou de ser a mesma.
            // A tolerância é relativa ao próprio número, o honesto sobre valor em reais.
            if (valores.Any(v => Math.Abs(v - mediana) > mediana * ToleranciaValorVariavel)) continue;

            // Acima de 20% de desvio da mediana a conta é variável, e o valor sugerido vem
            // só dos meses mais recentes.
            var variou = valores.Any(v => Math.Abs(v - mediana) > mediana * ToleranciaValor);
            // For a variable bill, only the last three entries of the series are averaged. Values
            // 100, 130, 150 and 160 have a median of 140 and a largest gap of 40, which is more
            // than 20% of it. So the suggestion is the mean of 130, 150 and 160, which is 146.67.
            var valorMedio = Math.Round(
                variou
                    ? valores.Skip(Math.Max(0, valores.Count - MesesDaMediaVariavel)).Average()
                    : valores.Average(), 2);

            // The day is the median of the days of the month, rounded away from zero. Days 9, 10
            // and 12 give 10. Days 9 and 10 give 9.5, which rounds to 10.
            var diaDoMes = (int)Math.Round(Mediana(serie.Select(x => (decimal)x.Data!.Value.Day).ToList()), MidpointRounding.AwayFromZero);
            var esperado = ultima.AddMonths(1);
            // The day is capped to the length of the target month. Day 31 with a last payment in
            // January gives February 28 or 29.
            var diaP = new DateTime(esperado.Year, esperado.Month, Math.Min(diaDoMes, DateTime.DaysInMonth(esperado.Year, esperado.Month)));

            // A categoria sugerida é a mais frequente na série, entre as saídas que têm categoria.
            var cat = serie.Where(x => x.S.CategoriaId != null)
                .GroupBy(x => (x.S.CategoriaId, x.S.Categoria, x.S.CategoriaCodigo))
                .OrderByDescending(c => c.Count()).Select(c => c.Key).FirstOrDefault();

            // The account and description come from the latest entry, which reflects how the bill
            // shows up today.
            result.Add(new RecorrenteSugerido(
                chave, grupo.Key.ContaId, serie[^1].S.Conta,
                (serie[^1].S.Descricao ?? "").Trim(),
                cat.CategoriaId, cat.Categoria, valorMedio,
                valores.Min(), valores.Max(), diaDoMes, serie.Count,
                ultima.ToString("yyyy-MM-dd"), diaP.ToString("yyyy-MM-dd"), variou,
                cat.CategoriaCodigo));
        }

        // The order is fixed: most occurrences first, then the larger amount, then the description
        // in ordinal order.
        return result
            .OrderByDescending(a => a.Ocorrencias)
            .ThenByDescending(a => a.ValorMedio)
            .ThenBy(a => a.Descricao, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Lê o diário e devolve as sugestões. É a ÚNICA casa que toca a base — a regra do
    /// <see cref="Detectar"/> vive toda na função pura, que é o que o teste cobre.
    /// </summary>
    public IReadOnlyList<RecorrenteSugerido> Sugestoes(string hojeIso)
    {
        var hoje = Dia(hojeIso) ?? throw new ArgumentException("hoje inválido: " + hojeIso, nameof(hojeIso));
        // The window starts on the first day of the current month and goes back thirteen months.
        // With today at 2 March, reading starts on 1 February of the previous year.
        var ini = new DateTime(hoje.Year, hoje.Month, 1).AddMonths(-MesesLidos).ToString("yyyy-MM-dd");

        // Ficam de fora as transferências, as parcelas, as compras parceladas e os
        // lançamentos que baixaram um previsto.
        var rows = _c.Query<Linha>(@"
            SELECT l.id AS Id, l.conta_id AS ContaId, c.nome AS Conta, l.data AS Data, l.valor AS Valor, l.descricao AS Descricao,
                   l.categoria_id AS CategoriaId, cat.nome AS Categoria,
                   EXISTS (SELECT 1 FROM categoria f WHERE f.pai_id = l.categoria_id) AS EhGrupo, cat.codigo AS CategoriaCodigo
              FROM lancamento l
              JOIN conta c ON c.id = l.conta_id
              LEFT JOIN categoria cat ON cat.id = l.categoria_id
             WHERE c.ativa = 1 AND l.data >= @desde AND l.data <= @hojeIso
               AND l.transferencia_id IS NULL AND l.parcela_id IS NULL
               AND l.compra_parcelada_id IS NULL
               AND NOT EXISTS (SELECT 1 FROM previsto p WHERE p.baixado_lancamento_id = l.id)
               AND " + DataCalendario.SqlLenteEmReais("l.data", "l.conta_id"),
            new { desde = ini, hojeIso }).ToList();

        // A saída que já vive como parcela de um contrato previsto sai da lista, casando
        // por conta e por valor dentro da tolerância.
        var parcelasDoContrato = _c.Query<(long ContaId, string Valor)>(
                "SELECT DISTINCT conta_id AS ContaId, valor AS Valor FROM previsto WHERE parcela_id IS NOT NULL AND conta_id IS NOT NULL")
            .Select(x => (x.ContaId, Valor: decimal.TryParse(x.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
                ? Math.Abs(v) : 0m))
            .Where(x => x.Valor > 0).ToList();

        // The match is relative to each contract's installment. Against 500, any outflow from 400
        // to 600 on the same account counts as that installment.
        bool EhParcelaDoContrato(long conta, decimal valor)
            => parcelasDoContrato.Any(x => x.ContaId == conta && Math.Abs(valor - x.Valor) <= x.Valor * ToleranciaValor);

        // Normalizar a saída: o diário guarda a saída negativa e a detecção recebe o
        // valor positivo.
        var DEBITOS = new List<SaidaDoHistorico>();
        foreach (var r in rows)
        {
            // Values are stored as text in invariant format. A value that does not parse is
            // skipped instead of stopping the whole read.
            if (!decimal.TryParse(r.Valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) continue;
            // Only negative values are outflows. Zero and positive values are dropped. The
            // contract test gets the positive amount, because contract values are compared in
            // absolute terms.
            if (v >= 0 || EhParcelaDoContrato(r.ContaId, -v)) continue;
            // EhGrupo é flag por SQL: categoria é de GRUPO quando alguém pendura filha nela.
            DEBITOS.Add(new SaidaDoHistorico(r.ContaId, r.Conta, r.Data, -v, r.Descricao,
                r.EhGrupo == 0 ? r.CategoriaId : null, r.EhGrupo == 0 ? r.Categoria : null,
                r.EhGrupo == 0 ? r.CategoriaCodigo : null));
        }

        return Detectar(DEBITOS, hojeIso, ChavesExcluidas(hojeIso));
    }

    /// <summary>
    /// O que o usuário já recusou e o que já tem espelho — recorrência não cancelada ou
    /// previsto futuro ainda não baixado — reunidos em um único lugar.
    /// </summary>
    private IReadOnlySet<string> ChavesExcluidas(string hojeIso)
    {
        // The comparison is ordinal, matching the order used when the keys are built and
        // normalized.
        var excluir = new HashSet<string>(StringComparer.Ordinal);

        // Recorrência não cancelada basta.
        foreach (var r in _c.Query<(long ContaId, string? Descricao)>(
                     "SELECT conta_id AS ContaId, descricao AS Descricao FROM recorrencia WHERE cancelada_em IS NULL"))
            excluir.Add(ChaveDe(r.ContaId, r.Descricao));

        // Previsto futuro ainda não baixado também vale como espelho.
        foreach (var r in _c.Query<(long ContaId, string? Descricao)>(
                     "SELECT conta_id AS ContaId, descricao AS Descricao FROM previsto WHERE conta_id IS NOT NULL AND baixado_lancamento_id IS NULL AND data >= @hojeIso",
                     new { hojeIso }))
            excluir.Add(ChaveDe(r.ContaId, r.Descricao));

        // As propostas descartadas pelo usuário.
        foreach (var chave in _c.Query<string>(
                     "SELECT chave FROM preferencia WHERE chave LIKE @p", new { p = PrefixoDescartado + "%" }))
            excluir.Add(chave[PrefixoDescartado.Length..]);

        return excluir;
    }

    /// <summary>
    /// Desvio relativo à mediana acima do qual a conta é tida como variável; também casa
    /// o valor de uma saída com a parcela de um contrato.
    /// </summary>
    public const decimal ToleranciaValor = 0.20m;

    /// <summary>
    /// Desvio relativo à mediana acima do qual a série deixa de contar como a mesma conta.
    /// </summary>
    public const decimal ToleranciaValorVariavel = 0.60m;

    /// <summary>Descarta a proposta: a tela não deve oferecê-la de novo.</summary>
    public void Descartar(string chave)
        => new PreferenciaRepository(_c).Definir(PrefixoDescartado + chave, "1");
    // Properties, not a positional constructor: Dapper matches a constructor by the reader's column
    // types, and on a base with no rows SQLite reports the EXISTS column (no declared type) as a
    // blob, which no constructor takes; properties are converted value by value.
    private sealed record Linha
    {
        public long Id { get; init; }
        public long ContaId { get; init; }
        public string Conta { get; init; } = "";
        public string Data { get; init; } = "";
        public string Valor { get; init; } = "";
        public string? Descricao { get; init; }
        public long? CategoriaId { get; init; }
        public string? Categoria { get; init; }
        public long EhGrupo { get; init; }
        public string? CategoriaCodigo { get; init; }
    }
}
