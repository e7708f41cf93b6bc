using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
namespace BRABELIX.App.Services;
public sealed class FaturaDaInstituicao
{
    private readonly SqliteConnection _conn;
    public FaturaDaInstituicao(SqliteConnection conn) => _conn = conn;
    /// Texto seguro de um campo do JSON da instituição (null se ausente ou não for texto).
    private static string? S(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
    /// Número seguro de um campo do JSON (null se ausente ou não for número).
    private static decimal? N(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDecimal() : null;
    /// Só o dia de uma data ISO do relatório da instituição ('2026-08-01T02:00:19Z' → '2026-08-01').
    private static string? Dia(string? iso) => iso is { Length: >= 10 } ? iso[..10] : null;
    /// Grava as faturas de cartão trazidas da instituição, por id_externo. Retorna quantas registrou/atualizou.
    public int Gravar(long contaId, IEnumerable<JsonElement> faturas, string agoraIso)
    {
        int n = 0;
        foreach (var f in faturas)
        {
            var id = S(f, "id");
            if (id is not { Length: > 0 }) continue;
            // Invoices without an id or a readable due date are skipped. Nothing else can place
            // them.
            var venc = Dia(S(f, "dueDate"));
            if (venc is null) continue;
            // Apaga a outra identidade com mesma data de vencimento (se houver), para não ficar lançado em dobro.
            Dapper.SqlMapper.Execute(_conn,
                "DELETE FROM of_fatura WHERE conta_id=@contaId AND vencimento=@venc AND id_externo<>@id",
                new { contaId, venc, id });
            // The upsert affects one row whether it inserts or updates, so n counts each invoice
            // saved.
            n += Dapper.SqlMapper.Execute(_conn, @"
INSERT INTO of_fatura(id_externo, conta_id, fechamento, vencimento, total, minimo, lido_em)
VALUES(@id, @contaId, @fech, @venc, @total, @minimo, @agora)
ON CONFLICT(id_externo) DO UPDATE SET
    conta_id = excluded.conta_id, fechamento = excluded.fechamento, vencimento = excluded.vencimento,
    total = excluded.total, minimo = excluded.minimo, lido_em = excluded.lido_em",
                new { id, contaId, fech = Dia(S(f, "billClosingDate")), venc,
                      total = (N(f, "totalAmount") ?? 0m).ToString(CultureInfo.InvariantCulture),
                      minimo = N(f, "minimumPaymentAmount")?.ToString(CultureInfo.InvariantCulture),
                      agora = agoraIso });
            // This is a separate statement, so a missing column fails only here and the invoice
            // row above is still saved.
            try
            {
                Dapper.SqlMapper.Execute(_conn,
                    @"UPDATE of_fatura SET pagamentos=@pag, encargos=@enc WHERE id_externo=@id",
                    new { id, pag = Soma(f, "payments").ToString(CultureInfo.InvariantCulture),
                          enc = Soma(f, "financeCharges").ToString(CultureInfo.InvariantCulture) });
            }
            catch (SqliteException) { /* as colunas de pagamentos e encargos podem ainda não existir */ }
        }
        return n;
    }
    /// Soma (em valor absoluto) do total de uma lista da fatura: 'payments' (pagamentos da fatura) e
    /// 'financeCharges' (IOF e afins).
    private static decimal Soma(JsonElement f, string lista)
    {
        decimal total = 0m;
        if (f.ValueKind == JsonValueKind.Object && f.TryGetProperty(lista, out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var item in arr.EnumerateArray())
                total += Math.Abs(N(item, "amount") ?? 0m);
        return total;
    }
    /// <summary>
    /// Example: total 1000.00 plus charges 12.34, with 1012.34 paid, leaves 0.00, so the invoice is
    /// paid off. Overpayment gives a negative Falta and also counts as paid off.
    /// </summary>
    public sealed record QuitacaoDaFatura(string VencimentoIso, decimal Total, decimal Encargos, decimal Pagos)
    {
        /// Falta o que entrar (arredondado a centavo): total + encargos − pagos.
        public decimal Falta => Math.Round(Total + Encargos - Pagos, 2);
        /// Quitada: o falta é do tamanho de um centavo (de ajuste).
        public bool Quitada => Falta <= 0.01m;
    }

    /// <summary>A quitação da fatura anterior à mais recente. Null quando a instalação
    /// ainda não trouxe os totais (ou o campo) para conferir, ou quando ainda não há duas faturas.</summary>
    public QuitacaoDaFatura? UltimaQuitacao(long contaId)
    {
        try
        {
            var ultimas = Dapper.SqlMapper.Query<(string Venc, string? Total, string? Pag, string? Enc)>(_conn,
                "SELECT vencimento AS Venc, total AS Total, pagamentos AS Pag, encargos AS Enc" +
                " FROM of_fatura WHERE conta_id=@contaId ORDER BY vencimento DESC LIMIT 2",
                new { contaId }).ToList();
            // Fewer than two invoices, or no payments stored on the latest one, means there is
            // nothing to compare yet.
            if (ultimas.Count < 2 || ultimas[0].Pag is null) return null;
            // O vencimento e o total são da fatura anterior; os pagamentos e os encargos, da mais recente.
            var (_, _, pag, enc) = ultimas[0];
            var (venc, total, _, _) = ultimas[1];
            return new QuitacaoDaFatura(venc, ValorOuZero(total), ValorOuZero(enc), ValorOuZero(pag));
        }
        catch (SqliteException) { return null; } // as colunas de pagamentos e encargos podem ainda não existir
    }

    /// <summary>
    /// Dia de fechamento e de vencimento de um cartão, pela última fatura fechada que a instituição informa.
    /// Não toca o que a pessoa já marcou (coalesce). O texto é o aviso da tela; null quando nada mudou.
    /// </summary>
    public string? PreencherDiasDoCartao(long contaId)
    {
        var conta = Dapper.SqlMapper.QuerySingleOrDefault<(long? Fech, long? Venc)>(_conn,
            "SELECT dia_fechamento AS Fech, dia_vencimento AS Venc FROM conta WHERE id=@contaId AND tipo='cartao'",
            new { contaId });
        // When both days are already set, nothing is looked up or written.
        if (conta.Fech is not null && conta.Venc is not null) return null;
        // A última fatura com a data de fechamento informada.
        var f = Dapper.SqlMapper.QuerySingleOrDefault<(string? Fechamento, string? Vencimento)>(_conn,
            "SELECT fechamento AS Fechamento, vencimento AS Vencimento FROM of_fatura" +
            " WHERE conta_id=@contaId AND fechamento IS NOT NULL ORDER BY vencimento DESC LIMIT 1", new { contaId });
        if (f.Fechamento is not { Length: >= 10 } || f.Vencimento is not { Length: >= 10 }) return null;
        // Characters 8–9 of a yyyy-MM-dd date are the day: "2026-08-01" gives 1.
        int diaFech = int.Parse(f.Fechamento[8..10], CultureInfo.InvariantCulture);
        int diaVenc = int.Parse(f.Vencimento[8..10], CultureInfo.InvariantCulture);
        // COALESCE fills only the missing day. A day the person already set stays as it is.
        Dapper.SqlMapper.Execute(_conn, "UPDATE conta SET dia_fechamento=COALESCE(dia_fechamento, @fech), dia_vencimento=COALESCE(dia_vencimento, @venc) WHERE id=@contaId",
            new { fech = diaFech, venc = diaVenc, contaId });
        return $"fechamento dia {diaFech} e vencimento dia {diaVenc}, pela última fatura que a instituição informa";
    }

    /// <summary>
    /// Põe os dias do cartão nos mais frequentes das últimas três faturas fechadas que a instituição informa
    /// (no empate, o da fatura mais recente). A tela avisa, não pergunta.
    /// O texto de retorno é o aviso da tela; null quando nada mudou.
    /// </summary>
    public string? SeguirOsDiasDaInstituicao(long contaId)
    {
        // A missing account gives a null Tipo and returns below without changes.
        var conta = Dapper.SqlMapper.QuerySingleOrDefault<(string Tipo, long? Fech, long? Venc)>(_conn,
            "SELECT tipo AS Tipo, dia_fechamento AS Fech, dia_vencimento AS Venc FROM conta WHERE id=@contaId",
            new { contaId });
        // Só o cartão segue os dias que a instituição informa.
        if (conta.Tipo != "cartao") return null;
        List<(string Fechamento, string Vencimento)> fechadas;
        try
        {
            fechadas = Dapper.SqlMapper.Query<(string Fechamento, string Vencimento)>(_conn,
                "SELECT fechamento AS Fechamento, vencimento AS Vencimento FROM of_fatura" +
                " WHERE conta_id=@contaId AND fechamento IS NOT NULL ORDER BY vencimento DESC LIMIT 3", new { contaId })
                .Where(f => f.Fechamento is { Length: >= 10 } && f.Vencimento is { Length: >= 10 }).ToList();
        }
        catch (SqliteException) { return null; } // a tabela de faturas da instituição pode ainda não existir
        // Index 0 is the newest invoice because the query orders by due date descending. Days 5,
        // 6, 5 give 5; the tie 6, 5 gives 6.
        int MaisFrequente(IEnumerable<int> dias) => dias
            .Select((d, i) => (Dia: d, Ordem: i))
            // Desempate pela fatura mais recente.
            .GroupBy(x => x.Dia).OrderByDescending(g => g.Count()).ThenBy(g => g.Min(x => x.Ordem)).First().Key;
        // With no usable closed invoice there is nothing to follow, and the account is left as it
        // is.
        if (fechadas.Count == 0) return null;
        int fech = MaisFrequente(fechadas.Select(f => int.Parse(f.Fechamento[8..10], CultureInfo.InvariantCulture)));
        int venc = MaisFrequente(fechadas.Select(f => int.Parse(f.Vencimento[8..10], CultureInfo.InvariantCulture)));
        // An unset day (null) never equals a number, so an account missing either day is always
        // written.
        if (fech == conta.Fech && venc == conta.Venc) return null;
        Dapper.SqlMapper.Execute(_conn, "UPDATE conta SET dia_fechamento=@fech, dia_vencimento=@venc WHERE id=@contaId",
            new { fech, venc, contaId });
        var quais = new List<string>();
        if (fech != conta.Fech) quais.Add(conta.Fech is { } fa ? $"a fatura passa a fechar no dia {fech} (era {fa})" : $"a fatura fecha no dia {fech}");
        if (venc != conta.Venc) quais.Add(conta.Venc is { } va ? $"a vencer no dia {venc} (era {va})" : $"vence no dia {venc}");
        return string.Join(" e ", quais) + ", como nas faturas que a instituição informa";
    }
    /// <summary>A fatura da instituição como apareceu, antes de virar lançamento.</summary>
    public static string DescricaoSemDetalhe(string vencimentoIso) =>
        $"Compras da fatura de {vencimentoIso[5..7]}/{vencimentoIso[..4]}, sem detalhe";

    /// <summary>
    /// Cada fatura como janela de compras: (id, de, até, vencimento, total), do fechamento anterior até o
    /// fechamento da fatura (ou o vencimento, quando não há fechamento). A primeira começa um mês antes.
    /// </summary>
    private List<(string Id, string De, string Ate, string Venc, decimal Total)> Janelas(long contaId)
    {
        List<(string Id, string? Fechamento, string Vencimento, string Total)> faturas;
        try
        {
            faturas = Dapper.SqlMapper.Query<(string Id, string? Fechamento, string Vencimento, string Total)>(_conn,
                 @"
SELECT id_externo AS Id, fechamento AS Fechamento, vencimento AS Vencimento, total AS Total
FROM of_fatura WHERE conta_id=@contaId ORDER BY COALESCE(fechamento, vencimento), vencimento", new { contaId }).ToList();
        }
        catch (SqliteException) { return new(); } // a tabela das faturas da instituição pode ainda não existir
        var janelas = new List<(string Id, string De, string Ate, string Venc, decimal Total)>();
        string? anterior = null;
        // The rows arrive ordered by cut date, so each window starts where the previous invoice
        // was cut.
        foreach (var (id, fech, venc, totalBruto) in faturas)
        {
            var viraDia = fech ?? venc;
            // An unreadable date skips the invoice and doesn't move the start of the next window.
            if (!DateTime.TryParseExact(viraDia, "yyyy-MM-dd", Inv, DateTimeStyles.None, out _)) continue;
            // A window excludes its start and includes its end, matching Detalhadas. The first one
            // starts one month before its cut: a closing on 2026-03-05 gives a start of
            // 2026-02-05.
            var de = anterior ?? DateTime.ParseExact(viraDia, "yyyy-MM-dd", Inv).AddMonths(-1).ToString("yyyy-MM-dd", Inv);
            anterior = viraDia;
            janelas.Add((id, de, viraDia, venc, decimal.TryParse(totalBruto, NumberStyles.Number, Inv, out var t) ? t : 0m));
        }
        return janelas;
    }

    /// <summary>Parcelas detalhadas no trecho que a fatura cobre: a soma (positiva) e os ids.</summary>
    private (decimal Soma, List<long> Ids) Detalhadas(long contaId, string faturaId, string de, string corte)
    {
        // Only outgoing, non-transfer entries outside category V2-11-05-02 count, and never the
        // "of-fatura:" summaries. An entry counts if it is tagged with this invoice, or is
        // untagged and dated inside the window.
        var det = Dapper.SqlMapper.Query<(long Id, string Valor)>(_conn,
@"SELECT id AS Id, valor AS Valor FROM lancamento WHERE conta_id=@contaId AND CAST(valor AS REAL) < 0 AND transferencia_id IS NULL
    AND COALESCE(categoria_id,0) <> COALESCE((SELECT id FROM categoria WHERE codigo=@cat),0) AND COALESCE(id_externo,'') NOT LIKE @sem
    AND (fatura_externa=@faturaId OR (fatura_externa IS NULL AND data > @de AND data <= @corte)) AND " + DataCalendario.SqlLente("data"),
new { contaId, faturaId, de, corte, cat = "V2-11-05-02", sem = "of-fatura:%" }).ToList();
        decimal soma = 0m;
        // Stored values are negative, so subtracting gives a positive sum: -120.50 becomes 120.50.
        foreach (var (_, valor) in det) soma -= decimal.Parse(valor, Inv);
        return (soma, det.Select(l => l.Id).ToList());
    }

    public (int Lancados, decimal OfDeFora) MontarPassadoSemDetalhe(long contaId, string inicioIso, string hojeIso)
    {
        int lancados = 0; decimal ofDeFora = 0m;
        // Summaries go through the repository, so they are created like any other entry.
        var repoLanc = new LancamentoRepository(_conn, null);
        foreach (var (fid, de, corte, venc, total) in Janelas(contaId))
        {
            // Só faturas com corte entre o início do histórico e hoje.
            if (string.CompareOrdinal(corte, inicioIso) < 0 || string.CompareOrdinal(corte, hojeIso) > 0) continue;
            // Totals of half a cent or less are treated as zero and get no entry.
            if (total <= 0.005m) continue;
            var idExterno = "of-fatura:" + fid;
            bool temSintetico = Dapper.SqlMapper.ExecuteScalar<long>(_conn,
                "SELECT count(*) FROM lancamento WHERE conta_id=@contaId AND id_externo=@idExterno", new { contaId, idExterno }) > 0;
            // One summary per invoice, and none when any itemised purchase already covers it. This
            // makes repeated runs add nothing.
            if (temSintetico || Detalhadas(contaId, fid, de, corte).Ids.Count > 0) continue;
            // Só lança quando houve pagamento (valor positivo) entre o corte e dez dias após o vencimento.
            if (Dapper.SqlMapper.ExecuteScalar<long>(_conn,
@"SELECT count(*) FROM lancamento WHERE conta_id=@contaId AND CAST(valor AS REAL) > 0 AND data > @corte AND data <= date(@venc,'+10 day')
    AND COALESCE(categoria_id,0) <> COALESCE((SELECT id FROM categoria WHERE codigo=@cat),0)", new { contaId, corte, venc, cat = "V2-11-05-02" }) == 0) continue;
            // The summary is dated on the cut day with the negative invoice total.
            var id = repoLanc.Inserir(Lancamento.Novo(contaId, corte, -total, null, DescricaoSemDetalhe(venc), idExterno: idExterno), null).Id;
            // The tag ties the summary to its invoice, so the itemised lookups and the swap can
            // find it.
            Dapper.SqlMapper.Execute(_conn, "UPDATE lancamento SET fatura_externa=@fid WHERE id=@id", new { fid, id });
            lancados++; ofDeFora += total;
        }
        return (lancados, ofDeFora);
    }

    /// Os lançamentos "sem detalhe" de uma fatura, quando a coleta traz as parcelas dela: o valor passa ao
    /// total menos o que já está em parcelas, e as parcelas ainda não absorvidas ficam registradas como
    /// absorvidas por ele (saldo_inicial_absorvido). Retorna quantos trocou.
    public int TrocarSemDetalhePeloDetalhe(long contaId)
    {
        var semDet = Dapper.SqlMapper.Query<(long Id, string IdExterno)>(_conn,
            "SELECT id AS Id, id_externo AS IdExterno FROM lancamento WHERE conta_id=@contaId AND id_externo LIKE @sem",
            new { contaId, sem = "of-fatura:%" }).ToList();
        if (semDet.Count == 0) return 0;
        var janelas = Janelas(contaId).ToDictionary(f => f.Id, StringComparer.Ordinal);
        // This is the UTC time without an offset, written as the creation time of each absorption
        // record.
        string agora = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", Inv);
        int trocadas = 0;
        foreach (var (id, idExterno) in semDet)
        {
            // Removing the "of-fatura:" prefix gives back the invoice's id_externo. An entry whose
            // invoice has no window is left untouched.
            if (!janelas.TryGetValue(idExterno["of-fatura:".Length..], out var janela)) continue;
            var (soma, ids) = Detalhadas(contaId, janela.Id, janela.De, janela.Ate);
            // Only parcels not yet in saldo_inicial_absorvido count. Once all of them are
            // recorded, later runs skip this entry and don't rewrite it.
            var usadas = ids.Where(i => Dapper.SqlMapper.ExecuteScalar<long>(_conn,
                "SELECT count(*) FROM saldo_inicial_absorvido WHERE lancamento_id=@i", new { i }) == 0).ToList();
            if (usadas.Count == 0) continue;
            // Example: invoice total 500.00 and itemised parcels of 320.00 leave 180.00, stored as
            // "-180.00". A remainder of half a cent or less counts as fully itemised.
            decimal restante = Math.Round(janela.Total - soma, 2);
            // The swap and the absorption records go in one transaction, so a failure leaves
            // neither the new value nor the records half-written.
            using var tx = _conn.BeginTransaction();
            if (restante <= 0.005m) // toda a fatura tem parcela: o remanescente sai (DELETE falha se usado)
            {
                // If the delete is refused, the row is kept with value '0.00' inside the same
                // transaction, so it no longer counts towards the invoice.
                try { Dapper.SqlMapper.Execute(_conn, "DELETE FROM lancamento WHERE id=@id", new { id }, tx); }
                catch (SqliteException) { Dapper.SqlMapper.Execute(_conn, "UPDATE lancamento SET valor='0.00' WHERE id=@id", new { id }, tx); }
            }
            else Dapper.SqlMapper.Execute(_conn, "UPDATE lancamento SET valor=@v WHERE id=@id",
                new { v = (-restante).ToString("0.00", Inv), id }, tx);
            // INSERT OR IGNORE keeps a single absorption record per parcel. The stored value is
            // taken from the parcel row at this moment.
            foreach (var i in usadas)
                Dapper.SqlMapper.Execute(_conn, "INSERT OR IGNORE INTO saldo_inicial_absorvido(lancamento_id, ancora_id, valor, criado_em) VALUES(@i, @a, (SELECT valor FROM lancamento WHERE id=@i), @agora)",
                    new { i, a = id, agora }, tx);
            tx.Commit();
            trocadas++;
        }
        return trocadas;
    }

    public ConferenciaDaFatura? UltimaFechada(long contaId, string hojeIso)
    {
        var u = Dapper.SqlMapper.QuerySingleOrDefault<(string? Id, string? De, string? Ate, string Total)>(_conn,
@"SELECT id_externo AS Id, fechamento AS Fechamento, vencimento AS Vencimento, total AS Total
FROM of_fatura WHERE conta_id=@contaId AND COALESCE(fechamento, vencimento) <= @hojeIso
ORDER BY COALESCE(fechamento, vencimento) DESC LIMIT 1", new { contaId, hojeIso });
        if (u.Id is null) return null;
        var linhas = Dapper.SqlMapper.Query<string>(_conn,
            "SELECT valor FROM lancamento WHERE conta_id=@contaId AND fatura_externa=@id AND transferencia_id IS NULL AND " + DataCalendario.SqlLente("data"),
            new { contaId, id = u.Id }).ToList();
        decimal soma = 0m;
        foreach (var v in linhas) soma -= decimal.Parse(v, CultureInfo.InvariantCulture);
        return new ConferenciaDaFatura(u.Id!, u.De!, u.Ate!, decimal.Parse(u.Total, CultureInfo.InvariantCulture), Math.Round(soma, 2), linhas.Count);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Null or unreadable text becomes 0.
    /// </summary>
    internal static decimal ValorOuZero(string? s) =>
        decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

}
