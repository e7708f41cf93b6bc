using Dapper;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// Os proventos que as empresas anunciam (CVM/B3), transformados em obrigação real: o App já
/// sabe quantas unidades cada titular tinha na data-com, então o provento anunciado vira um
/// «a receber» na Agenda. O tipo (dividendo × JCP) é apenas sugerido a partir do aviso;
/// confirmá-lo continua com o investidor.
/// </summary>
public sealed class ProventosAnunciados
{
    private readonly SqliteConnection _conn;

    public ProventosAnunciados(SqliteConnection conn) => _conn = conn;

    /// <summary>
    /// Keeps only ASCII digits, so a CNPJ with or without punctuation is stored the same way.
    /// </summary>
    private static string Digitos(string? s) => new string((s switch { null => "", "" => "", var x => x }).Where(char.IsAsciiDigit).ToArray());

    /// <summary>Ticker a partir do ISIN (BR + 4 letras da empresa + AC + classe) quando a classe
    /// carrega o tipo de ação (ON/PN/PNA/PNB). ETFs e demais códigos não se deduzem dessa forma.</summary>
    public static string? TickerDoIsin(string? isin)
    {
        // Only 12-character ISINs starting with "BR" and with "AC" at positions 6–7 are accepted;
        // anything else yields null and the announcement is skipped.
        if (isin is not { Length: 12 } i || !i.StartsWith("BR", StringComparison.Ordinal) || i[6..8] != "AC") return null;
        // Example: an ISIN with "PR" at positions 9–10 gives suffix "4", so ticker = the four
        // letters at positions 2–5 + "4".
        var sufixo = i[9..11] switch { "OR" => "3", "PR" => "4", "PA" => "5", "PB" => "6", _ => null };
        return sufixo is null ? null : i[2..6] + sufixo;
    }

    /// Espelho da nuvem: a tabela é substituída inteira — nunca manter item que saiu da origem.
    public void Guardar(IEnumerable<ValorDeProventoDto> valores)
    {
        // The delete and the inserts share one transaction, so a failure midway leaves the
        // previous copy intact instead of a half-empty table.
        using var tx = _conn.BeginTransaction();
        _conn.Execute("DELETE FROM provento_anunciado", null, tx);
        foreach (var v in valores)
        _conn.Execute("""
            INSERT OR REPLACE INTO provento_anunciado
                (protocolo, cnpj_digitos, isin, parcela, valor_unidade, data_com, data_pagamento, tipo, tipo_origem)
            VALUES (@Protocolo, @cnpj, @Isin, @Parcela, @ValorPorUnidade, @DataCom, @DataPagamento, @tipo, @TipoOrigem)
            """, new { v.Protocolo, cnpj = Digitos(v.Cnpj), v.Isin, v.Parcela, v.ValorPorUnidade, v.DataCom, v.DataPagamento, tipo = TipoValido(v.Tipo), v.TipoOrigem }, tx);
        tx.Commit();
    }

    private static string? TipoValido(string? tipo)
    {
        var t = tipo?.Trim().ToLowerInvariant();
        // Only "dividendo" and "jcp" survive, trimmed and lowercased; any other value is stored as
        // null, so the description falls back to asking the user.
        return t is "dividendo" or "jcp" ? tipo!.Trim().ToLowerInvariant() : null;
    }

    /// O fim da descrição do «a receber»: o tipo indicado pelo aviso (e a sua origem), ou o
    /// pedido para o investidor dizer o tipo ao receber.
    public static string FimDaDescricao(string? tipo, string? origem) => TipoValido(tipo) switch
    {
        "dividendo" => $" — o aviso da empresa indica dividendo{(string.IsNullOrWhiteSpace(origem) ? "" : ", " + origem.Trim())}; confirme ao receber",
        "jcp" => $" — o aviso da empresa indica JCP{(string.IsNullOrWhiteSpace(origem) ? "" : ", " + origem.Trim())}; confirme ao receber",
        _ => " — ao receber, diga se foi dividendo ou JCP"
    };

    /// Cria os «a receber» dos anúncios com data-com já passada e pagamento ainda por vir —
    /// idempotente pela chave (protocolo, ISIN, parcela), acrescida do dono quando o ativo tem
    /// dois ou mais titulares; cada titular recebe o seu pela própria posição na data-com.
    public string CriarCompromissos(string hojeIso, string agoraIso)
    {
        var ativos = new AtivoRepository(_conn);
        var posicao = new PosicaoService(_conn);
        var previstos = new PrevistoRepository(_conn);
        int criados = 0, semDono = 0;
        foreach (var a in _conn.Query<(string protocolo, string isin, long parcela, string valorUnidade, string dataCom, string dataPagamento, string? tipo, string? tipoOrigem)>(
            """
            SELECT protocolo, isin, parcela, valor_unidade, data_com, data_pagamento, tipo, tipo_origem
            FROM provento_anunciado
            WHERE data_com IS NOT NULL AND data_pagamento IS NOT NULL
              AND data_com <= @hojeIso AND data_pagamento >= @hojeIso
            ORDER BY data_pagamento
            """, new { hojeIso }).ToList())
        {
            // This key without an owner suffix is used to check whether the announcement was
            // already materialized.
            var chaveBase = $"{a.protocolo}|{a.isin}|{a.parcela}";
            // Já materializado: se o aviso passou a indicar o tipo depois da criação, o
            // compromisso ainda em aberto recebe a sugestão e a descrição é reescrita.
            if (_conn.ExecuteScalar<long>("SELECT count(*) FROM provento_compromisso WHERE chave=@chave", new { chave = chaveBase }) > 0)
            {
                var tipoSugerido = TipoValido(a.tipo);
                if (tipoSugerido is not null)
                {
                    // Só repropõe se a baixa ainda está em aberto.
                    var pendenciaId = _conn.QuerySingleOrDefault<long?>(
                        "SELECT previsto_id FROM provento_compromisso WHERE chave=@chave AND tipo_sugerido IS NULL", new { chave = chaveBase });
                    // The new suggestion is applied only when no suggestion exists yet and the
                    // expected entry has not been settled; a settled receipt keeps its text.
                    if (pendenciaId is { } pid && _conn.ExecuteScalar<long>(
                        "SELECT count(*) FROM previsto WHERE id=@pid AND baixado_lancamento_id IS NULL", new { pid }) > 0)
                    {
                        _conn.Execute("UPDATE provento_compromisso SET tipo_sugerido=@tardio, tipo_origem=@o WHERE chave=@chave",
                            new { tardio = tipoSugerido, o = a.tipoOrigem, chave = chaveBase });
                        // The replace only changes something if the description still ends with
                        // the generic question from FimDaDescricao(null, null).
                        _conn.Execute("UPDATE previsto SET descricao = replace(descricao, @velho, @novo) WHERE id=@pid",
                            new { velho = FimDaDescricao(null, null), novo = FimDaDescricao(tipoSugerido, a.tipoOrigem), pid });
                    }
                }
                continue;
            }
            var ticker = TickerDoIsin(a.isin);
            if (ticker is null) continue;
            if (ativos.PorTicker(ticker) is not { } ativo) continue;
            // A null pessoa_id among the owners turns off splitting by owner; in that case the
            // receipt uses the whole position.
            var donos = _conn.Query<long?>("SELECT DISTINCT c.pessoa_id FROM operacao o JOIN conta c ON c.id = o.conta_id WHERE o.ativo_id=@id", new { id = ativo.Id }).ToList();
            var porDono = donos.Count >= 2 && donos.All(d => d is not null);
            var valorUnidade = decimal.Parse(a.valorUnidade, System.Globalization.CultureInfo.InvariantCulture);
            // With a single owner, or any owner unknown, the loop runs once with null, meaning the
            // combined position of every account.
            foreach (var dono in porDono ? donos : [null])
            {
                var chave = porDono ? $"{chaveBase}|p{dono}" : chaveBase;
                // A per-owner key lets a holder missing from an earlier run be created later
                // without duplicating the others.
                if (porDono && _conn.ExecuteScalar<long>("SELECT count(*) FROM provento_compromisso WHERE chave=@chaveDoDono", new { chaveDoDono = chave }) > 0) continue;
                decimal qtd;
                try { qtd = posicao.Posicao(ativo.Id, a.dataCom, dono).Quantidade; }
                catch { continue; } // data-com ilegível na origem
                if (qtd <= 0) continue;
                // The receipt goes into the most recent account that traded the asset (by date,
                // then id), restricted to the owner when there is one.
                var contaId = _conn.ExecuteScalar<long?>("SELECT o.conta_id FROM operacao o JOIN conta c ON c.id = o.conta_id WHERE o.ativo_id=@id AND (@dono IS NULL OR c.pessoa_id=@dono) ORDER BY o.data DESC, o.id DESC LIMIT 1", new { id = ativo.Id, dono });
                if (contaId is null) { semDono++; continue; } // posição sem lançamento de corretora
                // Example: 150 units × 0.3456789 = 51.851835 → 51.85.
                var total = Math.Round(qtd * valorUnidade, 2, MidpointRounding.AwayFromZero);
                if (total <= 0) continue;
                var ci = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
                var previsto = previstos.Inserir(Previsto.Novo("receber", contaId.Value, a.dataPagamento, total,
                    $"Provento anunciado de {ticker}: {qtd.ToString("N0", ci)} × R$ {valorUnidade.ToString("0.########", ci)} (bruto; data-com {a.dataCom[8..10]}/{a.dataCom[5..7]}/{a.dataCom[..4]})" + FimDaDescricao(a.tipo, a.tipoOrigem)));
                _conn.Execute("INSERT INTO provento_compromisso(chave, previsto_id, ativo_id, criado_em, tipo_sugerido, tipo_origem) VALUES(@chave, @pid, @aid, @agoraIso, @tipo, @origem)",
                    new { chave, pid = previsto.Id, aid = ativo.Id, agoraIso, tipo = TipoValido(a.tipo), origem = TipoValido(a.tipo) is null ? null : a.tipoOrigem });
                criados++;
            }
        }
        // Runs on every call, including when nothing was created, so open receipts follow changes
        // in positions and announcements.
        var revisados = RevisarAbertos();
        var frase = criados == 0 && semDono == 0 ? "" : Plural.De(criados, "compromisso «a receber» criado", "compromissos «a receber» criados") + " na Agenda pelos proventos anunciados" + (semDono > 0 ? $"; {semDono} ficaram sem compromisso porque o ativo não tem conta de corretora nas operações" : "");
        return string.Join("; ", new[] { frase, revisados }.Where(s => s.Length > 0));
    }

    /// <summary>Revê os «a receber» ainda em aberto pela quantidade da carteira na data-com do
    /// anúncio: sem quantidade (ou total zero), o previsto e o seu vínculo saem; com total
    /// diferente do lançado, valor e descrição são reescritos. Anúncio ausente, ISIN sem
    /// ticker ou posição ilegível deixam o compromisso como está.</summary>
    public string RevisarAbertos()
    {
        var posicao = new PosicaoService(_conn);
        var abertos = _conn.Query<(string chave, long previstoId, long ativoId, string? tipoSugerido, string? tipoOrigem, string? valor)>(
            """
            SELECT pc.chave, pc.previsto_id, pc.ativo_id, pc.tipo_sugerido, pc.tipo_origem, p.valor
            FROM provento_compromisso pc JOIN previsto p ON p.id = pc.previsto_id
            WHERE p.baixado_lancamento_id IS NULL
            """).ToList();
        int removidos = 0, corrigidos = 0;
        var ci = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        foreach (var c in abertos)
        {
            var partes = c.chave.Split('|');
            if (partes.Length < 3 || !long.TryParse(partes[2], out var parcela)) continue;
            // A fourth part "p<id>" restores the owner; keys without it use the combined position
            // (null).
            long? dono = partes.Length >= 4 && partes[3].StartsWith('p') && long.TryParse(partes[3][1..], out var d) ? d : null;
            var anuncio = _conn.QuerySingleOrDefault<(string valorUnidade, string? dataCom)>(
                "SELECT valor_unidade, data_com FROM provento_anunciado WHERE protocolo=@p AND isin=@i AND parcela=@parcela",
                new { p = partes[0], i = partes[1], parcela });
            // An announcement missing from the copy comes back as default, with dataCom null, and
            // the receipt is kept.
            if (anuncio.dataCom is null) continue;
            var ticker = TickerDoIsin(partes[1]);
            if (ticker is null) continue;
            decimal qtd;
            try { qtd = posicao.Posicao(c.ativoId, anuncio.dataCom, dono).Quantidade; }
            catch { continue; }
            var valorUnidade = decimal.Parse(anuncio.valorUnidade, System.Globalization.CultureInfo.InvariantCulture);
            var total = Math.Round(qtd * valorUnidade, 2, MidpointRounding.AwayFromZero);
            if (qtd <= 0 || total <= 0)
            {
                // The baixado_lancamento_id filter keeps a receipt settled in the meantime from
                // being deleted; the link is removed anyway.
                _conn.Execute("DELETE FROM previsto WHERE id=@id AND baixado_lancamento_id IS NULL", new { id = c.previstoId });
                _conn.Execute("DELETE FROM provento_compromisso WHERE chave=@c", new { c = c.chave });
                removidos++;
            }
            else if (!decimal.TryParse(c.valor, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var atual) || total != Math.Round(atual, 2))
            {
                var dataCom = anuncio.dataCom;
                _conn.Execute("UPDATE previsto SET valor=@v, descricao=@desc WHERE id=@id",
                    new
                    {
                        v = total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                        id = c.previstoId,
                        desc = $"Provento anunciado de {ticker}: {qtd.ToString("N0", ci)} × R$ {valorUnidade.ToString("0.########", ci)} (bruto; data-com {dataCom[8..10]}/{dataCom[5..7]}/{dataCom[..4]})" + FimDaDescricao(c.tipoSugerido, c.tipoOrigem)
                    });
                corrigidos++;
            }
        }
        var partesDaFrase = new List<string>();
        if (removidos > 0)
            partesDaFrase.Add(Plural.De(removidos, "compromisso de provento saiu", "compromissos de provento saíram") + " da Agenda (a carteira não tinha o ativo na data-com)");
        if (corrigidos > 0)
            partesDaFrase.Add(Plural.De(corrigidos, "compromisso de provento corrigido", "compromissos de provento corrigidos") + " pela quantidade na data-com");
        return string.Join("; ", partesDaFrase);
    }

    /// <summary>Tipo sugerido pelo aviso, por previsto de provento. Enquanto a tabela nem
    /// existir, o resultado é vazio.</summary>
    public IReadOnlyDictionary<long, string?> TiposSugeridos()
    {
        try
        {
            // ToDictionary throws on a duplicate previsto_id; the catch only absorbs
            // SqliteException, such as a missing table.
            return _conn.Query<(long previstoId, string tipoSugerido)>(
                "SELECT previsto_id, tipo_sugerido FROM provento_compromisso WHERE previsto_id IS NOT NULL AND tipo_sugerido IS NOT NULL").ToDictionary(x => x.previstoId, x => (string?)x.tipoSugerido);
        }
        catch (SqliteException) { return new Dictionary<long, string?>(); }
    }

    /// previstoId → ativoId dos previstos de provento anunciado.
    public IReadOnlyDictionary<long, long> PrevistosDeProvento()
    {
        try { return _conn.Query<(long previstoId, long ativoId)>("SELECT previsto_id, ativo_id FROM provento_compromisso WHERE previsto_id IS NOT NULL").ToDictionary(x => x.previstoId, x => x.ativoId); }
        catch (SqliteException) { return new Dictionary<long, long>(); }
    }
}
