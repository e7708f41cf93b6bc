/*
 * Turns the money an Open Finance account reports apart from its balance into investment records
 * (aplicacao_financeira) kept in a separate investment account, so that the same money is not
 * counted twice. Reserved balances ("caixinhas") and the automatic investment each get an external
 * key in of_vinculo that points at the record, and every new amount goes through
 * PosicaoInformada.Registrar. For the automatic investment, one pass runs before the account's
 * movements are imported and a second check runs after them, both comparing the account's own
 * total with the institution's total. The statement-file path and the undo path reuse the same
 * keys, links and name rules. Every method shares the SQLite connection and the ISO "today" date
 * given at construction, reads stored amounts as invariant-culture text and returns Portuguese
 * messages for the user, or null when there is nothing to say.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using BRABELIX.App.ViewModels;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Infra;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Ofx;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.Services;

/// <summary>
/// O dinheiro que a conta no Open Finance informa à parte do saldo: as caixinhas (saldo reservado) e a aplicação automática.
/// Cada uma vira uma aplicação, numa conta de investimento ligada à conta, com a posição que a instituição informa, sem que o
/// mesmo dinheiro conte duas vezes.
/// </summary>
public sealed class CaixinhasDaConta
{
    /// <summary>
    /// Used only to format amounts and rates in messages: with "N2", 1234.5 becomes "1.234,50".
    /// </summary>
    static readonly CultureInfo Br = new("pt-BR");

    /// <summary>
    /// Matches descriptions that start, after optional spaces, with APL or RES, an optional dot,
    /// spaces, APLIC, an optional dot, spaces and AUT, in any case; "res aplic aut mais" matches,
    /// and so does "APL. APLIC. AUTOMATICA".
    /// </summary>
    public static readonly Regex RxLinhaDaAplicacaoAutomatica =
        new(@"^\s*(APL|RES)\.?\s+APLIC\.?\s+AUT", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    readonly SqliteConnection _conn;
    /// <summary>
    /// Used as the date of every position registered here and as the inclusive cutoff of
    /// SaldoAteHoje, where it is compared ordinally with stored dates, so it must share their
    /// yyyy-MM-dd layout.
    /// </summary>
    readonly string _hojeIso;

    public CaixinhasDaConta(SqliteConnection conn, string hojeIso)
    {
        _conn = conn;
        _hojeIso = hojeIso;
    }

    /// <summary>
    /// Account "A1" and box "X" give "of-res:A1|X"; Sincronizar later finds every box of an account
    /// with LIKE on Chave(idDaConta, "") followed by "%".
    /// </summary>
    public static string Chave(string idDaConta, string idDaCaixinha) => "of-res:" + idDaConta + "|" + idDaCaixinha;

    /// <summary>Soma o que a instituição informa como reservado.</summary>
    public static decimal TotalReservado(IEnumerable<SaldoReservado> reservados) => reservados.Sum(r => r.Valor);

    /// <summary>O líquido da posição: o bruto menos o imposto de renda e o IOF informados.</summary>
    public static decimal LiquidoDaPosicao(decimal bruto, decimal? ir, decimal? iof) => bruto - (ir ?? 0) - (iof ?? 0);

    /// <summary>
    /// Recria cada caixinha como aplicação: pelo vínculo, atualiza a posição se o valor mudou; se não, registra a aplicação e vincula.
    /// </summary>
    public IReadOnlyList<string> Sincronizar(long contaId, string idDaConta, IEnumerable<SaldoReservado> caixinhas)
    {
        // Warnings collected for the user, one or two per box plus one per box closed by the
        // institution.
        var avisos = new List<string>();
        var vinculos = new OfVinculoRepository(_conn);
        var eventos = new VinculoDeAplicacaoService(_conn);
        // Boxes with a blank name are skipped here, but their keys still enter the reported set
        // below, so an existing link for such a box is neither updated nor zeroed.
        foreach (var cx in caixinhas.Where(x => !string.IsNullOrWhiteSpace(x.Nome)))
        {
            // " Viagem " becomes "Caixinha Viagem"; the same trimmed name builds the two movement
            // descriptions further down.
            var nome = "Caixinha " + cx.Nome.Trim();
            var chave = Chave(idDaConta, cx.Id);

            long appId;
            // A stored link is reused only while its target still exists; if the record was
            // removed, a new one is created and the key is pointed at it.
            if (vinculos.Obter(chave) is { } v && vinculos.AlvoExiste(v.tipo, v.alvoId))
            {
                appId = v.alvoId;
                // Amounts are stored as invariant-culture text; the null-forgiving operator relies
                // on the target having just been found by AlvoExiste.
                var valorAtual = decimal.Parse(_conn.ExecuteScalar<string>(
                    "SELECT valor_aplicado FROM aplicacao_financeira WHERE id=@app", new { app = appId })!,
                    System.Globalization.CultureInfo.InvariantCulture);
                // A position is recorded only when the amount changed, so repeating a sync with
                // the same value adds nothing and raises no warning.
                if (valorAtual != cx.Valor)
                {
                    PosicaoInformada.Registrar(_conn, appId, cx.Valor, _hojeIso);
                    avisos.Add($"«{nome}» atualizada para {cx.Valor.ToString("N2", Br)}, o que a instituição informa");
                }
            }
            else
            {
                var contaDeAplic = ContaDeAplicacoes(contaId);
                // Rates up to 5 are read as a fraction of the CDI and scaled: 1.05 becomes 105 and
                // 110 stays 110; null, zero or negative leaves the record without an index.
                var cdi = cx.PercentualDoCdi is > 0 ? (cx.PercentualDoCdi.Value <= 5 ? cx.PercentualDoCdi.Value * 100 : cx.PercentualDoCdi.Value) : (decimal?)null;
                // pt-BR with "0.####" turns 102.5 into "102,5" and 105 into "105"; this text is
                // stored as the contracted rate.
                string? posCdi = cdi is null ? null : cdi.Value.ToString("0.####", Br);
                appId = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.Nova(
                    classe: "rf", tipo: "outro", nome: nome,
                    valorAplicado: cx.Valor, dataAplicacao: _hojeIso,
                    indexador: posCdi is null ? null : "pos_cdi", taxaContratada: posCdi,
                    contaId: contaDeAplic)).Id;
                // The new record also gets a registered position at once, dated today, just like
                // an update.
                PosicaoInformada.Registrar(_conn, appId, cx.Valor, _hojeIso);
                // The key is linked only after the insert, so a failed insert leaves no link
                // behind.
                vinculos.Definir(chave, "aplicacao", appId);
                avisos.Add($"«{nome}» registrada com {cx.Valor.ToString("N2", Br)}, o que a instituição informa");
            }

            // O dinheiro que a pessoa reserva ou retira da caixinha é um lançamento da conta dela: as linhas de cada lado ligam-se
            // à aplicação, como aporte e resgate.
            var ligados = 0;
            // Each box has two sides in the account's movements, for example "Dinheiro reservado
            // Viagem" and "Dinheiro retirado Viagem".
            foreach (var descricao in new[] { "Dinheiro reservado " + cx.Nome.Trim(), "Dinheiro retirado " + cx.Nome.Trim() })
            {
                var chaveDoLado = VinculoDeAplicacaoService.Chave(descricao);
                // The description key is rewritten only when it points to another record, which
                // avoids rewriting it on every sync.
                if (eventos.AplicacaoDe(chaveDoLado) != appId)
                    eventos.Definir(chaveDoLado, appId);
                // Of the unlinked lines sharing this description, only those of this account are
                // kept, with one query per line id.
                var daConta = eventos.IrmasSemVinculo(chaveDoLado)
                    .Where(id => _conn.ExecuteScalar<long>("SELECT conta_id FROM lancamento WHERE id=@id", new { id }) == contaId)
                    .ToList();
                // Ligar returns how many lines it linked; the sum over both sides decides whether
                // a warning is added.
                ligados += eventos.Ligar(daConta, appId);
            }
            if (ligados > 0)
                avisos.Add($"{Plural.De(ligados, "linha ligada", "linhas ligadas")} a «{nome}» (aporte e resgate, fora das despesas e das receitas)");
        }

        // O que o Open Finance não manda mais fica com a posição em 0,00; o vínculo fica.
        var reservando = caixinhas.Select(x => Chave(idDaConta, x.Id)).ToHashSet(StringComparer.Ordinal);
        // ToList reads all of this account's box links before any position is changed inside the
        // loop.
        foreach (var v in _conn.Query<(string IdExterno, long AlvoId)>(
            "SELECT id_externo, alvo_id FROM of_vinculo WHERE tipo='aplicacao' AND id_externo LIKE @p",
            new { p = Chave(idDaConta, "") + "%" }).ToList())
        {
            // Boxes still reported, and links whose record is gone, are left alone.
            if (reservando.Contains(v.IdExterno) || !vinculos.AlvoExiste("aplicacao", v.AlvoId)) continue;
            var posicao = _conn.ExecuteScalar<string>(
                "SELECT valor_aplicado FROM aplicacao_financeira WHERE id=@app", new { app = v.AlvoId });
            // A missing or already zero amount is skipped, so a closed box is zeroed and reported
            // only once.
            if (posicao is null || decimal.Parse(posicao, System.Globalization.CultureInfo.InvariantCulture) == 0) continue;
            // The link itself is kept, so a box that comes back later reuses the same record
            // through the first branch above.
            PosicaoInformada.Registrar(_conn, v.AlvoId, 0, _hojeIso);
            var nome = _conn.ExecuteScalar<string>("SELECT nome FROM aplicacao_financeira WHERE id=@app", new { app = v.AlvoId }) ?? "caixinha";
            avisos.Add("«" + nome + "» não veio mais da instituição (encerrada): a posição passou a 0,00");
        }
        return avisos;
    }

    /// <summary>
    /// Registra a posição da aplicação automática que a instituição informa. A aplicação vem do vínculo da conta, do nome de
    /// aplicação automática da conta, da declaração de renda ou das aplicações automáticas ainda sem vínculo da pessoa; só se
    /// nenhuma servir uma nova é criada. Uma aplicação criada pelo Open Finance que repete a da declaração sai, e fica a da declaração.
    /// </summary>
    public string? SincronizarAplicacaoAutomatica(long contaId, string idDaConta, decimal valor, decimal? saldoDaInstituicao = null)
    {
        // Se a conta já soma o total da instituição, a aplicação automática está dentro do saldo e não conta de novo.
        if (saldoDaInstituicao is { } total && valor > 0 && !AplicacaoSeparada(contaId, idDaConta))
        {
            // Unlike SaldoAteHoje, this adds up every line of the account whatever its date.
            var daContaAteHoje = _conn.Query<string>(
                "SELECT valor FROM lancamento WHERE conta_id=@contaId", new { contaId }).Sum(x => decimal.Parse(x, System.Globalization.CultureInfo.InvariantCulture));
            // Total 1000 and automatic 300: an account sum of 1000 sets the amount to 0, since it
            // already holds the investment; a sum of 700 keeps 300.
            if (Math.Abs(daContaAteHoje - total) <= 0.01m && Math.Abs(daContaAteHoje - (total - valor)) > 0.01m) valor = 0;
        }
        var vinculos = new OfVinculoRepository(_conn);
        // One key per Open Finance account; ConferirDepoisDosMovimentos and DeixarDentroDoSaldo
        // look up the same key.
        var chave = "of-auto:" + idDaConta;
        // The amount is trimmed only when the institution total is known, the key already points
        // at an existing record and the account has lines not imported from Open Finance.
        if (saldoDaInstituicao is { } saldo && valor > 0
            && vinculos.Obter(chave) is { } plantada && vinculos.AlvoExiste(plantada.tipo, plantada.alvoId)
            && TemPontoDePartida(contaId))
        {
            // The trim applies when the institution is in the separate group or the stored
            // position is above zero; PosicaoSemDobra shows the arithmetic.
            if (AplicacaoSeparada(contaId, idDaConta) || PosicaoGuardada(plantada.alvoId) > 0)
                valor = PosicaoSemDobra(valor, saldo, SaldoAteHoje(contaId), AplicacaoSeparada(contaId, idDaConta));
        }
        // Message about a replaced or adopted record, placed before the final message.
        string? trocada = null;
        if (vinculos.Obter(chave) is { } criada && vinculos.AlvoExiste(criada.tipo, criada.alvoId)
            && !DaDeclaracao(criada.alvoId))
        {
            var porNome = PeloNome(contaId);
            // The swap needs all of these: the linked record is the one found by the automatic
            // name, exactly one declaration record fits, and the linked record has no investment
            // events and no other aplicacao link.
            if (porNome == criada.alvoId && AplicacaoDaDeclaracaoDaConta(contaId) is { } daDec && _conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM evento_aplicacao WHERE aplicacao_id=@a", new { a = criada.alvoId }) == 0
                && _conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@a AND id_externo<>@chave",
                    new { a = criada.alvoId, chave }) == 0)
            {
                var nomeTroca = _conn.ExecuteScalar<string?>(
                    "SELECT nome FROM aplicacao_financeira WHERE id=@a", new { a = criada.alvoId });
                // If the swap throws a SqliteException, no swap message is produced and the method
                // goes on with the link that is stored afterwards.
                try
                {
                    Atomico.Executar(_conn, "aplicacao_automatica_na_declaracao", () =>
                    {
                        // O vínculo passa à aplicação da declaração, e a que o Open Finance criou sai.
                        vinculos.Definir(chave, "aplicacao", daDec.Id);
                        _conn.Execute("DELETE FROM aplicacao_financeira WHERE id=@a", new { a = criada.alvoId });
                        return 0;
                    });
                    trocada = $"«{nomeTroca}», que o Open Finance tinha criado, era «{daDec.Nome}» da declaração: ficou uma só";
                }
                catch (SqliteException)
                {
                }
            }
        }

        long appId;
        // The link is read again here because the swap above may have moved it.
        if (vinculos.Obter(chave) is { } v && vinculos.AlvoExiste(v.tipo, v.alvoId))
            appId = v.alvoId;
        else
        {
            // QuerySingle throws when the account row does not exist.
            var (nomeDaConta, pessoa) = _conn.QuerySingle<(string Nome, long? Pessoa)>(
                "SELECT nome AS Nome, pessoa_id AS Pessoa FROM conta WHERE id=@contaId", new { contaId });
            // Active records in investment accounts of the same person, where a null person only
            // matches a null person through COALESCE, with "autom" in the name and no aplicacao
            // link, oldest first.
            var descobertas = _conn.Query<long>(
                "SELECT a.id FROM aplicacao_financeira a JOIN conta ct ON ct.id = a.conta_id " +
                "WHERE a.ativa=1 AND ct.tipo='investimento' AND COALESCE(ct.pessoa_id,-1)=COALESCE(@p,-1) AND lower(a.nome) LIKE '%autom%' " +
                "AND NOT EXISTS (SELECT 1 FROM of_vinculo ov WHERE ov.tipo='aplicacao' AND ov.alvo_id=a.id) ORDER BY a.id",
                new { p = pessoa }).ToList();
            // Order of choice: the record with the automatic name if no key points at it; the
            // declaration record when there is an amount; a single discovered record; and only
            // then a new record.
            if (PeloNome(contaId) is { } daConta && _conn.ExecuteScalar<long>(
                    "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@porNome", new { porNome = daConta }) == 0)
                appId = daConta;
            else if (valor > 0 && AplicacaoDaDeclaracaoDaConta(contaId) is { } daDeclaracao)
            {
                appId = daDeclaracao.Id;
                trocada = "«" + daDeclaracao.Nome + "», da declaração, é a aplicação automática desta conta (nada foi criado)";
            }
            else if (descobertas.Count == 1)
                appId = descobertas[0];
            else if (descobertas.Count > 1 || valor <= 0)
                return null;
            else
                appId = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.Nova(
                    classe: "rf", tipo: "outro",
                    nome: "Aplicação automática · " + nomeDaConta.Trim(),
                    valorAplicado: valor, dataAplicacao: _hojeIso, indexador: "pos_cdi",
                    contaId: ContaDeAplicacoes(contaId))).Id;

            // Whatever record was chosen, the key is linked to it, so later runs take the first
            // branch.
            vinculos.Definir(chave, "aplicacao", appId);
        }

        var appNow = _conn.QuerySingle<(string ValorAplicado, string? Posicao, string Nome)>(
            "SELECT valor_aplicado AS Valor, posicao_em AS Posicao, nome AS Nome FROM aplicacao_financeira WHERE id=@app", new { app = appId });
        // An equal amount that already has a position date is not registered again; only the swap
        // message, if any, is returned.
        if (decimal.Parse(appNow.ValorAplicado, System.Globalization.CultureInfo.InvariantCulture) == valor && appNow.Posicao is not null)
            return trocada;
        PosicaoInformada.Registrar(_conn, appId, valor, _hojeIso);
        return (trocada is null ? "" : trocada + "; ") + $"«{appNow.Nome}» com {valor.ToString("N2", Br)}, o que a instituição informa como aplicado automaticamente";
    }

    /// <summary>
    /// A record counts as from the declaration when its import origin has type 'dirpf'.
    /// </summary>
    bool DaDeclaracao(long aplicacaoId) =>
        _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM aplicacao_financeira a JOIN origem_import o ON o.id = a.origem_id WHERE a.id=@aplicacaoId AND o.tipo='dirpf'",
            new { aplicacaoId }) > 0;

    /// <summary>
    /// A aplicação de renda fixa da declaração de renda, ativa, da mesma pessoa e ainda sem vínculo, que é da instituição da conta
    /// e tem no nome um sinal de conta remunerada ou aplicação automática; só quando há exatamente uma.
    /// </summary>
    public (long Id, string Nome)? AplicacaoDaDeclaracaoDaConta(long contaId)
    {
        // With no row, QuerySingleOrDefault returns the default tuple, whose id of 0 is caught on
        // the next line.
        var (id, nome, instituicao, instituicaoId, pessoa) = _conn.QuerySingleOrDefault<(long Id, string Nome, string? Instituicao, long? InstituicaoId, long? Pessoa)>(
            "SELECT id AS Id, nome AS Nome, instituicao AS Instituicao, instituicao_id AS InstituicaoId, pessoa_id AS Pessoa FROM conta WHERE id=@contaId",
            new { contaId });
        if (id == 0) return null;
        // The institution is identified in two ways, through the reconciliation identity and
        // through a name root; either one is enough to match a candidate.
        var conc = new ConciliacaoDoOpenFinance(_conn);
        var inst = conc.IdentidadeDaInstituicao(instituicao, instituicaoId, nome);
        var raiz = OpenFinanceViewModel.RaizDaInstituicao(instituicao ?? nome);
        if (inst is null && raiz.Length == 0) return null;

        // Uma base sem essas colunas não tem o que oferecer.
        List<(long Id, string Nome, string? Instituicao, long? InstituicaoId, string? InstituicaoConciliacao)> candidatas;
        try
        {
            candidatas = _conn.Query<(long, string, string?, long?, string?)>(
                @"SELECT a.id, a.nome, ct.instituicao, ct.instituicao_id, ct.nome FROM aplicacao_financeira a
                   JOIN origem_import o ON o.id = a.origem_id
                   LEFT JOIN conta ct ON ct.id = a.conta_id
                   WHERE a.ativa=1 AND o.tipo = 'dirpf' AND a.classe='rf' AND COALESCE(ct.pessoa_id,-1)=COALESCE(@p,-1)
                     AND NOT EXISTS (SELECT 1 FROM of_vinculo v WHERE v.tipo='aplicacao' AND v.alvo_id = a.id)",
                new { p = pessoa }).ToList();
        }
        catch (SqliteException) { return null; }

        // Each sign must appear in Palavras' output preceded by a space; the shortened "
        // REMUNERAD" and " AUTOM" also match longer words that begin with them.
        string[] sinais = [" SR ", " AGENCIA ", " AG ", " CONTA ", " REMUNERAD", " AUTOM"];
        var noLote = candidatas.Where(a =>
        {
            // A candidate belongs to the institution when its identity, falling back to one taken
            // from its own name, equals the account's, or when both name roots are equal.
            var dele = (inst is not null
                        && (conc.IdentidadeDaInstituicao(a.Instituicao, a.InstituicaoId, a.InstituicaoConciliacao)
                            ?? conc.IdentidadeDaInstituicao(null, null, a.Nome)) == inst)
                       || (raiz.Length > 0 && OpenFinanceViewModel.RaizDaInstituicao(a.Instituicao ?? a.InstituicaoConciliacao ?? a.Nome) == raiz);
            if (!dele) return false;
            var w = ConciliacaoDoOpenFinance.Palavras(a.Nome);
            return sinais.Any(s => w.Contains(s, StringComparison.Ordinal));
        }).ToList();
        // Zero or several matches give null, so a record is never picked by guess.
        return noLote.Count == 1 ? (noLote[0].Id, noLote[0].Nome) : null;
    }

    /// <summary>
    /// Depois dos movimentos da conta, confere a aplicação automática vinculada com o total da instituição e, onde ela vem à
    /// parte, liga as linhas de aplicação e resgate automáticos.
    /// </summary>
    public string? ConferirDepoisDosMovimentos(long contaId, string idDaConta, decimal valor, decimal saldoDaInstituicao)
    {
        // Without a positive amount there is nothing to check or link.
        if (valor <= 0) return null;
        var vinculos = new OfVinculoRepository(_conn);
        if (vinculos.Obter("of-auto:" + idDaConta) is not { } v || !vinculos.AlvoExiste(v.tipo, v.alvoId)) return null;
        var atual = _conn.QuerySingle<(string Valor, string Nome)>(
            "SELECT valor_aplicado AS Valor, nome AS Nome FROM aplicacao_financeira WHERE id=@id", new { id = v.alvoId });
        // Computed once and passed on as the flag that tells whether this institution reports the
        // automatic investment apart from the account.
        var separada = AplicacaoSeparada(contaId, idDaConta);
        // Loose lines are linked to the record only when the institution reports it apart;
        // otherwise those lines stay in the account.
        var ligadas = separada ? LigarLinhasDaAplicacaoAutomatica(contaId, v.alvoId) : 0;
        var ligacao = ligadas > 0
            ? Plural.De(ligadas, "linha ligada", "linhas ligadas") + " a «" + atual.Nome + "» (aporte e resgate, fora das despesas e das receitas)"
            : null;
        // The checking step runs after the linking, and the two messages are joined with "; ".
        var conferido = ConferirDepoisDosMovimentosDentro(contaId, idDaConta, valor, saldoDaInstituicao, v, atual, separada);
        if (ligacao is not null)
            return conferido is not null ? ligacao + "; " + conferido : ligacao;
        return conferido;
    }

    string? ConferirDepoisDosMovimentosDentro(long contaId, string idDaConta, decimal valor, decimal saldoDaInstituicao,
        (string Tipo, long AlvoId) v, (string Valor, string Nome) atual, bool itau)
    {
        // The amount stored now, before this check changes it.
        var guardado = decimal.Parse(atual.Valor, CultureInfo.InvariantCulture);
        var saldoAqui = SaldoAteHoje(contaId);
        // The account already carries the full total and not the total minus the investment, so
        // the stored difference is cleared first.
        if (Math.Abs(saldoAqui - saldoDaInstituicao) <= 0.01m && Math.Abs(saldoAqui - (saldoDaInstituicao - valor)) > 0.01m)
        {
            GuardarDiferencaDaAplicacao(contaId, 0);
            // In the separate group the record keeps the reported amount and the account gets an
            // adjustment line instead.
            if (itau)
                return SepararAplicacaoDoItau(contaId, v.AlvoId, atual.Nome, valor, saldoDaInstituicao, saldoAqui);
            // A record that is already zero needs no new position and raises no message.
            if (guardado == 0) return null;
            PosicaoInformada.Registrar(_conn, v.AlvoId, 0, _hojeIso);
            return "«" + atual.Nome + "» ficou em 0,00: o saldo da conta já é o total que a instituição informa, com a aplicação automática dentro (ela não conta duas vezes)";
        }
        // A zero record outside the separate group was set there on purpose by the branch above,
        // and is not raised again here.
        if (guardado == 0 && !itau) return null;
        if (!TemPontoDePartida(contaId)) return null;

        // Reported 300, total 1000, account 800: the position is 200 and the difference of 100 is
        // stored as a preference for review.
        var posicao = PosicaoSemDobra(valor, saldoDaInstituicao, saldoAqui, itau);
        var diferenca = valor - posicao;
        GuardarDiferencaDaAplicacao(contaId, diferenca);
        // No new position is registered when the result equals what is stored.
        if (posicao == guardado) return null;
        PosicaoInformada.Registrar(_conn, v.AlvoId, posicao, _hojeIso);
        if (diferenca == 0)
            return $"«{atual.Nome}» com {posicao.ToString("N2", Br)}, o que a instituição informa como aplicado automaticamente (a conta já está no total menos ela)";
        return $"«{atual.Nome}» fica com {posicao.ToString("N2", Br)}, e não com os {valor.ToString("N2", Br)} que a instituição informa como aplicados automaticamente: "
            + $"a conta já carrega {saldoAqui.ToString("N2", Br)} do total de {saldoDaInstituicao.ToString("N2", Br)}, e o mesmo dinheiro não conta duas vezes. "
            + $"A diferença de {diferenca.ToString("N2", Br)} entre a conta e a instituição fica a conferir em Lançamentos › Conferir com o extrato (nada foi lançado)";
    }

    /// <summary>
    /// A posição da aplicação automática que não repete o que a conta já carrega do total da instituição.
    /// </summary>
    public static decimal PosicaoSemDobra(decimal informado, decimal total, decimal saldoDaConta, bool itau)
    {
        // Cases, with total 1000 and reported 300: account 700 gives 300, account 1000 gives 300
        // under the flag and 0 without it, account 800 gives 200, account 1200 gives 0.
        if (informado <= 0) return 0;
        if (Math.Abs(saldoDaConta - (total - informado)) <= 0.01m) return informado;
        if (Math.Abs(saldoDaConta - total) <= 0.01m) return itau ? informado : 0;
        // The position never goes above the reported amount or below zero.
        return Math.Min(informado, Math.Max(0, total - saldoDaConta));
    }

    /// <summary>
    /// Account 7 gives "of.auto.diferenca.7".
    /// </summary>
    public static string ChaveDaDiferencaDaAplicacao(long contaId) => "of.auto.diferenca." + contaId.ToString();

    void GuardarDiferencaDaAplicacao(long contaId, decimal diferenca)
    {
        var preferencias = new PreferenciaRepository(_conn);
        // A zero difference clears an existing preference by setting it to "" and creates none
        // when it is absent.
        if (diferenca == 0)
        {
            if (preferencias.Obter(ChaveDaDiferencaDaAplicacao(contaId)) is not null)
                preferencias.Definir(ChaveDaDiferencaDaAplicacao(contaId), "");
            return;
        }
        // Stored as the invariant amount and today's date, for example "100.5|" followed by the
        // ISO date.
        preferencias.Definir(ChaveDaDiferencaDaAplicacao(contaId), diferenca.ToString(CultureInfo.InvariantCulture) + "|" + _hojeIso);
    }

    /// <summary>A aplicação automática vinculada a uma das contas do Open Finance mapeadas nesta conta, ou a de nome de automática.</summary>
    public long? AplicacaoAutomaticaDaConta(long contaId)
    {
        var vinculos = new OfVinculoRepository(_conn);
        // Mapping keys have the form "of:…|<account id>"; the part after the first bar is the Open
        // Finance account whose automatic key is checked, and the first live link wins.
        foreach (var chaveDeOrigem in _conn.Query<string>(
                     "SELECT chave_origem FROM mapeamento_import WHERE conta_id=@contaId AND chave_origem LIKE 'of:%'", new { contaId }))
        {
            var barra = chaveDeOrigem.IndexOf('|');
            // A bar at position 3 or less means nothing sits between "of:" and the bar, and the
            // key is ignored.
            if (barra > 3 && vinculos.Obter("of-auto:" + chaveDeOrigem.Substring(barra + 1)) is { } v && vinculos.AlvoExiste(v.tipo, v.alvoId))
                return v.alvoId;
        }
        return PeloNome(contaId);
    }

    long? PeloNome(long contaId)
    {
        var nome = _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@contaId", new { contaId });
        if (nome is null) return null;
        // Exact name "Aplicação automática · " plus the trimmed account name, active, oldest id;
        // FirstOrDefault gives 0 when none is found, which turns into null.
        var id = _conn.Query<long>("SELECT id FROM aplicacao_financeira WHERE ativa=1 AND nome=@n ORDER BY id",
            new { n = "Aplicação automática · " + nome.Trim() }).FirstOrDefault();
        return id > 0 ? id : null;
    }

    /// <summary>
    /// Registra as posições da aplicação automática que o extrato traz à parte da conta corrente, no início e no fim do período.
    /// </summary>
    public string? RegistrarDoArquivo(long contaId, AplicacaoAutomaticaDoArquivo arquivo)
    {
        // Keeps the start and end positions that have a valid 10-character date and a value of
        // zero or more, sorted by date; a file with only an end date keeps that one.
        var posicoes = new[] { (Iso: arquivo.DeIso, Valor: arquivo.NoInicio), (Iso: arquivo.AteIso, Valor: arquivo.NoFim) }
            .Where(x => x.Iso is { Length: 10 } && DataCalendario.EhValida(x.Iso) && x.Valor is >= 0m)
            .Select(x => (Iso: x.Iso, Valor: x.Valor!.Value))
            .OrderBy(x => x.Iso, StringComparer.Ordinal)
            .ToList();
        if (posicoes.Count == 0) return null;

        var conta = _conn.QuerySingle<(string Nome, long? Pessoa)>(
            "SELECT nome AS Nome, pessoa_id AS Pessoa FROM conta WHERE id=@contaId", new { contaId });
        var nome = "Aplicação automática · " + conta.Nome.Trim();
        // An existing record is looked up before the transaction, either through an Open Finance
        // key or by the automatic name.
        var app = AplicacaoAutomaticaDaConta(contaId);
        var nasceu = false;
        Atomico.Executar(_conn, "aplicacao_automatica_do_extrato", () =>
        {
            if (app is null)
            {
                // With no record and only zero positions nothing is created, app stays null and
                // the method returns null.
                if (posicoes.All(p => p.Valor == 0)) return 0;
                // A new record starts from the earliest kept position and its date.
                app = new AplicacaoFinanceiraRepository(_conn).Inserir(AplicacaoFinanceira.Nova(
                    classe: "rf", tipo: "outro", nome: nome,
                    valorAplicado: posicoes[0].Valor, dataAplicacao: posicoes[0].Iso, indexador: "pos_cdi",
                    contaId: ContaDeAplicacoes(contaId))).Id;
                nasceu = true;
            }
            foreach (var posicao in posicoes)
            {
                // Read again on each pass, because the previous position may just have been
                // registered.
                var posicaoEm = _conn.ExecuteScalar<string>("SELECT posicao_em FROM aplicacao_financeira WHERE id=@app", new { app });
                // A position dated on or after the current one becomes the current position; an
                // older one only goes into the history.
                if (posicaoEm is null || string.CompareOrdinal(posicao.Iso, posicaoEm) >= 0)
                    PosicaoInformada.Registrar(_conn, app.Value, posicao.Valor, posicao.Iso);
                else
                {
                    try
                    {
                        // OR IGNORE drops a row the table's constraints reject, and a
                        // SqliteException here is ignored so that an older position does not stop
                        // the rest.
                        _conn.Execute(
                            "INSERT OR IGNORE INTO posicao_informada_hist(aplicacao_id, data, valor) VALUES(@aplicacaoId, @d, @v)",
                            new { aplicacaoId = app, d = posicao.Iso, v = posicao.Valor.ToString(CultureInfo.InvariantCulture) });
                    }
                    catch (SqliteException)
                    {
                    }
                }
            }
            return 0;
        });
        // From here on the record exists, whether it was found or created.
        if (app is not { } appId) return null;

        // Lines are linked after the transaction, so a failure there does not undo the positions
        // already recorded.
        var ligadas = LigarLinhasDaAplicacaoAutomatica(contaId, appId);
        // The last item is the latest date, because the list was sorted.
        var ultima = posicoes[posicoes.Count - 1];
        var nomeAtual = _conn.ExecuteScalar<string>("SELECT nome FROM aplicacao_financeira WHERE id=@id", new { id = appId });
        return $"«{nomeAtual}» {(nasceu ? "registrada" : "atualizada")} com {ultima.Valor.ToString("N2", Br)} em {DataDoDominio.ParaTela(ultima.Iso)}, o que o extrato informa à parte da conta corrente"
            + (ligadas > 0 ? "; " + Plural.De(ligadas, "linha ligada", "linhas ligadas") + " a ela (aporte e resgate, fora das despesas e das receitas)" : "");
    }

    /// <summary>Liga à aplicação automática as linhas soltas da conta que o extrato descreve como aplicação ou resgate automático.</summary>
    public int LigarLinhasDaAplicacaoAutomatica(long contaId, long aplicacaoId)
    {
        // Only loose lines are candidates: no transfer, no installment, a nonzero amount and no
        // investment event yet; the description is tested in memory with the pattern above.
        var linhas = _conn.Query<(long Id, string? Descricao)>(
                "SELECT l.id, l.descricao FROM lancamento l WHERE l.conta_id=@contaId AND l.transferencia_id IS NULL AND l.parcela_id IS NULL AND CAST(l.valor AS REAL) <> 0 AND NOT EXISTS (SELECT 1 FROM evento_aplicacao e WHERE e.lancamento_id = l.id)",
                new { contaId })
            .Where(l => RxLinhaDaAplicacaoAutomatica.IsMatch(l.Descricao ?? ""))
            .Select(l => l.Id)
            .ToList();
        return linhas.Count == 0 ? 0 : new VinculoDeAplicacaoService(_conn).Ligar(linhas, aplicacaoId);
    }

    /// <summary>
    /// The null-forgiving operator assumes the record exists; callers pass ids taken from live
    /// links.
    /// </summary>
    decimal PosicaoGuardada(long aplicacaoId) =>
        decimal.Parse(_conn.ExecuteScalar<string>(
            "SELECT valor_aplicado FROM aplicacao_financeira WHERE id=@aplicacaoId", new { aplicacaoId })!, CultureInfo.InvariantCulture);

    /// <summary>
    /// Account lines with 120 dated yesterday and 80 dated tomorrow count 120, plus what
    /// RealizadoDaInstituicao adds up to today; lines with invalid dates are left out.
    /// </summary>
    decimal SaldoAteHoje(long contaId) =>
        _conn.Query<(string Data, string Valor)>(
                "SELECT data AS Data, valor AS Valor FROM lancamento WHERE conta_id=@contaId", new { contaId })
            .Where(x => DataCalendario.EhValida(x.Data) && string.CompareOrdinal(x.Data, _hojeIso) <= 0)
            .Sum(x => decimal.Parse(x.Valor, CultureInfo.InvariantCulture))
        + RealizadoDaInstituicao.SomaDaConta(_conn, contaId, _hojeIso);

    /// <summary>
    /// True when at least one line was not imported from Open Finance, meaning it has no external
    /// id or one that does not start with "of:".
    /// </summary>
    bool TemPontoDePartida(long contaId) =>
        _conn.ExecuteScalar<long>(
            "SELECT count(*) FROM lancamento WHERE conta_id=@contaId AND (id_externo IS NULL OR id_externo NOT LIKE 'of:%')",
            new { contaId }) > 0;

    /// <summary>
    /// Called only when the account already carries the full total, so the adjustment is close to
    /// minus the reported amount.
    /// </summary>
    string SepararAplicacaoDoItau(long contaId, long aplicacaoId, string nomeDaAplicacao, decimal valor, decimal saldoDaInstituicao, decimal saldoAqui)
    {
        // If the category code is missing, cat is null and the adjustment line goes without a
        // category.
        var cat = _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@k", new { k = "V2-11-05-02" });
        var contaFica = saldoDaInstituicao - valor;
        // Total 1000, reported 300, account 1000: the account should keep 700, so the adjustment
        // line is -300.
        var diferenca = contaFica - saldoAqui;
        var dia = DataDoDominio.ParaTela(_hojeIso);
        Atomico.Executar(_conn, "aplicacao_automatica_do_itau", () =>
        {
            // The position is registered only when it differs, and the adjustment is written in
            // the same transaction.
            if (PosicaoGuardada(aplicacaoId) != valor)
                PosicaoInformada.Registrar(_conn, aplicacaoId, valor, _hojeIso);
            if (diferenca != 0)
                new LancamentoRepository(_conn).Inserir(Lancamento.Novo(contaId, _hojeIso, diferenca, cat,
                    "Acerto aprovado com o saldo da instituição em " + dia, null, null, null));
            return 0;
        });
        return $"«{nomeDaAplicacao}» fica à parte, com {valor.ToString("N2", Br)} (o Itaú informa a aplicação automática num extrato próprio), e a conta "
            + $"recebeu um acerto de {diferenca.ToString("N2", Br)} em {dia}: ela fica com {contaFica.ToString("N2", Br)}, o total da instituição menos a aplicação "
            + "automática, e o dinheiro conta uma vez";
    }

    /// <summary>
    /// Passes along whether the institution is in the separate group, which the shared rule needs.
    /// </summary>
    public bool SaldoInteiroNaConta(long contaId, string idDaConta, string subtipo, decimal? saldo, decimal? aplicado) =>
        RegraDaAplicacaoAutomatica.SaldoInteiroNaConta(subtipo, saldo, aplicado, AplicacaoSeparada(contaId, idDaConta));

    /// <summary>
    /// Account "A1" gives "of-auto-dentro:A1"; the undone link is moved under this key so that the
    /// automatic key is free again.
    /// </summary>
    public static string ChaveDesfeita(string idDaConta) => "of-auto-dentro:" + idDaConta;

    /// <summary>
    /// Desfaz a aplicação automática criada pelo Open Finance quando ela é o próprio saldo da conta: a aplicação fica inativa, o
    /// vínculo passa à chave desfeita e o saldo inicial informado pela instituição é refeito para o total.
    /// </summary>
    public string? DeixarDentroDoSaldo(long contaId, string idDaConta, decimal saldoDaInstituicao)
    {
        var vinculos = new OfVinculoRepository(_conn);
        var chave = "of-auto:" + idDaConta;
        // Only a live link of type aplicacao can be undone.
        if (vinculos.Obter(chave) is not { } v || !vinculos.AlvoExiste(v.tipo, v.alvoId) || v.tipo != "aplicacao") return null;
        var app = v.alvoId;
        var aplicacao = _conn.QuerySingle<(string Nome, long Ativa)>(
            "SELECT nome AS Nome, ativa AS Ativa FROM aplicacao_financeira WHERE id=@app", new { app });
        // Records that are inactive, came from the declaration, have events or are linked by
        // another key are left untouched.
        if (aplicacao.Ativa == 0 || DaDeclaracao(app)
            || _conn.ExecuteScalar<long>("SELECT count(*) FROM evento_aplicacao WHERE aplicacao_id=@app", new { app }) > 0
            || _conn.ExecuteScalar<long>(
                "SELECT count(*) FROM of_vinculo WHERE tipo='aplicacao' AND alvo_id=@app AND id_externo<>@chave", new { app, chave }) > 0)
            return null;

        var cat = _conn.ExecuteScalar<long?>("SELECT id FROM categoria WHERE codigo=@c", new { c = "V2-11-05-02" });
        // The initial balance line is found by category and exact description, earliest first;
        // without the category there is nothing to redo.
        var inicial = cat is { } k
            ? _conn.QueryFirstOrDefault<(long Id, string Valor, string Data)?>(
                "SELECT id, valor, data FROM lancamento WHERE conta_id=@contaId AND categoria_id=@k AND descricao=@d ORDER BY id LIMIT 1",
                new { contaId, k, d = "Saldo inicial informado pela instituição" })
            : null;
        string? refeito = null;
        Atomico.Executar(_conn, "aplicacao_automatica_dentro_do_saldo", () =>
        {
            _conn.Execute("UPDATE aplicacao_financeira SET ativa=0 WHERE id=@app", new { app });
            // Any earlier link under the undone key is removed first, so the rename below does not
            // leave two rows under the same key.
            _conn.Execute("DELETE FROM of_vinculo WHERE id_externo=@nova", new { nova = ChaveDesfeita(idDaConta) });
            _conn.Execute("UPDATE of_vinculo SET id_externo=@nova WHERE id_externo=@chave", new { nova = ChaveDesfeita(idDaConta), chave });
            if (inicial is { } ini)
            {
                var antes = decimal.Parse(ini.Valor, CultureInfo.InvariantCulture);
                // Before 500, total 1000, account 700: the initial balance becomes 800; the
                // account balance here still counts the old initial value.
                var depois = antes + (saldoDaInstituicao - SaldoAteHoje(contaId));
                if (depois != antes)
                {
                    _conn.Execute("UPDATE lancamento SET valor=@v WHERE id=@id",
                        new { v = depois.ToString(CultureInfo.InvariantCulture), id = ini.Id });
                    refeito = $"o saldo inicial de {DataDoDominio.ParaTela(ini.Data)} passou de {antes.ToString("N2", Br)} para {depois.ToString("N2", Br)}";
                }
            }
            return 0;
        });
        return $"«{aplicacao.Nome}» saiu (ficou inativa, sem apagar): nesta conta o que a instituição informa como aplicado automaticamente é o próprio saldo da conta, "
            + $"que agora conta inteiro ({saldoDaInstituicao.ToString("N2", Br)})"
            + (refeito is null ? "" : "; " + refeito);
    }

    bool AplicacaoSeparada(long contaId, string idDaConta)
    {
        // Mapping keys of this account, or ending in "|" and the Open Finance id, give the text
        // between "of:" and the bar: "of:X|9" gives "X".
        var instituicoes = _conn.Query<string>(
                "SELECT chave_origem FROM mapeamento_import WHERE chave_origem LIKE 'of:%' AND (conta_id=@contaId OR chave_origem LIKE @fim)",
                new { contaId, fim = "%|" + idDaConta })
            .Select(k =>
            {
                var barra = k.IndexOf('|');
                return barra <= 3 ? "" : k.Substring(3, barra - 3);
            });
        var daConta = _conn.ExecuteScalar<string>("SELECT instituicao FROM conta WHERE id=@contaId", new { contaId });
        // The account's own institution column is checked too, and any one name in the separate
        // group is enough.
        return instituicoes.Append(daConta).Any(n => RegraDaAplicacaoAutomatica.De(n) == RegraDaAplicacaoAutomatica.Grupo.Separada);
    }

    /// <summary>
    /// Accents are removed by decomposing and dropping the marks, then the name is uppercased; the
    /// word must not touch another letter on either side, and a second fixed word also matches
    /// anywhere.
    /// </summary>
    public static bool EhDoItau(string? nome) =>
        new string((nome ?? "").Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray()).ToUpperInvariant()
        is var a && (Regex.IsMatch(a, "(^|[^A-Z])ITAU([^A-Z]|$)") || a.Contains("PERSONNALITE", StringComparison.Ordinal));

    long ContaDeAplicacoes(long contaId)
    {
        // As aplicações ficam numa conta de investimento à parte, com o nome da conta e da mesma pessoa.
        var (nome, instituicao, pessoa) = _conn.QuerySingle<(string, string?, long?)>(
            "SELECT nome AS Nome, instituicao AS Instituicao, pessoa_id AS Pessoa FROM conta WHERE id=@contaId", new { contaId });
        // The investment account is named after the account plus " · aplicações".
        var nomeAplic = nome.Trim() + " · aplicações";
        var existente = _conn.QuerySingleOrDefault<long?>(
            "SELECT id FROM conta WHERE tipo='investimento' AND ativa=1 AND arquivada_em IS NULL AND nome=@nome AND COALESCE(pessoa_id,-1)=COALESCE(@p,-1) ORDER BY id LIMIT 1",
            new { nome = nomeAplic, p = pessoa });
        // Only an active, unarchived account of the same person is reused; otherwise a new BRL
        // investment account is created with the account's institution.
        return existente ?? new ContaRepository(_conn).Inserir(Conta.Nova(nomeAplic, "investimento", "BRL", instituicao), pessoa).Id;
    }
}
