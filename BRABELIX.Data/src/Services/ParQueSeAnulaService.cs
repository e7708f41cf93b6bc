using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;

namespace BRABELIX.Data.Services;

/// <summary>
/// O par que se anula: duas linhas da mesma conta, valores opostos, descrições <c>PENDENCIA ATIVO</c>
/// e <c>CANCELAMENTO DE RECOMPRA ATIVO</c>. <b>Isto descobre e liga ao clique — não opera nada.</b>
/// A categoria é a <c>V2-11-05-09</c>; a coluna é a <c>anulado_com_id</c>.
/// Desfazer desfaz o par inteiro.
/// </summary>
public sealed partial class ParQueSeAnulaService
{
    /// <summary>A distância máxima, em dias, entre as duas pontas de um par (<see cref="Vizinhas"/>).</summary>
    public const int JanelaDias = 60;

    private readonly SqliteConnection _conn;

    public ParQueSeAnulaService(SqliteConnection conn) => _conn = conn;

    /// <summary>A base já tem a coluna do par (M200); sem ela, nada se liga nem se sugere.</summary>
    private bool Disponivel => _conn.ExecuteScalar<long>(
        "SELECT count(*) FROM pragma_table_info('lancamento') WHERE name='anulado_com_id'") > 0;

    // --- leitura da descrição -------------------------------------------------------------------

    /// <summary>A descrição em maiúsculas, sem acentos e sem pontuação, com um espaço entre as palavras.</summary>
    private static string Chave(string? descricao)
    {
        if (string.IsNullOrWhiteSpace(descricao)) return "";
        var sb = new StringBuilder();
        // Uppercasing happens before FormD, and the NonSpacingMark filter then drops the accents,
        // so "PENDÊNCIA" is read as "PENDENCIA".
        foreach (var ch in descricao.ToUpperInvariant().Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }
        // Example: "Cancelamento de recompra: petr4" becomes "CANCELAMENTO DE RECOMPRA PETR4".
        // Punctuation becomes spaces and repeated spaces collapse to one.
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>O ativo de uma descrição de pendência: o código que vem depois do rótulo (<c>PENDENCIA CBLC …</c>).</summary>
    public static string? AtivoDaPendencia(string? descricao)
    {
        var m = RxPendencia.Match(Chave(descricao));
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>A outra perna, a que <b>cancela</b> (a recompra).</summary>
    public static string? AtivoDoCancelamento(string? descricao)
    {
        var m = RxCancelamento.Match(Chave(descricao));
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>Se a descrição é uma das pontas de um par.</summary>
    public static bool EhPontaDoPar(string? descricao)
        => AtivoDaPendencia(descricao) is not null || AtivoDoCancelamento(descricao) is not null;

    // --- a ligação ------------------------------------------------------------------------------

    /// <summary>O <b>Id</b> da categoria <c>V2-11-05-09</c>. <c>null</c> se a base não tem a coluna
    /// <c>anulado_com_id</c> (base antiga). Cacheado: a categoria não muda na sessão.</summary>
    private long? _idDaCategoria; private bool _lido;
    public long? IdDaCategoria
    {
        get
        {
            // _lido is set before the query, so a failed or absent lookup is not retried; the null
            // is kept for the rest of the service's life.
            if (_lido) return _idDaCategoria;
            _lido = true;
            try
            {
                var temColuna = _conn.Query<string>("SELECT name FROM pragma_table_info('lancamento')")
                                     .Any(n => n == "anulado_com_id");
                _idDaCategoria = temColuna
                    ? _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c AND ativa=1",
                                                 new { c = "V2-11-05-09" })
                    : null;
            }
            catch (SqliteException)
            {
                // Returning null makes Casar throw and leaves the service unavailable, with no
                // error surfaced here.
                _idDaCategoria = null;   // antigo: o serviço some silenciosamente
            }
            return _idDaCategoria;
        }
    }

    private Linha? Obter(long id)
        => _conn.QuerySingleOrDefault<Linha>($"SELECT {Colunas} FROM lancamento WHERE id=@id", new { id });

    /// <summary>As candidatas a par de uma linha, da mesma conta e dentro de <see cref="JanelaDias"/>: primeiro o mesmo
    /// ativo com valor oposto, depois o mesmo ativo com outro valor, depois só o valor oposto; em cada grupo, pela
    /// proximidade da data. A única candidata completa que também só tem esta linha como par completo sai marcada
    /// como <c>Certo</c>.</summary>
    public IReadOnlyList<SugestaoDePar> Sugestoes(long lancamentoId)
    {
        var l = Disponivel
            ? _conn.QuerySingleOrDefault<Linha>($"SELECT {Colunas} FROM lancamento WHERE id=@lancamentoId AND {Solta} AND {ComDataValida}",
                                                new { lancamentoId })
            : null;
        if (l is null) return [];

        var pendencia = AtivoDaPendencia(l.Descricao);
        var ativo = pendencia ?? AtivoDoCancelamento(l.Descricao);
        // A zero value would be "opposite" to every other zero, so such lines get no suggestions.
        if (ativo is null || l.V == 0m) return [];

        var lista = new List<SugestaoDePar>();
        foreach (var o in Vizinhas(l))
        {
            var outroAtivo = pendencia is not null ? AtivoDoCancelamento(o.Descricao) : AtivoDaPendencia(o.Descricao);
            // This is exact decimal equality: 150.00 matches only -150.00, never -149.99.
            var oposto = o.V == -l.V;
            if (outroAtivo == ativo && oposto)
                lista.Add(Nova(l, o, "o mesmo ativo (" + ativo + ") e o valor oposto", false));
            else if (outroAtivo == ativo)
                lista.Add(Nova(l, o, "o mesmo ativo (" + ativo + "), com valor diferente", false));
            else if (oposto && (outroAtivo is not null || Chave(o.Descricao).Split(' ').Contains(ativo)))
                lista.Add(Nova(l, o, outroAtivo is not null
                    ? "o valor oposto (a outra ponta é de " + outroAtivo + ")"
                    : "o valor oposto e a descrição cita " + ativo, false));
        }

        // Rank 0 is the same asset with the opposite value, rank 1 is the same asset with another
        // value, and rank 2 is the opposite value only. The rank is read back from the Motivo
        // text, so changing those phrases changes the order.
        var ordenadas = lista
            .OrderBy(s => s.Motivo.StartsWith("o mesmo ativo", StringComparison.Ordinal)
                ? (s.Motivo.EndsWith("oposto", StringComparison.Ordinal) ? 0 : 1)
                : 2)
            .ThenBy(s => Math.Abs((DateTime.Parse(s.OutraData[..10], Inv) - DateTime.Parse(l.Dia, Inv)).TotalDays))
            .ToList();

        var completas = ordenadas
            .Where(s => s.Motivo.EndsWith("oposto", StringComparison.Ordinal)
                     && s.Motivo.StartsWith("o mesmo ativo", StringComparison.Ordinal))
            .ToList();
        // Certo needs the match to be unique in both directions. This line has exactly one
        // complete partner, and that partner, seen from its own side, has exactly one complete
        // partner too. Two equal pendencies facing one cancellation therefore give no Certo.
        if (completas.Count == 1 && ContarCompletos(completas[0].OutroId) == 1)
            ordenadas[ordenadas.IndexOf(completas[0])] = completas[0] with { Certo = true };

        return ordenadas;
    }

    private static SugestaoDePar Nova(Linha l, Linha o, string motivo, bool certo)
        => new(l.Id, o.Id, (o.Descricao ?? "").Trim(), o.Dia, o.V, motivo, certo);

    /// <summary>As linhas soltas da mesma conta a até <see cref="JanelaDias"/> dias, para antes ou para depois.</summary>
    private List<Linha> Vizinhas(Linha l)
    {
        // The window is inclusive on both sides: ±60 days, compared as yyyy-MM-dd text against the
        // first ten characters of data.
        var dia = DateTime.Parse(l.Dia, Inv);
        return _conn.Query<Linha>(
            $"SELECT {Colunas} FROM lancamento WHERE conta_id=@conta AND id<>@id AND {Solta} AND {ComDataValida} AND substr(data,1,10) BETWEEN @de AND @ate ORDER BY data, id",
            new
            {
                conta = l.ContaId,
                id = l.Id,
                de = dia.AddDays(-JanelaDias).ToString("yyyy-MM-dd", Inv),
                ate = dia.AddDays(JanelaDias).ToString("yyyy-MM-dd", Inv),
            }).AsList();
    }

    /// <summary>Quantas vizinhas da linha <paramref name="id"/> são a outra ponta completa dela (mesmo ativo, valor oposto).</summary>
    private int ContarCompletos(long id)
    {
        var o = Obter(id);
        if (o is null) return 0;
        var pend = AtivoDaPendencia(o.Descricao);
        var ativo = pend ?? AtivoDoCancelamento(o.Descricao);
        if (ativo is null) return 0;
        return Vizinhas(o).Count(x => x.V == -o.V
            && (pend is not null ? AtivoDoCancelamento(x.Descricao) : AtivoDaPendencia(x.Descricao)) == ativo);
    }

    /// <summary>Liga as duas linhas: cada uma aponta para a outra em <c>anulado_com_id</c>, ambas recebem a categoria
    /// do par e saem da fila de revisão — tudo numa transação.</summary>
    public void Casar(long a, long b)
    {
        var cat = IdDaCategoria
            ?? throw new InvalidOperationException("Esta base ainda não tem a categoria do par que se anula — atualize o BRABELIX.");
        var la = Obter(a) ?? throw new ArgumentException("Uma das duas linhas não está mais na base — nada foi feito.");
        var lb = Obter(b) ?? throw new ArgumentException("Uma das duas linhas não está mais na base — nada foi feito.");
        // This check runs after both lookups, so a missing id reports "not in the base" even when
        // a == b.
        if (a == b)
            throw new InvalidOperationException("É a mesma linha — escolha a outra ponta do par.");
        if (la.ContaId != lb.ContaId)
            throw new InvalidOperationException("As duas linhas estão em contas diferentes: entre contas, é transferência.");
        // Zero is refused because 0 == -0 would accept two empty lines as a pair.
        if (la.V == 0m || la.V != -lb.V)
            throw new InvalidOperationException(
                $"Os valores não são opostos ({la.V.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))} e {lb.V.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"))}): "
                + "o par só se anula quando um desfaz o outro inteiro — nada foi feito.");

        Atomico.Executar(_conn, "par_que_se_anula", () =>
        {
            // CASE id swaps the two ids, so row a gets b and row b gets a. The WHERE repeats the
            // loose-row test inside the transaction, so a row that became a transfer or joined a
            // pair after the checks above is not touched.
            var n = _conn.Execute(
                "UPDATE lancamento SET anulado_com_id = CASE id WHEN @a THEN @b ELSE @a END, categoria_id=@cat WHERE id IN (@a,@b) AND transferencia_id IS NULL AND anulado_com_id IS NULL",
                new { a, b, cat });
            // Anything other than 2 means at least one row was not loose. The exception ends the
            // work before the review-queue delete.
            if (n != 2)
                throw new InvalidOperationException("Uma das duas linhas já é transferência ou já está num par — nada foi feito.");
            _conn.Execute("DELETE FROM a_revisar WHERE lancamento_id IN (@a,@b)", new { a, b });
            return n;
        }, null);
    }

    /// <summary>Desfaz o par inteiro a partir de qualquer uma das pontas; devolve quantas linhas foram soltas.</summary>
    public int Desfazer(long id)
    {
        if (!Disponivel) return 0;
        var outro = _conn.ExecuteScalar<long?>("SELECT anulado_com_id FROM lancamento WHERE id=@id", new { id });
        // outro ?? id keeps the parameter non-null for a loose row. The IS NOT NULL filter then
        // makes the call a no-op that returns 0. Only the link and the category are cleared; the
        // review-queue rows deleted by Casar are not restored.
        return _conn.Execute(
            "UPDATE lancamento SET anulado_com_id=NULL, categoria_id=NULL WHERE id IN (@id, @outro) AND anulado_com_id IS NOT NULL",
            new { id, outro = outro ?? id });
    }

    /// <summary>A outra ponta da linha, se ela está num par.</summary>
    public long? ParDe(long id)
    {
        if (!Disponivel) return null;
        return _conn.ExecuteScalar<long?>("SELECT anulado_com_id FROM lancamento WHERE id=@id", new { id });
    }

    /// <summary>Liga, na conta, cada pendência cuja sugestão saiu marcada como certa; devolve quantos pares ligou.</summary>
    public int CasarOsCertos(long contaId)
    {
        if (!Disponivel) return 0;
        var pendencias = _conn.Query<Linha>(
                $"SELECT {Colunas} FROM lancamento WHERE conta_id=@contaId AND {Solta} AND {ComDataValida} AND descricao IS NOT NULL ORDER BY data, id",
                new { contaId })
            .Where(l => AtivoDaPendencia(l.Descricao) is not null)
            .ToList();

        var casados = 0;
        foreach (var p in pendencias)
        {
            // Sugestoes runs again for each pendency after the earlier links are written. Lines
            // already paired are no longer loose and drop out.
            var certa = Sugestoes(p.Id).FirstOrDefault(s => s.Certo);
            if (certa is null) continue;
            try
            {
                Casar(p.Id, certa.OutroId);
                casados++;
            }
            catch (InvalidOperationException)
            {
            }
        }
        return casados;
    }

    private sealed record Linha(long Id, long ContaId, string Data, string Valor, string? Descricao)
    {
        /// <summary>
        /// Valor is stored as text and parsed with the invariant culture, so a non-numeric value
        /// throws wherever V is read.
        /// </summary>
        public decimal V => decimal.Parse(Valor, Inv);
        public string Dia => Data.Length >= 10 ? Data[..10] : Data;
    }

    private const string Colunas = "id AS Id, conta_id AS ContaId, data AS Data, valor AS Valor, descricao AS Descricao";
    /// <summary>Fora de transferência e fora do que já foi anulado.</summary>
    private const string Solta = "transferencia_id IS NULL AND anulado_com_id IS NULL";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// The asset is the first token after PENDENCIA, so it can be a label such as CBLC rather than
    /// a ticker. Both legs must yield the same token to count as the same asset.
    /// </summary>
    private static readonly Regex RxPendencia = new(@"^PENDENCIA ([A-Z0-9]+)\b", RegexOptions.Compiled);
    /// <summary>
    /// "DE " or "DA " after CANCELAMENTO is optional. The asset is the first token after RECOMPRA,
    /// read only at the start of the normalized text.
    /// </summary>
    private static readonly Regex RxCancelamento = new(@"^CANCELAMENTO (?:DE |DA )?RECOMPRA ([A-Z0-9]+)\b", RegexOptions.Compiled);
    private static readonly string ComDataValida = BRABELIX.Data.Domain.DataCalendario.SqlLente("data");
}
