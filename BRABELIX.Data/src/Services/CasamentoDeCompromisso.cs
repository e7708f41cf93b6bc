using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BRABELIX.Data.Services;

/// <summary>
/// O passe que fecha o ciclo do compromisso: uma linha de extrato e o compromisso
/// combinado do mesmo valor se encontram, e a obrigação aberta ganha o acerto. Roda
/// <b>depois</b> da importação e é idempotente: só liga compromisso ainda sem baixa e só
/// preenche categoria que a linha ainda não tem.
/// </summary>
/// <remarks>
/// <para><b>Janela de casamento:</b> a LINHA pode estar até <b>15 dias</b>
/// antes OU depois do compromisso — boleto compensa antes/depois do vencimento, fatura de
/// cartão cai no mês seguinte, cobrança D+1 em diante. O que prende não é a
/// data aproximada, é o <b>valor + janela</b>. O ±3 segue regendo
/// como <b>tolerância</b> no passe automático; de 4 a 15 dias o compromisso
/// só aparece na <b>lista de ligação confirmada</b>.</para>
///
/// <para><b>Anti-falso-positivo:</b> a ligação da janela larga nasce do sistema, é clicada
/// e removível.</para>
///
/// <para><b>Situações em que o passe NÃO fecha:</b>
/// <list type="bullet">
/// <item>linhas de transferência entre contas (com <c>transferencia_id</c>) ficam fora do
/// passe; o passe nunca decide sozinho entre os dois lados.</item>
/// <item>mais de um compromisso casa na mesma linha: o <b>escolhido</b> é o da data mais
/// próxima; empate na mesma distância → vence o de menor id. A ordem de processamento das
/// linhas (por data e id) <b>importa</b>.</item>
/// </list>
/// </para>
/// </remarks>
public sealed class CasamentoDeCompromisso(SqliteConnection conn)
{
    /// <summary>Tolerância do passe automático — também regula a esteira determinística de sync
    /// (<c>TorviRa.Motores.Conciliacao.BaixaAutomatica</c>).</summary>
    public const int ToleranciaDias = 3;

    /// <summary>Janela da <b>ligação confirmada</b>. 15 dias é
    /// o que cobre a realidade de extrato: boleto compensa depois do vencimento,
    /// fatura de cartão cai no mês seguinte, cobrança bancária D+1 por agendamento do emissor.
    /// O valor + janela é o que prende; a janela de 3 dias é fraca sozinha.</summary>
    public const int JanelaDaLigacaoDias = 15;

    /// <summary>Teto de candidatos oferecidos à escolha na baixa — acima disso o diálogo
    /// deixa de servir ao que escolhe.</summary>
    public const int MaximoDeCandidatos = 12;

    // Linha de extrato livre: veio de importação, não é transferência nem parcela e ainda
    // não está ligada a nenhum compromisso.
    private const string LinhaLivre =
        "l.id_externo IS NOT NULL AND l.transferencia_id IS NULL AND l.parcela_id IS NULL " +
        "AND NOT EXISTS (SELECT 1 FROM previsto q WHERE q.baixado_lancamento_id = l.id) " +
        "AND NOT EXISTS (SELECT 1 FROM parcela pa WHERE pa.lancamento_id = l.id)";

    /// <summary>
    /// A null date, or one not in exact yyyy-MM-dd, becomes null, and callers drop that row.
    /// </summary>
    private static DateTime? Dia(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;

    /// <summary>
    /// SQLite can hand back the value as long, double or text. All three become decimal, and
    /// decimal equality ignores scale, so 150.0 stored as REAL equals 150.00. Anything else becomes
    /// null and the row is dropped.
    /// </summary>
    private static decimal? Valor(object? v) => v switch
    {
        decimal m => m,
        double x => (decimal)x,
        long n => n,
        string s when decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) => p,
        _ => null
    };

    /// <summary>
    /// Invariant yyyy-MM-dd matches the stored text dates. Text order then equals date order, so
    /// the SQL range comparisons on data work.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    // ───── passe principal: casar o extrato com os compromissos ─────

    /// <summary>Linha fresca — o mesmo valor de um compromisso combinado a até
    /// <see cref="ToleranciaDias"/> dias. Havendo mais de uma, sobra a <b>mais perto em dias</b>;
    /// no empate, a de menor id.</summary>
    public long? CandidatoNoExtrato(long contaId, string dataIso, decimal valor, SqliteTransaction? tx = null)
    {
        if (!DateTime.TryParseExact(dataIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return null;
        // Cruza normalizando o valor: uma linha gravada como 150.0 (REAL antigo) não casa
        // com o compromisso em 150.00 por igualdade SQL bruta.
        var candidatos = conn.Query<(long Id, string Data, object Valor)>(
                "SELECT l.id, l.data, l.valor FROM lancamento l WHERE l.conta_id=@contaId " +
                "AND l.data>=@de AND l.data<=@ate AND l.id_externo IS NOT NULL " +
                "AND l.transferencia_id IS NULL AND NOT EXISTS " +
                "(SELECT 1 FROM previsto p WHERE p.baixado_lancamento_id = l.id)",
                new { contaId, de = Iso(d.AddDays(-ToleranciaDias)), ate = Iso(d.AddDays(ToleranciaDias)) },
                tx)
            .Select(l => (l.Id, Dia: Dia(l.Data), Valor: Valor(l.Valor)))
            .Where(l => l.Dia is not null && l.Valor == valor && l.Id != 0)
            .OrderBy(l => Math.Abs((l.Dia!.Value - d).TotalDays))
            .ThenBy(l => l.Id)
            .Select(l => (long?)l.Id);
        // null when no line matches, because the sequence holds long? values.
        return candidatos.FirstOrDefault();
    }

    /// <summary>Depois da importação do extrato: cada linha encontra o compromisso aberto
    /// da conta com o mesmo valor, dentro de <see cref="ToleranciaDias"/> dias, procurando
    /// primeiro na distância 0, depois 1, e assim por diante. O compromisso ganha a baixa
    /// (<c>baixado_lancamento_id</c>) e, se a linha não tem categoria, recebe a do
    /// compromisso. Devolve um aviso por ligação feita.</summary>
    public IReadOnlyList<string> QuitarPelosLancamentos(
        long contaId, IReadOnlyCollection<long> lancamentoIds, SqliteTransaction? tx = null)
    {
        // With no ids the method returns an empty list without touching the database, as it does
        // below when no line or no commitment survives.
        var avisos = new List<string>();
        if (lancamentoIds.Count == 0) return avisos;

        // The ids go in as one JSON array expanded by json_each, so any count fits in a single
        // parameter. Ordering by date, then id, gives earlier lines first pick within each
        // distance.
        var lancamentos = conn.Query<(long lid, string data, object valor, long? categoriaId)>(
                "SELECT id, data, valor, categoria_id FROM lancamento " +
                "WHERE id IN (SELECT value FROM json_each(@ids)) AND transferencia_id IS NULL",
                new { ids = JsonSerializer.Serialize(lancamentoIds) },
                tx)
            .Select(l => (l.lid, d: Dia(l.data), v: Valor(l.valor), l.categoriaId))
            .Where(l => l.d is not null && l.v is not null)
            .OrderBy(l => l.d).ThenBy(l => l.lid)
            .ToList();
        if (lancamentos.Count == 0) return avisos;

        // One query covers the whole batch, from the earliest line minus 3 days to the latest plus
        // 3. Lines on day 5 and day 20 fetch commitments from day 2 to day 23. The exact distance
        // is filtered in memory.
        var de = Iso(lancamentos.Min(l => l.d!.Value).AddDays(-ToleranciaDias));
        var ate = Iso(lancamentos.Max(l => l.d!.Value).AddDays(ToleranciaDias));
        var compromissos = conn.Query<(long pid, string pdata, object pvalor, string descricao, long? categoriaId)>(
                "SELECT p.id, p.data, p.valor, p.descricao, p.categoria_id FROM previsto p " +
                "WHERE p.conta_id=@contaId AND p.baixado_lancamento_id IS NULL AND p.tipo <> 'agenda' " +
                "AND p.parcela_id IS NULL AND p.data>=@de AND p.data<=@ate " +
                "AND NOT EXISTS (SELECT 1 FROM provento_compromisso pc WHERE pc.previsto_id = p.id)",
                new { contaId, de, ate },
                tx)
            .Select(p => (p.pid, d: Dia(p.pdata), v: Valor(p.pvalor), p.descricao, p.categoriaId))
            .Where(p => p.d is not null && p.v is not null)
            .ToList();
        if (compromissos.Count == 0) return avisos;

        var compromissosUsados = new HashSet<long>();
        var linhasLigadas = new HashSet<long>();

        // Distance is the outer loop, so every exact-date pair is settled before any one-day pair,
        // and so on. A line on day 10 and a line on day 11 with the same value, facing one
        // commitment on day 11, give it to the day-11 line even though the day-10 line is
        // processed first.
        for (var dist = 0; dist <= ToleranciaDias; dist++)
        {
            foreach (var l in lancamentos)
            {
                // Each line links at most once across all distances, and each commitment at most
                // once through compromissosUsados.
                if (linhasLigadas.Contains(l.lid)) continue;

                var compromisso = compromissos
                    .Where(p => !compromissosUsados.Contains(p.pid)
                                && p.v == l.v
                                && Math.Abs((p.d!.Value - l.d!.Value).TotalDays) == dist)
                    .OrderBy(p => p.pid)
                    .FirstOrDefault();
                // A default tuple has pid 0, so 0 is read as "no commitment at this distance".
                if (compromisso.pid == 0) continue;

                compromissosUsados.Add(compromisso.pid);
                linhasLigadas.Add(l.lid);

                // The IS NULL guard keeps a link that already exists on the commitment from being
                // overwritten.
                conn.Execute(
                    "UPDATE previsto SET baixado_lancamento_id=@l WHERE id=@p AND baixado_lancamento_id IS NULL",
                    new { p = compromisso.pid, l = l.lid }, tx);

                // The category is copied only when the line has none. The SQL repeats the check,
                // so a category set on the line in the meantime stays.
                if (l.categoriaId is null && compromisso.categoriaId is { } cat)
                    conn.Execute(
                        "UPDATE lancamento SET categoria_id=@cat WHERE id=@id AND categoria_id IS NULL",
                        new { cat, id = l.lid }, tx);

                // The notice shows the commitment's date and description, not the line's. A blank
                // description falls back to "compromisso".
                avisos.Add($"{compromisso.d!.Value:dd/MM} · " +
                           $"{(string.IsNullOrWhiteSpace(compromisso.descricao) ? "compromisso" : compromisso.descricao.Trim())}");
            }
        }

        return avisos;
    }

    /// <summary>Linhas livres da <b>própria</b> conta candidatas à baixa do compromisso:
    /// a janela da <b>ligação confirmada</b> (15 dias) e o mesmo valor, das mais recentes
    /// para as mais antigas, até <see cref="MaximoDeCandidatos"/>. A ligação escolhida é
    /// clicada e removível.</summary>
    public IReadOnlyList<LinhaParaLigar> CandidatosParaLigar(
        long contaId, string dataIso, decimal valor, SqliteTransaction? tx = null)
    {
        // An unparseable date gives an empty list, not an error.
        if (!DateTime.TryParseExact(dataIso, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return Array.Empty<LinhaParaLigar>();

        // Cruza normalizando o valor: uma linha gravada como 150.0 (REAL antigo) não
        // casa com o valor do compromisso em 150.00 por igualdade SQL bruta.
        return conn.Query<(long id, string data, object v, string descricao)>(
                "SELECT l.id, l.data, l.valor, l.descricao FROM lancamento l " +
                "WHERE l.conta_id=@contaId AND l.data>=@de AND l.data<=@ate AND " + LinhaLivre,
                new { contaId, de = Iso(d.AddDays(-JanelaDaLigacaoDias)), ate = Iso(d.AddDays(JanelaDaLigacaoDias)) },
                tx)
            .Select(l => (l.id, l.data, v: Valor(l.v), l.descricao))
            .Where(l => l.v is not null && l.v == valor && l.id != 0)
            .OrderByDescending(l => l.data, StringComparer.Ordinal)
            .ThenByDescending(l => l.id)
            .Take(MaximoDeCandidatos)
            .Select(l => new LinhaParaLigar(l.id, l.data, l.v!.Value, l.descricao))
            .ToList();
    }

    /// <summary>Vencidos que talvez tenham pagamento <b>já no extrato</b>: há linha livre
    /// da mesma conta dentro da janela da ligação confirmada e do mesmo sentido (entrada ou
    /// saída). É <b>candidata por mão</b>, nunca ligada sozinha.</summary>
    public IReadOnlySet<long> VencidosComPagamentoTalvezNoExtrato(string hojeIso)
        => conn.Query<long>(
                "SELECT DISTINCT p.id FROM previsto p " +
                "JOIN lancamento l ON l.conta_id = p.conta_id " +
                $"AND l.data >= date(p.data, '-{JanelaDaLigacaoDias} days') AND l.data <= date(p.data, '+{JanelaDaLigacaoDias} days') " +
                "AND ((CAST(p.valor AS REAL) < 0 AND CAST(l.valor AS REAL) < 0) " +
                "OR (CAST(p.valor AS REAL) > 0 AND CAST(l.valor AS REAL) > 0)) " +
                "AND " + LinhaLivre + " " +
                "WHERE p.baixado_lancamento_id IS NULL AND p.tipo <> 'agenda' " +
                "AND p.data < @hojeIso AND NOT EXISTS " +
                "(SELECT 1 FROM provento_compromisso pc WHERE pc.previsto_id = p.id)",
                new { hojeIso })
            .ToHashSet();

    /// <summary>Desfazer a baixa — o lançamento volta a aparecer livre, nunca é apagado.
    /// <c>false</c> se a relação mudou no meio do caminho. A categoria copiada na baixa
    /// fica como está.</summary>
    public bool DesfazerLigacao(long previstoId, long lancamentoId)
        => conn.Execute(
                "UPDATE previsto SET baixado_lancamento_id=NULL " +
                "WHERE id=@previstoId AND baixado_lancamento_id=@lancamentoId",
                new { previstoId, lancamentoId }) == 1;

    /// <summary>Linha que o dono pode ligar a um compromisso. <c>Rotulo</c> já vem pronto
    /// para o diálogo de escolha — data, descrição e valor no mesmo texto.</summary>
    public sealed record LinhaParaLigar(long Id, string Data, decimal Valor, string Descricao)
    {
        /// <summary>
        /// A fixed pt-BR culture keeps the label the same on any machine: 1234.5 shows as
        /// "1.234,50".
        /// </summary>
        private static readonly CultureInfo Br = new("pt-BR");

        /// <summary>
        /// A data of at least 10 characters in yyyy-MM-dd order becomes dd/MM/yyyy. Shorter text is
        /// shown as it is.
        /// </summary>
        public string Rotulo =>
            $"{(Data.Length >= 10 ? $"{Data[8..10]}/{Data[5..7]}/{Data[..4]}" : Data)} · " +
            $"{(string.IsNullOrWhiteSpace(Descricao) ? "sem descrição" : Descricao.Trim())} · " +
            $"{Valor.ToString("N2", Br)}";
    }
}
