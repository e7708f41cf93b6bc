/*
 * Writes an analysed statement preview into its mapped account and then links what the new rows
 * depend on. Confirmar checks its preconditions and the currency, then reads each item's choices
 * and the Foto* captures before _import.Confirmar writes anything. After the import it hands those
 * captures to the matching Gravar* calls, runs the linking services against the new origin, and
 * then joins transfer pairs, creates transfer counterparts and records card-bill payments, turning
 * each failure into a warning. NotificarResumo refreshes the bound summary, and LigarContaEPrevia
 * keeps the import-lock properties in step with account and preview changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using BRABELIX.App.Services;
using BRABELIX.Data.Domain;
using BRABELIX.Data.Repositories;
using BRABELIX.Data.Services;
using BRABELIX.Import.Ofx;
using BRABELIX.Import.Pipeline;
using BRABELIX.Vocabulario;
using Microsoft.Data.Sqlite;

namespace BRABELIX.App.ViewModels;

/// "Importar extrato": analisa o arquivo e mostra a prévia — o que entra, o que já estava lá —,
/// e confirma na conta certa.
public sealed partial class ImportOfxViewModel : ViewModelBase
{
    /// Grava a prévia na conta mapeada e, a partir da origem criada, liga pares de transferência,
    /// contas de destino e pagamentos de fatura. Moeda do arquivo diferente da conta = nada gravado.
    public RelatorioImport Confirmar()
    {
        ExigirEscrita();
        if (Previa is null)
            throw new InvalidOperationException("Nada analisado.");
        // _previaConsumida is set after any confirmation, even one that wrote nothing, so a
        // preview can be confirmed once only.
        if (_previaConsumida)
            throw new InvalidOperationException("Esta prévia JÁ foi importada — para importar o que ficou de fora, analise o arquivo de novo: os já gravados aparecerão como duplicata e o restante continua importável.");
        if (ContaMapeada is not long conta)
            throw new InvalidOperationException("Mapeie a conta antes de confirmar.");

        var moedaDoArquivo = Previa.Moeda;
        // The check runs only when both codes have three characters, and case is ignored, so "brl"
        // matches "BRL". A "USD" file against a "BRL" account throws before anything is written. A
        // null or malformed account currency skips the check.
        if (moedaDoArquivo is { Length: 3 })
        {
            var moedaDaConta = _conn.ExecuteScalar<string>("SELECT moeda FROM conta WHERE id=@conta", new { conta });
            if (moedaDaConta is { Length: 3 } && !string.Equals(moedaDoArquivo, moedaDaConta, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"O arquivo está em {moedaDoArquivo} e a conta escolhida é em {moedaDaConta}: nada foi gravado. Escolha uma conta em {moedaDoArquivo} (ou crie uma).");
        }

        // Finds the newest row in this account with the given external id that is not yet part of
        // a transfer, or null if none. Every follow-up step below uses it to find the row the
        // import just wrote for an item.
        long? LinhaImportada(string idExterno) => _conn.QuerySingleOrDefault<long?>(
            "SELECT id FROM lancamento WHERE conta_id=@conta AND id_externo=@ide AND transferencia_id IS NULL ORDER BY id DESC LIMIT 1",
            new { conta, ide = idExterno });

        // Only non-duplicates take part. Items with a pair candidate join an existing line, and
        // items without one but with a chosen or newly named destination get a new counterpart.
        var paresParaAdotar = Itens.Where(i => !i.Item.Duplicado && i.ParCandidatoId is not null).ToList();
        var transferenciasNovas = Itens.Where(i => !i.Item.Duplicado && i.ParCandidatoId is null
            && (i.TransferirPara is not null || !string.IsNullOrWhiteSpace(i.NovaContaNome))).ToList();
        // Duplicates that already had a pair candidate are not touched again. They are only listed
        // as already joined.
        UltimasTransferenciasJaUnidas.Clear();
        UltimasTransferenciasJaUnidas.AddRange(Itens
            .Where(i => i.Item.Duplicado && i.ParCandidatoId is not null)
            .Select(i => $"{i.DataFmt} · {i.Descricao} · {i.ValorFmt}"));
        // Items that will become transfers or card payments lose their category here, before the
        // import writes them. Because regrasNovas and categorizados are computed afterwards, these
        // items neither create category rules nor count as categorised.
        foreach (var item in paresParaAdotar)
            item.Item.CategoriaId = null;

        // A card with Id above zero gets a payment leg below. Id 0 means a payment with no card
        // row, which is only counted, and that count is reported only if something was imported.
        var pagamentos = Itens.Where(i => !i.Item.Duplicado && i.CartaoQueRecebe is { Id: > 0 }).ToList();
        var pagamentosSoltos = Itens.Count(i => !i.Item.Duplicado && i.CartaoQueRecebe is { Id: 0 });
        foreach (var item in Itens.Where(i => !i.Item.Duplicado
                     && (i.TransferirPara is not null || !string.IsNullOrWhiteSpace(i.NovaContaNome) || i.CartaoQueRecebe is not null)))
            item.Item.CategoriaId = null;

        var regrasNovas = Itens
            .Where(i => i.LembrarCategoria && i.Item.CategoriaId is not null)
            .Select(i => (i.Item.Transacao.Memo, i.Item.CategoriaId!.Value))
            .ToList();
        var categorizados = Previa.Itens.Count(it => !it.Duplicado && it.CategoriaId is not null);
        // The last tuple element records the direction of the line: true when the value is
        // positive.
        var aplicacoes = Itens
            .Where(i => !i.Item.Duplicado && i.VaiLigarAplicacao)
            .Select(i => (i.Item.IdExterno, i.Item.Transacao.DataIso, i.AplicacaoEscolhida!.Id, i.AplicacaoEscolhida.Rotulo, i.Item.Transacao.Memo, i.Item.Transacao.Valor > 0))
            .ToList();

        // These captures are taken before _import.Confirmar and handed to the matching Gravar*
        // calls after it, along with the imported count.
        var fotoDaLinha = FotoDoQueALinhaDiz();
        var dividendos = FotoDosDividendos();
        var empresasDasRegras = FotoDasEmpresasDasRegras();
        var emprestimos = FotoDosEmprestimos();
        var doExterior = FotoDoExterior(conta);

        var importados = _import.Confirmar(Previa, conta);
        if (importados > 0)
        {
            _previaConsumida = true;
            // Remembered category rules are stored only when at least one row was written.
            foreach (var (chave, categoriaId) in regrasNovas)
                _regras.Definir(chave, categoriaId, conta);
        }
        GravarOQueALinhaDiz(fotoDaLinha, conta, importados);
        GravarOsDividendos(dividendos, conta, importados);
        if (importados > 0)
        {
            foreach (var (nome, empresaId) in empresasDasRegras)
                _regras.DefinirEmpresa(nome, empresaId, conta);
        }
        GravarOsEmprestimos(emprestimos, conta, importados);
        GravarOsDoExterior(doExterior, conta, importados);

        // There is an origin only when rows were written. Without one, every follow-up counter is
        // reset to zero or null, so results from an earlier confirmation are not shown again.
        long? origemId = importados > 0 ? _import.UltimaOrigemId : null;
        if (origemId is long origem)
        {
            UltimosLigadosNaPrevia = LigarAplicacoesDaPrevia(aplicacoes, conta, origem);
            UltimosLigadosAAplicacao = new VinculoDeAplicacaoService(_conn).AplicarRegras(origem);
            UltimaFraseDaAplicacaoAutomatica = Previa.AplicacaoAutomatica is { } automatica
                ? new CaixinhasDaConta(_conn, PerfilDoProcesso.Relogio().Agora.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).RegistrarDoArquivo(conta, automatica)
                : null;
            // Category rule actions run only on the rows of this origin, after applications and
            // their rules have been linked.
            new MotorDeRegrasDeCategoria(_conn).AplicarAcoesNasLinhasNovas(origem);
            if (EstabelecimentosExternos is { Count: > 0 } estabelecimentos)
                LigarBeneficiarios(_conn, origem, estabelecimentos);
            UltimasNotasAmarradas = new PernaDoDinheiroService(_conn, null).AmarrarNotasAoExtrato(conta, origem);
            UltimosParesQueSeAnulam = new ParQueSeAnulaService(_conn).CasarOsCertos(conta);
            // Takes only the origin's rows that pass the date filter DataCalendario.SqlLente
            // builds for column data, and queues the ones that need a decision with a UTC
            // timestamp.
            var linhasDaOrigem = _conn.Query<long>("SELECT id FROM lancamento WHERE origem_id=@og AND " + DataCalendario.SqlLente("data"), new { og = origem });
            new ARevisarRepository(_conn, null).InserirOsQuePedemDecisao(linhasDaOrigem,
                PerfilDoProcesso.Relogio().Agora.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        }
        else
        {
            UltimosLigadosNaPrevia = 0;
            UltimosLigadosAAplicacao = 0;
            UltimaFraseDaAplicacaoAutomatica = null;
            UltimasNotasAmarradas = 0;
            UltimosParesQueSeAnulam = 0;
        }
        _previaConsumida = true;

        // Items with an invalid value are counted as ignored and each produces a warning with its
        // date and memo.
        var ignorados = Previa.Itens.Where(it => it.Transacao.ValorInvalido).ToList();
        var avisos = ignorados.Select(it => $"{it.Transacao.DataIso} · {it.Transacao.Memo}: valor inválido, linha ignorada.").ToList();
        var paresAdotados = 0;
        UltimosParesAdotados = new List<(long, string)>();

        // Each failure, whether the row is not found again or AdotarPar throws, becomes a warning,
        // and the loop moves on to the next item.
        if (paresParaAdotar.Count > 0)
        {
            var transferencias = new TransferenciaRepository(_conn, null);
            foreach (var item in paresParaAdotar)
            {
                var linhaId = LinhaImportada(item.Item.IdExterno);
                if (linhaId is null)
                {
                    avisos.Add("Par de transferência NÃO unido: a linha importada não foi reencontrada.");
                    continue;
                }
                try
                {
                    var transferencia = transferencias.AdotarPar(item.ParCandidatoId!.Value, linhaId.Value, null);
                    paresAdotados++;
                    UltimosParesAdotados.Add((transferencia.Id, $"{item.DataFmt} · {item.Descricao} · {item.ValorFmt} unida à linha que já estava em «{item.ContaDaPerna}»"));
                }
                catch (Exception ex)
                {
                    avisos.Add("Par de transferência NÃO unido: " + ex.Message);
                }
            }
        }

        if (transferenciasNovas.Count > 0)
        {
            var transferencias = new TransferenciaRepository(_conn, null);
            var lancamentos = new LancamentoRepository(_conn, null);
            var contas = new ContaRepository(_conn, null);
            // Caches destinations by name, ignoring case, so several items naming "Poupança" and
            // "poupança" share one account instead of creating two.
            var contasPorNome = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // A new account takes the origin account's currency, or "BRL" if that is null.
            var moedaDaConta = _conn.ExecuteScalar<string>("SELECT moeda FROM conta WHERE id=@conta", new { conta }) ?? "BRL";
            var titularDaConta = _conn.ExecuteScalar<long?>("SELECT pessoa_id FROM conta WHERE id=@conta", new { conta });
            foreach (var item in transferenciasNovas)
            {
                var linhaId = LinhaImportada(item.Item.IdExterno);
                if (linhaId is null)
                {
                    avisos.Add("Transferência NÃO registrada: a linha importada não foi reencontrada.");
                    continue;
                }
                try
                {
                    long destino;
                    if (item.TransferirPara is not null)
                    {
                        destino = item.TransferirPara.Id;
                    }
                    else
                    {
                        var nome = item.NovaContaNome.Trim();
                        if (!contasPorNome.TryGetValue(nome, out destino))
                        {
                            // Reuses an active, non-card account with exactly this name. The
                            // holder refusal is checked only when a new account would be created.
                            var existente = _conn.ExecuteScalar<long?>("SELECT id FROM conta WHERE ativa=1 AND nome=@nome AND tipo <> 'cartao'", new { nome });
                            var titular = TitularDaContaNova.Resolver(_conn, titularDaConta);
                            if (existente is null)
                            {
                                var recusa = TitularDaContaNova.Recusa(_conn, titular, nome);
                                if (recusa is not null)
                                {
                                    avisos.Add("Transferência NÃO registrada: " + recusa + " A conta de origem não tem titular: escolha o titular dela em Cadastros › Contas.");
                                    continue;
                                }
                            }
                            // A newly created account gets type "outra". The holder is written
                            // only where the account has none yet, so an existing holder is never
                            // replaced.
                            destino = existente ?? contas.Inserir(Conta.Nova(nome, "outra", moedaDaConta, null), titular).Id;
                            if (titular is long pid)
                                _conn.Execute("UPDATE conta SET pessoa_id=@pid WHERE id=@destino AND pessoa_id IS NULL", new { pid, destino });
                            contasPorNome[nome] = destino;
                        }
                    }
                    var transacao = item.Item.Transacao;
                    // The counterpart carries the negated value on the destination account and is
                    // tagged with the same origin: a -150 debit in the origin account becomes +150
                    // in the destination, and AdotarPar then joins the two rows.
                    var contrapartida = lancamentos.Inserir(Lancamento.Novo(destino, transacao.DataIso, -transacao.Valor, null, transacao.Memo, origemId, null, null), null);
                    var transferencia = transferencias.AdotarPar(linhaId.Value, contrapartida.Id, null);
                    paresAdotados++;
                    UltimosParesAdotados.Add((transferencia.Id, $"{item.DataFmt} · {item.Descricao} · {item.ValorFmt} registrada como transferência para «{item.TransferirPara?.Nome ?? item.NovaContaNome.Trim()}»"));
                }
                catch (Exception ex)
                {
                    avisos.Add("Transferência NÃO registrada: " + ex.Message);
                }
            }
        }

        UltimosPagamentosNoCartao = 0;
        UltimosPagamentosSoltos = importados > 0 ? pagamentosSoltos : 0;
        // Each payment first tries to claim a loose credit already on the card for the negated
        // value and date. If that credit is already joined in a statement, the payment is only
        // reported. Otherwise a "Pagamento recebido" credit is created on the card.
        if (pagamentos.Count > 0)
        {
            var transferencias = new TransferenciaRepository(_conn, null);
            var lancamentos = new LancamentoRepository(_conn, null);
            var nomeDaConta = _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@conta", new { conta }) ?? "conta";
            var conciliacao = new ConciliacaoDoOpenFinance(_conn);
            var jaAdotados = new HashSet<long>();
            UltimosPagamentosAdotados = 0;
            UltimosPagamentosJaUnidos.Clear();
            foreach (var item in pagamentos)
            {
                var linhaId = LinhaImportada(item.Item.IdExterno);
                if (linhaId is null)
                {
                    avisos.Add("Pagamento de fatura NÃO registrado no cartão: a linha importada não foi reencontrada.");
                    continue;
                }
                long? criado = null;
                try
                {
                    var transacao = item.Item.Transacao;
                    var cartao = item.CartaoQueRecebe!;
                    long pontaNoCartao;
                    // jaAdotados keeps two equal payments in this batch from claiming the same
                    // card credit.
                    if (conciliacao.CreditoSoltoNoCartao(cartao.Id, -transacao.Valor, transacao.DataIso, jaAdotados) is long solto)
                    {
                        pontaNoCartao = solto;
                        jaAdotados.Add(solto);
                        UltimosPagamentosAdotados++;
                    }
                    else
                    {
                        var jaUnida = conciliacao.JaUnidaNoExtrato(cartao.Id, -transacao.Valor, transacao.DataIso, 5);
                        if (jaUnida is { } unida)
                        {
                            UltimosPagamentosJaUnidos.Add($"{item.DataFmt} · {item.ValorFmt}: o «Pagamento recebido» de {DataDoDominio.ParaTela(unida.Item1)} em «{cartao.Nome}» já está unido a «{unida.Item2}»");
                            continue;
                        }
                        // The id of the created row is kept so the catch below can remove it if
                        // joining fails.
                        criado = lancamentos.Inserir(Lancamento.Novo(cartao.Id, transacao.DataIso, -transacao.Valor, null, "Pagamento recebido · " + nomeDaConta, origemId, null, null), null).Id;
                        pontaNoCartao = criado.Value;
                    }
                    var transferencia = transferencias.AdotarPar(linhaId.Value, pontaNoCartao, "Pagamento da fatura");
                    UltimosPagamentosNoCartao++;
                    UltimosParesAdotados.Add((transferencia.Id, $"{item.DataFmt} · {item.Descricao} · {item.ValorFmt} registrada como pagamento da fatura de «{cartao.Nome}»"));
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or SqliteException)
                {
                    if (criado is long id)
                        _conn.Execute("DELETE FROM lancamento WHERE id=@id AND transferencia_id IS NULL", new { id });
                    avisos.Add("Pagamento de fatura NÃO registrado no cartão: " + ex.Message);
                }
            }
        }

        // Runs after all pairs and payments are joined, so their rows leave the review queue that
        // was filled above.
        if (origemId.HasValue)
            new ARevisarRepository(_conn, null).TirarAsTransferenciasDaOrigem(origemId.Value);

        NotificarResumo();
        // Copies the counters the import service kept from this last run into the view model's
        // properties.
        ParcelasCasadas = _import.UltimasParcelasCasadas;
        JaLancados = _import.UltimosJaLancados;
        DatadosPeloExtrato = _import.UltimosDatadosPeloExtrato;
        FaturasPreenchidas = _import.UltimasFaturasPreenchidas;
        // categorizados is reported only when rows were written, because nothing was categorised
        // when nothing was imported.
        return new RelatorioImport(importados, ignorados.Count, avisos, paresAdotados, origemId,
            importados > 0 ? categorizados : 0, _import.UltimasParcelasCasadas, _import.UltimosJaLancados);
    }

    /// <summary>
    /// Raises PropertyChanged for every summary and preview property, and then for the filter and
    /// previous-result groups, so the screen matches the new state.
    /// </summary>
    private void NotificarResumo()
    {
        foreach (var nome in new[]
                 {
                     nameof(Previa), nameof(TemPrevia), nameof(NomeDoArquivo), nameof(RotuloDoConfirmar), nameof(Importaveis),
                     nameof(Duplicatas), nameof(PseudoSaldos), nameof(ParaGravar), nameof(SomaImportaveisFmt), nameof(BankId),
                     nameof(AcctId), nameof(ContaMapeada), nameof(PrecisaMapear), nameof(ComCategoria), nameof(PeriodoFmt),
                     nameof(TemPeriodo), nameof(NaoLidas), nameof(TemNaoLidas), nameof(NaoLidasFmt), nameof(ErrosDaPrevia),
                     nameof(PreviaVazia), nameof(TextoDaPreviaVazia), nameof(PossiveisRepeticoes), nameof(TemPossiveisRepeticoes),
                     nameof(PossiveisRepeticoesFmt), nameof(MoedaDoArquivo), nameof(PedeContaNaMoeda), nameof(RotuloCriarContaNaMoeda),
                     nameof(PodeImportar), nameof(MotivoDoImportarTravado), nameof(TemMotivoDoImportarTravado),
                     nameof(PodeCriarContaDoArquivo), nameof(PerguntaAPessoa), nameof(TransferenciasPeloTitular),
                     nameof(LinhasComAplicacao), nameof(PagamentosDeFatura),
                 })
        {
            OnPropertyChanged(nome);
        }
        NotificarFiltro();
        NotificarResultadoAnterior();
    }

    /// <summary>
    /// False when there is no preview or no BankId. The "of:" prefix is compared ordinally, so case
    /// matters.
    /// </summary>
    private bool PreviaDoOpenFinance => Previa?.BankId?.StartsWith("of:", StringComparison.Ordinal) ?? false;

    public static bool EhAporteOuResgate(string codigo) => codigo is "V2-11-05-03" or "V2-11-05-04";

    /// <summary>
    /// Each call adds another handler, so calling it more than once would raise these notifications
    /// several times. Any change to the account choice, mapping or preview recomputes the four
    /// import-lock properties.
    /// </summary>
    private void LigarContaEPrevia()
    {
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ContaEscolhida) or nameof(ContaParaMapear) or nameof(Previa) or nameof(ContaMapeada) or nameof(TemPrevia))
            {
                OnPropertyChanged(nameof(PodeImportar));
                OnPropertyChanged(nameof(MotivoDoImportarTravado));
                OnPropertyChanged(nameof(TemMotivoDoImportarTravado));
                OnPropertyChanged(nameof(PodeCriarContaDoArquivo));
            }
        };
    }

    /// PodeImportar travado (prévia com itens, sem conta que receba): o motivo, em texto.
    public string MotivoDoImportarTravado => Previa is not null && !PodeImportar && Previa.Itens.Count > 0
        ? (!PodeCriarContaDoArquivo ? "Para importar, escolha a conta que vai receber, acima." : "Para importar, escolha a conta que vai receber, ou crie a conta do arquivo acima com um clique.")
        : "";
    /// <summary>
    /// True exactly when MotivoDoImportarTravado has text, which happens only for a locked preview
    /// that has items.
    /// </summary>
    public bool TemMotivoDoImportarTravado => MotivoDoImportarTravado.Length > 0;
}
