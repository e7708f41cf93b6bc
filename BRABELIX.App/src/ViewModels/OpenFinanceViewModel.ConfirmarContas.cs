/*
 * Confirms the accounts and investments an Open Finance connection found, and runs the actions
 * chosen on panel rows. ConfirmarContasAsync first checks every visible account and investment and
 * stops at the first problem, leaving the message in VozDasEncontradas. Only after all checks pass
 * does it create or link accounts, record mappings, confirm investments and bring the history.
 * Both methods put their work in the queue through PorNaFila while Importando is true. Both finish
 * with RodarAFilaAsync so that queued work carries on.
 */
global using Dapper;
using BRABELIX.Data.Repositories;
using BRABELIX.App.Services;

namespace BRABELIX.App.ViewModels;

public sealed partial class OpenFinanceViewModel : ViewModelBase
{
    /// <summary>
    /// Confirma o destino de cada conta e investimento que a conexão encontrou: confere as
    /// escolhas, cria ou liga as contas, grava o mapeamento e traz o histórico.
    /// </summary>
    public async Task ConfirmarContasAsync(ConexaoOfVM item)
    {
        if (item == null || !item.TemTabela) return;
        // If ExigirEscrita throws, the error becomes a message for a write ("gravação") and
        // nothing is written.
        try { ExigirEscrita(); }
        catch (Exception e) { item.VozDasEncontradas = MensagemDeErroDaBase.Para(e, "gravação"); return; }
        if (Importando)
        {
            // The queued call re-runs this same method later, and the returned text becomes the
            // row's message in the meantime.
            item.VozDasEncontradas = PorNaFila("Confirmar as contas de " + item.Conector,
                () => ConfirmarContasAsync(item), v => item.VozDasEncontradas = v, false, null);
            return;
        }
        // When UnicaPessoa yields an id, every found account without an owner gets that person.
        // The name is read once, and Dapper's QuerySingle throws unless exactly one row matches.
        if (UnicaPessoa() is long unica && item.ContasEncontradas.Any(x => x.PessoaEscolhida == null))
        {
            var nomeDaPessoa = _conn.QuerySingle<string>("SELECT nome FROM pessoa WHERE id=@unica", new { unica });
            foreach (var x in item.ContasEncontradas.Where(x => x.PessoaEscolhida == null))
                x.PessoaEscolhida = new PessoaEncontrada(unica, nomeDaPessoa);
        }

        // This pass only validates and writes nothing. Hidden rows are skipped, and a row marked
        // NaoTrazer skips every later check.
        foreach (var encontrada in item.ContasEncontradas.Where(x => !x.Oculta))
        {
            var destino = encontrada.Escolha;
            if (destino == null) { item.VozDasEncontradas = "Escolha o destino de «" + encontrada.Rotulo + "»."; return; }
            if (destino.NaoTrazer) continue;
            if (encontrada.TemPerguntaDaMesmaConta)
            {
                item.VozDasEncontradas = $"«{encontrada.Rotulo}»: {encontrada.PerguntaDaMesmaConta} Responda «Sim, ligar» ou «Não, criar outra».";
                return;
            }
            // A card that will be created needs both a valid closing day and a valid due day.
            if (destino.Criar && encontrada.Conta.EhCartao
                && (encontrada.DiaFechamentoValido == null || encontrada.DiaVencimentoValido == null))
            {
                item.VozDasEncontradas = "«" + encontrada.Rotulo + "»: informe o dia de fechamento e o dia de vencimento da fatura (1 a 31) — a instituição não disse.";
                return;
            }
            // An owner is demanded only when HaPessoas reports that people exist.
            if (destino.Criar && encontrada.PessoaEscolhida == null && HaPessoas())
            {
                item.VozDasEncontradas = "«" + encontrada.Rotulo + "»: diga de quem é a conta.";
                return;
            }
            // Linking to an existing account asks RecusaDeMoeda about currency, and any non-null
            // string it returns is shown as the refusal.
            if (!destino.Criar && destino.ContaId is long contaId
                && RecusaDeMoeda(_conn, contaId, encontrada.Conta) is { } recusa)
            {
                item.VozDasEncontradas = recusa;
                return;
            }
        }

        foreach (var investimento in item.InvestimentosEncontrados.Where(x => !x.Oculta))
        {
            // The currency check comes before the destination check, so it also applies to
            // investments that will end up NaoTrazer.
            if (investimento.PedeMoeda && investimento.MoedaDaAplicacao == null)
            {
                item.VozDasEncontradas = "«" + investimento.Nome + "»: a instituição não disse a moeda; escolha a moeda na linha.";
                return;
            }
            var escolha = investimento.Escolha;
            if (escolha == null || !escolha.Habilitada)
            {
                item.VozDasEncontradas = "«" + investimento.Nome + "»: " + (investimento.Pergunta ?? "escolha o destino.");
                return;
            }
            if (escolha.NaoTrazer) continue;
            if (investimento.PedeLocal && investimento.LocalDito == null)
            {
                item.VozDasEncontradas = "«" + investimento.Nome + "»: diga onde o ativo está (no Brasil ou no exterior).";
                return;
            }
            if ((investimento.EhRendaVariavel || investimento.NoExterior) && investimento.DinheiroEscolhido == null)
            {
                item.VozDasEncontradas = "«" + investimento.Nome + "»: diga de que conta saiu o dinheiro.";
                return;
            }
            if (investimento.PedeCompras && investimento.ComprasInformadas() == null)
            {
                item.VozDasEncontradas = "«" + investimento.Nome + "»: a compra está ilegível — a data (dd/mm/aaaa), o valor aplicado e as unidades, maiores que zero.";
                return;
            }
            if (investimento.EhRendaVariavel && investimento.LocalDito == "exterior" && investimento.MoedaDaAplicacao == "BRL")
            {
                item.VozDasEncontradas = "«" + investimento.Nome + "»: um ativo do exterior em reais não entra por aqui; confira a moeda e o lugar.";
                return;
            }
            // Registering needs an owner, unless no people exist. The owner can come from the
            // connection's person or from at least one visible account being brought in. The
            // pattern { NaoTrazer: false } also rejects a null Escolha.
            if (escolha.Registrar && PessoaDaConexao(item) == null && HaPessoas()
                && !item.ContasEncontradas.Any(x => !x.Oculta && x.Escolha is { NaoTrazer: false }))
            {
                item.VozDasEncontradas = "«" + investimento.Nome + "»: Escolha a pessoa na lateral (ou ligue uma conta desta conexão a uma conta do BRABELIX) e tente de novo: tudo que entra precisa de dono para entrar na declaração certa.";
                return;
            }
        }

        // With no visible accounts, only the investments are confirmed, and their message is
        // trimmed.
        if (!item.ContasEncontradas.Any(x => !x.Oculta))
        {
            item.VozDasEncontradas = (await ConfirmarInvestimentosAsync(item)).TrimEnd();
            ReavaliarPainel();
            await RodarAFilaAsync();
            return;
        }

        var mapeamentos = new MapeamentoImportRepository(_conn, null);
        var contas = new ContaRepository(_conn, null);
        var criadas = 0;
        var ligadas = 0;
        var deixadas = 0;
        var comLancamentosAntigos = new List<string>();
        foreach (var encontrada in item.ContasEncontradas.Where(x => !x.Oculta).ToList())
        {
            var destino = encontrada.Escolha;
            // A NaoTrazer row is ignored through IgnorarLinha and counted as left out, and the
            // summary calls such rows remembered.
            if (destino.NaoTrazer)
            {
                IgnorarLinha(encontrada.Linha);
                deixadas++;
                continue;
            }
            long contaId;
            if (destino.Criar)
            {
                // The checks run in order: card, then non-BRL currency (exterior), then the
                // SAVINGS_ACCOUNT subtype compared case-insensitively, then corrente. For example,
                // a USD savings account becomes "exterior" because the currency check comes before
                // the subtype check.
                var tipo = encontrada.Conta.EhCartao ? "cartao"
                    : !MesmaMoeda(encontrada.Conta.Moeda, "BRL") ? "exterior"
                    : encontrada.Conta.Subtipo.ToUpperInvariant() == "SAVINGS_ACCOUNT" ? "poupanca"
                    : "corrente";
                // A blank or whitespace-only NomeNovo falls back to the suggested name.
                var nome = encontrada.NomeNovo.Trim().Length > 0 ? encontrada.NomeNovo.Trim() : encontrada.Sugerido;
                // Closing day, due day and limit are set only for cards and are null for other
                // types.
                var nova = BRABELIX.Data.Domain.Conta.Nova(nome, tipo, encontrada.Conta.Moeda, item.Conector) with
                {
                    DiaFechamento = encontrada.Conta.EhCartao ? encontrada.DiaFechamentoValido : null,
                    DiaVencimento = encontrada.Conta.EhCartao ? encontrada.DiaVencimentoValido : null,
                    Limite = encontrada.Conta.EhCartao ? encontrada.Conta.Limite : null,
                };
                // The new account is inserted under the chosen person's id, or a null owner when
                // none was chosen.
                contaId = contas.Inserir(nova, encontrada.PessoaEscolhida?.Id).Id;
                criadas++;
            }
            else
            {
                contaId = destino.ContaId!.Value;
                ligadas++;
            }
            // Created and linked accounts alike map the connection's account key to the local id.
            mapeamentos.Definir(ChaveDe(item, encontrada.Conta), contaId);
            // Another account with the same institution number, a different id, at least one
            // entry, and active and unarchived status goes on the warning list by name.
            if (ContaComOMesmoNumero(_conn, encontrada.Conta) is long antiga && antiga != contaId
                && _conn.ExecuteScalar<long>("SELECT count(*) FROM lancamento WHERE conta_id=@antiga", new { antiga }) > 0
                && _conn.ExecuteScalar<string>("SELECT nome FROM conta WHERE id=@antiga AND ativa=1 AND arquivada_em IS NULL", new { antiga }) is { } nomeAntigo)
                comLancamentosAntigos.Add(nomeAntigo);
        }
        // App accounts are reloaded after the inserts and before the investments are confirmed.
        Importacao.CarregarContasDoApp();
        var dosInvestimentos = await ConfirmarInvestimentosAsync(item);
        // Repeated names are removed, and the verb is "tem" for one account and "têm" for several.
        var atencao = comLancamentosAntigos.Count > 0
            ? $"Atenção: {string.Join(", ", comLancamentosAntigos.Distinct().Select(n => "«" + n + "»"))} já {(comLancamentosAntigos.Distinct().Count() == 1 ? "tem" : "têm")} os lançamentos "
              + "da mesma conta da instituição (o mesmo número) e continua no patrimônio: confira e arquive a de antes em Cadastros › Contas, ou ligue a esta. "
            : "";
        // The "deixada(s) de fora" clause appears only when deixadas > 0. "Trazendo o histórico…"
        // is a placeholder replaced once the fetch ends.
        item.VozDasEncontradas = Plural.De(criadas, "conta criada", "contas criadas") + ", "
            + Plural.De(ligadas, "ligada", "ligadas") + " a contas que já existiam"
            + (deixadas > 0 ? ", " + Plural.De(deixadas, "deixada de fora", "deixadas de fora") + " (lembradas)" : "")
            + ". " + dosInvestimentos + atencao + "Trazendo o histórico…";
        _novosATratar = 0;
        await TrazerTudoAsync(item);
        await LerPainelAsync();
        // The fetch counts as failed when TrazerTudoFalhou is set or AvisoDoFim mentions a timeout
        // or an interruption.
        item.VozDasEncontradas = item.VozDasEncontradas.Replace("Trazendo o histórico…",
            TrazerTudoFalhou || AvisoDoFim.Contains("não respondeu a tempo") || AvisoDoFim.Contains("interrompido")
                ? "A leitura não terminou — veja o aviso acima e clique «Atualizar agora» nesta conexão."
                : "Os lançamentos entraram — confira em Lançamentos › Para revisar.");
        await RodarAFilaAsync();
    }

    /// <summary>
    /// Executa a ação pedida numa linha do painel; enquanto uma importação está em curso em outra
    /// linha, a ação vai para a fila.
    /// </summary>
    public async Task ExecutarAcaoAsync(LinhaDoPainelVM linha)
    {
        var pedido = linha?.Acao;
        // Nothing happens when the row has no action or is already busy.
        if (pedido == null || linha!.Ocupada) return;
        // The queue is used only while an import runs on a row other than the detailed one. The
        // queued call checks linha.Acao == pedido again, so it does nothing if the row's action
        // changed meanwhile. The entry key combines the row key and the action.
        if (Importando && LinhaEmDetalhe != linha)
        {
            linha.Retorno = PorNaFila($"{linha.Conexao.Conector} · {NomeDaLinha(linha)}: {pedido}",
                () => linha.Acao == pedido ? ExecutarAcaoAsync(linha) : Task.CompletedTask,
                v => linha.Retorno = v,
                pedido == AcaoLigar || pedido == AcaoImportar,
                linha.Chave + "|" + pedido);
            return;
        }
        _conexaoDoGesto = linha.Conexao;
        linha.Retorno = "";
        // Creating a financing gets a longer notice because it writes the whole schedule.
        linha.Andamento = pedido == AcaoCriarFinanciamento
            ? "Criando o financiamento — o cronograma inteiro (parcelas e compromissos da agenda) está sendo gravado. Aguarde."
            : pedido + " — aguarde.";
        await Respirar();
        // AvisoDaCarteira is captured so the finally block can tell, by reference, whether the
        // action replaced it.
        var avisoAntes = AvisoDaCarteira;
        try
        {
            switch (pedido)
            {
                case AcaoLigar:
                case AcaoImportar:
                    await DetalharLinhaAsync(linha);
                    await ImportarAsync();
                    if (TemPrevia)
                        linha.LigadoA = "prévia aberta logo abaixo — escolha a conta do BRABELIX e clique «Importar para a conta»";
                    break;
                case AcaoVerMovimentos:
                    await DetalharLinhaAsync(linha);
                    break;
                case AcaoAtualizarPosicao:
                    AtualizarPosicao(linha.Investimento);
                    break;
                case AcaoTrazerAgora:
                    // _soContaId holds the row's account id only while TrazerTudoAsync runs, and
                    // the inner finally clears it even when the fetch throws.
                    _soContaId = linha.Conta?.Id;
                    try { await TrazerTudoAsync(linha.Conexao); }
                    finally { _soContaId = null; }
                    linha.Retorno = AvisoDoFim;
                    break;
                case AcaoVoltarATrazer:
                    if (linha.Conta is { } conta)
                    {
                        // Passing false to Pausar takes the account out of the pause, so later
                        // updates bring it again.
                        Pausar(ChaveDe(linha.Conexao, conta), false);
                        linha.Retorno = "Esta conta volta a ser trazida no próximo «Atualizar agora».";
                    }
                    break;
                case AcaoDesfazerRegistro:
                    // Undo needs two clicks on the same row. The first stores the row and shows
                    // ConferirDesfazer's warning, and the second performs the undo. A click on a
                    // different row starts over.
                    if (_pedidoDeDesfazer != linha)
                    {
                        _pedidoDeDesfazer = linha;
                        AvisoDaCarteira = Carteira.ConferirDesfazer(linha.Investimento.Json);
                    }
                    else
                    {
                        _pedidoDeDesfazer = null;
                        DesfazerRegistro(linha.Investimento);
                    }
                    break;
                case AcaoRegistrar:
                    RegistrarAplicacao(linha.Investimento);
                    break;
                case AcaoCriarFinanciamento:
                    CriarFinanciamento(linha.Emprestimo);
                    break;
                case AcaoLigarADeclaracao:
                    LigarADeclaracao(linha.Investimento, linha.Conexao);
                    break;
                case AcaoAceitarSaldo:
                    AceitarSaldoInformado(linha.Emprestimo);
                    break;
            }
        }
        finally
        {
            // Gesture connection and progress text are always cleared. A new, non-empty wallet
            // warning is copied to the row's return text.
            _conexaoDoGesto = null;
            linha.Andamento = "";
            if (!ReferenceEquals(AvisoDaCarteira, avisoAntes) && AvisoDaCarteira.Length > 0)
                linha.Retorno = AvisoDaCarteira;
        }
        // These two calls run only when the action finished without an exception.
        ReavaliarPainel();
        await RodarAFilaAsync();
    }
}
