using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BRABELIX.Data;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Os pertences de um lançamento: as tabelas que <b>apontam para ele</b> e
/// <b>o que cada ponteiro faz quando o lançamento some</b>.
///
/// <para>Usada no «Apagar» e no «Desfazer» do apagar, para que desfazer a exclusão traga o lançamento
/// <b>e tudo o que ele carregava</b> de volta.</para>
/// </summary>
public sealed class RelacionamentosDoLancamento
{
    private readonly SqliteConnection _c;
    public RelacionamentosDoLancamento(SqliteConnection c) { _c = c; }

    private bool Existe(string tabela, string coluna)
    {
        // Any SqliteException counts as "column absent", so callers treat the rule as not
        // applicable instead of failing.
        try { return _c.ExecuteScalar<long>("SELECT count(*) FROM pragma_table_info(@tabela) WHERE name=@coluna", new { tabela, coluna }) > 0; }
        catch (SqliteException) { return false; }
    }

    private bool TemOrigem(string tabela) => Existe(tabela, "origem_id");
    private bool TemId(string tabela)     => Existe(tabela, "id");

    /// <summary>
    /// O que <b>cada</b> tabela faz quando o lançamento some. A coluna <c>lancamento_id</c> não diz isso
    /// sozinha: a mesma coluna tem significados diferentes em tabelas diferentes.
    ///
    /// <list type="bullet">
    /// <item><see cref="Segura" /> — NÃO é mexida: a linha continua apontando para o lançamento.</item>
    /// <item><see cref="Apaga" /> — a linha só existe para existir o lançamento: cai <b>com</b> ele.</item>
    /// <item><see cref="ApagaSemOrigem" /> — uma tabela onde linhas também nascem de uma origem
    ///   («origem_id»): <b>só as sem origem</b> caem, as outras apenas deixam de apontar para o lançamento.</item>
    /// <item><see cref="Solta" /> — a linha fica; guarda-se a ligação para o desfazer poder refazê-la.</item>
    /// </list>
    /// </summary>
    public static readonly IReadOnlyList<(string Tabela, string Coluna, Decisao Se)> Decisoes = new (string, string, Decisao)[]
    {
        ("a_revisar",                 "lancamento_id",        Decisao.Apaga),
        ("lancamento_parte",          "lancamento_id",        Decisao.Apaga),
        ("lancamento_id_externo_apelido", "lancamento_id",    Decisao.Apaga),
        ("of_pendente",               "lancamento_id",        Decisao.Apaga),
        ("lancamento_tag",                     "lancamento_id", Decisao.Apaga),
        ("emprestimo_concedido_recebimento", "lancamento_id", Decisao.Apaga),
        ("saldo_inicial_absorvido",   "lancamento_id",        Decisao.Apaga),
        ("saldo_inicial_absorvido",   "ancora_id",            Decisao.Apaga),
        ("evento_aplicacao",          "lancamento_id",        Decisao.ApagaSemOrigem),
        ("evento_exterior",           "lancamento_id",        Decisao.ApagaSemOrigem),
        ("provento",                  "lancamento_id",        Decisao.ApagaSemOrigem),
        ("operacao",                  "lancamento_id",        Decisao.ApagaSemOrigem),
        ("cripto_operacao",           "lancamento_id",        Decisao.ApagaSemOrigem),
        ("bem_componente",            "lancamento_id",        Decisao.ApagaSemOrigem),
        ("doacao",                    "lancamento_id",        Decisao.ApagaSemOrigem),
        // só a distribuição que nasceu do lançamento cai; as outras deixam de apontar para ele
        ("distribuicao_pj",           "lancamento_id",        Decisao.DistribuicaoQueNasceu),
        // o empréstimo concedido que a saída sustentava cai junto, a menos que já tenha recebimento de outro lançamento
        ("emprestimo_concedido",      "saida_lancamento_id",  Decisao.EmprestimoQueNasceu),
        // o lançamento que pagou o DARF: o DARF pago volta a «a recolher»
        ("darf",                      "lancamento_id",        Decisao.PagamentoDoDarf),
        // em previsto, a coluna é a baixa: a linha fica e a ligação é guardada para o desfazer
        ("previsto",                  "baixado_lancamento_id", Decisao.Solta),
        // a parcela de um crédito jamais cai com o lançamento
        ("parcela",                   "lancamento_id",         Decisao.Segura),
    };

    public enum Decisao { Apaga, ApagaSemOrigem, DistribuicaoQueNasceu, EmprestimoQueNasceu, PagamentoDoDarf, Solta, Segura }

    public sealed record LinhaApagada(string Tabela, IDictionary<string, object?> Linha);
    public sealed record LigacaoSolta(string Tabela, string Coluna, long Id, object? Antes, IDictionary<string, object?>? LinhaAntes = null);

    public sealed record Retrato(long LancamentoId,
                                 IReadOnlyList<LinhaApagada> Apagadas,
                                 IReadOnlyList<LigacaoSolta> Soltas)
    {
        public int Quantas(string tabela) => Apagadas.Count(a => a.Tabela == tabela);
    }

    // ---------------------------------------- apagar ----

    public Retrato ApagarJunto(long lancamentoId)
    {
        var apagadas = new List<LinhaApagada>();
        var soltas   = new List<LigacaoSolta>();

        foreach (var (tabela, coluna, se) in Decisoes)
        {
            // A table or column that does not exist in this database makes the rule a no-op, so
            // older schemas still work.
            if (!Existe(tabela, coluna)) continue;
            switch (se)
            {
                case Decisao.Segura:
                    break;
                case Decisao.Apaga:
                    // Snapshot before the DELETE. Mesmo skips a row that was already captured,
                    // e.g. a saldo_inicial_absorvido row whose lancamento_id and ancora_id both
                    // equal this entry.
                    foreach (var r in Linhas($"SELECT * FROM {tabela} WHERE {coluna}=@id", new { id = lancamentoId }))
                        if (!apagadas.Any(a => a.Tabela == tabela && Mesmo(a.Linha, r)))
                            apagadas.Add(new LinhaApagada(tabela, r));
                    _c.Execute($"DELETE FROM {tabela} WHERE {coluna}=@id", new { id = lancamentoId });
                    break;

                case Decisao.ApagaSemOrigem:
                    // só as sem origem caem; as que têm origem apenas deixam de apontar para o lançamento
                    var soSePai = TemOrigem(tabela) ? " AND origem_id IS NULL" : "";
                    if (TemOrigem(tabela))
                        foreach (var fid in _c.Query<long>($"SELECT id FROM {tabela} WHERE {coluna}=@id AND origem_id IS NOT NULL", new { id = lancamentoId }))
                        {
                            soltas.Add(new LigacaoSolta(tabela, coluna, fid, lancamentoId));
                            _c.Execute($"UPDATE {tabela} SET {coluna}=NULL WHERE id=@fid", new { fid });
                        }
                    // Rows with an origin were already detached just above, so this query sees
                    // only the rows that really fall with the entry. Their FK children are
                    // snapshotted before any DELETE runs, while the children still exist.
                    var doPai = Linhas($"SELECT * FROM {tabela} WHERE {coluna}=@id{soSePai} ORDER BY id", new { id = lancamentoId });
                    foreach (var r in doPai)
                    {
                        if (!apagadas.Any(a => a.Tabela == tabela && Mesmo(a.Linha, r)))
                            apagadas.Add(new LinhaApagada(tabela, r));
                        Filhas(tabela, Convert.ToInt64(r["id"]), apagadas, soltas);
                    }
                    // Deletion runs by descending id, the reverse of capture. The rows of
                    // evento_exterior without origin that point at this one through rendimento_id
                    // are removed first, so a referencing row goes before the row it references.
                    foreach (var r in doPai.OrderByDescending(r => Convert.ToInt64(r["id"])))
                    {
                        var rid = Convert.ToInt64(r["id"]);
                        if (tabela == "evento_exterior")
                            _c.Execute("DELETE FROM evento_exterior WHERE rendimento_id=@rid AND origem_id IS NULL", new { rid });
                        _c.Execute($"DELETE FROM {tabela} WHERE id=@rid", new { rid });
                    }
                    break;

                case Decisao.DistribuicaoQueNasceu:
                    // só o que nasceu do lançamento (e não foi ajustado no informe) cai; o resto é solto
                    var soSeNasceu = Existe("distribuicao_pj", "ajustada_no_informe") ? " AND nasceu_do_lancamento=1 AND ajustada_no_informe=0" : " AND nasceu_do_lancamento=1";
                    var sdPai = TemOrigem(tabela) ? " AND origem_id IS NULL" : "";
                    foreach (var r in Linhas("SELECT * FROM distribuicao_pj WHERE lancamento_id=@id" + soSeNasceu + sdPai, new { id = lancamentoId }))
                    {
                        apagadas.Add(new LinhaApagada(tabela, r));
                        _c.Execute("DELETE FROM distribuicao_pj WHERE id=@rid", new { rid = Convert.ToInt64(r["id"]) });
                    }
                    // This runs after the deletions, so it picks up only the rows that were kept:
                    // those that did not originate from the entry, those adjusted in the informe,
                    // or those with an origin. Each one is detached and recorded for undo.
                    foreach (var fid in _c.Query<long>("SELECT id FROM distribuicao_pj WHERE lancamento_id=@id", new { id = lancamentoId }))
                    {
                        soltas.Add(new LigacaoSolta(tabela, coluna, fid, lancamentoId));
                        _c.Execute("UPDATE distribuicao_pj SET lancamento_id=NULL WHERE id=@fid", new { fid });
                    }
                    break;

                case Decisao.EmprestimoQueNasceu:
                    var ecPai = TemOrigem(tabela) ? " AND e.origem_id IS NULL" : "";
                    var comRec = Existe("emprestimo_concedido_recebimento", "emprestimo_id");
                    foreach (var r in Linhas("SELECT e.* FROM emprestimo_concedido e WHERE e.saida_lancamento_id=@id" + ecPai, new { id = lancamentoId }))
                    {
                        var eid = Convert.ToInt64(r["id"]);
                        // recebido por outro lançamento → sobrevive
                        if (comRec && _c.ExecuteScalar<long>("SELECT count(*) FROM emprestimo_concedido_recebimento WHERE emprestimo_id=@eid AND lancamento_id<>@id", new { eid, id = lancamentoId }) > 0) continue;
                        apagadas.Add(new LinhaApagada(tabela, r));
                        Filhas(tabela, eid, apagadas, soltas);
                        _c.Execute("DELETE FROM emprestimo_concedido WHERE id=@eid", new { eid });
                    }
                    foreach (var fid in _c.Query<long>("SELECT id FROM emprestimo_concedido WHERE saida_lancamento_id=@id", new { id = lancamentoId }))
                    {
                        soltas.Add(new LigacaoSolta(tabela, coluna, fid, lancamentoId));
                        _c.Execute("UPDATE emprestimo_concedido SET saida_lancamento_id=NULL WHERE id=@fid", new { fid });
                    }
                    break;

                case Decisao.PagamentoDoDarf:
                    // o DARF pago volta a «a recolher»; a linha inteira é guardada para o desfazer
                    foreach (var r in Linhas("SELECT * FROM darf WHERE lancamento_id=@id", new { id = lancamentoId }))
                    {
                        var did = Convert.ToInt64(r["id"]);
                        // The whole DARF row is saved in LinhaAntes before the update, because
                        // undo must put back status, amounts and dates, not only lancamento_id.
                        soltas.Add(new LigacaoSolta(tabela, coluna, did, lancamentoId, r));
                        // Only "pago" and "pago_parcial" go back to "a_recolher" with their
                        // payment fields cleared. Any other status just loses the link.
                        if (r.TryGetValue("status", out var st) && st is "pago" or "pago_parcial")
                            _c.Execute("UPDATE darf SET status='a_recolher', valor_pago=NULL, data_pagamento=NULL, multa_paga=NULL, juros_pagos=NULL, lancamento_id=NULL WHERE id=@did", new { did });
                        else
                            _c.Execute("UPDATE darf SET lancamento_id=NULL WHERE id=@did", new { did });
                    }
                    break;

                case Decisao.Solta:
                    // Solta changes nothing in the database. It only records the links so undo can
                    // set them again; rows without an id column cannot be addressed and are
                    // skipped.
                    if (TemId(tabela))
                        foreach (var fid in _c.Query<long>($"SELECT id FROM {tabela} WHERE {coluna}=@id", new { id = lancamentoId }))
                            soltas.Add(new LigacaoSolta(tabela, coluna, fid, lancamentoId));
                    break;
            }
        }
        return new Retrato(lancamentoId, apagadas, soltas);
    }

    /// <summary>
    /// Rows compare equal when they have the same column set and equal values. Two identical rows
    /// without an id are therefore treated as one.
    /// </summary>
    private static bool Mesmo(IDictionary<string, object?> a, IDictionary<string, object?> b)
        => a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && Equals(kv.Value, v));

    /// <summary>
    /// As linhas de outras tabelas que apontam por chave estrangeira para a linha que cai: as de
    /// ON DELETE CASCADE entram no retrato como apagadas, as de ON DELETE SET NULL como soltas.
    /// </summary>
    private void Filhas(string tabela, long id, List<LinhaApagada> apagadas, List<LigacaoSolta> soltas)
    {
        List<(string Filha, string Coluna, string Regra)> fks;
        try
        {
            // This scans every table's foreign keys for those that target the given table. If it
            // fails, no children are recorded, and the deletion still goes ahead.
            fks = _c.Query<string>("SELECT name FROM sqlite_master WHERE type='table'")
                .SelectMany(t => _c.Query<(string Tabela, string Coluna, string Regra)>(
                    "SELECT \"table\", \"from\", on_delete FROM pragma_foreign_key_list(@t)", new { t })
                    .Where(f => f.Tabela == tabela).Select(f => (Filha: t, f.Coluna, f.Regra)))
                .ToList();
        }
        catch (SqliteException) { return; }
        foreach (var (filha, coluna, regra) in fks)
        {
            // Rows of lancamento that reference the falling row are left out of the snapshot.
            if (filha == "lancamento") continue;
            // CASCADE children are only snapshotted here, since SQLite deletes them on the
            // parent's DELETE. SET NULL children are recorded so undo can reattach them.
            if (regra == "CASCADE")
                foreach (var r in Linhas($"SELECT * FROM {filha} WHERE {coluna}=@id", new { id }))
                    if (!apagadas.Any(a => a.Tabela == filha && Mesmo(a.Linha, r)))
                        apagadas.Add(new LinhaApagada(filha, r));
            if (regra == "SET NULL" && TemId(filha))
                foreach (var fid in _c.Query<long>($"SELECT id FROM {filha} WHERE {coluna}=@id", new { id }))
                    soltas.Add(new LigacaoSolta(filha, coluna, fid, id));
        }
    }

    private List<IDictionary<string, object?>> Linhas(string sql, object p)
        => _c.Query(sql, p).Select(r => (IDictionary<string, object?>)new Dictionary<string, object?>((IDictionary<string, object?>)r)).ToList();

    // ---------------------------------------- desfazer ----

    public void Restaurar(Retrato r, long novoId)
    {
        // reinsere na ordem da lista de decisões (o empréstimo concedido antes de todos), e dentro da tabela pelo id
        var ordem = Decisoes.Select(d => d.Tabela).Distinct().ToList();
        int Posicao(string t)
        {
            // Position -1 puts emprestimo_concedido first. Tables that are absent from Decisoes,
            // such as FK children collected by Filhas, get int.MaxValue and are restored last.
            if (t == "emprestimo_concedido") return -1;
            var i = ordem.IndexOf(t);
            return i >= 0 ? i : int.MaxValue;
        }
        // Apagadas is sorted by the table's place in Decisoes and then by id, falling back to the
        // capture index when a row has no id. Parents go back before the rows that point at them,
        // e.g. emprestimo_concedido (-1) before emprestimo_concedido_recebimento.
        foreach (var l in r.Apagadas.Select((a, i) => (a, i))
                    .OrderBy(x => Posicao(x.a.Tabela))
                    .ThenBy(x => x.a.Linha.TryGetValue("id", out var v) && v is not null ? Convert.ToInt64(v) : x.i)
                    .Select(x => x.a))
        {
            var p = new DynamicParameters();
            foreach (var (k, v) in l.Linha)
                p.Add(k, k is "lancamento_id" or "ancora_id" or "saida_lancamento_id"
                            && v is not null && Convert.ToInt64(v) == r.LancamentoId ? novoId : v);
            try {
                // INSERT OR IGNORE skips a row whose key already exists, so a row restored earlier
                // in this loop, or one that came back some other way, is never duplicated or
                // overwritten.
                _c.Execute($"INSERT OR IGNORE INTO {l.Tabela}({string.Join(",", l.Linha.Keys)}) VALUES({string.Join(",", l.Linha.Keys.Select(k => "@" + k))})", p);
            } catch (SqliteException ex) when (ex.Message.Contains("no such", StringComparison.OrdinalIgnoreCase)) { }
        }
        foreach (var s in r.Soltas)
        {
            // o DARF volta ao estado que tinha antes de o lançamento sair
            if (s.Tabela == "darf" && s.LinhaAntes is { } l)
                _c.Execute("UPDATE darf SET status=@status, valor_pago=@valor_pago, data_pagamento=@data_pagamento, multa_paga=@multa_paga, juros_pagos=@juros_pagos, lancamento_id=@novoId WHERE id=@id AND lancamento_id IS NULL",
                    new { status = l["status"], valor_pago = l["valor_pago"], data_pagamento = l["data_pagamento"], multa_paga = l["multa_paga"], juros_pagos = l["juros_pagos"], novoId, id = s.Id });
            else
            {
                object? valor = s.Antes is not null && Decisoes.Any(d => d.Tabela == s.Tabela && d.Coluna == s.Coluna)
                                && Convert.ToInt64(s.Antes) == r.LancamentoId ? novoId : s.Antes;
                try {
                    // The "IS NULL" guard restores a link only if nothing has claimed the column
                    // since the deletion, so undo never steals a link that was set again in the
                    // meantime.
                    _c.Execute($"UPDATE {s.Tabela} SET {s.Coluna}=@valor WHERE id=@id AND {s.Coluna} IS NULL", new { valor, id = s.Id });
                } catch (SqliteException ex) when (ex.Message.Contains("no such", StringComparison.OrdinalIgnoreCase)) { }
            }
        }
    }

    // ---------------------------------------- a voz ----

    /// <summary>O que o usuário é <b>dito</b> sobre o que saiu junto com um lançamento.</summary>
    public static string Voz(Retrato r) => Voz(r, false);

    /// <summary>Um só texto para o lote apagado de uma vez.</summary>
    public static string Voz(IEnumerable<Retrato> rs)
    {
        var lista = rs.ToList();
        // Snapshots of a batch are merged under LancamentoId 0 only to build the text. The merged
        // snapshot is never passed to Restaurar.
        return Voz(new Retrato(0,
            lista.SelectMany(r => r.Apagadas).ToList(),
            lista.SelectMany(r => r.Soltas).ToList()), doLote: true);
    }

    private static string Voz(Retrato r, bool doLote)
    {
        var restos = r.Apagadas.GroupBy(a => a.Tabela)
            .Select(g => (Rotulo: RestosDe(g.Key), Total: g.Count()))
            .Where(x => x.Rotulo.Length > 0)
            .Select(x =>
            {
                // Every non-empty label holds exactly one "|", e.g. "parte|partes", so partes[1]
                // always exists.
                var partes = x.Rotulo.Split('|');
                return Plural.De(x.Total, partes[0], partes[1]);
            })
            .ToList();

        // Only DARFs that were actually paid, and are now back to "a recolher", are announced.
        // Detaching an unpaid DARF is not mentioned.
        var soltas = r.Soltas.Count(s =>
            s.Tabela == "darf" && s.LinhaAntes is { } l
            && l.TryGetValue("status", out var st) && st is "pago" or "pago_parcial");

        var texto = restos.Count == 0 ? ""
            : (doLote ? " Saíram junto, porque nasceram delas: " : " Saíram junto, porque nasceram dela: ") + string.Join(", ", restos) + ".";
        if (soltas > 0)
            texto += soltas == 1
                ? (doLote ? " O DARF que uma delas pagava voltou a «a recolher»." : " O DARF que ela pagava voltou a «a recolher».")
                : $" {soltas} DARFs que {(doLote ? "elas pagavam" : "ela pagava")} voltaram a «a recolher».";
        return texto;
    }

    /// <summary>O nome de cada tabela na voz, no singular e no plural separados por «|»; vazio para as que não são ditas.</summary>
    internal static string RestosDe(string t) => t switch
    {
        "evento_exterior"     => "registro da tela Exterior|registros da tela Exterior",
        "distribuicao_pj"     => "distribuição em IRPF › Dividendo de PJ|distribuições em IRPF › Dividendo de PJ",
        "provento"            => "provento|proventos",
        "operacao"            => "operação da bolsa|operações da bolsa",
        "cripto_operacao"     => "operação de cripto|operações de cripto",
        "evento_aplicacao"    => "movimento da aplicação|movimentos da aplicação",
        "bem_componente"      => "componente de custo do bem|componentes de custo do bem",
        "doacao"              => "doação|doações",
        "lancamento_tag"      => "etiqueta da linha|etiquetas da linha",
        "lancamento_parte"    => "parte|partes",
        "emprestimo_concedido"=> "empréstimo concedido|empréstimos concedidos",
        "emprestimo_concedido_recebimento" => "recebimento de empréstimo|recebimentos de empréstimo",
        _ => ""
    };
}
