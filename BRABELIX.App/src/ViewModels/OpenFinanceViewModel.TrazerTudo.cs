/*
 * Runs one full Open Finance refresh pass over the licence's connections, or over only the
 * connection in _soEsta and, optionally, only the account in _soContaId. For each connection it
 * skips suspended, unfinished or already-read ones. It then refreshes investments and loans and
 * lists the accounts. For each linked, unpaused account it builds a document from the
 * institution's transactions since a watermark, applies the institution's corrections to stored
 * entries, then previews and confirms the import. Per-connection failures are turned into messages
 * in linhas so the other connections go on, while a real cancellation of _cts stops the whole
 * pass. Only one pass runs at a time: a call made during a pass is queued. After the loop the
 * method reconciles the accounts it read, stamps connections read in full, joins every message
 * into AvisoDoFim and raises the change notifications the page depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Pipeline;

namespace BRABELIX.App.ViewModels;

/// <summary>
/// O Open Finance: as contas que a licença trouxe, a que conta do BRABELIX cada uma entra e os
/// lançamentos vindos da instituição.
/// </summary>
public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>
    /// Traz tudo de uma vez, sem perguntar: atualiza investimentos e empréstimos e lê cada conta que
    /// tem vínculo, cada lançamento na conta do BRABELIX certa.
    /// </summary>
    public async Task TrazerTudoAsync()
    {
        // Without a client for this session nothing can be read: the failure flag and the message
        // are set and the method returns before touching Importando.
        if (_cliente is null)
        {
            TrazerTudoFalhou = true;
            AvisoDoFim = "Sem conexão com o servidor nesta sessão.";
            return;
        }
        // Importando is true while a pass is running, so this call becomes a queued request
        // instead of a second concurrent pass.
        if (Importando)
        {
            // Uma gravação por vez: o pedido espera a passada em curso terminar.
            var soEsta = _soEsta;
            var soConta = _soContaId;
            // The queue label is "Atualizar tudo" for a full pass, or "Ler" plus the connector
            // name, with "(uma conta)" appended when a single account was requested; the text
            // PorNaFila returns becomes the visible notice.
            AvisoDoFim = PorNaFila(soEsta is null ? "Atualizar tudo" : "Ler " + soEsta.Conector
                + (soConta is null ? "" : " (uma conta)"),
                async () =>
                {
                    // The scope is restored just before the recursive call, which reads _soEsta
                    // and _soContaId to filter items and accounts.
                    _soEsta = soEsta;
                    _soContaId = soConta;
                    await TrazerTudoAsync();
                },
                aviso => AvisoDoFim = aviso, false, null);
            return;
        }
        // Any exception from ExigirEscrita ends the call before Importando or _cts are set, so the
        // finally block below has nothing to undo for this path.
        try { ExigirEscrita(); }
        catch (Exception ex) { TrazerTudoFalhou = true; AvisoDoFim = MensagemDeErroDaBase.Para(ex, "gravação"); return; }
        // Cleared in the outer finally, whatever way the pass ends; until then every new call is
        // queued.
        Importando = true;
        // One token source per pass; every institution call below takes _cts.Token, and the field
        // is set back to null in the finally block.
        _cts = new CancellationTokenSource();
        TrazerTudoFalhou = false;
        // Quem parou pedido e entrou na passada já de carona: a parada vale também para ela.
        if (_passadaEmCurso && _pararPedido) _cts.Cancel();
        var pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        // linhas collects one message per event and becomes the body of AvisoDoFim; semVinculo
        // lists accounts that arrived without a destination in the app.
        var linhas = new List<string>();
        var semVinculo = new List<string>();
        // Accounts that went through the import, whether anything was saved or not, are reconciled
        // together after the loop rather than one by one.
        var aConciliar = new List<(string Nome, long Destino, ContaOfVM Conta)>();
        // Counts connections skipped because none of their accounts is linked in this database;
        // reported once at the end.
        var foraDestaBase = 0;
        // Connections whose read stayed complete; their full-read stamp is written only after the
        // loop, and only if the pass did not fail.
        var aCarimbar = new List<ConexaoOfVM>();
        // Keyed by destination id and ItemId, so several institution accounts of one connection
        // that feed the same destination add up to a single balance; a new dictionary per pass
        // keeps sums from earlier passes out.
        var saldoInformadoNestaLeitura = new Dictionary<(long, string), decimal>();
        // Filled by ConferirSumidas during the pass and reported, with one task each, after the
        // loop.
        _pendentesSumidas.Clear();
        try
        {
            if (Itens.Count == 0) await CarregarAsync();
            // The progress list uses the same predicate as the loop filter below, so it shows
            // exactly the connections the loop will visit, each starting at zero.
            Andamento.Comecar(Itens
                .Where(x => _soEsta is null || x == _soEsta || x.ItemId == _soEsta.ItemId)
                .Select(x => (x.ItemId, x.Conector, 0)).ToList());
            // The loop walks a copy, so Itens can change during the awaits without invalidating
            // the enumeration.
            foreach (var item in Itens.ToList())
            {
                // A different object with the same ItemId as _soEsta still matches, besides the
                // very same instance.
                if (_soEsta is not null && item != _soEsta && item.ItemId != _soEsta.ItemId) continue;
                // The inner try handles errors per connection; this outer try/finally makes
                // InstituicaoTerminou run for every visited item, including the ones that leave
                // early through continue.
                try
                {
                    try
                    {
                        Andamento.Comecou(item.ItemId);
                        LendoA(item.Conector);
                        // A licença suspendeu a conexão: a instituição não foi consultada e os dados que
                        // existem ficam guardados.
                        if (item.Suspensa)
                        {
                            linhas.Add(item.Conector + ": conexão suspensa — contrate para religar");
                            continue;
                        }
                        // The connection's last update at the institution did not finish; reading
                        // now could store stale data, so the item is skipped and not stamped.
                        if (item.NaoDeveSerLida)
                        {
                            linhas.Add(item.Conector + ": a instituição não concluiu a última atualização ("
                                + item.StatusTexto + ") — nada foi lido, para não gravar dado antigo");
                            continue;
                        }
                        if (PodePularLeitura(item))
                        {
                            _puladasNaPassada.Add(item.ItemId);
                            linhas.Add(item.Conector + ": sem novidades desde a última leitura de hoje");
                            continue;
                        }
                        // A leitura só conta como inteira quando a instituição não avisou de atualização incompleta.
                        var leituraInteira = !item.AtualizadaEmParte && !Barrado(out _)
                            && !(item.Item.Avisos?.Any(AvisosDaInstituicao.EhIncompleto) ?? false);
                        // Isolado do ciclo de lançamentos: uma falha aqui não derruba as contas do mesmo item.
                        if (!Barrado(out _) && !item.ProdutoIncompleto("INV"))
                        {
                            try
                            {
                                var rInv = await LerNaPassadaAsync("investimentos", item.ItemId,
                                    () => _cliente.InvestimentosAsync(Jwt, InstallId, item.ItemId, _cts.Token));
                                var atualizadas = 0;
                                if (rInv.Ok)
                                {
                                    // The applications from this read are passed to Carteira
                                    // first, then their non-empty ids become an ordinal set used
                                    // when adopting by signature.
                                    var itens = Resultados(rInv.Json).ToList();
                                    Carteira.ConhecerLeitura(itens);
                                    var idsDaLeitura = itens
                                        .Select(x => Str(x, "id") ?? "").Where(x => x.Length > 0)
                                        .ToHashSet(StringComparer.Ordinal);
                                    var adotadasNestaConexao = new HashSet<long>();
                                    // A Pessoa desta conexão: as aplicações de outra Pessoa não são trocadas por ela.
                                    var pessoaDaConexao = PessoaPelaContaLigada(item);
                                    var podeAdotar = pessoaDaConexao is not null
                                        || _conn.ExecuteScalar<long>("SELECT count(*) FROM pessoa WHERE estado_ciclo='ativa'") <= 1;
                                    if (podeAdotar)
                                    {
                                        // Adoptions this connector made for another connection are
                                        // undone before new adoptions, and only when the connector
                                        // name is not empty.
                                        if (item.Conector is { Length: > 0 })
                                            Carteira.DesfazerAdocaoDeOutraConexao(itens, item.Conector, pessoaDaConexao);
                                    }
                                    if (podeAdotar)
                                        foreach (var aplicacao in itens)
                                            Carteira.AdotarPorAssinatura(aplicacao, idsDaLeitura, adotadasNestaConexao, item.Conector, pessoaDaConexao);
                                    // Counts the applications that Carteira matches to something
                                    // the user had entered, for the message below.
                                    var reconhecidas = podeAdotar
                                        ? itens.Count(a => Carteira.ConferenciaDaLeitura(a, item.Conector, pessoaDaConexao) is not null) : 0;
                                    if (reconhecidas > 0)
                                        linhas.Add(item.Conector + ": " + Plural.De(reconhecidas,
                                            "título ligado ao que você tinha informado", "títulos ligados ao que você tinha informado")
                                            + " (nada foi registrado em dobro)");
                                    // Only applications whose check returns PodeAtualizar true get
                                    // their position updated; a null check result is skipped.
                                    foreach (var aplicacao in itens)
                                    {
                                        var conferencia = Carteira.ConferirInvestimento(aplicacao);
                                        if (conferencia?.PodeAtualizar == true)
                                        {
                                            Carteira.AtualizarPosicao(aplicacao);
                                            atualizadas++;
                                        }
                                    }
                                    if (adotadasNestaConexao.Count > 0)
                                        linhas.Add(item.Conector + ": " + Plural.De(adotadasNestaConexao.Count,
                                            "aplicação reconhecida", "aplicações reconhecidas") + " depois da conexão refeita"
                                            + " (a instituição deu número novo; nada foi registrado em dobro)");
                                }
                                // Loans are read even when the investment response was not Ok, but
                                // an exception earlier in this try skips them.
                                var rEmp = await LerNaPassadaAsync("emprestimos", item.ItemId,
                                    () => _cliente.EmprestimosAsync(Jwt, InstallId, item.ItemId, _cts.Token));
                                if (rEmp.Ok)
                                    foreach (var emp in Resultados(rEmp.Json))
                                        Carteira.AdotarEmprestimoPeloContrato(emp);
                                if (atualizadas > 0)
                                    linhas.Add(item.Conector + ": " + Plural.De(atualizadas,
                                        "aplicação com a posição atualizada", "aplicações com a posição atualizada")
                                        + " pelo que a instituição informa (o rendimento entra sozinho)");
                            }
                            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                            {
                                // A failed investment refresh leaves the connection unstamped, so
                                // it is not treated as fully read.
                                leituraInteira = false;
                                linhas.Add(item.Conector + ": a posição das aplicações não foi atualizada (" + MensagemDeErroDaBase.Para(ex, "gravação") + ")");
                            }
                        }
                        // The account list is required: if it fails, the message adds the cause
                        // derived from the item's incidents and the connection is left without
                        // reading any account.
                        var resp = await LerNaPassadaAsync("contas", item.ItemId,
                            () => _cliente.ContasAsync(Jwt, InstallId, item.ItemId, _cts.Token));
                        if (!resp.Ok)
                        {
                            linhas.Add(item.Conector + ": não deu para listar as contas (" + (resp.Mensagem ?? resp.Razao) + ")." + AvisoDaPluggy.CausaDaFalha(item.Item.Incidentes));
                            continue;
                        }
                        // Conexão sem nenhuma conta ligada nesta base fica de fora.
                        if (_soConexoesDestaBase && !Resultados(resp.Json).Select(ContaDe).Any(j =>
                                Importacao.ContaLembradaDe(ChaveDe(item, j)) is not null))
                        {
                            foraDestaBase++;
                            continue;
                        }
                        // Identity is requested only when it is due for this item and the product
                        // is complete; its outcome never affects leituraInteira.
                        if (!Barrado(out _) && !item.ProdutoIncompleto("ID")
                            && IdentidadeDevida(item.ItemId))
                        {
                            try
                            {
                                var rId = await _cliente.IdentidadeAsync(Jwt, InstallId, item.ItemId, _cts.Token);
                                if (rId.Ok) // só o dado marca o dia: erro de rede ou licença barrada seguem até o próximo
                                    new PreferenciaRepository(_conn).Definir(ChaveDaIdentidadeLida(item.ItemId), _hojeIso);
                            }
                            catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                            {
                                // Não importa o motivo — a Identity é um complemento do cadastro, não vale a conexão.
                            }
                        }
                        // Counts linked, unpaused accounts as the "n" of the "i de n" progress
                        // text; contaDaVez supplies "i".
                        var contasALer = Resultados(resp.Json).Select(ContaDe).Count(j =>
                            Importacao.ContaLembradaDe(ChaveDe(item, j)) is not null && !Pausada(ChaveDe(item, j)));
                        var contaDaVez = 0;
                        foreach (var j in Resultados(resp.Json))
                        {
                            var conta = ContaDe(j);
                            // Order of filters: ignored accounts, accounts outside a
                            // single-account request and paused accounts are skipped before the
                            // link is looked up.
                            if (EstaIgnorada(item, conta)) continue;
                            if (_soContaId is not null && conta.Id != _soContaId) continue;
                            long destino;
                            if (Pausada(ChaveDe(item, conta))) continue; // pausada: fica guardada e nada lança
                            if (Importacao.ContaLembradaDe(ChaveDe(item, conta)) is { } lembrada)
                                destino = lembrada;
                            else
                            {
                                // An unlinked account is listed in the final notice and gets a
                                // task keyed by its account key, then nothing is imported for it.
                                semVinculo.Add(item.Conector + " · " + conta.Rotulo);
                                Tratar("sem-vinculo", "sem-vinculo:" + ChaveDe(item, conta),
                                    item.Conector + " · " + conta.Rotulo + ": ainda não ligada a uma conta do BRABELIX", "tela.open-finance");
                                continue;
                            }
                            // Falls back to "a conta" when the destination row has no name.
                            var nome = _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@destino", new { destino }) ?? "a conta";
                            var contaConectorRotulo = item.Conector;
                            var contaRotulo = nome;
                            LendoA(contaConectorRotulo, contaRotulo, ++contaDaVez, contasALer); // «leitura: Conector · Conta (i de n)» no resumo
                            // cc is true when the institution finished the product for this kind
                            // of account, "CC" for cards and "ACCT" otherwise; when false,
                            // balance, limit and reservations are left alone, but transactions are
                            // still read.
                            var cc = !item.ProdutoIncompleto(conta.EhCartao ? "CC" : "ACCT");
                            // A single-account read never counts as a full read of the connection,
                            // even when everything succeeds.
                            if (_soContaId is not null || !cc) leituraInteira = false;
                            if (!cc)
                                linhas.Add(nome + ": a instituição não terminou de atualizar a conta — o saldo e o limite ficam como estavam");
                            if (cc && !conta.EhCartao)
                            {
                                // Reservations are synchronized when the account lists any, or
                                // when the institution explicitly informed them, so an informed
                                // empty list is synchronized too.
                                if (conta.Reservados.Count > 0 || conta.ReservadosInformados)
                                    if (!Barrado(out _))
                                        foreach (var aviso in new CaixinhasDaConta(_conn, _hojeIso).Sincronizar(destino, conta.Id, conta.Reservados))
                                            linhas.Add(nome + ": " + aviso);
                            }
                            // The automatic application is synchronized only for non-card accounts
                            // whose balance is not already whole, as judged by
                            // SaldoInteiroNaConta.
                            if (cc && !conta.EhCartao && conta.AplicadoAutomaticamente is { } aplicado)
                                if (!Barrado(out _) && !new CaixinhasDaConta(_conn, _hojeIso).SaldoInteiroNaConta(destino, conta.Id, conta.Subtipo, conta.Saldo, aplicado))
                                    if (new CaixinhasDaConta(_conn, _hojeIso).SincronizarAplicacaoAutomatica(destino, conta.Id, aplicado, conta.Saldo) is { } nota)
                                        linhas.Add(nome + ": " + nota);
                            // Informational only. For example, 500 used of 1000 contracted reads
                            // "cheque especial em uso, 500,00 de 1.000,00 contratados" in pt-BR
                            // format; with a balance of zero or more, a note says the amount is
                            // not counted as debt.
                            if (!conta.EhCartao && conta.ChequeEspecialUsado is { } usado && usado > 0)
                                linhas.Add(nome + ": cheque especial em uso, " + usado.ToString("N2", pt)
                                    + (conta.ChequeEspecialContratado is { } ccs && ccs > 0 ? $" de {ccs.ToString("N2", pt)} contratados" : "")
                                    + ", o que a instituição informa"
                                    + (conta.Saldo is { } sx && sx >= 0 ? " com a conta positiva: o BRABELIX não conta esse valor como dívida (a dívida do cheque especial é o saldo negativo da conta)" : ""));
                            if (cc && !conta.EhCartao && conta.Saldo is { } sv && !Barrado(out _))
                            {
                                // Contas da mesma conexão que entram no mesmo destino somam num só saldo.
                                var chaveSaldo = (destino, item.Item.ItemId);
                                // Worked example: two accounts of one connection, balances 100 and
                                // 50, both going to destination 7; the first write records 100 and
                                // the second records the running sum, 150.
                                saldoInformadoNestaLeitura[chaveSaldo] = saldoInformadoNestaLeitura.GetValueOrDefault(chaveSaldo) + sv;
                                new SaldoDaInstituicao(_conn).Gravar(destino, saldoInformadoNestaLeitura[chaveSaldo], _hojeIso, "Open Finance · " + item.Conector);
                            }
                            // AtualizarLimite returns the new limit only when it changed
                            // something; otherwise no message is added.
                            if (cc && AtualizarLimite(_conn, destino, conta) is { } lim)
                                linhas.Add(nome + ": limite atualizado para " + lim.ToString("N2", pt) + ", o que a instituição informa");
                            // Latest date among this destination's entries whose external id, or
                            // one of its aliases, starts with "of:", limited by the date condition
                            // from DataCalendario.SqlLente; it is the fallback when there is no
                            // watermark.
                            var maisRecente = _conn.ExecuteScalar<string>(
                                "SELECT max(data) FROM lancamento l WHERE conta_id=@destino AND (id_externo LIKE 'of:%' OR EXISTS (SELECT 1 FROM lancamento_id_externo_apelido a WHERE a.lancamento_id = l.id AND a.id_externo LIKE 'of:%')) AND " + DataCalendario.SqlLente("data"),
                                new { destino });
                            // Marca d'água, com folga de 10 dias para trás.
                            var assinaturaDaConta = ChaveDe(item, conta);
                            // The watermark is stored per account key and destination, so the same
                            // institution account linked to another destination has its own.
                            var marcaDaguaAte = _conn.ExecuteScalar<string>(@"SELECT ate FROM of_marca_dagua
                                WHERE chave = @chave AND conta_id = @destino",
                                new { chave = assinaturaDaConta, destino });
                            // desde is the watermark minus 10 days, else the latest Open Finance
                            // entry minus 10 days, else null (no lower bound); a watermark on the
                            // 20th of a month gives a start on the 10th.
                            DateTime? desde = DateTime.TryParseExact(marcaDaguaAte, "yyyy-MM-dd",
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.None, out var marcaDagua)
                                ? marcaDagua.AddDays(-10)
                                : DateTime.TryParseExact(maisRecente, "yyyy-MM-dd",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out var maisRecenteLido)
                                    ? maisRecenteLido.AddDays(-10) : null;
                            var pendentesDesde = _conn.ExecuteScalar<string>(
                                    "SELECT min(data) FROM of_pendente WHERE conta_id=@destino", new { destino });
                            // When an unconfirmed pending entry is older, the start moves back to
                            // 10 days before it, so the pending entry is seen again and can be
                            // checked.
                            if (desde is not null && pendentesDesde is not null
                                && DateTime.TryParseExact(pendentesDesde, "yyyy-MM-dd",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out var maisAntigaPendente)
                                && maisAntigaPendente.AddDays(-10) < desde)
                                desde = maisAntigaPendente.AddDays(-10);
                            // A conta que nunca passou pelo conserto de 1054 lê sem corte inferior.
                            var revisao = "conversao-1054|" + assinaturaDaConta;
                            // revisar is true when a bounded read would happen but no revision row
                            // exists for this account; it then clears desde so everything is read
                            // again.
                            var revisar = desde.HasValue && _conn.ExecuteScalar<long>(
                                "SELECT count(*) FROM of_revisao WHERE chave=@revisao", new { revisao }) == 0;
                            // cargaInicial marks a first read with no bound; like revisar, it
                            // leads to the revision row being written below once the document
                            // comes back without errors.
                            var cargaInicial = !desde.HasValue;
                            if (revisar) desde = null;
                            // Histórico pedido pelo usuário: a leitura vai até lá.
                            var historicoPedido = HistoricoPedido(destino);
                            // A requested history date replaces the start when it is earlier, and
                            // also when desde is null, so even an unbounded read stops at the
                            // requested date.
                            if (historicoPedido is { } pedido && (!desde.HasValue || desde > pedido))
                                desde = pedido;
                            var doc = await MontarDocumentoAsync(item, conta, desde, _cts.Token,
                                InicioDoControle(destino));
                            // Months that could not be read leave the connection unstamped and
                            // keep the revision row unwritten, so the next pass tries again.
                            if (doc.Erros.Count > 0) leituraInteira = false;
                            // Duplicates are repaired before the corrections below, so those
                            // corrections work on stored entries without twins.
                            var reapagadas = RepararGemeas(destino);
                            if (reapagadas > 0)
                                linhas.Add(nome + ": " + Plural.De(reapagadas,
                                    "lançamento em dobro desfeito",
                                    "lançamentos em dobro desfeitos") + " (a instituição mandou o mesmo"
                                    + " movimento duas vezes, com códigos diferentes)");
                            // These calls change entries already stored for the destination from
                            // the fresh document, before the preview decides what is new.
                            var atualizadas = new ImportService(_conn).CorrigirConversoes(doc, destino);
                            new ImportService(_conn).PreencherFaturas(doc, destino);
                            new ImportService(_conn).PreencherDatasDaCompra(doc, destino);
                            // Valor final da instituição nos lançamentos já gravados: câmbio no
                            // fechamento, IOF e correções de uma fatura aberta.
                            var gravadasAtt = new ImportService(_conn).AplicarAtualizacoes(doc, destino, _hojeIso);
                            if (gravadasAtt.Atualizadas > 0)
                                linhas.Add(nome + ": " + Plural.De(gravadasAtt.Atualizadas,
                                    "lançamento com o valor atualizado", "lançamentos com o valor atualizado")
                                    + " pela instituição (câmbio no fechamento da fatura, IOF, correções)");
                            if (gravadasAtt.DatasOuDescricoes > 0)
                                linhas.Add(nome + ": " + Plural.De(gravadasAtt.DatasOuDescricoes,
                                    "lançamento com a data ou a descrição atualizada", "lançamentos com a data ou a descrição atualizada")
                                    + " pela instituição");
                            // Divergência num lançamento que o usuário já mexeu: uma tarefa por lançamento.
                            foreach (var pend in gravadasAtt.Pendentes)
                                Tratar("mudou-na-instituicao",
                                    "atualizou:" + pend.IdExterno + ":" + pend.NaInstituicao.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                    $"{nome}: a instituição mudou «{pend.Descricao}» de {pend.Data.Substring(8, 2)}/{pend.Data.Substring(5, 2)}"
                                    + $" para {pend.NaInstituicao.ToString("N2", pt)}; no BRABELIX está {pend.NoBrabelix.ToString("N2", pt)} (editado à mão, já conferido, ou unido a outra conta ou aplicação) — confira e ajuste se for o caso",
                                    "conta:" + destino);
                            // Fatura do cartão: o que a instituição publicou depois do fechamento, gravado à parte.
                            if (conta.EhCartao)
                                try
                                {
                                    // Invoices are read only for cards; a failure marks the read
                                    // partial and is reported, and the account's import still goes
                                    // on.
                                    var rFat = await _cliente.FaturasAsync(Jwt, InstallId, item.ItemId, conta.Id, _cts.Token);
                                    if (rFat.Ok)
                                    {
                                        var mesFatura = new FaturaDaInstituicao(_conn);
                                        mesFatura.Gravar(destino, Resultados(rFat.Json), _hojeIso);
                                        // Dia de vencimento e de fechamento do cartão, vindos da fatura da instituição.
                                        if (mesFatura.PreencherDiasDoCartao(destino) is { } aviso)
                                            linhas.Add(nome + ": " + aviso);
                                        if (mesFatura.SeguirOsDiasDaInstituicao(destino) is { } siga)
                                            linhas.Add(nome + ": " + siga);
                                    }
                                }
                                catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                                {
                                    leituraInteira = false;
                                    linhas.Add(nome + ": as faturas da instituição não foram lidas (" + MensagemDeErroDaBase.Para(ex, "gravação") + ")");
                                }
                            if (atualizadas > 0)
                                linhas.Add(nome + ": " + Plural.De(atualizadas,
                                    "compra em moeda estrangeira corrigida", "compras em moeda estrangeira corrigidas")
                                    + " para o valor em reais que a instituição informa");
                            // The revision row is written once, and only after a read with no
                            // errors, so a full read interrupted by unread months is repeated next
                            // time.
                            if ((revisar || cargaInicial) && doc.Erros.Count == 0)
                                _conn.Execute("INSERT OR IGNORE INTO of_revisao(chave, feito_em) VALUES(@revisao, @hoje)",
                                    new { revisao, hoje = _hojeIso });
                            // Pending entries are checked against the document within the same
                            // start date used for the read.
                            ConferirPendentes(destino, doc, desde);
                            var previa = new ImportService(_conn).Analisar(doc,
                                "Open Finance · " + item.Conector + " · " + conta.Rotulo, HashDe(doc));
                            // Each dictionary is copied, so the preview gets its own copies of the
                            // institution's categories, counterpart documents and establishment
                            // ids.
                            Importacao.SugestoesExternas = new Dictionary<string, string>(_categoriaDaInstituicao); // a candidata do documento, se o usuario nao tiver uma
                            Importacao.DocumentosExternos = new Dictionary<string, string>(_documentoDaContraparte);
                            Importacao.EstabelecimentosExternos = new Dictionary<string, string>(_cnpjDoEstabelecimento);
                            Importacao.AnalisarPrevia(previa);
                            MarcarPendentes();

                            // Nothing to save: no importable lines, no matched installments and no
                            // already-entered lines.
                            var semNada = Importacao.Importaveis == 0 && Importacao.ParcelasCasadas == 0
                                                                      && Importacao.JaLancados == 0;
                            var avisoIncompleto = doc.Erros.Count > 0 ? " (" + Plural.De(doc.Erros.Count, "mês", "meses") + " não lidos — tente de novo daqui a pouco)" : "";
                            // With nothing to save, the watermark advances right away and the
                            // preview is cleared without Confirmar; the account still joins the
                            // final reconciliation.
                            if (semNada)
                            {
                                GravarMarcaDagua(assinaturaDaConta, destino, doc, historicoPedido);
                                linhas.Add(nome + ": sem novidades" + avisoIncompleto);
                                Importacao.LimparPrevia();
                                ConferirSumidas(item, conta, destino, nome, doc, linhas);
                                if (doc.Erros.Count > 0)
                                    Tratar("mes-nao-lido", $"nao-lido:{destino}:{_hojeIso}",
                                        $"{nome}: " + Plural.De(doc.Erros.Count, "mês não lido", "meses não lidos")
                                        + " — «Atualizar tudo» de novo daqui a pouco", "tela.open-finance");
                                aConciliar.Add((nome, destino, conta));
                            }
                            else
                            {
                                // Confirmar runs before the watermark is written, so if saving
                                // throws the watermark stays where it was and the next pass reads
                                // the same range again.
                                var r = Importacao.Confirmar();
                                ConferirSumidas(item, conta, destino, nome, doc, linhas);
                                RegistrarPendentes(destino);
                                GravarMarcaDagua(assinaturaDaConta, destino, doc, historicoPedido);
                                TratarGravacao(nome, destino, r);
                                if (_pendentesDoCartao.Count > 0)
                                    Tratar("pendente-cartao", $"pendentes:{destino}:{_hojeIso}",
                                        $"{nome}: {Plural.De(_pendentesDoCartao.Count, "compra pendente",
                                            "compras pendentes")} na fatura em formação — a instituição confirma"
                                        + " nos próximos dias", "conta:" + destino);
                                if (doc.Erros.Count > 0)
                                    Tratar("mes-nao-lido", $"nao-lido:{destino}:{_hojeIso}",
                                        $"{nome}: " + Plural.De(doc.Erros.Count, "mês não lido", "meses não lidos")
                                        + " — «Atualizar tudo» de novo daqui a pouco", "tela.open-finance");

                                // Shown only on an unbounded read; it turns the document's
                                // yyyy-MM-dd start into dd/MM/yyyy.
                                var marca = desde is null && doc.DtStartIso is { Length: >= FolgaDoTrazerTudoDias }
                                    ? $" (chegou desde {doc.DtStartIso.Substring(8, 2)}/{doc.DtStartIso.Substring(5, 2)}/{doc.DtStartIso.Substring(0, 4)})" : "";
                                linhas.Add(
                                    $"{nome}: {Plural.De(r.Gravados, "novo", "novos")}{marca}{(r.Categorizados > 0 ? $", {r.Categorizados} já com categoria" : "")}"
                                    + (r.ParcelasCasadas > 0 ? ", " + Plural.De(r.ParcelasCasadas, "parcela", "parcelas") + " já estavam no cartão (conferidas)" : "")
                                    + (r.JaLancados > 0 ? $", {r.JaLancados} já estavam na conta por extrato importado ou lançados à mão (ligados, não duplicaram)" : "")
                                    + (r.ParesAdotados > 0 ? ", " + Plural.De(r.ParesAdotados, "transferência unida", "transferências unidas") + " à linha que já existia noutra conta" : "")
                                    + (_pendentesDoCartao.Count > 0 ? " (" + Plural.De(_pendentesDoCartao.Count, "pendente", "pendentes") + " na fatura em formação)" : "")
                                    + avisoIncompleto);
                                Importacao.LimparPrevia();
                                aConciliar.Add((nome, destino, conta));
                                Andamento.ContaTerminou(item.ItemId);
                            }
                        }
                        // Reached only when no account made the read partial and nothing left
                        // through continue.
                        if (leituraInteira) aCarimbar.Add(item);
                    }
                    catch (OperationCanceledException) when (_cts is { } op && !op.IsCancellationRequested)
                    {
                        // The preview is cleared so a half-built one is not left for the next
                        // account or pass.
                        Importacao.LimparPrevia();
                        linhas.Add(item.Conector + ": a instituição não respondeu a tempo — nada desta conexão foi gravado agora; as outras seguiram");
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        Importacao.LimparPrevia();
                        linhas.Add(item.Conector + ": não atualizou agora (" + MensagemDeErroDaBase.Para(ex, "gravação") + ") — as outras conexões seguiram");
                    }
                }
                finally
                {
                    Andamento.InstituicaoTerminou(item.ItemId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            linhas.Add("interrompido — o que já entrou fica; «Atualizar tudo» de novo continua");
            Importacao.LimparPrevia();
        }
        catch (Exception ex)
        {
            // Setting the flag here also skips the reconciliation and the stamping that follow the
            // loop.
            TrazerTudoFalhou = true;
            linhas.Add("parou com erro: " + MensagemDeErroDaBase.Para(ex, "gravação"));
        }
        finally
        {
            // Runs on every exit path, so the page never stays in the reading state.
            LendoA(null); // a página volta ao «Atualizar tudo» parado
            Importando = false;
            _cts = null;
            Progresso = "";
            Andamento.Terminar();
        }
        // Conciliação de novo ao fim da passada.
        if (!TrazerTudoFalhou && aConciliar.Count > 0) ConciliarAoFim(aConciliar, linhas);
        // Em que momento cada conexão chegou à leitura inteira.
        if (!TrazerTudoFalhou && !Barrado(out _))
            foreach (var item in aCarimbar)
                new PreferenciaRepository(_conn).Definir(ChaveDaLeituraInteira(item.ItemId), CarimboDaLeitura(item));
        if (foraDestaBase > 0)
            linhas.Add(Plural.De(foraDestaBase, "conexão", "conexões") + " da licença sem conta ligada nesta base "
                + (foraDestaBase == 1 ? "ficou" : "ficaram") + " de fora"
                + " (para usar aqui, abra o Open Finance e ligue as contas)");
        // Each message loses its trailing periods and they are joined with " · " and one final
        // period, for example "Atualizar tudo: A: sem novidades · B: limite atualizado."
        AvisoDoFim = "Atualizar tudo:" + (linhas.Count > 0 ? " " + string.Join(" · ", linhas.Select(l => l.TrimEnd('.'))) + "." : "")
            + (semVinculo.Count > 0 ? " Sem conta do BRABELIX vinculada (escolha na conexão): " + string.Join("; ", semVinculo) + "." : "")
            + (linhas.Count == 0 && semVinculo.Count == 0 ? " nenhuma conta vinculada ainda — escolha a conexão, a conta e em qual conta do BRABELIX ela entra." : "")
            + (_pendentesSumidas.Count > 0 ? (_pendentesSumidas.Count == 1
                    ? " Uma compra pendente que entrou no cartão não volta mais da instituição como pendente: "
                    : $" {_pendentesSumidas.Count} compras pendentes que entraram no cartão não voltam mais da instituição como pendentes: ")
                + string.Join("; ", _pendentesSumidas.Select(p => p.Item2))
                + ". Confira — «" + RotuloExcluirSumidas + "» tira do cartão."
                : "");
        // Besides the sentence in the notice, each vanished pending purchase gets its own task
        // keyed by its id.
        foreach (var (id, descricao) in _pendentesSumidas)
        {
            Tratar("pendente-cancelada", "sumida:" + id,
                $"compra pendente que não volta da instituição: {descricao} — «{RotuloExcluirSumidas}» tira do cartão",
                "tela.open-finance");
        }
        // These properties depend on state changed during the pass, so the page is notified to
        // re-read them.
        OnPropertyChanged(nameof(PodeExcluirPendentesSumidas));
        OnPropertyChanged(nameof(RotuloExcluirSumidas));
        // After a pass the undo origin is cleared, and the undo-related properties are notified so
        // their bindings reflect that.
        _origemParaDesfazer = null;
        OnPropertyChanged(nameof(PodeDesfazer));
        OnPropertyChanged(nameof(PodeDesfazerDaConta));
        OnPropertyChanged(nameof(UltimaDaContaTexto));
        // The open account's situation is refreshed so it shows what this pass saved.
        if (ContaSelecionada is { } aberta) AtualizarSituacao(aberta);
        ReavaliarPainel();
    }
}
